/*
 * Click handlers for the social part of Messenger: looking up users and sending friend requests,
 * accepting, declining and unblocking, and a private feedback triage dialog with paging, topic
 * updates, merges, details and attachment saving. Each scope class holds the controls and the
 * owning Messenger that one handler needs. Handlers disable their button, run the blocking
 * owner.social.Call on a thread-pool task, then write the result or the exception message back to
 * a control once the await resumes on the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RalriVo
{
    public sealed partial class Messenger
    {
        private sealed partial class AddFriendScope
        {
            public Messenger owner;
            public TextBox input;
            public TextBlock feedback;
            public Button send;
            public Button lookup;
            public Button message;
            /// <summary>
            /// Set by LookupClick to the id the server returned, which may differ from the typed
            /// text, for example in letter case.
            /// </summary>
            public string foundId;

            public async void SendRequestClick(object sender, RoutedEventArgs e)
            {
                string id = input.Text.Trim();
                // The cached contacts are checked case-insensitively before any network call. Only
                // the accepted, incoming and outgoing relations stop the request; no match or any
                // other relation goes on to the server.
                SocialContact local = owner.socialContacts.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
                if (local != null && (local.Relation == "accepted" || local.Relation == "incoming" || local.Relation == "outgoing"))
                {
                    feedback.Text = local.Relation == "accepted" ? OnlineLabel("Already friends.", "Đã là bạn bè.") : local.Relation == "incoming" ? OnlineLabel("They already invited you. Accept below.", "Bạn đã gửi lời mời cho anh. Bấm Đồng ý bên dưới.") : OnlineLabel("Request already sent. Waiting for acceptance.", "Đã gửi lời mời. Đang chờ đồng ý.");
                    return;
                }
                // Disabled for the whole call so repeated clicks cannot queue duplicate requests;
                // the finally block re-enables it on success and on failure.
                send.IsEnabled = false;
                try
                {
                    await Task.Run(() => owner.social.Call("request", new SocialPayload{ Id = id }));
                    feedback.Text = OnlineLabel("Request saved. They can accept when they sign in.", "Đã lưu lời mời. Bạn có thể đồng ý khi đăng nhập.");
                    // The sync runs only after a successful request so the contact list picks up
                    // the new relation. If the sync throws, its message replaces the success text.
                    await owner.SyncSocialAsync();
                }
                catch (Exception failure) { feedback.Text = failure.Message; }
                finally { send.IsEnabled = true; }
            }

            public async void LookupClick(object sender, RoutedEventArgs e)
            {
                string id = input.Text.Trim();
                lookup.IsEnabled = false;
                try
                {
                    var result = await Task.Run(() => owner.social.Call("lookup", new SocialPayload { Id = id }));
                    // Drops stale results: if the user edited the box while the lookup ran,
                    // foundId and the message button stay as they were.
                    if (input.Text.Trim() == id)
                    {
                        foundId = result.Id;
                        feedback.Text = "@" + foundId + (result.CanMessage ? OnlineLabel(" · PM available", " · Có thể nhắn PM") : OnlineLabel(" · Send a friend request first", " · Gửi lời mời kết bạn trước"));
                        // The message button is shown only when the server reports that messaging
                        // is allowed, and is collapsed otherwise.
                        message.Visibility = result.CanMessage ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
                catch (Exception failure) { feedback.Text = failure.Message; }
                finally { lookup.IsEnabled = true; }
            }

        }

        private sealed class IncomingRequestScope
        {
            public string id;
            public Button decline;
            public Messenger owner;

            public async void DeclineClick(object sender, RoutedEventArgs e)
            {
                decline.IsEnabled = false;
                // The button stays disabled after the await, and the result of SocialAction is not
                // used here.
                await owner.SocialAction("decline", id);
            }

        }

        private sealed class AcceptRequestScope
        {
            /// <summary>
            /// Reuses the incoming request's scope for its id and owner, so accept and decline for
            /// one request act on the same id.
            /// </summary>
            public IncomingRequestScope request;
            public Button accept;

            public async void AcceptClick(object sender, RoutedEventArgs e)
            {
                accept.IsEnabled = false;
                await request.owner.SocialAction("accept", request.id);
            }

        }

        private sealed class BlockedListScope
        {
            public StackPanel panel;
            public Messenger owner;
        }

        private sealed class UnblockScope
        {
            public BlockedListScope blocked;
            public string id;
            public Button button;

            public async void UnblockClick(object sender, RoutedEventArgs e)
            {
                button.IsEnabled = false;
                // The button leaves the blocked list only when SocialAction returns true;
                // otherwise it stays in the list, disabled.
                if (await blocked.owner.SocialAction("unblock", id)) blocked.panel.Children.Remove(button);
            }

        }

        private sealed partial class FeedbackTriageScope
        {
            public Window dialog;
            public ComboBox sort;
            public Button refresh;
            public Button previous;
            public Button next;
            /// <summary>
            /// Start index of the current page. LoadAsync treats pages as 100 topics long.
            /// </summary>
            public int offset;
            public TextBlock hint;
            public ComboBox state;
            public ComboBox severity;
            public DataGrid grid;
            public Func<Task> load;
            public Messenger owner;

            public async Task LoadAsync()
            {
                refresh.IsEnabled = false;
                // The query is built before the call, so the sort and offset in effect at that
                // moment are the ones sent.
                SocialPayload query = new SocialPayload { Sort = (string)sort.SelectedItem, Offset = offset };
                try
                {
                    var result = await Task.Run(() => owner.social.Call("feedback-list", query));
                    grid.ItemsSource = result.Groups;
                    // With offset 100 and Total 250, previous is enabled and next is enabled
                    // because 200 < 250; at offset 200, 300 < 250 fails and next is disabled.
                    previous.IsEnabled = offset > 0; next.IsEnabled = offset + 100 < result.Total;
                    hint.Text = "Private · " + result.Total + " topics · severity first, then " + sort.SelectedItem;
                }
                catch (Exception failure) { hint.Text = failure.Message; }
                finally { refresh.IsEnabled = true; }
            }

            /// <summary>
            /// Goes through the load delegate rather than calling LoadAsync directly, so whatever
            /// was assigned to load is what runs.
            /// </summary>
            public async void RefreshClick(object sender, RoutedEventArgs e) => await load();

            internal sealed class TriageUpdateCall
            {
                public FeedbackTriageScope triage;
                public SocialPayload payload;

                public SocialResult Update()
                {
                    return triage.owner.social.Call("feedback-update", payload);
                }
            }

            internal sealed class TopicMergeCall
            {
                public FeedbackTriageScope triage;
                public SupportGroup[] selected;

                public SocialResult Merge()
                {
                    // Only the first two selected topics are used: the second is merged into the
                    // first. The array needs at least two elements.
                    return triage.owner.social.Call("feedback-merge", new SocialPayload { Group = selected[1].Id, MergeInto = selected[0].Id });
                }
            }

            internal sealed class TopicDetailCall
            {
                public FeedbackTriageScope triage;
                public SupportGroup group;

                public SocialResult Detail()
                {
                    return triage.owner.social.Call("feedback-detail", new SocialPayload { Group = group.Id });
                }
            }

            internal sealed class ReportViewScope
            {
                public Window view;
            }

            internal sealed class AttachmentSaveScope
            {
                public ReportViewScope viewScope;
                public TopicDetailCall detail;
                public FeedbackTriageScope triage;
                public SupportReport report;

                public async void SaveAttachmentClick(object sender, RoutedEventArgs e)
                {
                    try
                    {
                        // The report id is sent as the receipt, together with the group of the
                        // topic detail this report came from.
                        var saveResult = await Task.Run(() => triage.owner.social.Call("feedback-attachment", new SocialPayload { Group = detail.group.Id, Receipt = report.Id }));
                        // If the server returns no attachment, the handler ends without a dialog
                        // or message.
                        if (saveResult.Attachment == null) return;
                        // Path.GetFileName strips any directory parts from the server-supplied
                        // name, so only a bare file name is offered as the default.
                        var save = new Microsoft.Win32.SaveFileDialog { FileName = Path.GetFileName(saveResult.Attachment.Name), Filter = "Attachment|*.png;*.jpg;*.jpeg;*.txt" };
                        // ShowDialog returns a nullable bool, and only true writes the file.
                        // Invalid Base64 data or a write error falls to the catch and shows in the
                        // triage hint.
                        if (save.ShowDialog(viewScope.view) == true) File.WriteAllBytes(save.FileName, Convert.FromBase64String(saveResult.Attachment.Data));
                    }
                    catch (Exception failure) { triage.hint.Text = failure.Message; }
                }
            }
        }
    }
}
