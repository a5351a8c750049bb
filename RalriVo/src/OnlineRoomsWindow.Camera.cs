/*
 * Wires the room window's camera panel, a design-snapshot export and many of the window's UI event
 * handlers. AddCameraControl adds the toolbar button, which calls OpenCamera. OpenCamera builds
 * one RoomCameraWindow tied to the current session and epoch, and docks it. The window's Closed
 * handler clears the field and reports the camera as off. The cameraPeople set decides whose
 * camera can be viewed. The other handlers route clicks and timer ticks into join, leave, send,
 * poll and voice methods, and guard the async ones with the polling, busy and closed flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
namespace RalriVo {
    internal sealed partial class OnlineRoomsWindow : Window {
        /// <summary>
        /// Replaces the roster only when the set of valid ids actually differs, compared
        /// case-insensitively, so an identical update skips rebuilding the people list. For
        /// example, ["A","a"] collapses to one entry, and if the current set is already {"a"}
        /// nothing is redrawn.
        /// </summary>
        private void SetCameraPeople(string[] ids) {
            var next = new HashSet<string>(ids.Where(CameraRosterClient.ValidId), StringComparer.OrdinalIgnoreCase);
            if (cameraPeople.SetEquals(next)) return;
            cameraPeople.Clear();
            foreach (var id in next) cameraPeople.Add(id);
            FillPeople();
        }
        private void RefreshCameraPeople() {
            RefreshCameraRosterFromAuth();
        }
        /// <summary>
        /// Ids outside the camera roster are ignored. The window is checked after OpenCamera
        /// because that call returns without creating one when no session is active.
        /// </summary>
        private void ShowPersonCamera(string id) {
            if (!cameraPeople.Contains(id)) return;
            OpenCamera();
            if (cameraWindow != null) cameraWindow.ViewPerson(id);
        }
        private void OpenCamera() {
            // Needs an active session on an open window; otherwise only a status message is shown.
            if (session == null || closed) { status.Text = T("Enter a room before opening camera.", "Vào phòng trước khi mở camera."); return; }
            // An existing camera window is reused and brought forward, so this field holds at most
            // one camera window.
            if (cameraWindow != null) { cameraWindow.ShowPanel(); return; }
            // Pin this camera to the session it belongs to, so a stale window
            // never hands out a newer room's session after it leaves or switches.
            var cameraSession = session; var cameraEpoch = epoch;
            // The ticket callback is a method on a request object that carries the captured
            // session and epoch rather than reading the live fields later.
            cameraWindow = new RoomCameraWindow(this,
                new CameraHomeTicketRequest { cameraSession = cameraSession, cameraEpoch = cameraEpoch, owner = this }.RequestCameraHomeTicketAsync,
                selfId, CameraStateChanged);
            // This runs however the camera window closes, so the field and the camera state are
            // reset either way.
            cameraWindow.Closed += (s, e) => {
                cameraWindow = null; CameraStateChanged(null, false);
            };
            cameraWindow.DockInto(cameraDock);
        }
        /// <summary>
        /// Clears the field before calling Close, so the Closed handler and any code reached during
        /// the close already see no camera window.
        /// </summary>
        private void CloseCamera() { if (cameraWindow != null) { var c = cameraWindow; cameraWindow = null; c.Close(); } }
        /// <summary>
        /// Builds a stand-alone styled shell and signs in to the QA service. It then renders three
        /// PNGs: the lobby as room-lobby-default.png beside the target file, the conversation view
        /// to the target file itself, and the collapsed sidebar as room-sidebar-hidden.png.
        /// </summary>
        internal static void SaveCameraDesign(string file) {
            var shell = new Window();
            var colors = UiPalette.Colors(true, false);
            // Each name's index in the repeated array picks the matching palette entry, so the
            // palette must list colors in this same order. For example, "Ink" is index 3 and takes
            // colors[3].
            foreach (var name in new[] { "Bg", "Panel", "Field", "Ink", "Muted", "Edge", "Outgoing", "AccentBlue", "AccentPurple", "Primary", "PrimaryInk" }) shell.Resources[name] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[Array.IndexOf(new[] { "Bg", "Panel", "Field", "Ink", "Muted", "Edge", "Outgoing", "AccentBlue", "AccentPurple", "Primary", "PrimaryInk" }, name)]));
            shell.Resources["Shell"] = UiPalette.Shell(true, false); shell.Resources["Avatar"] = UiIcons.Avatar(true, false);
            var auth = Desktop.OnlineQaService();
            auth.Login("Review_01", "test password long");
            // Show followed by UpdateLayout measures the window, so ActualWidth and ActualHeight
            // are set before the 96-DPI bitmap is sized from them.
            var window = new OnlineRoomsWindow(auth, shell); window.cameraDesignPreview = true; window.Show(); window.UpdateLayout();
            var shot = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            shot.Render(window);
            var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(shot));
            using (var output = File.Create(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(file), "room-lobby-default.png"))) png.Save(output);

            // Sets up a conversation state directly: a camera roster entry, a fixed size, a room
            // name and session string, and then an applied room result with two people and one
            // message.
            window.cameraPeople.Add("DemoUser_02"); window.Width = 1180; window.Height = 760;
            window.current = "general"; window.session = "design-preview"; window.lobbyCard.Visibility = Visibility.Collapsed;
            window.conversation.Visibility = Visibility.Visible; window.RoomLabels();
            window.Apply(new OnlineRoomResult { People = new[] { new OnlineRoomPerson { Id = "Review_01", Name = "Review_01", Status = "online" }, new OnlineRoomPerson { Id = "DemoUser_02", Name = "DemoUser_02", Status = "online" } }, Messages = new[] { new OnlineRoomMessage { Author = "DemoUser_02", Name = "DemoUser_02", Text = "Chào anh! Bấm biểu tượng camera góc phải để mở webcam trong phòng.", Utc = DateTime.UtcNow.ToString("o") } } });
            window.leave.Visibility = Visibility.Visible;
            window.Show(); window.UpdateLayout();
            shot = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            shot.Render(window);
            png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(shot));
            using (var output = File.Create(file)) png.Save(output);
            // Raising Click runs the navigation toggle exactly as a user click would. The second
            // raise below restores the sidebar.
            window.roomNavigationToggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            window.UpdateLayout();
            shot = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            shot.Render(window);
            png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(shot));
            using (var output = File.Create(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(file), "room-sidebar-hidden.png"))) png.Save(output);
            window.roomNavigationToggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The session is cleared before Close, so OnClosed finds no session and sends no leave
            // call.
            window.session = null; window.Close();
        }
        /// <summary>
        /// Resource references rather than fixed brushes let the button follow later changes to the
        /// Ink, Field and Edge resources.
        /// </summary>
        private void AddCameraControl(Panel panel, OnlineAuthService auth) {
            cameraAuth = auth;
            cameraButton = new Button { Content = UiIcons.Make("camera", 18), Width = 34, Height = 34, ContentTemplate = null, Padding = new Thickness(7), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top, ToolTip = T("Camera", "Camera") };
            cameraButton.SetResourceReference(Control.ForegroundProperty, "Ink");
            cameraButton.SetResourceReference(Control.BackgroundProperty, "Field");
            cameraButton.SetResourceReference(Control.BorderBrushProperty, "Edge");
            // Records every change of the status text as a notice stamped HH:mm. Empty text and
            // immediate repeats are skipped, and the queue is trimmed to the newest 50 entries.
            DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock)).AddValueChanged(status, (s, e) => {
                string n = status.Text; if (string.IsNullOrEmpty(n) || n == lastRoomNotice) return;
                lastRoomNotice = n; roomNotices.Enqueue(DateTime.Now.ToString("HH:mm") + " · " + n);
                while (roomNotices.Count > 50) roomNotices.Dequeue();
            });
            // The dock setting takes effect only when the panel passed in is a DockPanel.
            DockPanel.SetDock(cameraButton, Dock.Right);
            AutomationProperties.SetName(cameraButton, "Camera");
            panel.Children.Add(cameraButton);
            cameraButton.Click += (s, e) => OpenCamera();
        }

        internal void BeginRoomListTransition() {
            StartBrandedLoading();
        }
        private void OnRoomSearchChanged(object s, TextChangedEventArgs e){ RefreshRoomNavigation(); }
        private void OnNotificationBellClick(object s, RoutedEventArgs e){
            // Opening the bell clears the unread count and icon. It builds a fresh menu each time,
            // sharing the window's resources so the menu picks up the same theme brushes.
            unreadMessages = 0; notificationBell.Content = UiIcons.Make("bell", 20);
            var menu = new ContextMenu { Resources = this.Resources, PlacementTarget = notificationBell };
            var sound = new MenuItem { Header = T("Sound for new messages while away", "Âm báo tin mới khi xem cửa sổ khác"), IsCheckable = true, IsChecked = messageSounds };
            sound.Click += (a, b) => { messageSounds = sound.IsChecked; };
            menu.Items.Add(sound);
            AddRoomNotificationLog(menu);
            menu.IsOpen = true;
        }
        private void OnWindowActivated(object s, EventArgs e) { unreadMessages = 0; notificationBell.Content = UiIcons.Make("bell", 20); }
        private void OnRulesClick(object s, RoutedEventArgs e){ MessageBox.Show(this, activeRules.Length > 0 ? activeRules : T("Select a room to read its rules.", "Chọn phòng để đọc nội quy."), "VelsaVo Beta"); }
        private void OnRoomSelectionChanged(object s, SelectionChangedEventArgs e){ UpdateLobby(); RefreshRoomNavigation(); }
        private void OnMicClick(object s, RoutedEventArgs e){
            if (voice == null) return;
            // The mic button toggles. It releases the mic when this client holds it, or when it
            // waits in a queue position above zero that is not next. Otherwise it asks for the
            // mic.
            if (voice.OwnsMic || voiceState != null && voiceState.Position > 0 && !voiceState.UpNext) {
                voice.Release(); return;
            }
            // uint.MaxValue is passed as the device id when no input is selected. The flag marks
            // stereo-mix inputs.
            voice.Take(input == null ? uint.MaxValue : input.Id,
                input != null && VoiceInputDevice.IsStereoMix(input.Name));
        }
        private void OnMuteClick(object s, RoutedEventArgs e){
            roomMuted = !roomMuted;
            // The voice mute combines the room-wide mute with whether the current speaker is muted
            // individually.
            if (voice != null) voice.Mute(roomMuted || mutedAudio.Contains(speakerId));
            mute.Content = MuteAction();
        }
        private void OnAudioClick(object s, RoutedEventArgs e){ AudioMenu(); }
        private async void OnRetryClick(object s, RoutedEventArgs e){
            await RetryConnection(); }
        private void OnVoiceTick(object s, EventArgs e){
            if (voice == null) return;
            meter.Value=voice.Level; UpdateVoiceWaves(voice.Level);
            // A voice error while this client holds the mic releases it and asks the user to check
            // the Windows microphone.
            if (!string.IsNullOrEmpty(voice.Error) && voice.OwnsMic) { voice.Release(); voiceStatus.Text=T("Check Windows microphone and try again.","Kiểm tra mic Windows rồi thử lại nhé."); }
        }
        private void OnPeopleSearchChanged(object s, TextChangedEventArgs e){ FillPeople(); }
        private void OnDraftChanged(object s, TextChangedEventArgs e){ draft.ToolTip = T("Enter to send · ","Enter để gửi · ") + draft.Text.Length + T("/500 characters · no links","/500 ký tự · không gửi link"); }
        private async void OnJoinClick(object s, RoutedEventArgs e){ await Join(); }
        private async void OnLeaveClick(object s, RoutedEventArgs e){ await Leave(); }
        private async void OnSendClick(object s, RoutedEventArgs e){ await Send(); }
        /// <summary>
        /// Acts only while the timer runs at a 30-second interval. The polling flag stops async
        /// ticks from overlapping.
        /// </summary>
        private async void OnTimerTick(object s, EventArgs e){
            if (timer.Interval != TimeSpan.FromSeconds(30)) return;
            if (polling) return;
            // Polls only after reconnect failures, when not busy and while a session exists. Voice
            // connects only when there are no failures.
            if (reconnectFailures > 0 && !busy && session != null) {
                polling = true;
                try { await Poll(); } finally { polling = false; }
            }
            if (reconnectFailures == 0) await ConnectVoice();
        }
        /// <summary>
        /// Captures the session before Reset, then sends leave on a background task. Any error
        /// there is swallowed because the window is already closed.
        /// </summary>
        private void OnClosed(object s, EventArgs e){ closed = true; timer.Stop(); var old = session; Reset(); if (old != null) Task.Run(() => { try { client.Call("leave", new OnlineRoomPayload { Session = old }); } catch { } }); }
        private static bool IsCheckableItem(MenuItem item){return item.IsCheckable;}
        /// <summary>
        /// Matches on header text, so it depends on the menu being built with this same T call.
        /// </summary>
        private static bool IsSpeakersItem(MenuItem item){return item.Header.ToString()==T("Speakers / headphones","Loa / tai nghe");}
        private async void OnConnectVoiceClick(object s, RoutedEventArgs e){ await ConnectVoice(); }
        private void OnStopCountTimer(object s, EventArgs e){ countTimer.Stop(); }
        /// <summary>
        /// Bars of height exactly 4 count as flat.
        /// </summary>
        private static bool IsFlatBar(Rectangle b){return b.Height == 4;}
        /// <summary>
        /// Holds the layout controls that the navigation, emoji and wave-row handlers change, plus
        /// the owning window.
        /// </summary>
        private sealed class RoomLayoutHandlers {
            public DockPanel navigation;
            public TextBlock navigationTitle;
            public StackPanel navigationTop;
            public ScrollViewer navigationList;
            public Button emoji;
            public StackPanel waveRow;
            public OnlineRoomsWindow owner;
            public void ToggleNavigation(object s,RoutedEventArgs e){
                // Collapses the sidebar to a 28-pixel strip, or restores it to 172, and hides or
                // shows its title, top bar and list together.
                owner.roomNavigationHidden=!owner.roomNavigationHidden;navigation.Width=owner.roomNavigationHidden?28:172;
                navigationTop.Visibility=navigationList.Visibility=navigationTitle.Visibility=owner.roomNavigationHidden?Visibility.Collapsed:Visibility.Visible;
                owner.UpdateRoomNavigationToggle();
            }
            public void OpenEmoji(object s,RoutedEventArgs e){ new EmojiPicker(owner,emoji,owner.draft).Open(); }
            /// <summary>
            /// Hides the wave row whenever the window is shorter than 660 pixels.
            /// </summary>
            public void UpdateWaveRow(object s,SizeChangedEventArgs e){ waveRow.Visibility=owner.ActualHeight < 660 ? Visibility.Collapsed : Visibility.Visible; }
        }
    }
}
