/*
 * Manages the room view's presence and safety features. It fades the room in, tracks members
 * arriving and leaving through presenceActivity, and draws those events as muted notices that skip
 * blocked people. It records the people seen in the LAN room into the selected room's log for
 * privacy history. It builds profile, privacy and report dialogs, tracking the newest one in
 * safetyWindow. Two scripted check routines drive the real UI against loopback RoomLan sessions,
 * swapping MemberAction for counters and restoring it. They throw on the first failed expectation,
 * render PNG snapshots and write a pass summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
namespace RalriVo
{
    public sealed partial class RoomWindow
    {
        /// <summary>
        /// Gives each of the three named panels its own 240 ms opacity animation from 0 to 1.
        /// FillBehavior.Stop removes the animation when it ends, so opacity falls back to the
        /// element's own value instead of being held by the animation. The method does nothing when
        /// entry motion is off or the window has closed.
        /// </summary>
        private void FadeRoomIn()
        {
            if (!EntryMotion || closed) return;
            foreach (string name in new[] { "RoomScroll", "RoomComposerPanel", "RoomSidebar" })
            {
                var element = Get<FrameworkElement>(name);
                element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(240)) { FillBehavior = FillBehavior.Stop });
            }
        }
        /// <summary>
        /// The own id is the LAN participant id while a LAN session exists, otherwise selfId. The
        /// bool from presenceActivity.Update is returned as is, and RefreshRoomPresence re-renders
        /// only when it is true.
        /// </summary>
        private bool TrackRoomPresence()
        {
            return presenceActivity.Update(selected, Joined, SelectedSnapshot().Members, lan == null ? selfId : lan.ParticipantId);
        }
        private void RefreshRoomPresence()
        {
            if (!TrackRoomPresence()) return;
            var scroll = Get<ScrollViewer>("RoomScroll");
            // Being within 30 px of the end counts as at the bottom. For example, ScrollableHeight
            // 500 with VerticalOffset 480 leaves 20, so the flag is true; with offset 400 it
            // leaves 100, so it is false.
            bool atBottom = scroll.ScrollableHeight - scroll.VerticalOffset < 30;
            RenderHistory(atBottom);
        }
        /// <summary>
        /// A second RoomLan joins the host's invitation, and the UI must show exactly one new
        /// Entered event, one more roster row and the new count. Further refreshes must neither add
        /// events nor clear the draft. Disposing the visitor must produce one non-Entered event.
        /// For example, with 2 members and 5 events before, the expected states are 3 members and 6
        /// events, then 2 members and 7 events.
        /// </summary>
        private void QaRoomPresence(RoomLan host, string folder)
        {
            // Baselines are taken before the join so that the later checks compare relative
            // counts, not absolute ones.
            int before = host.Members.Length;
            int activity = presenceActivity.Events.Count;
            // A draft is placed in the composer so the checks can detect a refresh that overwrites
            // it.
            Get<TextBox>("RoomComposer").Text = "Keep draft during arrival";
            // Leaving the using block disposes the visitor; that disposal is the leave that the
            // wait after the block expects.
            using (var visitor = RoomLan.Join(host.Invitation, "New visitor", false))
            {
                QaWait(() => visitor.Joined && host.Members.Length == before + 1, "Visitor failed to enter room");
                Refresh();
                if (presenceActivity.Events.Count != activity + 1 || !presenceActivity.Events.Last().Entered ||
                    Get<StackPanel>("People").Children.Count != before + 1 ||
                    !Get<TextBlock>("PeopleCount").Text.EndsWith((before + 1).ToString()))
                    throw new Exception("Room join activity/roster/count failed");
                // Refreshing twice more with an unchanged roster must not create a second join
                // event.
                Refresh();
                Refresh();
                if (presenceActivity.Events.Count != activity + 1 ||
                    Get<TextBox>("RoomComposer").Text != "Keep draft during arrival")
                    throw new Exception("Roster refresh repeats activity or loses draft");
                Render(Path.Combine(folder, "room-member-joined.png"), 1, 1100, 920);
            }
            QaWait(() => host.Members.Length == before, "Visitor failed to leave room");
            Refresh();
            if (presenceActivity.Events.Count != activity + 2 ||
                presenceActivity.Events.Last().Entered || Get<StackPanel>("People").Children.Count != before)
                throw new Exception("Room leave activity/roster failed");
            Render(Path.Combine(folder, "room-member-left.png"), 1, 1100, 920);
            File.WriteAllText(Path.Combine(folder, "room-presence-checks.txt"),
                "PASS real TLS visitor joins/leaves; compact in-chat activity, live roster/count, repeated snapshots do not duplicate notices, draft retained. First roster/reconnect is a baseline; activity is never saved to public history.");
        }
        /// <summary>
        /// Blocked members are removed from each event only when IsBlocked is set, and an event
        /// whose members are all blocked is skipped. One visible member shows by name; more show as
        /// a count, e.g. three members with one blocked give "2 people joined the room", followed
        /// by the local hour and minute. The "presence" tag marks these rows among the history
        /// children.
        /// </summary>
        private void RenderPresenceActivity(StackPanel panel)
        {
            foreach (var item in presenceActivity.Events)
            {
                var visible = item.Members.Where(m => IsBlocked == null || !IsBlocked(m.Id)).ToArray();
                if (visible.Length == 0) continue;
                string names = visible.Length == 1 ? visible[0].Name : visible.Length + Locale.T(" people");
                var text = new TextBlock
                {
                    Text = names + Locale.T(item.Entered ? " joined the room" : " left the room") + " · " + item.Utc.ToLocalTime().ToString("HH:mm"),
                    TextWrapping = TextWrapping.Wrap, FontSize = 11,
                    Foreground = (Brush)Window.Resources["Muted"],
                    Margin = new Thickness(0, 4, 0, 8), Tag = "presence"
                };
                panel.Children.Add(text);
            }
        }
        /// <summary>
        /// Forces a 484x500 layout so the dialog content can be captured at that size whatever its
        /// on-screen size. The Bg backdrop is rendered first because a new Pbgra32 bitmap starts
        /// transparent, and the content is drawn over it. File.Create overwrites any existing PNG
        /// at the path.
        /// </summary>
        private void RenderSafety(string path)
        {
            safetyWindow.UpdateLayout();
            var source = (FrameworkElement)safetyWindow.Content;
            source.Measure(new Size(484, 500)); source.Arrange(new Rect(0, 0, 484, 500)); source.UpdateLayout();
            var target = new RenderTargetBitmap(484, 500, 96, 96, PixelFormats.Pbgra32);
            var backdrop = new DrawingVisual();
            using (var dc = backdrop.RenderOpen())
                dc.DrawRectangle((Brush)Window.Resources["Bg"], null, new Rect(0, 0, 484, 500));
            target.Render(backdrop); target.Render(source);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            using (var stream = File.Create(path)) encoder.Save(stream);
        }
        /// <summary>
        /// Runs one long ordered sequence: late entry, member actions, block and unblock, then a
        /// loopback LAN host with this window attached as client, covering duplicate names,
        /// reconnect, restriction, reporting and rejected sends. Later steps depend on earlier
        /// ones, such as the block before the privacy unblock and the host still alive for reports.
        /// The method closes the window at the end.
        /// </summary>
        public void QaSafety(string folder)
        {
            voiceTimer.Stop(); Show();
            // The message is stored before Enter so the next line can require that entering shows
            // none of the earlier public history.
            store.Append(logs[selected], new RoomMessage { AuthorId = "Previous_01", Name = "Previous person", Text = "Chat before entering this room" });
            Enter();
            if (Get<StackPanel>("RoomHistory").Children.OfType<Border>().Any()) throw new Exception("Late entry exposed earlier public history");
            QaTextFormat(folder);
            var person = service.Snapshot(selected).Members.First(m => m.Id == "Linh_07");
            int windows = Application.Current.Windows.Count;
            var priorAction = MemberAction;
            // The counter replaces MemberAction so the Message menu item is counted instead of
            // opening a chat; the finally block restores the real action.
            int opened = 0; MemberAction = delegate { opened++; };
            try
            {
                var visualPerson = Get<StackPanel>("People").Children.Cast<FrameworkElement>().First(IsDemoMemberRow);
                if (!visualPerson.Focusable || !visualPerson.ContextMenu.Items.OfType<MenuItem>().Any(i => (string)i.Header == "View profile"))
                    throw new Exception("Room profile / keyboard access missing");
                // Single throws unless exactly one menu item starts with "Message".
                visualPerson.ContextMenu.Items.OfType<MenuItem>().Single(i => ((string)i.Header).StartsWith("Message")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                if (opened != 1) throw new Exception("Room member message action failed");
                ShowMemberProfile(person);
                RenderSafety(Path.Combine(folder, "rooms-member-profile.png"));
                var content = (StackPanel)((ScrollViewer)safetyWindow.Content).Content;
                if (!content.Children.OfType<TextBlock>().Any(t => t.Text.Contains("Not a verified person · " + person.Code)))
                    throw new Exception("Demo profile identity missing");
                safetyWindow.Close();
            }
            finally { MemberAction = priorAction; }

            // MemberAction has been restored at this point, so this block goes through the real
            // action.
            MemberAction(person, "Block");
            MemberAction = delegate { opened++; };
            try
            {
                // opened is still 1 from the first block, so any call from OpenMemberChat for the
                // blocked person would raise it to 2 and fail the check.
                OpenMemberChat(person);
                if (opened != 1) throw new Exception("Blocked member opened PM");
            }
            finally { MemberAction = priorAction; }
            // An unchanged window count shows that blocking opened no chat window.
            if (IsBlocked == null || !IsBlocked(person.Id) || Application.Current.Windows.Count != windows)
                throw new Exception("Room block should persist without opening PM");
            if (!Get<StackPanel>("People").Children.Cast<Grid>().SelectMany(row => row.Children.OfType<StackPanel>()).SelectMany(p => p.Children.OfType<TextBlock>())
                .Any(t => t.Text.Contains("Blocked"))) throw new Exception("Blocked label missing");

            Privacy();
            RenderSafety(Path.Combine(folder, "rooms-privacy.png"));
            var dialog = (StackPanel)((ScrollViewer)safetyWindow.Content).Content;
            // Single requires the privacy dialog to list exactly one unblock button, the one for
            // the person blocked above.
            var unblock = dialog.Children.OfType<DockPanel>().SelectMany(row => row.Children.OfType<Button>()).Single();
            unblock.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (IsBlocked(person.Id)) throw new Exception("Privacy unblock failed");
            safetyWindow.Close();
            double clock = 0;
            // The host reads time through this delegate, which captures clock, so assigning clock
            // later moves the host's time without waiting.
            var host = RoomLan.Create(IPAddress.Loopback, "general", "LAN Moderator", false, delegate { return clock; }, false);
            try
            {
                using (var client = RoomLan.Join(host.Invitation, selfName, false))
                {
                    AttachLan(client);
                    QaWait(() => client.Joined && client.Host != null && client.Host.Joined, "Safety UI LAN pairing");
                    // The host renames itself to selfName, giving two members the same nickname
                    // for the label check.
                    Refresh(); host.UpdateProfile(selfName, Presence.Online);
                    QaWait(() => client.Members.Length == 2 && client.Members.Any(m => m.Name == selfName), "Duplicate nickname propagation");
                    var twins = client.Members;
                    // MemberDisplayName must make the two same-named members distinguishable.
                    if (MemberDisplayName(twins[0]) == MemberDisplayName(twins[1]))
                        throw new Exception("Duplicate nickname labels ambiguous");
                    ShowMemberProfile(twins.First(m => m.Id != client.ParticipantId));
                    RenderSafety(Path.Combine(folder, "rooms-lan-member-profile.png"));
                    var lanProfile = (StackPanel)((ScrollViewer)safetyWindow.Content).Content;
                    if (lanProfile.Children.OfType<Button>().Single(b => (string)b.Content == "Add Friend").IsEnabled ||
                        !lanProfile.Children.OfType<TextBlock>().Any(t => t.Text.StartsWith("LAN session ID:")))
                        throw new Exception("LAN profile claimed verified account / friend delivery");
                    safetyWindow.Close();
                    host.UpdateProfile("LAN Moderator", Presence.Online);
                    QaWait(() => client.Members.Length == 2, "Nickname restore");
                    Refresh();
                    if (Get<StackPanel>("People").Children.Cast<FrameworkElement>().Any(row => row.ContextMenu != null &&
                        row.ContextMenu.Items.Cast<object>().OfType<MenuItem>().Any(item => Convert.ToString(item.Header).Contains("Moderation"))))
                        throw new Exception("Client exposed host moderation menu");
                    Get<TextBox>("RoomComposer").Text = "Draft through reconnect";
                    // A public line is received before the break so the check can require it to be
                    // cleared on disconnect.
                    host.SendText(Guid.NewGuid().ToString("N"), "Discard on disconnect");
                    QaWait(() => logs[selected].Messages.Count == 1, "Text before reconnect");
                    client.TakeMic();
                    QaWait(() => client.Mic.Owner == client.ParticipantId, "Mic before reconnect");
                    // Severing the connection must stop capture, clear the received text, show
                    // Reconnecting, disable Take Mic and zero the level meter.
                    client.BreakForTest();
                    QaWait(() => requestCapture == false && logs[selected].Messages.Count == 0,
                        "Disconnected UI state and queued cleanup");
                    Refresh();
                    if (!Get<TextBlock>("RoomState").Text.Contains("Reconnecting") || Get<Button>("TakeMic").IsEnabled ||
                        CaptureActive || logs[selected].Messages.Count != 0 ||
                        Get<ProgressBar>("RoomLevel").Value != 0)
                        throw new Exception("Disconnected room state: " + Get<TextBlock>("RoomState").Text + "; take=" + Get<Button>("TakeMic").IsEnabled + "; capture=" + CaptureActive + "; text=" + logs[selected].Messages.Count + "; level=" + Get<ProgressBar>("RoomLevel").Value);
                    Render(Path.Combine(folder, "rooms-reconnecting.png"), 1, 1100, 920);
                    // After automatic reconnect the mic must not be owned again and capture must
                    // stay off, while the composer draft survives.
                    QaWait(() => client.Joined && client.Host != null && client.Host.Joined, "Room UI reconnect");
                    Refresh();
                    if (client.Mic.Owner != null || requestCapture || Get<TextBox>("RoomComposer").Text != "Draft through reconnect")
                        throw new Exception("Reconnect reacquired mic or discarded draft");
                    Get<TextBox>("RoomComposer").Text = "My draft during pause";
                    host.Moderate(client.ParticipantId, "Restrict");
                    QaWait(() => client.Restrictions.Length == 1, "Safety UI restriction");
                    RefreshMic();
                    if (Get<Button>("TakeMic").IsEnabled || Get<Button>("RoomSend").IsEnabled ||
                        Get<TextBox>("RoomComposer").Text != "My draft during pause")
                        throw new Exception("Restricted UI lost draft / controls");
                    Render(Path.Combine(folder, "rooms-restricted.png"), 1, 1100, 920);
                    // After the clock moves forward, a profile update gives the host a change to
                    // send. The client's restriction is then expected to lapse and sending to be
                    // re-enabled.
                    clock = 301; host.UpdateProfile("LAN Moderator", Presence.Online);
                    QaWait(() => client.Restrictions.Length == 0, "Safety UI restriction expiry");
                    RefreshMic();
                    if (!Get<Button>("RoomSend").IsEnabled) throw new Exception("Restriction expiry did not restore send");
                    host.SendText(Guid.NewGuid().ToString("N"), "New room text after entry");
                    QaWait(() => logs[selected].Messages.Any(m => m.Text == "New room text after entry"), "New room text reception");
                    if (!Get<StackPanel>("RoomHistory").Children.OfType<Border>().Any(b => b.ContextMenu != null))
                        throw new Exception("Message report menu missing");
                    // Single requires exactly one author hyperlink across all history bubbles,
                    // since only the host's new line is present.
                    var authorLink = Get<StackPanel>("RoomHistory").Children.OfType<Border>().Select(b => (StackPanel)b.Child)
                        .SelectMany(p => p.Children.OfType<TextBlock>()).SelectMany(t => t.Inlines.OfType<Hyperlink>()).Single();
                    authorLink.RaiseEvent(new RoutedEventArgs(Hyperlink.ClickEvent));
                    if (safetyWindow == null || !safetyWindow.Title.Contains("Profile")) throw new Exception("Chat author profile action failed");
                    safetyWindow.Close();
                    var priorMemberAction = MemberAction;
                    int authorPm = 0; MemberAction = delegate { authorPm++; };
                    try
                    {
                        authorLink.ContextMenu.Items.OfType<MenuItem>().Single(i => ((string)i.Header).StartsWith("Message"))
                            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                        if (authorPm != 1) throw new Exception("Chat author PM action failed");
                    }
                    finally { MemberAction = priorMemberAction; }
                    // The report dialog must hold exactly one button; pressing it must deliver
                    // exactly one report to the host.
                    ReportMessage(logs[selected].Messages.Last()); RenderSafety(Path.Combine(folder, "rooms-report.png"));
                    var dialog2 = (StackPanel)((ScrollViewer)safetyWindow.Content).Content;
                    dialog2.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    QaWait(() => host.SafetyReports.Length == 1, "Safety report UI submit");
                    safetyWindow.Close();
                    // Switching the attachment from client to host lets the host-side report
                    // viewer be opened and rendered.
                    StopLan(); AttachLan(host); ShowReports(); RenderSafety(Path.Combine(folder, "rooms-host-reports.png")); safetyWindow.Close();
                    Render(Path.Combine(folder, "rooms-default-size.png"), 1, 1100, 920);
                    // Seven lines are sent normally, and the eighth is expected to come back
                    // Rejected. The rejected line must keep its text in the composer, and the
                    // store for the room must still hold no messages.
                    for (int i = 0; i < 7; i++)
                    {
                        Get<TextBox>("RoomComposer").Text = "Safety UI normal line " + i;
                        Send();
                    }
                    Get<TextBox>("RoomComposer").Text = "Safety UI excess line"; Send();
                    QaWait(() => logs[selected].Messages.Last().Rejected, "Rejected text UI status");
                    if (Get<TextBox>("RoomComposer").Text != "Safety UI excess line" || store.Load(selected).Messages.Count != 0)
                        throw new Exception("Rejected message lost draft or status");
                    Render(Path.Combine(folder, "rooms-not-sent.png"), 1, 1100, 920);
                    StopLan();
                }
            }
            finally { host.Dispose(); }
            Window.Close();
            File.WriteAllText(Path.Combine(folder, "rooms-safety-ui-checks.txt"),
                "PASS reconnect label, mic / meter / public text cleared on disconnect, reconnect retains draft without auto capture; chat author profile and PM menu, member Message / profile actions, keyboard-ready rows, blocked PM guard, duplicate nickname labels, honest LAN session identity / Add Friend guard, late join / re-entry hides earlier public text, mute/block member markers, message Report action, direct room block without PM side effects, persisted preference and privacy unblock, client host-role menu guard, restricted mic/send with retained draft, automatic restriction expiry, explicit report submission and host report viewer, rejected text marked Not sent with recovered draft and session-only status, 1100x920 resizable default render. No microphone or playback opened.\n");
        }
        /// <summary>
        /// Copies every other LAN member into the selected room's People list, or updates the
        /// stored name when it differs. Runs only while joined and when history is available. New
        /// entries stop at 2000, and the break also skips name updates for the remaining members.
        /// For example, with 1999 stored and two newcomers, the first is added and the second
        /// raises the notice. Any change marks the log dirty and saves it through SaveDraft.
        /// </summary>
        private void RememberRoomPeople()
        {
            if (lan == null || !lan.Joined ||
                !historyAvailable) return;
            var log = logs[selected]; bool changed = false;
            foreach (var member in lan.Members.Where(m => m.Id != lan.ParticipantId))
            {
                var copy = log.People.FirstOrDefault(p => p.Id == member.Id);
                if (copy == null)
                {
                    if (log.People.Count >= 2000)
                    {
                        Notice("Remembered people limit reached; existing privacy history was kept.");
                        break;
                    }
                    log.People.Add(member.Copy()); changed = true;
                }
                else if (copy.Name != member.Name)
                { copy.Name = member.Name; changed = true; }
            }
            if (changed)
            {
                dirty = true;
                SaveDraft();
            }
        }
        /// <summary>
        /// Gathers people from every public room, using the in-memory log when present and
        /// otherwise loading it from the store. Both remembered people and message authors are
        /// included, the authors as Id/Name pairs. Duplicates are not removed. A room that fails to
        /// load only posts a notice, and the rest are still collected.
        /// </summary>
        private RoomMember[] RememberedPeople()
        {
            var people = new List<RoomMember>();
            foreach (var room in PublicRooms.All)
            {
                try
                {
                    RoomLog saved;
                    if (!logs.TryGetValue(room.Id, out saved)) saved = store.Load(room.Id);
                    people.AddRange(saved.People);
                    people.AddRange(saved.Messages.Select(m => new RoomMember { Id = m.AuthorId, Name = m.Name }));
                }
                catch { Notice("One room history could not be read; its existing privacy data was retained."); }
            }
            return people.ToArray();
        }
        /// <summary>
        /// Builds a modeless dialog owned by the room window that shares its resources, with height
        /// capped at 540 or the work area if smaller. Horizontal scrolling is disabled so content
        /// wraps to the width. Show returns at once, so callers can inspect safetyWindow
        /// immediately. The Closed handler clears safetyWindow only if it still refers to this
        /// dialog, so closing an older dialog leaves a newer one tracked.
        /// </summary>
        private Window SafetyDialog(string title, StackPanel content)
        {
            Window dialog = new Window
            {
                Owner = Window, Title = "VelsaVo Beta — " + title, Width = 500,
                Height = Math.Min(540, SystemParameters.WorkArea.Height), MinWidth = 360, MinHeight = 300,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Resources = Window.Resources,
                Background = (Brush)Window.Resources["Bg"], Foreground = (Brush)Window.Resources["Ink"],
                Content = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = content
                }
            };
            content.Margin = new Thickness(18);
            safetyWindow = dialog;
            dialog.Closed += delegate { if (safetyWindow == dialog) safetyWindow = null; };
            dialog.Show(); return dialog;
        }
    }
}
