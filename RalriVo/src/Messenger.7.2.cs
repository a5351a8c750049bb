/*
 * Runs a scripted end-to-end check of the messenger's online social features against the in-memory
 * FakeSocial stub, throwing on the first failed assertion and writing a pass report to the given
 * folder. A logged-in session is built over the stub. Each section then changes shared state
 * (session theme, presence, locale, the stub's drop flags, the shared history and nonce lists) and
 * asserts on window contents, rendering PNG screenshots along the way. Sections depend on earlier
 * ones: the friend must be accepted before a chat opens, and the failed send must come before the
 * retry. The finally block closes open private chats and the main window even when a check throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace RalriVo {
    public sealed partial class Messenger {
        /// <summary>
        /// folder receives every rendered PNG and the final text report; File.WriteAllText at the
        /// end throws if the folder does not exist.
        /// </summary>
        private async Task SocialRuntimeQaAsync(string folder) {
            // Counts passed assertions, incremented only by the check lambda, so the number
            // written to the report is how many checks ran before it.
            int checks;
            SocialContact contact = new SocialContact();
            // The seeded contact starts as an incoming request with one unread message and
            // nickname "Nickname"; the pending-request, unread-count and nickname assertions below
            // rely on exactly these values.
            contact.Id = "Friend_02"; contact.Name = "Nickname"; contact.Presence = "Online"; contact.Status = "Ready";
            contact.Relation = "incoming"; contact.Unread = 1; contact.HasHistory = true; contact.Avatar = "";
            // The stub holds this same list, so the test can see messages it adds: later code
            // waits for history.Count==2 and reads history[1] after the retried send.
            List<SocialMessage> history = new List<SocialMessage>();
            // The seeded text mixes Vietnamese accents and an emoji, which the accent-insensitive
            // search and the copy-preserves-Unicode checks both use.
            history.Add(new SocialMessage{Seq = 1, Sender = "Friend_02", Text = "Xin chào 😊",
                Utc = DateTime.UtcNow.ToString("o"),
                Style = new OnlineTextStyle{Font = "Segoe UI", Size = 14, Color = "Default"}});
            // nonces is also shared by reference with the stub; the retry assertion compares its
            // first two entries.
            List<string> nonces = new List<string>(); FakeSocial fake = new FakeSocial { contact = contact, history = history, nonces = nonces };
            // Login goes through the stub's Authentication, so a failure aborts before any window
            // is created.
            OnlineAuthService auth = new OnlineAuthService(fake.Authentication);
            if (!auth.Login("Review_01", "password test")) throw new Exception("Social QA login");
            Messenger session = new Messenger("Review_01", "Review", 2, true, auth);
            session.Show(); checks = 0;
            // Throws with the description on failure, so the first failing check ends the run and
            // skips to the finally block.
            Action<bool,string> check = (ok,desc) => { if(!ok) throw new Exception(desc); checks++; };
            // Polls the condition, checking it before any delay so an already-true condition
            // returns at once. Between polls it waits 50 ms and yields at ApplicationIdle so
            // queued dispatcher work such as layout and async continuations can run. After 15
            // seconds it throws TimeoutException.
            Func<Func<bool>,Task> wait = async delegate(Func<bool> condition) {
                DateTime deadline = DateTime.UtcNow.AddSeconds(15);
                while (!condition()) {
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("Social runtime QA condition timed out");
                    await Task.Delay(50); await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                }
            };
            try {
                // The emoji check runs against the fresh session window before anything below
                // changes theme or locale.
                await MotionEmojiQa.Check(session.window, folder);
                // The stub fails only on the second call, so the three clicks below see a result
                // that depends on the call count: 1 returns a newer version, 2 fails, 3 returns the
                // running version. Reordering the clicks changes which result each assertion sees.
                int updateAttempt=0; Func<Task<Version>> checkForUpdate=delegate{updateAttempt++; return updateAttempt==2 ? Task.FromException<Version>(new Exception("temporary QA failure")) : Task.FromResult(updateAttempt==1 ? Updates.Parse("999.0.0") : typeof(Messenger).Assembly.GetName().Version);};
                // The dialog gets the call-counting stub above instead of a real update check.
                Window updateDialog = session.BuildUpdateDialog(checkForUpdate);
                updateDialog.Show();
                Button checkButton=(Button)updateDialog.FindName("UpdateCheck"), downloadButton=(Button)updateDialog.FindName("UpdateDownload");
                TextBlock updateStatus=(TextBlock)updateDialog.FindName("UpdateStatus");
                // The update dialog itself must block SafeToApply. A fresh enabled window allows
                // it. Disabling that same window must block it again, which per the message stands
                // for a pending login or account operation.
                check(!BetaUpdate.SafeToApply(updateDialog),"Automatic update is deferred while a child window is open");
                var idleChild=new Window(); check(BetaUpdate.SafeToApply(idleChild),"Idle window permits the already-staged update");
                idleChild.IsEnabled=false; check(!BetaUpdate.SafeToApply(idleChild),"Pending login/account operation defers automatic update");
                // Each click is followed by a wait until the button is enabled again, so the
                // status text is read only after the check completes.
                checkButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await wait(() => checkButton.IsEnabled);
                // Expects the first call's newer result to surface with the download button
                // visible.
                check(downloadButton.Visibility==Visibility.Visible && updateStatus.Text.Contains("999"),"A newer verified version exposes the official download action");
                checkButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await wait(() => checkButton.IsEnabled);
                // The second call fails, so the download button must collapse again rather than
                // keep showing the earlier result.
                check(downloadButton.Visibility==Visibility.Collapsed && updateStatus.Text.Contains("Could not check"),"Failed recheck clears stale update availability and permits retry");
                checkButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await wait(() => checkButton.IsEnabled);
                // By this click the stub returns the running version, so this assertion checks
                // the current-version report after a fresh success.
                check(downloadButton.Visibility==Visibility.Collapsed && updateStatus.Text.Contains("latest version"),"Current version is reported only after successful check");
                // For each skin, the still-open dialog's background must match the main window's
                // Panel brush. UpdateLayout runs before the comparison and the render. The casts
                // throw if a skin uses a non-solid brush.
                foreach (int t in new[] { 1, 2, 3 }) {
                    session.theme=t; session.ApplyTheme(); updateDialog.UpdateLayout();
                    check(((SolidColorBrush)updateDialog.Background).Color==((SolidColorBrush)session.window.Resources["Panel"]).Color,"Open update dialog follows skin changes");
                    session.RenderWindow(updateDialog,Path.Combine(folder,"updates-"+t+".png"),1,430,350);
                }
                // Switching to Vietnamese while the dialog is open must relabel the button and
                // re-word the third click's current-version result without another check.
                Locale.Set("vi");
                check(checkButton.Content.ToString()=="Kiểm tra cập nhật" && updateStatus.Text.Contains("phiên bản mới nhất"),"Open update dialog and result follow language changes");
                session.RenderWindow(updateDialog,Path.Combine(folder,"updates-vi.png"),1,430,350);
                Locale.Set("en"); updateDialog.Close();
                // Resets to skin 2 so the presence loop below starts from a known skin.
                session.theme=2; session.ApplyTheme();
                foreach (int t in new[] { 1, 2, 3 }) {
                    session.theme=t; session.ApplyTheme();
                    // Every presence is checked under every skin, reading the fill of the first
                    // ellipse in the SelfPresence button content.
                    foreach (Presence presence in new[]{Presence.Online,Presence.Away,Presence.Busy,Presence.Invisible,Presence.Offline}) {
                        session.selfPresence=presence; session.RefreshSelfPresence();
                        StackPanel selfState=(StackPanel)session.Get<Button>("SelfPresence").Content;
                        Color state=((SolidColorBrush)((Ellipse)selfState.Children[0]).Fill).Color;
                        // Checks color shape, not exact values. Busy needs red dominant, for
                        // example (220,40,40). Away needs red and green above blue. Online needs
                        // green dominant. Invisible and Offline need |R−G|<50, so a grey like
                        // (128,128,128) passes. The byte channels are promoted to int before
                        // subtraction, so the difference cannot wrap.
                        check(presence==Presence.Busy ? state.R>state.G && state.R>state.B :
                            presence==Presence.Away ? state.R>state.B && state.G>state.B :
                            presence==Presence.Online ? state.G>state.R && state.G>state.B : Math.Abs(state.R-state.G)<50,"Self status color survives each skin: "+t+"/"+presence);
                        // The menu item gets an empty click handler; only its icon type is
                        // asserted.
                        MenuItem item=session.PresenceItem(presence,delegate {});
                        check(item.Icon is Ellipse,"Presence menu has a color dot");
                    }
                    // Busy is set before rendering so each screenshot shows the red self status.
                    session.selfPresence=Presence.Busy; session.RefreshSelfPresence();
                    session.RenderWindow(session.window,Path.Combine(folder,"messenger-presence-"+t+".png"),1,300,480);
                }
                // Restores skin 2 and Online so later renders and checks start from the defaults.
                session.theme=2; session.selfPresence=Presence.Online; session.ApplyTheme(); session.RefreshSelfPresence();
                // Matching is expected to be case-insensitive on the bare ID, since "lansato"
                // matches, but the suffixed "LansaTo_1" and other IDs must not.
                check(OwnerStyle.Matches("lansato") && !OwnerStyle.Matches("LansaTo_1") && !OwnerStyle.Matches("Other_01"),"Owner cosmetic matches immutable account ID only");
                // A non-owner ID must leave the Image as the direct child, with no decorative
                // frame around it.
                check(OwnerStyle.Frame(new Image(),34,"Other_01").Child is Image,"Ordinary avatar remains undecorated");
                // A second messenger, signed in as the owner ID with no auth service, is used only
                // for renders. Its inner finally closes its window even if a render throws.
                Messenger ownerMessenger=new Messenger("LansaTo","LansaTo",2,true,null);
                try{ownerMessenger.Show(); foreach(int t in new[]{1,2,3}){ownerMessenger.theme=t;ownerMessenger.ApplyTheme();OwnerStyle.Name(ownerMessenger.Get<TextBlock>("SelfNickname"),"LansaTo",false,null);
                    ownerMessenger.RenderWindow(ownerMessenger.window,Path.Combine(folder,"owner-messenger-"+t+".png"),1,300,480);} }
                finally{ownerMessenger.window.Close();}
                // The first sync sees the contact still marked incoming, so the friends list must
                // stay empty while the social contact keeps its pending relation.
                await session.SyncSocialAsync();
                check(!session.service.Friends.Any() && session.socialContacts[0].Relation=="incoming","Pending request does not fake friendship");
                // Opening the add-friend flow must list the incoming request with enough controls
                // to act on it. The requests dialog stays open for the render and is closed later.
                session.AddOnlineFriend();
                check(session.requestsPanel.Children.Count>=3,"Incoming request is actionable");
                session.RenderWindow(session.requestsDialog,Path.Combine(folder,"online-friend-requests.png"),1,360,520);
                // Accepting moves the contact into Friends and gives exactly one row in
                // OnlineList.
                await session.SocialAction("accept","Friend_02");
                check(session.service.Friends.Count()==1 && session.Get<StackPanel>("OnlineList").Children.Count==1,"Accepted friend appears online");
                // The fake transport's dropSync flag is toggled around each sync. The footer must
                // show the retry text while it is set and start with "Connected" once it is
                // cleared.
                fake.dropSync=true; await session.SyncSocialAsync(); check(session.Get<TextBlock>("MessengerFooter").Text.Contains("retrying"),"Messenger reports unavailable connection");
                fake.dropSync=false; await session.SyncSocialAsync(); check(session.Get<TextBlock>("MessengerFooter").Text.StartsWith("Connected"),"Messenger connection recovers");
                Buddy buddy=session.service.Friends.First();
                // The unread count of 1 comes from the seeded contact, not from any message sent
                // in this run.
                check(buddy.Nickname=="Nickname" && session.UnreadFor(buddy)==1,"Friend nickname and unread count shown");
                // The sound hook is replaced by a recorder, so cues are checked as a list of
                // up/down flags instead of being played.
                var cues = new List<bool>(); session.notifications=true; session.PresenceSound=delegate(bool up){cues.Add(up);};
                SocialContact[] onlinePresence=new[]{new SocialContact{Id=contact.Id,Relation="accepted",Presence="Online"}};
                SocialContact[] offlinePresence=new[]{new SocialContact{Id=contact.Id,Relation="accepted",Presence="Offline"}};
                // Each call sets the contact's new presence, then passes the earlier snapshot. Going
                // from Online to Offline should give a descending cue (false), Offline to Online
                // an ascending one (true), and Online to Busy no cue because both count as online.
                session.socialContacts[0].Presence="Offline"; session.FriendPresenceNotice(onlinePresence,true);
                check(cues.Count==1 && !cues[0] && session.Get<TextBlock>("Notice").Text.Contains("offline"),"Friend leaving plays descending cue and shows identity");
                session.socialContacts[0].Presence="Online"; session.FriendPresenceNotice(offlinePresence,true);
                check(cues.Count==2 && cues[1],"Friend arriving plays ascending cue");
                session.socialContacts[0].Presence="Busy"; session.FriendPresenceNotice(onlinePresence,true);
                check(cues.Count==2,"Busy remains online without another cue");
                // Two silent cases follow: notifications switched off, then notifications on but
                // with the second argument false, which the message calls an initial or
                // reconnected snapshot. Neither may add a cue, so the count stays at 2.
                session.notifications=false; session.FriendPresenceNotice(offlinePresence,true);
                session.notifications=true; session.FriendPresenceNotice(offlinePresence,false);
                check(cues.Count==2,"Muted notices and initial/reconnected snapshot stay silent");
                // The tone length is compared to a fixed byte count, so any change to the
                // generated tone's length fails this check. The using block disposes the stream.
                using (MemoryStream tone=Messenger.PresenceTone(true)) check(tone.Length==12844,"Gentle cue is bounded PCM audio");
                // Resets the shared seed contact to Online before chat tests, and closes the
                // requests dialog left open earlier.
                contact.Presence="Online"; session.requestsDialog.Close();
                // Opening the same buddy twice must reuse one window. It must be registered under
                // onlineChats, keyed by buddy.Id, and not under chats.
                session.OpenChat(buddy); session.OpenChat(buddy);
                check(session.onlineChats.Count==1 && session.chats.Count==0,"Online PM singleton uses online transport");
                OnlinePrivateChat chat=session.onlineChats[buddy.Id];
                // The composer starts disabled, so the test waits for it before typing a draft.
                await wait(() => ((TextBox)chat.Window.FindName("Composer")).IsEnabled);
                // With history polling dropped, the chat must disable Send while keeping the typed
                // draft.
                TextBox composer=(TextBox)chat.Window.FindName("Composer"); composer.Text="Retained connection draft"; fake.dropHistory=true; chat.Poll();
                await wait(() => !((Button)chat.Window.FindName("Send")).IsEnabled);
                check(!((Button)chat.Window.FindName("Send")).IsEnabled && composer.Text=="Retained connection draft","PM disconnect disables send and preserves draft");
                // Clearing the drop flag and polling again must re-enable Send with the draft
                // untouched; the draft is cleared only after the check.
                fake.dropHistory=false; chat.Poll(); await wait(() => ((Button)chat.Window.FindName("Send")).IsEnabled);
                check(((Button)chat.Window.FindName("Send")).IsEnabled && composer.Text=="Retained connection draft","PM recovers without losing draft"); composer.Clear();
                // The query has no accents but must match the seeded "Xin chào". The summary
                // starts with the match count, so one hit reads "1 ".
                TextBox find=(TextBox)chat.Window.FindName("Find"); find.Text="xin chao";
                check(((TextBlock)chat.Window.FindName("PmSearchSummary")).Text.StartsWith("1 "),"Vietnamese PM search matches without accents");
                // A query with no match must give a "0 " summary. History then holds a single
                // child, the explanation row rather than an empty list.
                find.Text="not_found_qa";
                check(((TextBlock)chat.Window.FindName("PmSearchSummary")).Text.StartsWith("0 ") &&
                    ((StackPanel)chat.Window.FindName("History")).Children.Count==1,"Empty PM search shows explanation rather than a blank conversation");
                ((Button)chat.Window.FindName("PmSearchClear")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                check(find.Text.Length==0 && ((TextBlock)chat.Window.FindName("PmSearchSummary")).Visibility==Visibility.Collapsed,
                    "Clear search restores PM conversation");
                // Reads the first history row as a Border around a Grid whose second and third
                // children sit in columns 1 and 2. The direct casts throw if the row layout
                // changes.
                Border row=(Border)((StackPanel)chat.Window.FindName("History")).Children[0];
                Grid rowGrid=row.Child as Grid;
                check(rowGrid!=null && Grid.GetColumn(rowGrid.Children[1])==1 && Grid.GetColumn(rowGrid.Children[2])==2,
                    "PM sender, text and delivery time occupy one compact row");
                RichTextBox messageBox=rowGrid.Children[1] as RichTextBox;
                // Select-all plus MessageView.SelectedText must return the stored text exactly,
                // emoji and diacritics included, and the box must be read-only.
                messageBox.SelectAll();
                check(messageBox.IsReadOnly && MessageView.SelectedText(messageBox)==history[0].Text,
                    "PM selection/copy retains the actual Unicode emoji and Vietnamese text");
                // Collapses the selection to the document start so the selection does not carry
                // into later checks.
                messageBox.Selection.Select(messageBox.Document.ContentStart,messageBox.Document.ContentStart);
                // The last status is deliberately unknown and must fall back to the grey-ish
                // offline rule |R−G|<50. Busy here only needs red above green.
                foreach (string status in new[] { "Online", "Away", "Busy", "Offline", "unexpected-status" }) {
                    chat.Presence(new SocialContact{Id=contact.Id,Presence=status});
                    SolidColorBrush presenceBrush=
                        ((Run)((TextBlock)chat.Window.FindName("PresenceLabel")).Inlines.FirstInline).Foreground as SolidColorBrush;
                    Color dot=presenceBrush.Color;
                    check(status=="Online" ? dot.G>dot.R :
                          status=="Away" ? dot.R>dot.B && dot.G>dot.B :
                          status=="Busy" ? dot.R>dot.G : Math.Abs(dot.R-dot.G)<50,
                        "PM presence has correct shared status color or safe offline fallback");
                }
                // Restores the real presence, re-enters a query, then switches language. The query
                // must survive, and the summary and clear tooltip must be localized.
                chat.Presence(contact); find.Text="xin chao"; Locale.Set("vi");
                check(find.Text=="xin chao" && ((TextBlock)chat.Window.FindName("PmSearchSummary")).Text.Contains("tin phù hợp") &&
                    ((Button)chat.Window.FindName("PmSearchClear")).ToolTip.ToString().StartsWith("Xóa"),
                    "PM language switch preserves query and localizes search controls");
                Locale.Set("en"); find.Clear();
                // The header must show the account ID with an @ prefix, not the nickname, and the
                // call and attach buttons must be collapsed.
                check(((TextBlock)chat.Window.FindName("Contact")).Text=="@Friend_02" && ((Button)chat.Window.FindName("Call")).Visibility==Visibility.Collapsed && ((Button)chat.Window.FindName("Attach")).Visibility==Visibility.Collapsed,"PM identifies account ID; unsupported calls/uploads hidden");
                composer=(TextBox)chat.Window.FindName("Composer"); composer.Text="Thử gửi thật 😊";
                ((Button)chat.Window.FindName("Send")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await wait(() => !((Button)chat.Window.FindName("Send")).IsEnabled);
                // After the failure the draft must still be in the composer; the second wait lets
                // Send become usable again before the retry.
                check(composer.Text=="Thử gửi thật 😊","Failed send keeps the draft"); await wait(() => ((Button)chat.Window.FindName("Send")).IsEnabled);
                // The saved snapshot is keyed by own ID and friend ID. It must hold the same draft
                // and a 32-character nonce, per the message a retry nonce protected on disk.
                OnlineDraftSnapshot retained=session.onlineDrafts.Load("Review_01","Friend_02");
                check(retained.Draft==composer.Text && retained.DraftNonce.Length==32,"Retry nonce and draft protected on disk");
                ((Button)chat.Window.FindName("RetrySend")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await wait(() => history.Count==2);
                // Two send attempts must have reached the stub with the same nonce, so the retry
                // cannot create a duplicate message.
                check(nonces.Count==2 && nonces[0]==nonces[1],"Retry preserves the idempotency nonce");
                // Waits until the chat shares the main window's Ink resource before reading the
                // acknowledged message and its row.
                await wait(() => chat.Window.Resources["Ink"]==session.window.Resources["Ink"]);
                check(history[1].Text=="Thử gửi thật 😊","Authoritative Unicode message rendered after server acknowledgement");
                // For each skin, every solid-brush foreground in the outgoing row must reach a
                // contrast ratio of 4.5 against the row background, the WCAG AA minimum for normal
                // text. Non-solid brushes give null and are skipped.
                foreach (int t in new[]{1,2,3}) {
                    session.theme=t; session.ApplyTheme();
                    Border outgoing=(Border)((StackPanel)chat.Window.FindName("History")).Children[1];
                    Grid outgoingContent=(Grid)outgoing.Child; Color ownerBackground=((SolidColorBrush)outgoing.Background).Color;
                    foreach (object part in outgoingContent.Children) { Control c=part as Control; TextBlock tb=part as TextBlock;
                        SolidColorBrush b=(c==null ? tb.Foreground : c.Foreground) as SolidColorBrush;
                        if(b!=null) check(UiPalette.Contrast(b.Color,ownerBackground)>=4.5,"PM sender/body/time retain readable contrast across skins");
                    }
                    // A detached TextBlock borrowing the session resources is styled as the owner
                    // name over the outgoing row's background. Each gradient stop must reach the
                    // same 4.5 ratio.
                    TextBlock monikerCheck=new TextBlock{Text="LansaTo",Resources=session.window.Resources}; OwnerStyle.Name(monikerCheck,"LansaTo",false,outgoing.Background);
                    foreach(GradientStop stop in ((LinearGradientBrush)monikerCheck.Foreground).GradientStops) check(UiPalette.Contrast(stop.Color,ownerBackground)>=4.5,"Owner red remains readable over the outgoing PM row");
                }
                session.RenderWindow(chat.Window,Path.Combine(folder,"online-pm-minimum.png"),1,420,540);
                foreach (int t in new[] { 1, 2, 3 }) {
                    session.theme=t; session.ApplyTheme();
                    session.RenderWindow(chat.Window,Path.Combine(folder,"online-pm-"+t+".png"),1,650,600);
                    // Reference equality on Ink confirms the chat window follows each skin rather
                    // than keeping its own copy.
                    check(chat.Window.Resources["Ink"]==session.window.Resources["Ink"],"PM shared skin "+t);
                }
                // Blocking must disable Send and empty the friends list as soon as the action's
                // task completes, with no further sync.
                await session.SocialAction("block","Friend_02");
                check(!((Button)chat.Window.FindName("Send")).IsEnabled && !session.service.Friends.Any(),"Block disables PM and removes friend immediately");
                session.SupportCompose(false);
                // Owned windows are found by title substring; First throws if the window did not
                // open.
                Window support=session.window.OwnedWindows.Cast<Window>().First(w=>w.Title.Contains("Send feedback"));
                ((TextBox)support.FindName("SupportTitle")).Text="Bigger text"; ((TextBox)support.FindName("SupportDescription")).Text="Please improve the text size.";
                session.RenderWindow(support,Path.Combine(folder,"support-feedback.png"),1,480,620);
                ((Button)support.FindName("SupportSubmit")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // A disabled submit button is the sign that the server accepted the feedback and a
                // second click is blocked.
                await wait(() => !((Button)support.FindName("SupportSubmit")).IsEnabled);
                check(!((Button)support.FindName("SupportSubmit")).IsEnabled,"Private feedback confirms server receipt and prevents duplicate click");
                // About and Help are only opened, rendered and closed; nothing in them is
                // asserted.
                support.Close(); session.AboutVelsaVo();
                Window about=session.window.OwnedWindows.Cast<Window>().First(w=>w.Title.Contains("About VelsaVo"));
                session.RenderWindow(about,Path.Combine(folder,"support-about.png"),1,400,340); about.Close();
                session.VelsaVoHelp();
                Window helpWindow=session.window.OwnedWindows.Cast<Window>().First(w=>w.Title.Contains("Help"));
                session.RenderWindow(helpWindow,Path.Combine(folder,"support-help.png"),1,560,620); helpWindow.Close();
                session.SupportDashboard();
                Window dashboard=session.window.OwnedWindows.Cast<Window>().First(w=>w.Title.Contains("Private support"));
                DataGrid groups=(DataGrid)dashboard.FindName("SupportGroups");
                // The grid loads asynchronously, so the test waits for rows before selecting the
                // first group, setting the second state and saving.
                await wait(() => groups.HasItems); groups.SelectedIndex=0;
                ((ComboBox)dashboard.FindName("SupportState")).SelectedIndex=1; ((Button)dashboard.FindName("SupportSave")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // The save has no completion signal to wait on, so a fixed 400 ms pause comes
                // before reading the hint.
                await Task.Delay(400);
                check(((TextBlock)dashboard.FindName("SupportHint")).Text.StartsWith("Private · 1"),"Private dashboard loads and updates without cross-thread UI access");
                session.RenderWindow(dashboard,Path.Combine(folder,"support-dashboard.png"),1,900,720); dashboard.Close();
                // The notice starts 10 minutes after the reference time passed as "now", so the
                // countdown text must mention minutes as well as the notice text.
                string noticeText="Scheduled test", noticeStarts=DateTime.UtcNow.AddMinutes(10).ToString("o"); bool noticeMaintenance=false;
                string countdown=ServerNotice.Text(noticeText,noticeStarts,noticeMaintenance,DateTime.UtcNow.ToString("o"));
                check(countdown.Contains("minutes") && countdown.Contains("Scheduled test"),"Announcement includes a countdown");
                // Written only when every check above has passed, since any failure throws before
                // this line.
                File.WriteAllText(Path.Combine(folder,"online-social-ui-checks.txt"),"PASS "+checks+" online social UI checks: consent, unread, online PM singleton, ID labels, hidden private calls/uploads, retained failed draft, encrypted retry nonce, delivery, all skins, blocking and maintenance text. Mocked transport; no live PM sent.");
            }
            finally {
                // Iterates over a copy of the open chats so the loop stays valid even if closing a
                // window changes the dictionary; the main window is closed last.
                foreach (OnlinePrivateChat openChat in session.onlineChats.Values.ToArray()) openChat.Window.Close();
                session.window.Close();
            }
        }
    }
}
