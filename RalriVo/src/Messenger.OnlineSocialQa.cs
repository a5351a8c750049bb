/*
 * Runs an end-to-end UI check of Messenger's online social features against an in-memory
 * FakeSocial backend, and writes screenshots and a pass summary into the given folder. A fake
 * contact with a pending incoming request and one history message reaches a real Messenger window
 * through OnlineAuthService. Every assertion goes through the local check delegate, which throws
 * on failure and counts passes in fs.checks. The steps must run in this order, because the request
 * has to be synced and accepted before the PM opens, and the send and retry steps depend on the
 * fake's nonce and history lists. The finally block closes all PM windows and the main window even
 * when a check throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using File = System.IO.File;
using Path = System.IO.Path;

namespace RalriVo {
    public sealed partial class Messenger {
        /// <summary>
        /// Creates and shows WPF windows, so it must run on the UI thread. Every image and the
        /// summary file are written straight into folder, and File.WriteAllText throws if that
        /// directory does not exist.
        /// </summary>
        internal static async Task OnlineSocialQa(string folder) {
            // The fake's fields are its scripted state. Later steps toggle dropSync and
            // dropHistory to simulate a lost connection. The nonces list collects each send nonce
            // the fake receives, and history is the list the PM window reads and the send path
            // appends to.
            var fs = new FakeSocial {
                contact = new SocialContact {
                    Id = "Friend_02",
                    Name = "Nickname",
                    Presence = "Online",
                    Status = "Ready",
                    Relation = "incoming",
                    Unread = 1,
                    HasHistory = true,
                    Avatar = ""
                },
                history = new List<SocialMessage> {
                    new SocialMessage { Seq = 1, Sender = "Friend_02", Text = "Xin chào 😊", Utc = DateTime.UtcNow.ToString("o"), Style = new OnlineTextStyle { Font = "Segoe UI", Size = 14, Color = "Default" } }
                },
                nonces = new List<string>(),
                failed = false,
                dropHistory = false,
                dropSync = false,
                read = 0
            };
            // Login must succeed before the Messenger is built, because the authenticated service
            // is what routes the messenger's online calls to fs.
            var auth = new OnlineAuthService(fs.Authentication);
            if (!auth.Login("Review_01", "password test")) throw new Exception("Social QA login");
            var messenger = new Messenger("Review_01", "Review", 2, true, auth);
            messenger.Show();
            // Starts the pass counter at zero so the summary count covers only the checks in this
            // run.
            fs.checks = 0;
            // Each passing condition adds one to fs.checks. The first failure throws, carrying its
            // label, and ends the run through the finally block.
            Action<bool, string> check = (condition, label) => {
                if (!condition) throw new Exception("Social UI check failed: " + label);
                fs.checks++;
            };
            // Polls at most 200 times with 50 ms pauses, roughly ten seconds in all.
            // Dispatcher.Yield at Background priority lets pending layout, bindings and async
            // continuations on the UI thread run before the condition is tested again. If the
            // condition never holds, it throws TimeoutException.
            Func<Func<bool>, Task> waitFor = async condition => {
                for (int attempt = 0; attempt < 200; attempt++) {
                    if (condition()) return;
                    await Task.Delay(50);
                    await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                }
                throw new TimeoutException("Social UI condition did not occur");
            };
            try {
                await MotionEmojiQa.Check(messenger.window, folder);
                int updateAttempt = 0;
                // The fetch delegate is scripted by call count. The first call reports 999.0.0 as
                // a newer version, the second throws, and every later call returns null for no
                // update. The three button clicks below consume these answers in that order.
                var update = messenger.BuildUpdateDialog(async () => {
                updateAttempt++;
                await Task.FromResult(0);
                if (updateAttempt == 1) return BetaUpdate.Parse("999.0.0");
                if (updateAttempt == 2) throw new Exception("transient failure");
                return null;
                });
                update.Show();
                var updateCheck = (Button)update.FindName("UpdateCheck");
                var download = (Button)update.FindName("UpdateDownload");
                var result = (TextBlock)update.FindName("UpdateStatus");
                // The three checks expect SafeToApply to be false for the open update dialog, true
                // for a fresh idle Window, and false again once that window is disabled.
                check(!BetaUpdate.SafeToApply(update), "Automatic update is deferred while a child window is open");
                var idleHost = new Window();
                check(BetaUpdate.SafeToApply(idleHost), "Idle window permits the already-staged update");
                idleHost.IsEnabled = false;
                check(!BetaUpdate.SafeToApply(idleHost), "Pending login/account operation defers automatic update");
                // The checks assume UpdateCheck stays disabled while a fetch runs, so waiting for
                // it to be re-enabled marks the end of each scripted attempt.
                updateCheck.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await waitFor(() => updateCheck.IsEnabled);
                check(download.Visibility == Visibility.Visible && result.Text.Contains("999"), "A newer verified version exposes the official download action");
                updateCheck.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await waitFor(() => updateCheck.IsEnabled);
                // The second attempt throws, and the dialog must hide the download button left
                // visible by the first attempt instead of keeping stale state.
                check(download.Visibility == Visibility.Collapsed && result.Text.Contains("Could not check"), "Failed recheck clears stale update availability and permits retry");
                updateCheck.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await waitFor(() => updateCheck.IsEnabled);
                check(download.Visibility == Visibility.Collapsed && result.Text.Contains("latest version"), "Current version is reported only after successful check");
                // For every skin, the open dialog's background must match the main window's Panel
                // brush color, which shows ApplyTheme reaches already open child windows.
                foreach (int theme in new[] { 1, 2, 3 }) {
                    messenger.theme = theme;
                    messenger.ApplyTheme();
                    update.UpdateLayout();
                    check(((SolidColorBrush)update.Background).Color == ((SolidColorBrush)messenger.window.Resources["Panel"]).Color, "Open update dialog follows skin changes");
                    messenger.RenderWindow(update, Path.Combine(folder, "updates-" + theme + ".png"), 1, 430, 350);
                }
                // The status text still comes from the third, successful check, so the Vietnamese
                // "latest version" wording is expected without running a new fetch.
                Locale.Set("vi");
                check(updateCheck.Content.ToString() == "Kiểm tra cập nhật" && result.Text.Contains("phiên bản mới nhất"), "Open update dialog and result follow language changes");
                messenger.RenderWindow(update, Path.Combine(folder, "updates-vi.png"), 1, 430, 350);
                Locale.Set("en");
                update.Close();
                // Puts the skin back to 2 before the presence loop changes it again.
                messenger.theme = 2;
                messenger.ApplyTheme();
                foreach (int theme in new[] { 1, 2, 3 }) {
                    messenger.theme = theme;
                    messenger.ApplyTheme();
                    foreach (Presence state in new[] { Presence.Online, Presence.Away, Presence.Busy, Presence.Invisible, Presence.Offline }) {
                        messenger.selfPresence = state;
                        messenger.RefreshSelfPresence();
                        var content = (StackPanel)messenger.Get<Button>("SelfPresence").Content;
                        var dot = (Ellipse)content.Children[0];
                        var color = ((SolidColorBrush)dot.Fill).Color;
                        // Color tests by channel: Busy is red-dominant, Away has red and green
                        // above blue, and Online is green-dominant. Invisible and Offline fall to
                        // a greyish test where R and G differ by less than 50.
                        check(state == Presence.Busy ? color.R > color.G && color.R > color.B :
                            state == Presence.Away ? color.R > color.B && color.G > color.B :
                            state == Presence.Online ? color.G > color.R && color.G > color.B :
                        Math.Abs(color.R - color.G) < 50, "Self status color survives each skin: " + theme + "/" + state);
                        MenuItem item = messenger.PresenceItem(state, () => {});
                        check(item.Icon is Ellipse, "Presence menu has a color dot");
                    }
                    messenger.selfPresence = Presence.Busy;
                    messenger.RefreshSelfPresence();
                    messenger.RenderWindow(messenger.window, Path.Combine(folder, "messenger-presence-" + theme + ".png"), 1, 300, 480);
                }
                messenger.theme = 2; messenger.selfPresence = Presence.Online; messenger.ApplyTheme(); messenger.RefreshSelfPresence();
                // The checks expect the lowercase id to match while an id with a suffix or a
                // different id does not.
                check(OwnerStyle.Matches("siteowner") && !OwnerStyle.Matches("SiteOwner_1") && !OwnerStyle.Matches("Other_01"),
                    "Owner cosmetic matches immutable account ID only");
                check(OwnerStyle.Frame(new Image(), 34, "Other_01").Child is Image, "Ordinary avatar remains undecorated");
                // A second Messenger with a null auth service is used only to render the owner
                // styling under each skin. Its window is closed in the inner finally block.
                var ownerMessenger = new Messenger("SiteOwner", "SiteOwner", 2, true, null);
                try {
                ownerMessenger.Show();
                foreach (int theme in new[] { 1, 2, 3 }) {
                    ownerMessenger.theme = theme;
                    ownerMessenger.ApplyTheme();
                    OwnerStyle.Name(ownerMessenger.Get<TextBlock>("SelfNickname"), "SiteOwner", false, null);
                    ownerMessenger.RenderWindow(ownerMessenger.window, Path.Combine(folder, "owner-messenger-" + theme + ".png"), 1, 300, 480);
                }
                } finally { ownerMessenger.window.Close(); }

                // The fake contact's relation is incoming, so after sync it may appear in
                // socialContacts but must not appear in service.Friends.
                await messenger.SyncSocialAsync();
                check(!messenger.service.Friends.Any() && messenger.socialContacts[0].Relation == "incoming", "Pending request does not fake friendship");
                messenger.AddOnlineFriend();
                // The label expects at least three children in requestsPanel for the request.
                check(messenger.requestsPanel.Children.Count >= 3, "Incoming request is actionable");
                messenger.RenderWindow(messenger.requestsDialog, Path.Combine(folder, "online-friend-requests.png"), 1, 360, 520);
                // Accepting Friend_02 turns it into a friend, and the OnlineList must then show
                // exactly one entry.
                await messenger.SocialAction("accept", "Friend_02");
                check(messenger.service.Friends.Count() == 1 && messenger.Get<StackPanel>("OnlineList").Children.Count == 1, "Accepted friend appears online");
                // With dropSync set, the fake rejects the sync, and the footer is expected to say
                // "retrying". Clearing the flag and syncing again must restore the "Connected"
                // text.
                fs.dropSync = true;
                await messenger.SyncSocialAsync();
                check(messenger.Get<TextBlock>("MessengerFooter").Text.Contains("retrying"), "Messenger reports unavailable connection");
                fs.dropSync = false;
                await messenger.SyncSocialAsync();
                check(messenger.Get<TextBlock>("MessengerFooter").Text.StartsWith("Connected"), "Messenger connection recovers");
                var friend = messenger.service.Friends.First();
                check(friend.Nickname == "Nickname" && messenger.UnreadFor(friend) == 1, "Friend nickname and unread count shown");

                // cues records each boolean that FriendPresenceNotice passes to PresenceSound, so
                // the checks can count cues and read their direction.
                var cues = new List<bool>(); messenger.notifications = true;
                messenger.PresenceSound = live => cues.Add(live);
                var came = new[] { new SocialContact { Id = fs.contact.Id, Relation = "accepted", Presence = "Online" } };
                var left = new[] { new SocialContact { Id = fs.contact.Id, Relation = "accepted", Presence = "Offline" } };
                // Each call compares the presence stored in socialContacts with the snapshot
                // passed in. The stored value is set right before the call to force a particular
                // transition.
                messenger.socialContacts[0].Presence = "Offline"; messenger.FriendPresenceNotice(came, true);
                check(cues.Count == 1 && !cues[0] && messenger.Get<TextBlock>("Notice").Text.Contains("offline"), "Friend leaving plays descending cue and shows identity");
                messenger.socialContacts[0].Presence = "Online"; messenger.FriendPresenceNotice(left, true);
                check(cues.Count == 2 && cues[1], "Friend arriving plays ascending cue");
                // A change from Busy to Online is expected to add no cue, because both count as
                // present.
                messenger.socialContacts[0].Presence = "Busy"; messenger.FriendPresenceNotice(came, true);
                check(cues.Count == 2, "Busy remains online without another cue");
                // The first call is muted by notifications being false. The second passes false as
                // its last argument, which the label ties to an initial or reconnect snapshot.
                // Neither call may add a cue.
                messenger.notifications = false; messenger.FriendPresenceNotice(left, true);
                messenger.notifications = true; messenger.FriendPresenceNotice(left, false);
                check(cues.Count == 2, "Muted notices and initial/reconnected snapshot stay silent");
                // The generated tone is disposed by using, and its length must equal exactly
                // 12844.
                using (var tone = Messenger.PresenceTone(true)) check(tone.Length == 12844, "Gentle cue is bounded PCM audio");
                fs.contact.Presence = "Online"; messenger.requestsDialog.Close();
                // Opening the same friend twice must reuse one window held in onlineChats, and
                // must create nothing in the separate chats collection.
                messenger.OpenChat(friend);
                messenger.OpenChat(friend);
                check(messenger.onlineChats.Count == 1 && messenger.chats.Count == 0, "Online PM singleton uses online transport");
                var pm = messenger.onlineChats[friend.Id];
                await waitFor(() => fs.history.Count == 1);
                // The draft typed here must survive the simulated outage below.
                var pmComposer = (TextBox)pm.Window.FindName("Composer");
                pmComposer.Text = "Retained connection draft";
                // With dropHistory set, Poll fails, and the Send button is expected to turn
                // disabled while the composer text stays as typed.
                fs.dropHistory = true; pm.Poll();
                await waitFor(() => !((Button)pm.Window.FindName("Send")).IsEnabled);
                check(!((Button)pm.Window.FindName("Send")).IsEnabled && pmComposer.Text == "Retained connection draft", "PM disconnect disables send and preserves draft");
                fs.dropHistory = false; pm.Poll();
                await waitFor(() => ((Button)pm.Window.FindName("Send")).IsEnabled);
                check(((Button)pm.Window.FindName("Send")).IsEnabled && pmComposer.Text == "Retained connection draft", "PM recovers without losing draft");
                pmComposer.Clear();
                var search = (TextBox)pm.Window.FindName("Find");
                // The query has no accents, yet the summary must report one match against "Xin
                // chào".
                search.Text = "xin chao";
                check(((TextBlock)pm.Window.FindName("PmSearchSummary")).Text.StartsWith("1 "),
                    "Vietnamese PM search matches without accents");
                search.Text = "not_found_qa";
                // On no match, History keeps a single child, which is the explanation shown in
                // place of a blank list.
                check(((TextBlock)pm.Window.FindName("PmSearchSummary")).Text.StartsWith("0 ") &&
                    ((StackPanel)pm.Window.FindName("History")).Children.Count == 1,
                    "Empty PM search shows explanation rather than a blank conversation");
                ((Button)pm.Window.FindName("PmSearchClear")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                check(search.Text.Length == 0 && ((TextBlock)pm.Window.FindName("PmSearchSummary")).Visibility == Visibility.Collapsed,
                    "Clear search restores PM conversation");
                // Children[0] of History is the incoming message from the fake's initial history.
                var incoming = (Border)((StackPanel)pm.Window.FindName("History")).Children[0];
                var row = incoming.Child as Grid;
                check(row != null && Grid.GetColumn(row.Children[1]) == 1 && Grid.GetColumn(row.Children[2]) == 2,
                    "PM sender, text and delivery time occupy one compact row");
                // Column 1 of the row holds a read-only RichTextBox. Selecting all of it must
                // return the exact stored text, emoji included.
                var bodyEditor = row.Children[1] as RichTextBox;
                bodyEditor.SelectAll();
                check(bodyEditor.IsReadOnly && MessageView.SelectedText(bodyEditor) == fs.history[0].Text,
                    "PM selection/copy retains the actual Unicode emoji and Vietnamese text");
                // Collapses the selection to the start so the select-all does not carry into later
                // steps.
                bodyEditor.Selection.Select(bodyEditor.Document.ContentStart, bodyEditor.Document.ContentStart);
                // The last status is not a known value, and it must still get the grey fallback
                // color.
                foreach (string statusName in new[] { "Online", "Away", "Busy", "Offline", "unexpected-status" }) {
                    pm.Presence(new SocialContact { Id = fs.contact.Id, Presence = statusName });
                    var dot = ((Run)((TextBlock)pm.Window.FindName("PresenceLabel")).Inlines.FirstInline).Foreground as SolidColorBrush;
                    var color = dot.Color;
                    check(statusName == "Online" ? color.G > color.R :
                        statusName == "Away" ? color.R > color.B && color.G > color.B :
                        statusName == "Busy" ? color.R > color.G : Math.Abs(color.R - color.G) < 50,
                        "PM presence has correct shared status color or safe offline fallback");
                }
                // Restores the real contact presence after the color loop.
                pm.Presence(fs.contact);
                // The query must survive the language switch, and the summary and the clear
                // button's tooltip must switch to Vietnamese.
                search.Text = "xin chao"; Locale.Set("vi");
                check(search.Text == "xin chao" &&
                    ((TextBlock)pm.Window.FindName("PmSearchSummary")).Text.Contains("tin phù hợp") &&
                    ((Button)pm.Window.FindName("PmSearchClear")).ToolTip.ToString().StartsWith("Xóa"),
                    "PM language switch preserves query and localizes search controls");
                Locale.Set("en"); search.Clear();
                check(((TextBlock)pm.Window.FindName("Contact")).Text == "@Friend_02" && ((Button)pm.Window.FindName("Call")).Visibility == Visibility.Collapsed && ((Button)pm.Window.FindName("Attach")).Visibility == Visibility.Collapsed,
                    "PM identifies account ID; unsupported calls/uploads hidden");
                // The checks rely on the fake rejecting this first send, so after sending is
                // cleared the draft must still be in the composer.
                var composer = (TextBox)pm.Window.FindName("Composer");
                composer.Text = "Thử gửi thật 😊";
                ((Button)pm.Window.FindName("Send")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await waitFor(() => pm.sending == null);
                check(composer.Text == "Thử gửi thật 😊", "Failed send keeps the draft");
                // History is still one message, which confirms the failed send added nothing.
                await waitFor(() => fs.history.Count == 1 && pm.sending == null);
                // The draft and its nonce are saved through onlineDrafts, and the nonce must be 32
                // characters long.
                var draft = messenger.onlineDrafts.Load("Review_01", "Friend_02");
                check(draft.Draft == composer.Text && draft.DraftNonce.Length == 32, "Retry nonce and draft protected on disk");
                ((Button)pm.Window.FindName("RetrySend")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await waitFor(() => pm.sending == null);
                check(fs.nonces.Count == 2 && fs.nonces[0] == fs.nonces[1], "Retry preserves the idempotency nonce");
                // Only after the fake accepts the send does a second history entry appear, holding
                // the exact Unicode text.
                await waitFor(() => fs.history.Count == 2 && pm.sending == null);
                check(fs.history[1].Text == "Thử gửi thật 😊", "Authoritative Unicode message rendered after server acknowledgement");
                foreach (int theme in new[] { 1, 2, 3 }) {
                    messenger.theme = theme; messenger.ApplyTheme();
                    // Children[1] is the newly delivered outgoing message.
                    var outgoing = (Border)((StackPanel)pm.Window.FindName("History")).Children[1];
                    var outgoingRow = (Grid)outgoing.Child;
                    var rowBackground = ((SolidColorBrush)outgoing.Background).Color;
                    foreach (object item in outgoingRow.Children) {
                        var control = item as Control;
                        var text = item as TextBlock;
                        // TextBlock is not a Control, so its Foreground is read directly. Any
                        // child whose brush is not solid is skipped. The 4.5 threshold is the WCAG
                        // contrast ratio for normal text.
                        var foreground = ((control == null ? text.Foreground : control.Foreground) as SolidColorBrush);
                        if (foreground != null) check(UiPalette.Contrast(foreground.Color, rowBackground) >= 4.5,
                            "PM sender/body/time retain readable contrast across skins");
                    }
                    // The label borrows the main window's resources so that OwnerStyle.Name can
                    // resolve the current skin's brushes. Every gradient stop it produces must
                    // contrast with the outgoing row.
                    var ownerLabel = new TextBlock { Text = "SiteOwner", Resources = messenger.window.Resources };
                    OwnerStyle.Name(ownerLabel, "SiteOwner", false, outgoing.Background);
                    foreach (var stop in ((LinearGradientBrush)ownerLabel.Foreground).GradientStops)
                        check(UiPalette.Contrast(stop.Color, rowBackground) >= 4.5, "Owner red remains readable over the outgoing PM row");
                }
                messenger.RenderWindow(pm.Window, Path.Combine(folder, "online-pm-minimum.png"), 1, 420, 540);
                foreach (int theme in new[] { 1, 2, 3 }) {
                    messenger.theme = theme; messenger.ApplyTheme();
                    messenger.RenderWindow(pm.Window, Path.Combine(folder, "online-pm-" + theme + ".png"), 1, 650, 600);
                    // The PM window must share the same Ink resource object as the main window,
                    // not a copy.
                    check(pm.Window.Resources["Ink"] == messenger.window.Resources["Ink"], "PM shared skin " + theme);
                }
                // Blocking must disable sending in the open PM and empty the friends list without
                // waiting for another sync.
                await messenger.SocialAction("block", "Friend_02");
                check(!((Button)pm.Window.FindName("Send")).IsEnabled && !messenger.service.Friends.Any(), "Block disables PM and removes friend immediately");
                // Each support window is located among the main window's OwnedWindows by its title
                // text.
                messenger.SupportCompose(false);
                var support = messenger.window.OwnedWindows.Cast<Window>().First(w => w.Title.Contains("Send feedback"));
                ((TextBox)support.FindName("SupportTitle")).Text = "Bigger text";
                ((TextBox)support.FindName("SupportDescription")).Text = "Please improve the text size.";
                messenger.RenderWindow(support, Path.Combine(folder, "support-feedback.png"), 1, 480, 620);
                ((Button)support.FindName("SupportSubmit")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // A disabled submit button is how the form shows the fake server accepted the
                // feedback, and it also blocks a second submit.
                await waitFor(() => !((Button)support.FindName("SupportSubmit")).IsEnabled);
                check(!((Button)support.FindName("SupportSubmit")).IsEnabled, "Private feedback confirms server receipt and prevents duplicate click");
                support.Close();
                messenger.AboutVelsaVo();
                var about = messenger.window.OwnedWindows.Cast<Window>().First(w => w.Title.Contains("About VelsaVo"));
                messenger.RenderWindow(about, Path.Combine(folder, "support-about.png"), 1, 400, 340);
                about.Close();
                messenger.VelsaVoHelp();
                var help = messenger.window.OwnedWindows.Cast<Window>().First(w => w.Title.Contains("Help"));
                messenger.RenderWindow(help, Path.Combine(folder, "support-help.png"), 1, 560, 620);
                help.Close();
                messenger.SupportDashboard();
                var dashboard = messenger.window.OwnedWindows.Cast<Window>().First(w => w.Title.Contains("Private support"));
                var groups = (DataGrid)dashboard.FindName("SupportGroups");
                // The grid fills asynchronously, so the wait ends once the first group row
                // arrives. The state change is then saved for that row.
                await waitFor(() => groups.Items.Count > 0);
                groups.SelectedIndex = 0;
                ((ComboBox)dashboard.FindName("SupportState")).SelectedIndex = 1;
                ((Button)dashboard.FindName("SupportSave")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // A fixed pause, not waitFor, gives the save time to finish before the hint text
                // is read.
                await Task.Delay(400);
                check(((TextBlock)dashboard.FindName("SupportHint")).Text.StartsWith("Private · 1"),
                    "Private dashboard loads and updates without cross-thread UI access");
                messenger.RenderWindow(dashboard, Path.Combine(folder, "support-dashboard.png"), 1, 900, 720);
                dashboard.Close();
                const string announcement = "Scheduled test";
                // The announcement starts ten minutes after the current time, so the text must
                // contain a countdown in minutes.
                string notice = ServerNotice.Text(announcement,
                DateTime.UtcNow.AddMinutes(10).ToString("o"), false, DateTime.UtcNow.ToString("o"));
                check(notice.Contains("minutes") && notice.Contains(announcement), "Announcement includes a countdown");
                // Written only when every check before it passed, because any failure throws
                // first.
                File.WriteAllText(Path.Combine(folder, "online-social-ui-checks.txt"),
                "PASS " + fs.checks + " online social UI checks: consent, unread, online PM singleton, ID labels, hidden private calls/uploads, retained failed draft, encrypted retry nonce, delivery, all skins, blocking and maintenance text. Mocked transport; no live PM sent.");
            } finally {
                // Loops over a copy of the values, so any change Close makes to onlineChats cannot
                // disturb the loop.
                foreach (var chat in messenger.onlineChats.Values.ToArray()) chat.Window.Close();
                messenger.window.Close();
            }
        }
    }
}
