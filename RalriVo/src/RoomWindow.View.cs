/*
 * Builds the room window's visible state and drives its scripted UI check. Refresh reads the
 * selected room's snapshot plus the `Joined`, `lan` and `entering` fields to set panels, labels,
 * buttons and a rebuilt member list. RenderHistory rebuilds the message column and merges presence
 * rows into it by time. DemoMenu triggers simulated capacity and speaker changes on `service`. Qa
 * clicks through entering, sending, leaving, switching and closing, throws on the first failed
 * check, saves PNG snapshots through Render and writes a pass summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RalriVo;

public sealed partial class RoomWindow {
    /// <summary>
    /// Recomputes every room-view element from scratch on each call, so it can run after any state
    /// change. The People panel is cleared and rebuilt, then the filter, typing, mic and presence
    /// refreshers run afterwards.
    /// </summary>
    private void Refresh() {
        ApplyRoomSkin();
        RefreshList();
        Get<Border>("RoomComposerPanel").Visibility = Joined ? Visibility.Visible : Visibility.Collapsed;
        Get<ScrollViewer>("RoomScroll").Visibility = Joined ? Visibility.Visible : Visibility.Collapsed;
        Get<Grid>("RoomSidebar").Visibility = Joined ? Visibility.Visible : Visibility.Collapsed;
        // A zero-width member column removes the sidebar's space entirely while only previewing a
        // room, not just hiding its content.
        Get<ColumnDefinition>("MemberColumn").Width = new GridLength(Joined ? 225 : 0);
        Get<Border>("RoomConversationPanel").Margin = new Thickness(0, 0, Joined ? 14 : 0, 0);
        var snap = SelectedSnapshot();
        Get<TextBlock>("EntryPreviewName").Text = PublicRooms.Find(selected).Name;
        Get<TextBlock>("RoomTitle").Text = snap.Room.Name;
        // Shows the member count plus a mode label. With no LAN session it is the local demo.
        // Otherwise a set TerminalReason means removed, an earlier connection means reconnecting,
        // and anything else is a first connect.
        Get<TextBlock>("RoomState").Text = snap.Members.Length + Locale.T(" / 50 people · ") +
            (lan == null ? (Joined ? Locale.T("Joined · local demo") : Locale.T("Room preview · local demo"))
             : Joined ? Locale.T("Joined · LAN test") : lan.TerminalReason != null ? Locale.T("Removed · mic off") : roomEverConnected ? Locale.T("Reconnecting · microphone off") : Locale.T("Connecting · LAN test"));
        // Replaces the text above whenever a LAN session exists but is not joined. TerminalReason
        // wins, then ReconnectExhausted, then roomEverConnected, so an exhausted retry reads
        // "Disconnected · join again".
        if (lan != null && !Joined) Get<TextBlock>("RoomState").Text = lan.TerminalReason != null ? Locale.T("Removed · microphone off") : lan.ReconnectExhausted ? Locale.T("Disconnected · join again") : roomEverConnected ? Locale.T("Reconnecting · microphone off") : Locale.T("Connecting · microphone off");
        Get<TextBlock>("Description").Text = snap.Room.Description;
        Get<Border>("Guidance").Visibility = Joined || lan != null ? Visibility.Collapsed : Visibility.Visible;
        Get<CheckBox>("AdultConfirmation").Visibility = snap.Room.AdultsOnly ? Visibility.Visible : Visibility.Collapsed;
        // Warns only when the service already holds another room and this one is not joined.
        Get<TextBlock>("SwitchHint").Text = service.CurrentRoomId != null && !Joined
            ? "Entering will leave " + PublicRooms.Find(service.CurrentRoomId).Name + "." : "Use LAN room above to connect voice with invited PCs.";
        Get<Button>("LeaveRoom").Visibility = Joined ? Visibility.Visible : Visibility.Collapsed;
        Get<Button>("EnterRoom").Visibility = lan == null ? Visibility.Visible : Visibility.Collapsed;
        // Entry needs no entry in progress, loaded history and free space. If Capacity is 50, a
        // room with 50 members disables the button and the next line labels it "Room full".
        Get<Button>("EnterRoom").IsEnabled = !entering && historyAvailable && snap.Members.Length < PublicRooms.Capacity;
        Get<Button>("EnterRoom").Content = snap.Members.Length >= PublicRooms.Capacity ? "Room full" : "Enter room";
        // A chained assignment, so the composer, send and emoji controls always share one enabled
        // state.
        Get<TextBox>("RoomComposer").IsEnabled = Get<Button>("RoomSend").IsEnabled = Get<Button>("RoomEmoji").IsEnabled = Joined && historyAvailable;
        // For Vietnamese, only the two local-demo join and leave suffixes are translated. Other
        // activity text passes through unchanged.
        Get<TextBlock>("RoomActivity").Text = Joined ? string.Join(" · ", snap.Activity.Select(a => Locale.Current.Language == "vi" ? a.Replace(" joined · local demo", " đã vào phòng · thử cục bộ").Replace(" left · local demo", " đã rời phòng · thử cục bộ") : a)) : "";
        // Yields null when not joined or when SpeakerId matches no current member, and the speaker
        // UI then shows the free mic.
        var speaker = Joined ? snap.Members.FirstOrDefault(m => m.Id == snap.SpeakerId) : null;
        Get<Image>("SpeakerAvatar").Visibility = speaker == null ? Visibility.Collapsed : Visibility.Visible;
        Get<TextBlock>("SpeakerName").Text = speaker == null ? Locale.T("Mic available") : speaker.Name;
        Get<TextBlock>("SpeakerState").Text = Locale.T(speaker == null ? "Listening · microphone off" : "Speaker preview · no audio");
        // While a LAN session is still connecting, the connection label replaces the count.
        Get<TextBlock>("PeopleCount").Text = Locale.T("People in Room · ") + (lan != null && !Joined ? ConnectionLabel : snap.Members.Length.ToString());
        var people = Get<StackPanel>("People"); people.Children.Clear();
        // The list stays empty unless joined. Online members come first, then names in order, so
        // an online "Zed" precedes an away "Ann".
        foreach (var m in (Joined ? snap.Members : new RoomMember[0]).OrderBy(m => m.Presence == Presence.Online ? 0 : 1).ThenBy(m => m.Name)) {
            var row = new Grid { Tag = m, Margin = new Thickness(0, 0, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(new Image { Source = (ImageSource)Window.Resources["Avatar"], Width = 28, Height = 28, Margin = new Thickness(0, 0, 8, 0) });
            var text = new StackPanel();
            // The self marker compares against selfId in the local demo but against the LAN
            // participant id when a session exists, because ids differ between the two.
            text.Children.Add(new TextBlock { Text = MemberDisplayName(m) + ModeratorLabel(m.Id) + MemberPrivacyLabel(m.Id) + (m.Id == (lan == null ? selfId : lan.ParticipantId) ? Locale.T(" (You)") : ""), TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12, ToolTip = m.Name + " · " + (lan == null ? "VelsaVo ID: " : "LAN session: ") + m.Id });
            // Invisible members are displayed as Offline.
            text.Children.Add(new TextBlock { Text = Locale.T((m.Presence==Presence.Invisible ? Presence.Offline : m.Presence).ToString()), FontSize = 10, Foreground = (Brush)Window.Resources["Muted"] });
            Grid.SetColumn(text, 1); row.Children.Add(text);
            AddMemberMenu(row, m);
            people.Children.Add(row);
        }
        FilterPeople();
        RefreshTyping();
        RefreshMic();
        RefreshRoomPresence();
    }
    /// <summary>
    /// Rebuilds the history column. `bottom` true jumps to the end; otherwise the previous scroll
    /// offset is restored.
    /// </summary>
    private void RenderHistory(bool bottom) {
        // Without history the column stays empty, with no placeholder.
        var stack = Get<StackPanel>("RoomHistory"); stack.Children.Clear(); if (!historyAvailable) return;
        TrackRoomPresence();
        // Read before the layout update below, so it still holds the old position.
        var offset = Get<ScrollViewer>("RoomScroll").VerticalOffset;
        var presence = new StackPanel();
        // Presence rows are built in a scratch panel and then detached. A WPF element can have
        // only one parent, so they must be removed before being added to the history stack.
        RenderPresenceActivity(presence);
        var presenceRows = presence.Children.Cast<TextBlock>().ToArray();
        presence.Children.Clear();
        int presenceIndex = 0;
        // The times are filtered with the same blocked-member rule. The merge pairs each row with
        // the time at the same index.
        var presenceTimes = presenceActivity.Events.Where(a => a.Members.Any(m => IsBlocked == null || !IsBlocked(m.Id))).Select(a => a.Utc).ToArray();
        // Only messages in visibleRoomMessages are shown, and none when not joined.
        foreach (var msg in logs[selected].Messages.Where(m => Joined && visibleRoomMessages.Contains(m.Id))) {
            if (IsBlocked != null && IsBlocked(msg.AuthorId)) continue;
            while (presenceIndex < presenceRows.Length && presenceTimes[presenceIndex] <= msg.Utc) stack.Children.Add(presenceRows[presenceIndex++]);
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var author = new Hyperlink(new Run(msg.Name + ": ")) { FontWeight = FontWeights.SemiBold, TextDecorations = null };
            // A resource reference rather than a fixed brush, so a theme switch recolours existing
            // author names.
            author.SetResourceReference(TextElement.ForegroundProperty, OwnMessage(msg) ? "AccentPurple" : "AccentBlue");
            AddAuthorActions(author, msg); text.Inlines.Add(author);
            var run = new Run(msg.Text); ApplyTextFormat(run, msg.Format); text.Inlines.Add(run);
            var body = new StackPanel(); body.Children.Add(text);
            var meta = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            meta.Children.Add(new TextBlock { Text = msg.Utc.ToLocalTime().ToString("HH:mm") + (msg.Rejected ? " · Not sent" : ""), FontSize = 10, Foreground = (Brush)Window.Resources["Muted"], VerticalAlignment = VerticalAlignment.Center });
            body.Children.Add(meta);
            var row = new Border { Child = body, Background = (Brush)Window.Resources["Field"], CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8) };
            // Mentions of the user's own name are outlined only on other people's messages.
            if (RoomMentions.Contains(msg.Text, selfName) && !OwnMessage(msg)) { row.BorderBrush = (Brush)Window.Resources["AccentPurple"]; row.BorderThickness = new Thickness(2); }
            AddMessageReport(row, meta, msg);
            stack.Children.Add(row);
        }
        while (presenceIndex < presenceRows.Length) stack.Children.Add(presenceRows[presenceIndex++]);
        if (stack.Children.Count == 0) stack.Children.Add(new TextBlock { Text = Locale.T(lan == null ? "Start the conversation · local room demo" : "Start the conversation · LAN room"), Foreground = (Brush)Window.Resources["Muted"], TextWrapping = TextWrapping.Wrap });
        // Forces layout so the new extent is known before scrolling.
        Get<ScrollViewer>("RoomScroll").UpdateLayout();
        if (bottom) Get<ScrollViewer>("RoomScroll").ScrollToEnd(); else Get<ScrollViewer>("RoomScroll").ScrollToVerticalOffset(offset);
    }
    /// <summary>
    /// Preview-room items are enabled only while not joined, and the speaker item only while
    /// joined. The speaker item uses the first member, and First throws if the snapshot has none.
    /// </summary>
    private void DemoMenu() { var menu = new ContextMenu();
        var full = new MenuItem { Header = "Demo: make preview room full (50)" }; full.IsEnabled = !Joined; full.Click += (s,e)=> { service.SetDemoCount(selected,PublicRooms.Capacity); Notice("Simulated capacity: 50 members. No real users were added."); }; menu.Items.Add(full);
        var reset = new MenuItem { Header = "Demo: reset preview room to 3 members", IsEnabled = !Joined }; reset.Click += (s,e)=> service.SetDemoCount(selected,3); menu.Items.Add(reset);
        var speaker = new MenuItem { Header = "Demo: preview one speaker", IsEnabled = Joined }; speaker.Click += (s,e)=> service.SpeakerPreview(selected, SelectedSnapshot().Members.First().Id); menu.Items.Add(speaker);
        var clear = new MenuItem { Header = "Demo: clear speaker preview" }; clear.Click += (s,e)=> service.SpeakerPreview(selected, null); menu.Items.Add(clear);
        menu.PlacementTarget = Get<Button>("DemoMenu"); menu.IsOpen = true; }
    public void Show() { Window.Show(); }
    public void Activate() { if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal; Window.Activate(); }
    /// <summary>
    /// Keeps the display name used for mention checks, the local service and any LAN session in
    /// step.
    /// </summary>
    public void UpdateProfile(string name, Presence presence) { selfName = name; service.UpdateSelf(name, presence); if (lan != null) lan.UpdateProfile(name, presence); }
    /// <summary>
    /// Reapplies skin and composer format, then redraws while keeping the history scroll position.
    /// </summary>
    public void RefreshAppearance() { ApplyRoomSkin(); ApplyComposerFormat(); Refresh(); RenderHistory(false); }
    /// <summary>
    /// Test audio sink that stores a copy of each played frame under a lock. It reports a fixed
    /// level of 23 once any frame arrived, and counts disposals atomically.
    /// </summary>
    private sealed class QaStereoOutput : IAudioOutput, IDisposable, IAudioLevelOutput {
        public readonly List<byte[]> Frames = new();
        public int Disposed;
        /// <summary>
        /// Cloning keeps stored frames unchanged if the caller reuses its buffer.
        /// </summary>
        public bool Play(byte[] pcm) { lock (Frames) Frames.Add((byte[])pcm.Clone()); return true; }
        public void Pump() {}
        public int BufferedFrames => 2;
        public void Dispose() { Interlocked.Increment(ref Disposed); }
        public double PlaybackLevel => Count > 0 ? 23 : 0;
        public int Count { get { lock (Frames) return Frames.Count; } }
    }
    private sealed class IncomingAudio { public byte[] Pcm; public Guid Turn; public bool Music; }
    /// <summary>
    /// Runs strictly in order, since each check depends on the state left by the previous step. Any
    /// failure throws with a description.
    /// </summary>
    public void Qa(string folder, Action lightTheme, Action darkTheme) { Show();
        // Expects ten rooms, with mic and send disabled before entry.
        if (Get<ListBox>("RoomList").Items.Count != 10 || Get<Button>("TakeMic").IsEnabled || Get<Button>("RoomSend").IsEnabled) throw new Exception("Room initial layout/listening guard failed");
        Render(Path.Combine(folder, "rooms-guidance.png"), 1, 1100, 920); Render(Path.Combine(folder, "rooms-guidance-minimum.png"), 1, 940, 620);
        var entranceClock = Stopwatch.StartNew();
        Get<Button>("EnterRoom").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // With entry motion, the overlay must be visible before Joined turns true. The entry is
        // then completed explicitly.
        if (EntryMotion) { if (Joined || Get<Border>("RoomEntryOverlay").Visibility != Visibility.Visible) throw new Exception("Room transition not visible before entry"); Render(Path.Combine(folder, "rooms-entering.png"), 1, 1100, 920); RequestEnter(); }
        QaWait(()=>Joined && !entering,"Room entrance did not finish"); QaWait(()=>Get<FrameworkElement>("RoomScroll").Opacity>.99,"Room fade did not finish");
        // The animated entrance must last at least 3.8 seconds.
        if (EntryMotion && entranceClock.Elapsed.TotalSeconds < 3.8) throw new Exception("Room entrance finished before the requested four seconds");
        if (!Joined || Get<Border>("Guidance").Visibility != Visibility.Collapsed) throw new Exception("Room join UI failed");
        Get<TextBox>("RoomComposer").Text = "Hello everyone! This room message is saved locally."; Send();
        if (logs[selected].Messages.Count!=1 || Get<TextBox>("RoomComposer").Text!="") throw new Exception("Room message send failed");
        Get<TextBox>("RoomComposer").Text="Room draft kept"; if(!SaveDraft()||store.Load(selected).Draft!="Room draft kept") throw new Exception("Room draft persistence failed");
        service.SpeakerPreview(selected,SelectedSnapshot().Members[0].Id); if(Get<TextBlock>("SpeakerState").Text!="Speaker preview · no audio") throw new Exception("Single speaker treatment failed");
        Render(Path.Combine(folder, "rooms-joined.png"), 1, 1160, 740); Render(Path.Combine(folder, "rooms-minimum.png"), 1, 940, 620); Render(Path.Combine(folder, "rooms-high-dpi.png"), 2, 1160, 740);
        lightTheme(); Render(Path.Combine(folder, "rooms-light.png"), 1, 1160, 740); Render(Path.Combine(folder, "rooms-light-minimum.png"), 1, 940, 620); darkTheme();
        Get<Button>("LeaveRoom").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Leaving must erase all in-memory logs and the stored messages for the room.
        if (Joined || logs.Values.Any(l=>l.Messages.Count>0) || store.Load(selected).Messages.Count>0) throw new Exception("Leaving retained public text");
        Enter(); if (Get<StackPanel>("RoomHistory").Children.OfType<Border>().Any()) throw new Exception("Re-entry exposed left-room text");
        // Fills another room to capacity to check that a refused entry keeps the old membership.
        var joined=selected; service.SetDemoCount("gaming",PublicRooms.Capacity); selected="gaming"; SelectRoom();
        if (Get<Button>("LeaveRoom").Visibility!=Visibility.Collapsed) throw new Exception("Preview displayed Leave for another room");
        if (Get<Button>("EnterRoom").IsEnabled) throw new Exception("Full room entry enabled");
        Enter(); if(service.CurrentRoomId!=joined) throw new Exception("Failed room switch lost membership");
        Render(Path.Combine(folder, "rooms-full.png"),1,1160,740);
        // The adults-only room must refuse entry without confirmation and show a notice mentioning
        // 18.
        selected="unfiltered"; SelectRoom(); Enter(); if(service.CurrentRoomId!=joined||!Get<TextBlock>("RoomNotice").Text.Contains("18")) throw new Exception("18+ confirmation failed");
        // After confirmation the switch must succeed and remove the user from the previous room.
        Get<CheckBox>("AdultConfirmation").IsChecked=true; Enter(); if(service.CurrentRoomId!="unfiltered"||service.Snapshot(joined).Members.Any(m=>m.Id==selfId)) throw new Exception("Room switch cleanup failed");
        UpdateProfile("Review Room User", Presence.Away); if(service.Snapshot("unfiltered").Members.Single(m=>m.Id==selfId).Presence!=Presence.Away) throw new Exception("Room presence synchronization failed");
        // Closing the window must clear the service's current room.
        service.Leave(); if (Get<Button>("RoomSend").IsEnabled) throw new Exception("Leave composer guard failed"); Window.Close(); if(service.CurrentRoomId!=null) throw new Exception("Room close cleanup failed");
        File.WriteAllText(Path.Combine(folder, "rooms-ui-checks.txt"), "PASS ten locked rooms, pre-entry guidance, joined text/retained draft, listening with public audio disabled, single-speaker preview, full-room guard preserves old membership, 18+ confirmation, room switching/leave, profile/presence synchronization and close cleanup. Default/minimum/high-DPI renders. All room members/text are local demo; no public microphone opened.\n");
    }
    /// <summary>
    /// Temporarily moves the window content into an offscreen Border that copies the window's
    /// resources, brush and font, then lays it out, saves a PNG and restores the content. Height
    /// loses 40 units. Scale multiplies both pixels and DPI, so 1160×740 at scale 2 gives 2320×1400
    /// pixels at 192 DPI.
    /// </summary>
    private void Render(string path, double scale, double width, double height) { ApplyRoomSkin(); var content=(FrameworkElement)Window.Content; Window.Content=null; var host=new Border { Resources=Window.Resources, Child=content, Background=Window.Background, Width=width, Height=height-40 }; TextElement.SetForeground(host,(Brush)Window.Resources["Ink"]); TextElement.SetFontFamily(host,Window.FontFamily); TextElement.SetFontSize(host,Window.FontSize); host.Measure(new Size(width,height-40)); host.Arrange(new Rect(0,0,width,height-40)); host.UpdateLayout(); var bmp=new RenderTargetBitmap((int)(width*scale),(int)((height-40)*scale),96*scale,96*scale,PixelFormats.Pbgra32); bmp.Render(host); var enc=new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp)); using(var f=File.Create(path)) enc.Save(f); host.Child=null; Window.Content=content; }
}
