/*
 * Part of the window for public chat rooms, covering its voice panel, person menus, localized
 * labels and connection-loss handling. ApplyVoiceState takes each new voice state and compares it
 * with the previous one, so the mic queue list and people list are rebuilt only when their data
 * changed. The mic button, status line, speaker avatar and local mute are refreshed on every
 * update. A non-null session means the user is in a room, and it decides which labels and panels
 * show. Reconnecting tears the voice link down and backs the timer off. T picks the English or
 * Vietnamese text for every label.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RalriVo
{
    internal sealed partial class OnlineRoomsWindow : Window
    {
        /// <summary>
        /// Last state applied by ApplyVoiceState. Null means none has been applied yet, which makes
        /// the next update count as changed and rebuild everything.
        /// </summary>
        OnlineVoiceState voiceState;
        /// <summary>
        /// Holds whether the previous update was already "ready", so the alert sound plays once
        /// when that condition starts, not on every update while it lasts.
        /// </summary>
        bool turnAlerted;
        readonly OnlineSocialClient supportClient;
        readonly OnlineRoomClient client;
        /// <summary>
        /// Consecutive connection losses, capped at 4 by Reconnecting and used as the exponent of
        /// the timer backoff.
        /// </summary>
        int reconnectFailures;
        readonly ScrollViewer scroll;
        OnlineVoice voice;
        readonly string selfId;
        VoiceInputDevice input;
        VoiceInputDevice outputDevice;
        bool roomMuted, voiceConnecting;
        bool listeningVolumeAdjusted;
        internal Action<string> FriendRequest;
        internal Action<string> PrivateMessage;
        Border lobbyCard, entryTransitionCard;
        /// <summary>
        /// session is non-null while joined, as Joined and RoomLabels read it. current is the room
        /// id passed to PublicRooms.Find and RoomIcon.
        /// </summary>
        string session, current;
        bool closed, polling, busy;
        int epoch;
        Button roomNavigationToggle;
        OnlineAuthService cameraAuth;
        RoomCameraWindow cameraWindow;
        /// <summary>
        /// Call once: a WPF element can have only one logical parent, so adding micQueuePanel to a
        /// second sidebar would throw. The names list scrolls inside a 60-pixel cap so a long queue
        /// cannot push the rest of the sidebar down. Horizontal scrolling is off so long names get
        /// trimmed.
        /// </summary>
        void InitMicQueue(DockPanel sidebar)
        {
            DockPanel.SetDock(micQueuePanel, Dock.Top);
            sidebar.Children.Add(micQueuePanel);
            micQueuePanel.Children.Add(micQueueTitle);
            micQueuePanel.Children.Add(micQueuePosition);
            micQueuePanel.Children.Add(new ScrollViewer
            {
                Content = micQueueNames,
                MaxHeight = 60,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            });
        }
        /// <summary>
        /// Rebuilds the list from scratch on each call. The panel is hidden outside a room. A null
        /// state, which Reconnecting passes, shows a connecting placeholder instead of a queue.
        /// </summary>
        void RefreshMicQueue(OnlineVoiceState state)
        {
            micQueueNames.Children.Clear();
            micQueuePanel.Visibility = session == null
                ? Visibility.Collapsed : Visibility.Visible;
            if (micQueuePanel.Visibility != Visibility.Visible) return;
            if (state == null)
            {
                micQueueTitle.Text = T("Waiting list", "Hàng chờ mic");
                micQueuePosition.Visibility = Visibility.Collapsed;
                var loading = new TextBlock
                {
                    Text = T("Connecting to voice…", "Đang kết nối voice…"),
                    FontSize = 11
                };
                loading.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                micQueueNames.Children.Add(loading);
                return;
            }
            // A missing Queue counts as empty, so the title reads "Waiting list · 0" and the empty
            // placeholder shows.
            var names = state == null || state.Queue == null ? new string[0]
                : state.Queue;
            micQueueTitle.Text = T("Waiting list · ", "Hàng chờ mic · ") + names.Length;
            if (names.Length == 0)
            {
                micQueuePosition.Visibility = Visibility.Collapsed;
                var noneWaiting = new TextBlock
                {
                    Text = T("No one waiting", "Chưa có người chờ"),
                    FontSize = 11
                };
                noneWaiting.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                micQueueNames.Children.Add(noneWaiting);
                return;
            }
            // UpNext takes priority and shows the accept countdown. Otherwise a positive Position
            // shows, so Position 3 gives "Your position: #3". Position 0 yields an empty string,
            // which collapses the line.
            micQueuePosition.Text = state.UpNext
                ? T("Your turn · ", "Đến lượt bạn · ") + state.AcceptSeconds + "s"
                : (state.Position > 0
                    ? T("Your position: #", "Vị trí của bạn: #") + state.Position : "");
            micQueuePosition.Visibility = string.IsNullOrEmpty(micQueuePosition.Text)
                ? Visibility.Collapsed : Visibility.Visible;
            // Only the first entry is tagged as next and drawn in the accent brush. A queue of
            // "alpha", "beta" gives "1. @alpha · next" and "2. @beta".
            for (int i = 0; i < state.Queue.Length; i++)
            {
                var item = new TextBlock
                {
                    Text = (i + 1) + ". @" + state.Queue[i]
                        + (i == 0 ? T(" · next", " · tiếp theo") : ""),
                    FontSize = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 2, 0, 2),
                    ToolTip = "@" + state.Queue[i]
                };
                item.SetResourceReference(TextBlock.ForegroundProperty,
                    i == 0 ? "AccentPurple" : "Ink");
                micQueueNames.Children.Add(item);
            }
        }

        /// <summary>
        /// The mic label is taken from the first matching case. Holding the mic gives release,
        /// being offered the mic gives take, and being queued gives leave. Owning the mic during a
        /// reconnect grace gives resume. A free mic gives take, and anything else gives request.
        /// </summary>
        void RefreshVoiceLabels(OnlineVoiceState state, bool speaking)
        {
            string action = speaking ? T("Release Mic", "Nhả mic")
                : state.UpNext ? T("Take Mic", "Lấy mic")
                : state.Position > 0 ? T("Leave queue", "Rời hàng chờ")
                : (state.Owner == selfId && state.Reconnecting ? T("Resume mic", "Tiếp tục mic")
                : (string.IsNullOrEmpty(state.Owner) ? T("Take Mic", "Lấy mic")
                : T("Request mic", "Xin mic")));
            mic.Content = MicAction(speaking, action);
            string statusLine = string.IsNullOrEmpty(state.Owner)
                ? T("Listening · mic available", "Đang nghe · mic trống")
                : state.Owner + (state.Reconnecting
                ? T(" · reconnecting ", " · đang nối lại ") + state.GraceSeconds + "s" : T(" · speaking", " · đang nói"));
            // A negative Remaining hides the countdown, as does having no owner. Remaining 8
            // appends " · 8s remaining", while 25 appends only " · 25s".
            if (state.Remaining >= 0 && !string.IsNullOrEmpty(state.Owner))
                statusLine += " · " + state.Remaining + "s" + (state.Remaining <= 10
                    ? T(" remaining", " còn lại") : "");
            if (roomRestricted) statusLine += "\n" + T(
                "Room paused or moderator mute active",
                "Phòng tạm dừng hoặc đang bị tắt mic bởi điều hành");
            voiceStatus.Text = statusLine;
            // The full queue in order, joined with arrows, is available on hover.
            voiceStatus.ToolTip = state.Queue == null ? "" : string.Join(" → ", state.Queue);
        }
        void ApplyVoiceState(OnlineVoice next, OnlineVoiceState state)
        {
            // The queue is compared by joining the names into one string, so any change in the
            // names or their order counts as a change.
            bool queueChanged = voiceState == null
                || string.Join("|", voiceState.Queue ?? new string[0])
                    != string.Join("|", state.Queue ?? new string[0]);
            // Covers every field RefreshMicQueue displays, including the queue itself, so the
            // sidebar is rebuilt only when something it shows differs.
            bool metaChanged = queueChanged || voiceState == null
                || voiceState.Position != state.Position
                || voiceState.UpNext != state.UpNext
                || voiceState.AcceptSeconds != state.AcceptSeconds;
            voiceState = state;
            // The mic needs a live connection, no room restriction and no pending rules
            // acceptance.
            mic.IsEnabled = next.Connected && !roomRestricted && !rulesPending;
            var id = state.Owner ?? "";
            // RefreshSpeaker swaps out the avatar's frame, so it runs only when the mic owner
            // changes. An empty string stands for no owner.
            if (speakerId != id) { speakerId = id; RefreshSpeaker(); }
            var ownsMic = next.OwnsMic;
            RefreshVoiceLabels(state, ownsMic);
            if (metaChanged) RefreshMicQueue(state);
            if (queueChanged) FillPeople();
            retryVoice.Opacity = 1;
            // Ready means being offered the mic, or holding it with 10 seconds or less left.
            // turnAlerted is updated even with sounds off, so turning sounds on mid-turn does not
            // replay the alert.
            bool ready = state.UpNext ||
                (state.Owner == selfId && state.Remaining >= 0 && state.Remaining <= 10);
            if (ready && !turnAlerted && messageSounds) SystemSounds.Asterisk.Play();
            turnAlerted = ready;
            // Reapplied on every update because the speaker may have changed. Audio is silenced
            // when the room is muted or the current speaker is muted locally.
            next.Mute(roomMuted || mutedAudio.Contains(speakerId));
            // Capture is requested on every update while holding the mic. A failure is shown in
            // the voice status instead of propagating.
            if (ownsMic)
            {
                try { next.StartGrantedCapture(); }
                catch { voiceStatus.Text = T("Microphone unavailable. Check Windows Sound.", "Chưa mở được mic. Kiểm tra âm thanh Windows."); }
            }
        }
        /// <summary>
        /// The backoff interval is 4·2^n seconds capped at 30. One failure gives 8s, two give 16s,
        /// and three or more give 32s, which is capped to 30s. The voice object is dropped so no
        /// stale link keeps running.
        /// </summary>
        void Reconnecting()
        {
            RefreshMicQueue(null);
            reconnectFailures = Math.Min(4, reconnectFailures + 1);
            timer.Interval = TimeSpan.FromSeconds(Math.Min(30, 4 * (1 << reconnectFailures)));
            send.IsEnabled = false;
            mic.IsEnabled = false;
            retryVoice.Opacity = 0.55;
            // Dispose and null the voice so the next RetryConnection does a full ConnectVoice.
            if (voice != null) voice.Dispose();
            voice = null;
            speakerId = "";
            RefreshSpeaker();
            UpdateVoiceWaves(0);
            nextVoiceRetry = DateTime.UtcNow.AddSeconds(8);
            status.Text = T(
                "Connection lost · reconnecting automatically · draft kept",
                "Mất mạng · đang tự nối lại · giữ nội dung đang gõ");
            voiceStatus.Text = T("Voice paused · microphone off",
                "Voice tạm ngắt · mic đã tắt");
        }
        internal bool Joined
        {
            get { return session != null; }
        }
        /// <summary>
        /// Each message element's Tag holds its sender id. The empty placeholder shows whenever no
        /// message is visible, including when every message is hidden by text mutes.
        /// </summary>
        void RefreshTextMute()
        {
            bool any = false;
            foreach (FrameworkElement item in messages.Children)
            {
                item.Visibility = mutedText.Contains(item.Tag as string)
                    ? Visibility.Collapsed : Visibility.Visible;
                if (item.Visibility == Visibility.Visible) any = true;
            }
            empty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Returns null for the user's own id, compared case-insensitively. The menu shares the
        /// window's Resources so themed brushes resolve inside it. The cam item appears only for
        /// people in cameraPeople, and callback items are disabled when no handler is attached.
        /// </summary>
        internal ContextMenu RoomPersonMenu(string id)
        {
            if (string.Equals(id, selfId, StringComparison.OrdinalIgnoreCase))
                return null;
            var menu = new ContextMenu { Resources = Resources };
            if (cameraPeople.Contains(id))
            {
                var viewCam = new MenuItem
                {
                    Header = T("View cam", "Xem cam"),
                    Icon = CameraBadge(15)
                };
                viewCam.Click += delegate { ShowPersonCamera(id); };
                menu.Items.Add(viewCam);
            }
            var add = new MenuItem
            {
                Header = T("Add friend ", "Kết bạn ") + id,
                IsEnabled = FriendRequest != null
            };
            add.Click += delegate { if (FriendRequest != null) FriendRequest(id); };
            menu.Items.Add(add);
            var hide = new MenuItem
            {
                Header = mutedText.Contains(id) ? T("Unmute text", "Hiện lại tin nhắn")
                    : T("Mute text", "Ẩn tin nhắn"),
                IsCheckable = true,
                IsChecked = mutedText.Contains(id)
            };
            // A checkable MenuItem flips IsChecked before raising Click, so IsChecked already
            // holds the wanted state. The people list is refilled so it reflects the change.
            hide.Click += delegate
            {
                if (hide.IsChecked) mutedText.Add(id); else mutedText.Remove(id);
                RefreshTextMute(); FillPeople();
            };
            menu.Items.Add(hide);
            var pm = new MenuItem
            {
                Header = T("Send PM", "Gửi PM"),
                IsEnabled = PrivateMessage != null
            };
            pm.Click += delegate { if (PrivateMessage != null) PrivateMessage(id); };
            menu.Items.Add(pm);
            var silence = new MenuItem
            {
                Header = mutedAudio.Contains(id) ? T("Unmute audio", "Bật tiếng người này")
                    : T("Mute audio locally", "Tắt tiếng trên máy mình"),
                IsCheckable = true,
                IsChecked = mutedAudio.Contains(id)
            };
            silence.Click += delegate
            {
                if (silence.IsChecked) mutedAudio.Add(id); else mutedAudio.Remove(id);
                // Applies the new local mute at once to whoever holds the mic, without waiting for
                // the next voice state.
                if (voice != null) voice.Mute(roomMuted || mutedAudio.Contains(speakerId));
            };
            menu.Items.Add(silence);
            AddSafetyMenu(menu, id);
            return menu;
        }
        /// <summary>
        /// Appends its six bars to the shared voiceBars list. A second call makes twelve bars,
        /// which UpdateVoiceWaves draws as a mirrored wave.
        /// </summary>
        StackPanel VoiceWave()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3, 0, 3, 0)
            };
            for (int i = 0; i < 6; i++)
            {
                var bar = new Rectangle
                {
                    Width = 3,
                    Height = 4,
                    RadiusX = 1.5,
                    RadiusY = 1.5,
                    Margin = new Thickness(1, 0, 1, 0),
                    Fill = new SolidColorBrush(Color.FromRgb(37, 207, 125)),
                    Opacity = 0.35,
                    VerticalAlignment = VerticalAlignment.Center
                };
                voiceBars.Add(bar);
                panel.Children.Add(bar);
            }
            return panel;
        }
        /// <summary>
        /// Recolours the shapes inside the icon's Viewbox canvas, red while speaking and the theme
        /// Ink brush otherwise. An icon of any other shape is returned unchanged.
        /// </summary>
        FrameworkElement SpeakerMic(bool speaking, double size)
        {
            var icon = UiIcons.Make("mic", size);
            var box = icon as Viewbox;
            var canvas = box == null ? null : box.Child as Canvas;
            if (canvas != null)
            {
                foreach (var child in canvas.Children)
                {
                    var shape = child as Shape;
                    if (shape == null) continue;
                    if (speaking)
                        shape.Fill = new SolidColorBrush(Color.FromRgb(244, 75, 92));
                    else
                        shape.SetResourceReference(Shape.FillProperty, "Ink");
                }
            }
            return icon;
        }
        /// <summary>
        /// Also sets the button's tooltip and accessibility name to the label. When not speaking it
        /// overrides the Ink fill with green to show the mic is usable.
        /// </summary>
        object MicAction(bool speaking, string label)
        {
            mic.ToolTip = label;
            AutomationProperties.SetName(mic, label);
            var icon = SpeakerMic(speaking, 18);
            var box = icon as Viewbox;
            var canvas = box == null ? null : box.Child as Canvas;
            if (!speaking && canvas != null)
            {
                foreach (var child in canvas.Children)
                {
                    var shape = child as Shape;
                    if (shape != null) shape.Fill = new SolidColorBrush(
                        Color.FromRgb(37, 207, 125));
                }
            }
            return icon;
        }
        object MuteAction()
        {
            string label = roomMuted ? T("Unmute", "Bật tiếng")
                : T("Mute", "Tắt tiếng");
            mute.ToolTip = label;
            AutomationProperties.SetName(mute, label);
            return UiIcons.Make(roomMuted ? "speaker-muted" : "speaker", 18);
        }
        /// <summary>
        /// The avatar falls back to the "Avatar" resource when the speaker is not in the roster.
        /// The image is then detached from its old frame, which is either a Border or a Border
        /// around a Grid, and a new owner frame is put at the same index so the layout position
        /// stays. The detach is needed because an element can have only one parent.
        /// </summary>
        void RefreshSpeaker()
        {
            var who = Array.Find(roster,
                p => p.Id == speakerId);
            voiceAvatar.Source = ProfilePhoto.Decode(
                who == null ? null : who.Avatar,
                (ImageSource)Resources["Avatar"]);
            var parent = voiceAvatar.Parent as Grid;
            var clip = voiceAvatar.Parent as Border;
            if (parent != null) clip = parent.Parent as Border;
            var panel = clip == null ? null : clip.Parent as Panel;
            if (panel != null)
            {
                int at = panel.Children.IndexOf(clip);
                panel.Children.RemoveAt(at);
                if (parent != null) parent.Children.Remove(voiceAvatar);
                else clip.Child = null;
                panel.Children.Insert(at, OwnerStyle.Frame(voiceAvatar,
                    44, speakerId));
            }
            voiceMicIcon.Content = SpeakerMic(
                !string.IsNullOrEmpty(speakerId), 18);
        }
        /// <summary>
        /// Level is clamped to 0–100. Bar i uses distance i in the first six and 11−i in the next
        /// six, so a second wave mirrors the first. At level 100 the bar at distance 5 is 4+50·1=54
        /// high and the bar at distance 0 is 4+50·0.35=21.5. At level 0 every bar is 4 high and
        /// dimmed.
        /// </summary>
        void UpdateVoiceWaves(double level)
        {
            level = Math.Max(0, Math.Min(100, level));
            for (int i = 0; i < voiceBars.Count; i++)
            {
                int distance = i < 6 ? i : 11 - i;
                voiceBars[i].Height = 4 + (level * 0.5 * (0.35 + 0.65 * distance / 5.0));
                voiceBars[i].Opacity = level > 0 ? 1 : 0.35;
            }
        }
        /// <summary>
        /// Text wraps at 105 pixels so long translations grow taller instead of widening the
        /// button.
        /// </summary>
        static UIElement RoomButton(string icon, string text)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(UiIcons.Make(icon, 18));
            panel.Children.Add(new TextBlock
            {
                Text = text,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 105
            });
            return panel;
        }
        /// <summary>
        /// Reapplies every localized label, so it can run again after a language change. While
        /// joined, the heading and subtitle come from PublicRooms.Find(current), so current must be
        /// set whenever session is. The banner shrinks from 108 to 84 inside a room.
        /// </summary>
        void RoomLabels()
        {
            UpdateRoomNavigationToggle();
            if (createOwnRoom != null)
                createOwnRoom.Content = RoomButton("enter",
                    T("Create Room", "Tạo phòng"));
            if (roomRulesLink != null) roomRulesLink.Content
                = T("Room rules", "Nội quy phòng");
            status.Visibility = session == null ? Visibility.Visible : Visibility.Collapsed;
            if (roomBanner != null)
                roomBanner.Height = session == null ? 108 : 84;
            bannerIcon.Content = UiIcons.Make(
                current == null ? "message" : RoomIcon(current), 30);
            heading.Text = session == null ? T("Public chat rooms", "Phòng chat công cộng")
                : Locale.T(PublicRooms.Find(current).Name);
            subtitle.Text = session == null
                ? T("Talk. Meet. Be You.", "Gặp gỡ. Trò chuyện. Là chính mình.")
                : Locale.T(PublicRooms.Find(current).Description);
            roomSearchLabel.Text = T("Search rooms", "Tìm phòng");
            voiceHeading.Text = T("Voice room", "Voice trong phòng");
            peopleSearch.ToolTip = T("Search people", "Tìm người trong phòng");
            footer.Text = T("Room capacity: 50 people · one mic at a time · 500 characters/message · no links",
                "Tối đa 50 người trong phòng · một mic mỗi lượt · 500 ký tự/tin · không gửi link");
            enter.Content = RoomButton("enter", T("Enter room", "Vào phòng"));
            leave.Content = UiIcons.Make("close", 18);
            leave.ToolTip = T("Leave room", "Rời phòng");
            AutomationProperties.SetName(leave, T("Leave room", "Rời phòng"));
            send.Content = UiIcons.Make("send", 18);
            send.ToolTip = T("Send", "Gửi");
            AutomationProperties.SetName(send, T("Send", "Gửi"));
        }
        Border Card(UIElement child)
        {
            var card = new Border
            {
                Child = child,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16),
                BorderThickness = new Thickness(1)
            };
            card.SetResourceReference(Border.BackgroundProperty, "Panel");
            card.SetResourceReference(Border.BorderBrushProperty, "Edge");
            return card;
        }
        /// <summary>
        /// An empty notice collapses the banner. A maintenance flag goes on to Maintenance, which
        /// replaces the text.
        /// </summary>
        void ApplyNotice(OnlineRoomResult result)
        {
            string text = ServerNotice.Text(result.Notice,
                result.MaintenanceAt, result.Maintenance,
                result.ServerTime);
            serviceAnnouncement.Text = text;
            serviceAnnouncement.Visibility = text.Length == 0
                ? Visibility.Collapsed : Visibility.Visible;
            if (result.Maintenance) Maintenance();
        }
        /// <summary>
        /// Does nothing once the window is closed. After Reset, the maintenance message is written
        /// to both the status line and the banner.
        /// </summary>
        internal void Maintenance()
        {
            if (closed) return;
            Reset();
            serviceAnnouncement.Text = status.Text = T(
                "Server maintenance is in progress. Voice and chat are paused. Please return later.",
                "Máy chủ đang bảo dưỡng. Voice và chat tạm ngừng. Anh quay lại sau nhé.");
            serviceAnnouncement.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Only an exact "vi" language selects Vietnamese; every other language gets English.
        /// </summary>
        static string T(string en, string vi)
        {
            return Locale.Current.Language == "vi" ? vi : en;
        }
        /// <summary>
        /// The accessibility name copies the tooltip so screen readers announce the action, not the
        /// arrow glyph.
        /// </summary>
        void UpdateRoomNavigationToggle()
        {
            if (roomNavigationToggle == null) return;
            roomNavigationToggle.Content = roomNavigationHidden ? "▶" : "◀";
            roomNavigationToggle.ToolTip = roomNavigationHidden
                ? T("Show rooms", "Hiện danh sách phòng")
                : T("Hide rooms", "Ẩn danh sách phòng");
            AutomationProperties.SetName(roomNavigationToggle,
                (string)roomNavigationToggle.ToolTip);
        }
        bool listing, roomNavigationHidden;
        readonly Window appearanceSource;
        internal Action<string> BlockAccount;
        bool roomRestricted, rulesPending, checkingRules;
        /// <summary>
        /// Case-insensitive, matching how RoomPersonMenu compares ids with the user's own.
        /// </summary>
        readonly HashSet<string> cameraPeople = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Queue<string> roomNotices = new Queue<string>();
        string lastRoomNotice;
        bool cameraRosterBusy, cameraDesignPreview;
        Button cameraButton;
        Button createOwnRoom;
        Button roomRulesLink;
        Border roomBanner;
        /// <summary>
        /// Fixed height and collapsed until cameras are shown.
        /// </summary>
        readonly Border cameraDock = new Border { Height = 184, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        /// <summary>
        /// Gates the turn alert sound in ApplyVoiceState.
        /// </summary>
        bool messageSounds;
        int unreadMessages;
    }
}
