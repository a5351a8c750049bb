/*
 * Simulates the sign-in and social server in memory and supplies probes that read the resulting
 * window state. HandleRequest answers each route with fixed JSON, while the sync, accept, block,
 * read and send routes change shared fields (contact, read, history, nonces, failed), so later
 * calls see the effects of earlier ones. SocialQaProbe offers an update-version source that yields
 * a newer version, then a network failure, then the current version, plus true/false checks over
 * named controls. WaitForSocialUi polls such a check until it holds or a deadline passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using Microsoft.Win32;

namespace RalriVo
{
    public sealed partial class Messenger
    {
        private sealed partial class SocialQaBackend
        {
            /// <summary>
            /// Login is answered before the body is parsed, so its json is never read. Every other
            /// route first deserializes json into SocialPayload, so malformed input throws here
            /// even on routes that ignore the payload. The token argument plays no part in any
            /// response.
            /// </summary>
            public OnlineAuthResponse HandleRequest(string route, string json, string token)
            {
                if (route == "/auth/login")
                    return new OnlineAuthResponse(200, "{\"accessToken\":\"test-access-token-that-is-long\",\"refreshToken\":\"test-refresh\",\"expiresIn\":3600,\"id\":\"Review_01\",\"nickname\":\"Review\"}");
                SocialPayload a;
                using (var paste = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    a = (SocialPayload)new DataContractJsonSerializer(typeof(SocialPayload)).ReadObject(paste);
                if (route == "/social/feedback-list")
                    return new OnlineAuthResponse(200, SocialQaJson(new SocialResult
                    {
                        Total = 1,
                        Groups = new[]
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
                if (route == "/social/feedback-update")
                    return new OnlineAuthResponse(200, "{}");
                if (route == "/social/feedback-submit")
                    return new OnlineAuthResponse(200, "{\"receipt\":\"test-private-receipt\"}");
                // The drop flags are tested before the normal sync and history branches, so while
                // a flag is set that route returns 503 whatever the contact's state.
                if (route == "/social/sync" && dropSync)
                    return new OnlineAuthResponse(503, "{}");
                if (route == "/social/history" && dropHistory)
                    return new OnlineAuthResponse(503, "{}");
                if (route == "/social/sync")
                {
                    // A stored read marker above zero clears the unread count. For example, after
                    // /social/read with Seq 2, read is 2 and the next sync reports Unread 0.
                    // Without that call, read stays 0 and sync reports Unread 1.
                    contact.Unread = read > 0 ? 0 : 1;
                    return new OnlineAuthResponse(200, SocialQaJson(new SocialResult
                    {
                        Contacts = new[] { contact },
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
                    // After /social/block, history returns 403 until /social/accept sets the
                    // relation back to accepted.
                    if (contact.Relation == "blocked")
                        return new OnlineAuthResponse(403, "{\"error\":\"This conversation is unavailable.\"}");
                    return new OnlineAuthResponse(200, SocialQaJson(new SocialResult
                    {
                        Messages = history.ToArray(),
                        CanMessage = true,
                        ReadByPeer = 2
                    }));
                }
                if (route == "/social/read")
                {
                    // A missing Seq is stored as 0, which makes the next sync report one unread
                    // message again.
                    read = a.Seq ?? 0;
                    return new OnlineAuthResponse(200, "{}");
                }
                if (route == "/social/send")
                {
                    // The nonce is recorded before the failure check, so the list holds one entry
                    // for every send attempt, including the rejected one.
                    nonces.Add(a.Nonce);
                    // Only the first send while failed is false returns 503, and it sets the flag.
                    // Each later send is appended to history with Seq 2.
                    if (!failed)
                    {
                        failed = true;
                        return new OnlineAuthResponse(503, "{\"error\":\"Temporary test failure.\"}");
                    }
                    history.Add(new SocialMessage
                    {
                        Seq = 2,
                        Sender = "Review_01",
                        Text = a.Text,
                        Utc = DateTime.UtcNow.ToString("o"),
                        Style = a.Style
                    });
                    return new OnlineAuthResponse(200, "{}");
                }
                return new OnlineAuthResponse(200, "{}");
            }
            /// <summary>
            /// When ok is false this throws with name as the message, so the first failing check
            /// aborts the run. The checks counter counts only checks that passed.
            /// </summary>
            public void Check(bool ok, string name)
            {
                if (!ok)
                    throw new Exception(name);
                checks++;
            }
        }

        private sealed class SocialQaProbe
        {
            public SocialQaBackend backend;
            public int updateAttempt;
            public Button updateCheck;
            public List<bool> cues;
            public OnlinePrivateChat chat;
            public TextBox composer;
            public Window support;
            public DataGrid groups;
            /// <summary>
            /// Each call advances updateAttempt. Call 1 returns 0.9.0.999. Call 2 throws
            /// IOException directly instead of returning a faulted task. Call 3 and every later
            /// call return this assembly's own version.
            /// </summary>
            public Task<Version> NextUpdateVersion()
            {
                updateAttempt++;
                if (updateAttempt == 2)
                    throw new IOException("Synthetic network failure");
                return Task.FromResult(updateAttempt == 1 ? new Version(0, 9, 0, 999) : typeof(Messenger).Assembly.GetName().Version);
            }
            /// <summary>
            /// These three methods read the same IsEnabled flag and differ only in which update
            /// phase the caller names.
            /// </summary>
            public bool UpdateCheckReadyAfterNewVersion() { return updateCheck.IsEnabled; }
            public bool UpdateCheckReadyAfterFailure() { return updateCheck.IsEnabled; }
            public bool UpdateCheckReadyAfterCurrent() { return updateCheck.IsEnabled; }
            public void RecordCue(bool online) { cues.Add(online); }
            public bool SendEnabled()
            {
                // FindName returns null for an element name the window lacks, and the property
                // access then throws.
                return ((Button)chat.Window.FindName("Send")).IsEnabled;
            }
            public bool FooterShowsRetrying()
            {
                return ((TextBlock)chat.Window.FindName("ChatFooter")).Text.Contains("retrying");
            }
            public bool FooterShowsConnected()
            {
                return ((TextBlock)chat.Window.FindName("ChatFooter")).Text.StartsWith("Connected");
            }
            public bool RetryVisible()
            {
                return ((Button)chat.Window.FindName("RetrySend")).Visibility == Visibility.Visible;
            }
            public bool ComposerEditable()
            {
                return !composer.IsReadOnly;
            }
            public bool ComposerCleared()
            {
                // Cleared means the text is empty and the box is editable again. ComposerEditable
                // ignores the text.
                return composer.Text.Length == 0 && !composer.IsReadOnly;
            }
            public bool HistoryHasTwoMessages()
            {
                // The check holds only when there are exactly two children.
                return ((StackPanel)chat.Window.FindName("History")).Children.Count == 2;
            }
            public bool SupportShowsReceipt()
            {
                return ((TextBlock)support.FindName("SupportStatus")).Text.Contains("test-private-receipt");
            }
            public bool GroupsLoaded()
            {
                // Matches the single group that the feedback-list route returns.
                return groups.Items.Count == 1;
            }
        }

        private static async Task WaitForSocialUi(Func<bool> condition)
        {
            // The condition is tested before each delay, so a condition that is already true
            // returns without awaiting. Otherwise it is rechecked about every 20 ms, and the
            // method throws once about seven seconds of UTC clock time have passed.
            DateTime deadline = DateTime.UtcNow.AddSeconds(7);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new Exception("Social UI timeout");
                await Task.Delay(20);
            }
        }
    }
}
