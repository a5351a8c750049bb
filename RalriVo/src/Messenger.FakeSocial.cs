/*
 * Answers route-based requests with canned JSON responses and keeps state between calls: the
 * contact's relation and unread flag, the last read sequence, the message history, the sent nonces
 * and a one-time failure flag. The login route returns tokens without reading the body. Every
 * other route first parses the body into a SocialPayload and then picks a branch by route. Check
 * counts each passed condition and throws on the first failed one, naming it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RalriVo
{
    public sealed partial class Messenger
    {
        private sealed partial class FakeSocial
        {
            /// <summary>
            /// Routes are matched by an ordered chain of comparisons, and any route not listed gets
            /// 200 with an empty object.
            /// </summary>
            public OnlineAuthResponse Authentication(string route, string json, string token)
            {
                if (route == "/auth/login")
                {
                    return new OnlineAuthResponse(200, "{\"accessToken\":\"test-access-token-that-is-long\",\"refreshToken\":\"test-refresh\",\"expiresIn\":3600,\"id\":\"Review_01\",\"nickname\":\"Review\"}");
                }
                // Every route except login needs valid JSON here, because a null or malformed body
                // makes the parse throw before any route is matched.
                SocialPayload socialPayload;
                using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    socialPayload = (SocialPayload)new DataContractJsonSerializer(typeof(SocialPayload)).ReadObject(memoryStream);
                }
                if (route == "/social/feedback-list")
                {
                    return new OnlineAuthResponse(200, SocialQaJson(new SocialResult
                    {
                        Total = 1,
                        Groups = new SupportGroup[1]
                        {
                            new SupportGroup
                            {
                                Id = "qa-group",
                                Title = "Bigger text",
                                Category = "ui",
                                Status = "NEW",
                                Severity = 1,
                                UniqueUsers = 2
                            }
                        }
                    }));
                }
                if (route == "/social/feedback-update")
                {
                    return new OnlineAuthResponse(200, "{}");
                }
                if (route == "/social/feedback-submit")
                {
                    return new OnlineAuthResponse(200, "{\"receipt\":\"test-private-receipt\"}");
                }
                // These drop checks must stay ahead of the normal sync and history branches,
                // because only then can they force a 503 on those routes.
                if (route == "/social/sync" && dropSync)
                {
                    return new OnlineAuthResponse(503, "{}");
                }
                if (route == "/social/history" && dropHistory)
                {
                    return new OnlineAuthResponse(503, "{}");
                }
                if (route == "/social/sync")
                {
                    // Unread is recomputed on each sync from the last read sequence: after a read
                    // with Seq 2 it is 0, and while read is still 0 it is 1.
                    contact.Unread = ((read > 0) ? 0 : 1);
                    return new OnlineAuthResponse(200, SocialQaJson(new SocialResult
                    {
                        Contacts = new SocialContact[1] { contact },
                        FriendsOnly = true
                    }));
                }
                if (route == "/social/accept")
                {
                    contact.Relation = "accepted";
                    return new OnlineAuthResponse(200, "{}");
                }
                if (route == "/social/block")
                {
                    contact.Relation = "blocked";
                    return new OnlineAuthResponse(200, "{}");
                }
                if (route == "/social/history")
                {
                    // A contact marked blocked through the block route gets a 403 here instead of
                    // the history.
                    if (!(contact.Relation == "blocked"))
                    {
                        return new OnlineAuthResponse(200, SocialQaJson(new SocialResult
                        {
                            Messages = history.ToArray(),
                            CanMessage = true,
                            ReadByPeer = 2L
                        }));
                    }
                    return new OnlineAuthResponse(403, "{\"error\":\"This conversation is unavailable.\"}");
                }
                if (route == "/social/read")
                {
                    // A read call without Seq sets read back to 0, so the next sync reports one
                    // unread message again.
                    read = socialPayload.Seq ?? 0;
                    return new OnlineAuthResponse(200, "{}");
                }
                if (route == "/social/send")
                {
                    // The nonce is recorded before the failure check, so a 503 attempt and its
                    // retry both appear in nonces.
                    nonces.Add(socialPayload.Nonce);
                    // While failed is false, a send sets it and answers 503 without storing the
                    // message, so the send after it succeeds.
                    if (!failed)
                    {
                        failed = true;
                        return new OnlineAuthResponse(503, "{\"error\":\"Temporary test failure.\"}");
                    }
                    // Each stored message gets Seq 2, which equals the ReadByPeer value that the
                    // history route reports.
                    history.Add(new SocialMessage
                    {
                        Seq = 2L,
                        Sender = "Review_01",
                        Text = socialPayload.Text,
                        Utc = DateTime.UtcNow.ToString("o"),
                        Style = socialPayload.Style
                    });
                    return new OnlineAuthResponse(200, "{}");
                }
                return new OnlineAuthResponse(200, "{}");
            }

            /// <summary>
            /// Counts passed conditions in checks and throws with the given name when ok is false.
            /// </summary>
            public void Check(bool ok, string name)
            {
                if (!ok)
                {
                    throw new Exception(name);
                }
                checks++;
            }
        }
    }
}
