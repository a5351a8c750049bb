using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace RalriVo {
    public sealed partial class RoomWindow {
        public readonly Window Window;
        readonly string selfId;
        string selfName;
        // The concrete class, because the demo controls call SetDemoCount and SpeakerPreview.
        readonly DemoRoomService service;
        readonly RoomStore store;
        RoomLan lan;
        bool closed, loading, dirty, historyAvailable, refreshing, entering, localMuted, requestCapture, roomEverConnected;
        int pendingNew;
        RoomMessage pendingSend;
        string pendingRoom;
        Window setupWindow, safetyWindow;
        ContextMenu activeTextMenu;
        RoomStereoAudio roomStereoWorker;
        VoiceDsp roomCapture;
        VoiceAudio roomPlayback;
        Func<byte[], bool> qaRoomPlayback;
        VoiceInputDevice stereoInput;
        Guid captureTurn, playbackTurn, meterTurn;
        double level;
        DateTime lastLevel, lastCapture, lastAudio;
        // Fields rather than locals, because the network callbacks count them with Interlocked.
        int receivedVoiceFrames, playedVoiceFrames, incomingDrops, playbackDrops;
        // Set by the Messenger that opens the window. A null hook means the Messenger gave no rule.
        public Func<bool> RoomSkinEnabled, EntryAnimationEnabled, WarningSoundEnabled, MicShortcutEnabled;
        public Func<string, bool> CanPrivateMessage, IsBlocked, IsVoiceMuted;
        public Action<RoomMember, string> MemberAction;
        public Func<string, string> FriendRequest;
        public Func<RoomMember[]> KnownPeople;
        /// <summary>
        /// When set, hosts created from the LAN dialog give mic turns without the 90-second limit.
        /// It is meant for a LAN test only; nothing in the program sets it, so turns are limited.
        /// </summary>
        public static bool TestUnlimitedMic;
        readonly TextBox peopleSearch = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
        readonly TextBlock peopleEmpty = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Visibility = Visibility.Collapsed };
        readonly TextBlock typingLine = new TextBlock { FontSize = 11, Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed };
        readonly System.Collections.Generic.HashSet<string> reportedMessages = new System.Collections.Generic.HashSet<string>();
        bool typingSent;
        DateTime lastTyped;

        bool EntryMotion { get { return EntryAnimationEnabled != null && EntryAnimationEnabled(); } }
        string ConnectionLabel { get { return Locale.T(lan.TerminalReason != null || lan.ReconnectExhausted ? "Disconnected" : roomEverConnected ? "Reconnecting" : "Connecting"); } }
        string Rules { get { return Locale.T("Be kind and respect other people.\nNo video. Stereo Mix shares your computer sound while you hold the mic.\nUse voice and text responsibly."); } }
        bool OwnMessage(RoomMessage m) { return m.AuthorId == (lan == null ? selfId : lan.ParticipantId); }
        string ModeratorLabel(string id) { return lan != null && id == lan.HostId ? Locale.T(" · Moderator") : ""; }
        string MemberPrivacyLabel(string id) {
            return IsBlocked != null && IsBlocked(id) ? Locale.T(" · Blocked") : IsVoiceMuted != null && IsVoiceMuted(id) ? Locale.T(" · Muted") : "";
        }
        /// <summary>
        /// With entry motion the overlay shows for the four seconds of entryDelay and the entry
        /// happens on its tick; a second request while entering is ignored, so the wait is never cut
        /// short. Without motion the room is entered at once.
        /// </summary>
        void RequestEnter() {
            if (entering) return;
            if (!EntryMotion) { EnterNow(); return; }
            entering = true;
            Get<Border>("RoomEntryOverlay").Visibility = Visibility.Visible;
            Refresh();
            entryDelay.Start();
        }
        void EnterNow() {
            try { Enter(); FadeRoomIn(); }
            catch { Notice("Could not enter the room. Your draft was kept."); }
            Refresh();
        }
        /// <summary>
        /// The purple skin is the theme's "Shell" gradient (UiPalette.Shell); the Messenger's checks
        /// tell it by its LinearGradientBrush. Without it the background is the theme's "Bg".
        /// </summary>
        void ApplyRoomSkin() {
            Window.SetResourceReference(Control.BackgroundProperty, RoomSkinEnabled != null && RoomSkinEnabled() ? "Shell" : "Bg");
        }
        /// <summary>
        /// The warning sound plays once per turn of this participant; with no hook it is on.
        /// </summary>
        void UpdateWarningSound(RoomMicState state) {
            if (warningSignal.ShouldPlay(state, lan == null ? null : lan.ParticipantId, WarningSoundEnabled == null || WarningSoundEnabled())) WarningSound();
        }
        /// <summary>
        /// Ctrl+Shift+M toggles the mic in the active window, never while a text field has focus.
        /// The entry delay ends the requested entry.
        /// </summary>
        void InitRoomControls() {
            Window.PreviewKeyDown += (s, e) => {
                if (!RoomShortcut.ShouldToggle(MicShortcutEnabled != null && MicShortcutEnabled(), Window.IsActive, Keyboard.FocusedElement is TextBoxBase, e.IsRepeat,
                    e.Key == Key.M && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))) return;
                e.Handled = true; ToggleMic();
            };
            entryDelay.Tick += (s, e) => {
                entryDelay.Stop(); Get<Border>("RoomEntryOverlay").Visibility = Visibility.Collapsed; entering = false;
                if (!closed) EnterNow();
            };
        }
        public void ShowPrivacy() { Privacy(); }
        /// <summary>
        /// Stops capture and playback and gives back a held mic before the devices change.
        /// </summary>
        public void PrepareDeviceChange() {
            requestCapture = false; StopCapture(); StopPlayback();
            if (lan != null && lan.Joined && lan.Mic.Owner == lan.ParticipantId) lan.ReleaseMic();
        }
        /// <summary>
        /// The people search sits above the list and the typing line above the composer tools.
        /// The chat timer ends a typing signal 5 seconds after the last keystroke and refreshes who
        /// is typing.
        /// </summary>
        void InitChatTools() {
            var search = new StackPanel(); search.Children.Add(peopleSearch); search.Children.Add(peopleEmpty);
            Grid.SetRow(search, 2); Get<Grid>("RoomSidebar").Children.Add(search);
            peopleSearch.TextChanged += (s, e) => FilterPeople();
            DockPanel.SetDock(typingLine, Dock.Top); ((DockPanel)Get<Border>("RoomComposerPanel").Child).Children.Insert(0, typingLine);
            Get<TextBox>("RoomComposer").TextChanged += (s, e) => {
                if (loading || lan == null || !Joined) return;
                if (Get<TextBox>("RoomComposer").Text.Length == 0) { StopTyping(); return; }
                lastTyped = DateTime.UtcNow; if (!typingSent) typingSent = lan.SendTyping(true);
            };
            chatTimer.Tick += (s, e) => { if (typingSent && (DateTime.UtcNow - lastTyped).TotalSeconds > 5) StopTyping(); RefreshTyping(); };
            chatTimer.Start();
            Window.Closed += (s, e) => chatTimer.Stop();
        }
        void StopTyping() {
            if (typingSent && lan != null) lan.SendTyping(false);
            typingSent = false;
        }
        /// <summary>
        /// Blocked people are never named. One name reads "Ann is typing…", more read "Ann and
        /// others is typing…".
        /// </summary>
        void RefreshTyping() {
            var names = lan == null || !Joined ? new string[0] : lan.Members.Where(m => m.Id != lan.ParticipantId && lan.Typing.Contains(m.Id) && (IsBlocked == null || !IsBlocked(m.Id))).Select(MemberDisplayName).ToArray();
            typingLine.Text = names.Length == 0 ? "" : names[0] + (names.Length > 1 ? Locale.T(" and others") : "") + Locale.T(" is typing…");
            typingLine.Foreground = (Brush)Window.Resources["Muted"];
            typingLine.Visibility = names.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Matches the name or the id anywhere, ignoring case. Rows stay in the list and are only
        /// hidden. The search's own labels are set here, as Refresh runs again on a language change.
        /// </summary>
        void FilterPeople() {
            string find = peopleSearch.Text.Trim(); int shown = 0;
            foreach (FrameworkElement row in Get<StackPanel>("People").Children) {
                var member = row.Tag as RoomMember;
                bool match = member == null || (member.Name + " " + member.Id).IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0;
                row.Visibility = match ? Visibility.Visible : Visibility.Collapsed; if (match) shown++;
            }
            peopleSearch.ToolTip = Locale.T("Find people in room"); System.Windows.Automation.AutomationProperties.SetName(peopleSearch, (string)peopleSearch.ToolTip);
            peopleEmpty.Text = Locale.T("No matching people."); peopleEmpty.Foreground = (Brush)Window.Resources["Muted"];
            peopleEmpty.Visibility = shown == 0 && find.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        void MentionMember(RoomMember member) {
            var composer = Get<TextBox>("RoomComposer");
            composer.SelectedText = RoomMentions.Token(member.Name) + " ";
            composer.CaretIndex = composer.SelectionStart + composer.SelectionLength; composer.Focus();
        }
        /// <summary>
        /// Every bubble can be copied; others' LAN messages can be reported to the host. A
        /// reported message says so in its time line.
        /// </summary>
        void AddMessageReport(Border row, DockPanel meta, RoomMessage m) {
            var menu = new ContextMenu();
            var copy = new MenuItem { Header = Locale.T("Copy message") };
            copy.Click += delegate { try { Clipboard.SetText(m.Text); Notice("Message copied."); } catch { Notice("Clipboard is busy. Please try again."); } };
            menu.Items.Add(copy);
            var report = new MenuItem { Header = "Report message", IsEnabled = lan != null && !OwnMessage(m) && !reportedMessages.Contains(m.Id) };
            report.Click += delegate { ReportMessage(m); };
            menu.Items.Add(report);
            row.ContextMenu = menu;
            if (reportedMessages.Contains(m.Id)) meta.Children.Add(new TextBlock { Text = " · Reported", FontSize = 10, Foreground = (Brush)Window.Resources["Muted"], VerticalAlignment = VerticalAlignment.Center });
        }
        /// <summary>
        /// The panel has one button. Only the reason and the message id go to the LAN host; the
        /// reason stays selected for a retry.
        /// </summary>
        void ReportMessage(RoomMessage m) {
            var p = new StackPanel(); p.Children.Add(SafetyText("Report message from " + m.Name)); p.Children.Add(SafetyText("“" + m.Text + "”"));
            p.Children.Add(SafetyText("The LAN room's host receives the reason and this message. No private messages or audio recordings are attached."));
            var reasons = new ComboBox { ItemsSource = new[] { "Spam / flooding", "Harassment", "Other rule violation" }, SelectedIndex = 0, Margin = new Thickness(0, 0, 0, 12) }; p.Children.Add(reasons);
            var feedback = SafetyText("");
            var send = new Button { Content = "Submit report", HorizontalAlignment = HorizontalAlignment.Left };
            send.Click += delegate {
                if (lan != null && lan.Joined && lan.ReportMessage(m.Id, m.AuthorId, (string)reasons.SelectedItem)) { send.IsEnabled = false; reportedMessages.Add(m.Id); feedback.Text = "Report submitted to LAN host."; RenderHistory(false); }
                else feedback.Text = "Not connected. Your selected reason is kept; retry when connected.";
            };
            p.Children.Add(send); p.Children.Add(feedback); SafetyDialog("Report message", p);
        }
        /// <summary>
        /// Checks typing, the people search, mentions and the message menu over the paired LAN
        /// host (this window) and peer, then puts the draft back.
        /// </summary>
        void QaChatTools(RoomLan host, RoomLan peer, string folder) {
            var composer = Get<TextBox>("RoomComposer"); string draft = composer.Text;
            peer.SendTyping(true);
            QaWait(() => { RefreshTyping(); return typingLine.Text == "LAN Guest" + Locale.T(" is typing…"); }, "Room typing indicator missing");
            peer.SendTyping(false);
            QaWait(() => { RefreshTyping(); return typingLine.Visibility == Visibility.Collapsed; }, "Room typing indicator stayed");
            peopleSearch.Text = "guest";
            if (Get<StackPanel>("People").Children.Cast<FrameworkElement>().Count(r => r.Visibility == Visibility.Visible) != 1 || peopleEmpty.Visibility == Visibility.Visible) throw new Exception("People search failed");
            peopleSearch.Text = "nobody here";
            if (Get<StackPanel>("People").Children.Cast<FrameworkElement>().Any(r => r.Visibility == Visibility.Visible) || peopleEmpty.Visibility != Visibility.Visible) throw new Exception("Empty people search failed");
            peopleSearch.Text = "";
            composer.Clear(); MentionMember(host.Members.Single(m => m.Id == peer.ParticipantId));
            if (composer.Text != RoomMentions.Token("LAN Guest") + " ") throw new Exception("Mention did not insert the member token");
            peer.SendText(Guid.NewGuid().ToString("N"), RoomMentions.Token(selfName) + " chat tools check");
            QaWait(() => logs[selected].Messages.Any(m => m.Text.EndsWith("chat tools check")), "Mention message reception");
            var bubble = Get<StackPanel>("RoomHistory").Children.OfType<Border>().Last();
            if (bubble.BorderThickness.Left != 2 || bubble.ContextMenu == null || !bubble.ContextMenu.Items.OfType<MenuItem>().Any(i => (string)i.Header == "Report message" && i.IsEnabled)) throw new Exception("Mention highlight or message menu missing");
            Render(Path.Combine(folder, "rooms-chat-tools.png"), 1, 1100, 920);
            composer.Text = draft;
            File.WriteAllText(Path.Combine(folder, "rooms-chat-tools-checks.txt"), "PASS real TLS typing signal shown and cleared, people search and empty result, mention token insert and highlight, copy / report message menu. Draft restored.\n");
        }
        public bool QaLogoutClean { get { return closed && lan == null && ActiveLanRoom != this && !CaptureActive && roomPlayback == null; } }
        /// <summary>
        /// Leaves this window hosting a loopback LAN room and holding its mic, so the logout must
        /// release both. The mic is taken directly because ToggleMic refuses while a private call
        /// window is open.
        /// </summary>
        public void QaPrepareLogout() {
            Show(); var host = RoomLan.Create(IPAddress.Loopback, selected, selfName, false, null, false); AttachLan(host);
            if (!host.Joined || !host.TakeMic() || host.Mic.Owner != host.ParticipantId) throw new Exception("Room logout preparation failed");
        }
        /// <summary>
        /// Opens the joined room with a draft, which the language switch must leave literal.
        /// </summary>
        public void QaLanguagePrepare() {
            Show(); Enter(); Get<TextBox>("RoomComposer").Text = "Keep this room draft / giu ban nhap";
            if (!Joined) throw new Exception("Room language preparation failed");
        }
        public void QaLanguageRender(string folder) {
            if (Get<TextBox>("RoomComposer").Text != "Keep this room draft / giu ban nhap") throw new Exception("Language switch changed the room draft");
            Render(Path.Combine(folder, "language-room-vi.png"), 1, 1100, 920);
        }
    }
}
