/*
 * Runs a chat room window built from an embedded XAML resource, with one text log per room id
 * loaded lazily from a RoomStore and cached in logs. Typing copies the composer text into the
 * selected log's Draft, marks it dirty and restarts a 700 ms timer that saves it. Send appends the
 * draft as a message and clears the composer. Joining and leaving go through the demo service, or
 * through a LAN session while lan is set. The refreshing, loading, dirty and historyAvailable
 * flags keep programmatic list and composer updates from acting as user input and block writes
 * when the log could not be read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace RalriVo {
    public sealed partial class RoomWindow {
        readonly DispatcherTimer chatTimer = new DispatcherTimer {
            Interval = TimeSpan.FromSeconds(1)
        };
        /// <summary>
        /// Public and replaceable; QA mode swaps in a no-op so test runs stay silent.
        /// </summary>
        public Action WarningSound = () => System.Media.SystemSounds.Asterisk.Play();
        readonly RoomWarningSignal warningSignal = new RoomWarningSignal();
        /// <summary>
        /// Four-second timer; the Closed handler stops it along with draftTimer.
        /// </summary>
        readonly DispatcherTimer entryDelay = new DispatcherTimer {
            Interval = TimeSpan.FromSeconds(4)
        };
        readonly RoomActivityTracker presenceActivity = new RoomActivityTracker();
        RoomTextFormat composerFormat = new RoomTextFormat();
        string roomAudioError = "";
        VoiceSignal inputSignal = new VoiceSignal();
        VoiceSignal receivedSignal = new VoiceSignal();
        /// <summary>
        /// Voice listening starts at 125 percent, while music listening keeps VoiceListenGain's
        /// default.
        /// </summary>
        readonly VoiceListenGain listenGain = new VoiceListenGain { Percent = 125 };
        readonly VoiceListenGain musicListenGain = new VoiceListenGain();
        /// <summary>
        /// ConcurrentQueue is thread-safe, so enqueue and dequeue need no extra locking.
        /// </summary>
        readonly ConcurrentQueue<IncomingAudio> audioQueue = new ConcurrentQueue<IncomingAudio>();
        readonly DispatcherTimer voiceTimer = new DispatcherTimer {
            Interval = TimeSpan.FromMilliseconds(20)
        };
        readonly VoiceLevelMeter roomMeter = new VoiceLevelMeter();
        long meterAt = System.Diagnostics.Stopwatch.GetTimestamp();
        /// <summary>
        /// Room id that keys logs and is compared with service.CurrentRoomId and lan.RoomId; the
        /// window opens on "general".
        /// </summary>
        string selected = "general";
        /// <summary>
        /// Ids of messages sent in this session; ForgetRoomText clears it whenever the room's text
        /// is dropped.
        /// </summary>
        readonly HashSet<string> visibleRoomMessages = new HashSet<string>();
        readonly Dictionary<string, RoomLog> logs = new Dictionary<string, RoomLog>();
        /// <summary>
        /// Debounce for draft saves: each keystroke restarts it, so a save happens 700 ms after the
        /// last change.
        /// </summary>
        readonly DispatcherTimer draftTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        public RoomWindow(ResourceDictionary resources, string account, string name,
                          Presence presence, bool qa) {
            selfId = account;
            selfName = name;
            service = new DemoRoomService(account, name, presence);
            // QA runs get a fresh GUID-named folder under the app directory, so each run starts
            // with empty storage; normal runs use LocalApplicationData\RalriVo\LocalRooms.
            store = new RoomStore(qa ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "qa", "rooms-" + Guid.NewGuid().ToString("N"))
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalriVo", "LocalRooms"), account);
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RoomWindow.xaml"))
                Window = (Window)XamlReader.Load(stream);
            LanguageUi.Static(Window); LanguageUi.Watch(Window, RefreshAppearance);
            Window.Resources = resources; UiIcons.Set(Window, "DemoMenu", "more");
            UiIcons.Set(Window, "RoomEmoji", "emoji"); UiIcons.Set(Window, "AudioMenu", "chevron");
            if (qa) WarningSound = () => { };
            InitVoice(); InitTextFormat(); InitChatTools();
            // Size is capped at 1100 by 920 or the work area, whichever is smaller, but never
            // below the XAML minimums; a 1366-wide work area gives 1100.
            Window.Width = Math.Max(Window.MinWidth, Math.Min(1100, SystemParameters.WorkArea.Width));
            Window.Height = Math.Max(Window.MinHeight, Math.Min(920, SystemParameters.WorkArea.Height));
            // RefreshList sets SelectedItem itself, so the refreshing guard keeps that from
            // re-entering this handler. When switching is refused (LAN active or draft not saved),
            // selected is unchanged and RefreshList puts the highlight back on the old room.
            Get<ListBox>("RoomList").SelectionChanged += (s, e) => {
                if (refreshing) return;
                if (lan != null) { Notice("End the LAN session before switching rooms."); RefreshList(); return; }
                var item = Get<ListBox>("RoomList").SelectedItem as ListBoxItem;
                if (item == null) return;
                if (!SaveDraft()) { RefreshList(); return; }
                ForgetRoomText();
                selected = (string)item.Tag;
                // The adult confirmation is cleared for each newly selected room, so it must be
                // ticked again before entering.
                Get<CheckBox>("AdultConfirmation").IsChecked = false;
                SelectRoom();
            };
            Get<Button>("EnterRoom").Click += (s,e) => RequestEnter();
            // Leaving needs the draft saved first; if the save fails, the room stays joined and
            // its text is kept.
            Get<Button>("LeaveRoom").Click += (s,e) => { if (Joined && SaveDraft()) {
                ForgetRoomText();
                // A LAN room is left by ending the LAN session; otherwise it would stay joined.
                if (lan != null) StopLan();
                service.Leave(); RenderHistory(false); Notice("You left the room · chat cleared."); } };
            Get<Button>("RoomSend").Click += (s,e) => Send();
            // Only a plain Enter sends; Shift+Enter is not intercepted.
            Get<TextBox>("RoomComposer").PreviewKeyDown += (s,e) => { if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0) { e.Handled = true; Send(); } };
            // The loading flag filters out text the code sets itself, and historyAvailable keeps
            // the draft from being written into a log that failed to load.
            Get<TextBox>("RoomComposer").TextChanged += (s,e) => { if (!loading && historyAvailable) { logs[selected].Draft = Get<TextBox>("RoomComposer").Text; dirty = true; draftTimer.Stop(); draftTimer.Start(); } };
            // One-shot: the tick stops the timer before saving, so it does not repeat every 700
            // ms.
            draftTimer.Tick += (s,e) => { draftTimer.Stop(); SaveDraft(); };
            Get<Button>("RoomEmoji").Click += (s,e) => {
                var menu = new ContextMenu();
                foreach (var emoji in new[] { "😊", "👍", "❤️", "🎉", "☕" })
                { var entry = new MenuItem { Header = emoji };
                  // SelectedText replaces the current selection, or inserts at the caret when
                  // nothing is selected.
                  entry.Click += (a,b) => { Get<TextBox>("RoomComposer").SelectedText = emoji; Get<TextBox>("RoomComposer").Focus(); };
                  menu.Items.Add(entry); }
                menu.PlacementTarget = Get<Button>("RoomEmoji"); menu.IsOpen = true;
            };
            Get<Button>("DemoMenu").Click += (s,e) => RoomMenu();
            service.Changed += Refresh;
            // Closing is cancelled when the draft cannot be saved, so unsaved text is not lost
            // with the window.
            Window.Closing += (s,e)=>{ if (!SaveDraft()) e.Cancel = true; };
            Window.Closed += (s,e)=>{ entryDelay.Stop(); draftTimer.Stop(); ForgetRoomText(); service.Leave(); };
            // RefreshList highlights the default room before SelectRoom loads its log and draft
            // into the composer.
            RefreshList(); SelectRoom(); ApplyRoomSkin();
            Get<Button>("RoomNew").Click += (s,e)=>{ Get<ScrollViewer>("RoomScroll").ScrollToEnd(); pendingNew = 0; Get<Button>("RoomNew").Visibility = Visibility.Collapsed; };
        }
        /// <summary>
        /// Drops message text held in memory for every cached log and stops typing state. Drafts
        /// and cached logs are kept, so a later SelectRoom does not reload from the store.
        /// </summary>
        void ForgetRoomText() {
            StopTyping();
            presenceActivity.Clear();
            visibleRoomMessages.Clear();
            foreach (var log in logs.Values) log.Messages.Clear();
            pendingSend = null;
            pendingRoom = null;
        }
        /// <summary>
        /// While a LAN session exists it alone decides: the selected room must be the LAN room and
        /// the session must be joined.
        /// </summary>
        bool Joined { get { return lan != null ? lan.Joined && selected == lan.RoomId : selected == service.CurrentRoomId; } }
        /// <summary>
        /// Returns true when there is nothing to save or the save succeeds. It returns false only
        /// when the store throws, and callers then abort the switch, leave, enter or close.
        /// </summary>
        bool SaveDraft() {
            if (!dirty || !historyAvailable) return true;
            try { store.Save(logs[selected]); dirty = false; return true; }
            catch { Notice("Could not save the draft. Keep this window open and check local storage."); return false; }
        }
        /// <summary>
        /// historyAvailable stays false unless both the load and the immediate re-save succeed. If
        /// Load throws, no entry is cached for the room and later writes are blocked. The composer
        /// is filled inside loading so the TextChanged handler does not mark the draft dirty.
        /// </summary>
        void SelectRoom() {
            pendingNew = 0; Get<Button>("RoomNew").Visibility = Visibility.Collapsed;
            historyAvailable = false;
            try {
                if (!logs.ContainsKey(selected)) logs[selected] = store.Load(selected);
                store.Save(logs[selected]);
                historyAvailable = true;
                loading = true; Get<TextBox>("RoomComposer").Text = logs[selected].Draft; loading = false;
                dirty = false; Notice("");
            } catch {
                loading = false;
                Notice("Room history could not be read. Existing data is retained; entering/sending is unavailable until storage is repaired.");
            }
            Refresh(); RenderHistory(false);
        }
        /// <summary>
        /// Rejoining the room already joined keeps its shown text; joining a different room clears
        /// it only after Join reports no error.
        /// </summary>
        void Enter() {
            if (!historyAvailable || !SaveDraft()) return;
            bool already = service.CurrentRoomId == selected;
            var error = service.Join(selected, Get<CheckBox>("AdultConfirmation").IsChecked == true);
            if (error != null) { Notice(error); return; }
            if (!already) ForgetRoomText();
            Notice("Joined · Listening / microphone off · local demo");
            RenderHistory(true);
        }
        /// <summary>
        /// A LAN session takes over sending entirely. Otherwise the text comes from the log's
        /// Draft, which TextChanged keeps equal to the composer.
        /// </summary>
        void Send() {
            StopTyping();
            if (lan != null) { SendLanText(); return; }
            if (!Joined || !historyAvailable) { Notice("Enter this room before sending a message."); return; }
            var log = logs[selected];
            if (string.IsNullOrWhiteSpace(log.Draft)) { Notice("Write a message first."); return; }
            try {
                var message = new RoomMessage { AuthorId = selfId, Name = selfName, Text = log.Draft.Trim(),
                    Format = RoomTextFormat.Normalize(composerFormat) };
                // The message is appended before the composer is cleared, so if Append throws the
                // text stays in the composer for a retry.
                store.Append(log, message);
                visibleRoomMessages.Add(message.Id);
                dirty = false; draftTimer.Stop();
                loading = true; Get<TextBox>("RoomComposer").Clear(); loading = false;
                RenderHistory(true);
                Notice("Shown in this room session. Not delivered to real room members.");
            } catch (Exception ex) {
                // ArgumentException messages are shown as written; any other failure gets a
                // generic storage notice.
                Notice(ex is ArgumentException ? ex.Message : "Could not save. Your message is kept in the composer; retry after checking storage.");
            }
        }
        /// <summary>
        /// Only one setup dialog exists at a time: setupWindow is set while it is open and cleared
        /// on Closed, and a second call just activates it. The dialog is modeless via Show.
        /// </summary>
        private void LanSetup() {
            if (setupWindow != null) { setupWindow.Activate(); return; }
            var dialog = new Window {
                Owner = Window, Title = "VelsaVo Beta — LAN room", Width = 500, Height = 480,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Resources = Window.Resources, Background = (Brush)Window.Resources["Bg"],
                Foreground = (Brush)Window.Resources["Ink"], FontFamily = Window.FontFamily
            };
            setupWindow = dialog;
            dialog.Closed += (a, b) => setupWindow = null;
            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock { Text = Locale.T("Two PCs on the same Wi-Fi / LAN"), FontSize = 18, FontWeight = FontWeights.SemiBold });
            panel.Children.Add(new TextBlock { Text = "Host creates an invitation for this room. Share it privately. Microphone stays off until Take Mic.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) });
            var addresses = new ComboBox();
            // Lists only distinct IPv4 addresses on interfaces that are up, accepted by
            // LanVoice.Private and not loopback.
            foreach (var address in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address).Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && LanVoice.Private(ip) && !IPAddress.IsLoopback(ip)).Distinct()) addresses.Items.Add(address.ToString());
            if (addresses.Items.Count > 0) addresses.SelectedIndex = 0;
            panel.Children.Add(addresses);
            var invitation = new TextBox { Text = lan != null && lan.Host ? lan.Invitation : "", MaxLength = 300, Height = 60, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,10,0,6) };
            panel.Children.Add(invitation);
            var adult = new CheckBox { Content = "I am 18 or older (required for the 18+ room)", Margin = new Thickness(0,4,0,8) };
            panel.Children.Add(adult);
            var result = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // Builds a button whose action runs inside a handler. ArgumentException text goes to
            // the result line as is; any other exception shows a network and firewall hint.
            Action<string, Action> add = (label, action) => {
                var b = new Button { Content = label, Margin = new Thickness(0,3,0,0) };
                b.Click += (a,c) => { try { action(); } catch(Exception ex) { result.Text = ex is ArgumentException ? ex.Message : "Could not start LAN room. Check Wi-Fi, address and Private-network firewall access."; } };
                panel.Children.Add(b);
            };
            add(Locale.T("Create room invitation"), () => {
                if (lan != null) { result.Text = "End the current LAN session first."; return; }
                // Thrown rather than reported directly so the add wrapper shows the message.
                if (addresses.SelectedItem == null) throw new ArgumentException("Connect to your private Wi-Fi / LAN first.");
                if (!SaveDraft()) return;
                var created = RoomLan.Create(IPAddress.Parse((string)addresses.SelectedItem), selected, selfName, adult.IsChecked == true, null, TestUnlimitedMic);
                AttachLan(created);
                invitation.Text = created.Invitation;
                result.Text = "Room created. Copy this invitation to the other PC. Allow Private networks only if Windows asks.";
            });
            // Only the host has an invitation to copy; for a guest or with no session the click
            // does nothing.
            add(Locale.T("Copy invitation"), () => { if (lan != null && lan.Host) { Clipboard.SetText(lan.Invitation); result.Text = "Copied. Share only with people you invite."; } });
            add(Locale.T("Join invitation"), () => {
                if (lan != null) { result.Text = "End the current LAN session first."; return; }
                if (!SaveDraft()) return;
                AttachLan(RoomLan.Join(invitation.Text, selfName, adult.IsChecked == true));
                dialog.Close();
            });
            add(Locale.T("End LAN session"), () => { StopLan(); dialog.Close(); });
            panel.Children.Add(result);
            dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            dialog.Show();
        }
        /// <summary>
        /// Returns null when no element has that name or it is not of type T.
        /// </summary>
        T Get<T>(string name) where T : class { return Window.FindName(name) as T; }
        void Notice(string text) {
            LanguageUi.Text(Get<TextBlock>("RoomNotice"), text);
        }
        /// <summary>
        /// Rebuilds the audio menu on every open, so check marks reflect the current stereoInput.
        /// </summary>
        void AudioMenu() {
            var menu = new ContextMenu();
            var mode = new MenuItem { Header = "Lock microphone · click Take / Release", IsCheckable = true, IsChecked = true };
            // There is only one microphone mode, so clicking it keeps it checked instead of
            // toggling it off.
            mode.Click += (s,e) => mode.IsChecked = true;
            menu.Items.Add(mode);
            menu.Items.Add(new MenuItem { Header = "Microphone / speakers: Windows defaults", IsEnabled = false });
            var normal = new MenuItem { Header = "Microphone · voice filters", IsCheckable = true, IsChecked = stereoInput == null };
            normal.Click += (s,e) => ChooseRoomInput(null); menu.Items.Add(normal);
            var stereo = new MenuItem { Header = "Stereo Mix · music quality", ToolTip = "Shares computer sound while you hold the mic; voice filters are bypassed." };
            var stereoDevices = VoiceAudio.InputDevices().Where(d => VoiceInputDevice.IsStereoMix(d.Name)).ToArray();
            foreach (var item in stereoDevices) {
                var entry = new MenuItem { Header = item.Name, IsCheckable=true,
                    IsChecked = stereoInput != null && stereoInput.Id==item.Id && stereoInput.Name==item.Name };
                entry.Click += (s,e) => ChooseRoomInput(item); stereo.Items.Add(entry); }
            if (stereoDevices.Length == 0)
                stereo.Items.Add(new MenuItem { Header = "Not available — enable Stereo Mix in Windows Sound", IsEnabled=false });
            menu.Items.Add(stereo);
            menu.Items.Add(new Separator());
            { var roomGain=new MenuItem{Header="Room volume…"}; roomGain.Click+=(s,e)=>ShowRoomVolume(); menu.Items.Add(roomGain); }
            { var audioCheck=new MenuItem{Header="Check room audio…"}; audioCheck.Click+=(s,e)=>ShowRoomAudioCheck(); menu.Items.Add(audioCheck); }
            {
            var devices = new MenuItem { Header = "Choose devices in Windows…" };
            // PrepareDeviceChange runs before the Windows settings open; if opening them throws,
            // the notice points to Control Panel instead.
            devices.Click += (s,e) => { PrepareDeviceChange(); try { WindowsAudioSettings.Open();
                    Notice("Select your input microphone and output speakers in Windows. Take Mic again when ready."); }
                catch { Notice("Open Control Panel → Sound to choose input/output devices."); } };
            menu.Items.Add(devices); menu.PlacementTarget = Get<Button>("AudioMenu"); menu.IsOpen = true; }
        }
        /// <summary>
        /// Rebuilds every entry under the refreshing flag so that re-selecting the current room
        /// does not fire the selection handler's switch logic.
        /// </summary>
        void RefreshList() {
            refreshing = true;
            var list = Get<ListBox>("RoomList"); list.Items.Clear();
            // "noithang" belongs to the online rooms; the local demo and LAN list keeps the ten
            // rooms its header names.
            foreach (var room in PublicRooms.All.Where(r => r.Id != "noithang")) {
                // The LAN room's snapshot comes from the LAN session; every other room's comes
                // from the demo service.
                var snapshot = lan != null && room.Id == lan.RoomId ? SelectedSnapshot()
                    : service.Snapshot(room.Id);
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = room.Name.Replace(" — ", "\n— "), TextWrapping = TextWrapping.Wrap,
                        FontSize = 12, FontWeight = FontWeights.SemiBold });
                // A LAN room not yet joined shows the connection state. Otherwise it shows the
                // member count over 50, plus "Full" when the count reaches PublicRooms.Capacity,
                // or else "In room" for the service's current room. For example, 12 members in the
                // current room reads "12 / 50 · In room".
                panel.Children.Add(new TextBlock { Text = lan != null && room.Id == lan.RoomId && !lan.Joined ? ConnectionLabel : snapshot.Members.Length + " / 50" +
                        (snapshot.Members.Length >= PublicRooms.Capacity ? " · Full" : (service.CurrentRoomId == room.Id ? Locale.T(" · In room") : "")), FontSize = 10,
                    Foreground = (Brush)Window.Resources["Muted"], Margin = new Thickness(0,4,0,0) });
                var item = new ListBoxItem { Content = panel, Tag = room.Id, ToolTip = room.Name };
                list.Items.Add(item);
                if (room.Id == selected) list.SelectedItem = item;
            }
            refreshing = false;
        }
    }
}
