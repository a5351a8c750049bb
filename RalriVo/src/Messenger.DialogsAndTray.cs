/*
 * Builds the Messenger window's profile, settings and menu dialogs, keeps the friend lists and
 * online-account header in step with the social state, and runs the tray icon and the room
 * windows. The profile dialog edits a preview, and only ApplyProfile writes the result to the main
 * window and passes it on through UpdateRoomProfile. Online and local modes split on
 * onlineService: when it is set, profile, unread counts, buddy menus and rooms take their online
 * paths. Each room window kind is tracked in one field, onlineRooms or rooms, which its Closed
 * handler clears. Dialogs go through ReviewDialog, which renders and closes them instead of
 * showing them when qa is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Interop;
using Microsoft.Win32;

namespace RalriVo
{
    public sealed partial class Messenger
    {
        /// <summary>
        /// When onlineService is set, the online profile replaces this dialog entirely and id is
        /// not used. Otherwise every edit stays local to the dialog's controls until Save passes
        /// them to ApplyProfile.
        /// </summary>
        private void ProfileDialog(string id)
        {
            if (onlineService != null) { ReviewDialog(BuildOnlineProfile(), "online-profile.png"); return; }
            var dialog = SmallDialog("Your profile");
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(Label("VelsaVo ID: " + id));
            // The avatar starts as the main window's current image but is a separate Image, so
            // picking or removing a photo only changes this preview until Save.
            var avatar = new Image { Source = Get<Image>("SelfAvatar").Source, Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left }; panel.Children.Add(ProfilePhoto.Frame(avatar, 64));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var change = new Button { Content = "Change avatar" };
            var remove = new Button { Content = "Remove", Margin = new Thickness(8, 0, 0, 0) };
            row.Children.Add(change); row.Children.Add(remove); panel.Children.Add(row);
            panel.Children.Add(Label(Locale.T("Display name")));
            var name = new TextBox { Text = Get<TextBlock>("SelfNickname").Text, MaxLength = 20 };
            panel.Children.Add(name);
            panel.Children.Add(Label("Personal status"));
            var status = new TextBox { Text = personalStatus, MaxLength = 120 };
            panel.Children.Add(status);
            var result = Label("Demo profile changes apply to this session only.");
            panel.Children.Add(result);
            change.Click += (s, e) => {
                var open = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp", CheckFileExists = true };
                if (open.ShowDialog(dialog) != true) return;
                try {
                    // The limit is 5 * 1024 * 1024 = 5,242,880 bytes; a file of exactly that size
                    // is accepted.
                    if (new FileInfo(open.FileName).Length > 5 * 1024 * 1024) { result.Text = "Choose an image smaller than 5 MB."; return; }
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the image does not keep the
                    // file open afterwards.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    // Only the width is fixed, so WPF keeps the aspect ratio: a 1024×768 photo
                    // decodes to 256×192.
                    image.DecodePixelWidth = 256;
                    image.UriSource = new Uri(open.FileName);
                    image.EndInit();
                    // Freezing makes the bitmap immutable before it is handed to the preview and
                    // later to the main window.
                    image.Freeze();
                    avatar.Source = image;
                    result.Text = "Avatar ready. Save to apply.";
                } catch { result.Text = "This image could not be opened. Try another file."; }
            };
            // Resets the preview to the shared "Avatar" resource from the main window, the same
            // fallback used elsewhere for a missing photo.
            remove.Click += (s, e) => { avatar.Source = (ImageSource)window.Resources["Avatar"]; };
            var save = new Button { Content = Locale.T("Save"), IsDefault = true }; panel.Children.Add(save);
            save.Click += (s, e) => {
                // On a rejected profile the dialog stays open with the reason shown, so the user
                // can correct the fields without losing them.
                if (!ApplyProfile(name.Text, status.Text, avatar.Source)) { result.Text = "Enter a display name (1–20 characters); official system names are reserved."; return; }
                dialog.Close();
            };
            dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            ReviewDialog(dialog, "messenger-profile.png");
        }

        /// <summary>
        /// Validates and applies a profile, returning false without changing anything when a rule
        /// fails. Both strings are trimmed first, so "  Mia  " is stored as "Mia", and a name of
        /// only spaces becomes empty and is rejected.
        /// </summary>
        private bool ApplyProfile(string name, string status, ImageSource avatar)
        {
            name = (name ?? "").Trim(); status = (status ?? "").Trim();
            // Reserved names must match the whole trimmed name, ignoring case. "Alratra" is
            // rejected, but "alratra2" is accepted.
            if (name.Length == 0 || name.Length > 20 || status.Length > 120 || System.Text.RegularExpressions.Regex.IsMatch(name, "^(alratra|alratra bot|system admin)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return false;
            Get<TextBlock>("SelfNickname").Text = name;
            personalStatus = status;
            // An empty status shows the "Set a status…" prompt in the header, while personalStatus
            // and the tooltip keep the empty string.
            Get<TextBlock>("SelfStatus").Text = status.Length == 0 ? "Set a status…" : status;
            Get<TextBlock>("SelfStatus").ToolTip = status;
            Get<Image>("SelfAvatar").Source = avatar;
            UpdateRoomProfile();
            Notice("Profile updated for this demo session."); return true;
        }

        /// <summary>
        /// Both branches end up in BuildSettingsDialog, since BuildOnlineSettings returns its
        /// result.
        /// </summary>
        private void SettingsDialog() { ReviewDialog(onlineService == null ? BuildSettingsDialog() : BuildOnlineSettings(), "messenger-settings.png"); }
        private void ReviewDialog(Window dialog, string file)
        {
            // With qa set, the dialog is rendered to a PNG under the application's qa folder at
            // its own width and height, then closed without ever being shown modally.
            if (qa) { RenderWindow(dialog, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", file), 1.0, dialog.Width, dialog.Height); dialog.Close(); } else dialog.ShowDialog();
        }

        /// <summary>
        /// Only an exact "vi" language code picks the Vietnamese text; any other code, including
        /// "vi-VN", gets English.
        /// </summary>
        private static string OnlineLabel(string en, string vi) { return Locale.Current.Language == "vi" ? vi : en; }

        /// <summary>
        /// Shows and enables the online toolbar buttons, then runs InitSocial before the first
        /// RefreshOnlineMessenger, which reads the social state.
        /// </summary>
        private void InitOnlineMessenger()
        {
            window.Title = "VelsaVo Beta — Messenger";
            foreach (var name in new[] { "Messages", "Rooms", "Add", "SearchFriends", "Settings" }) Get<Button>(name).Visibility = Visibility.Visible;
            Get<Button>("SelfPresence").IsEnabled = true; Get<Button>("Messages").IsEnabled = true; Get<Button>("Add").IsEnabled = true;
            InitSocial();
            RefreshOnlineMessenger();
        }

        /// <summary>
        /// Rebuilds both friend groups from the current search text, then, in online mode only,
        /// updates the account header, badges, footer and room window. animateId is passed through
        /// to Fill for both lists.
        /// </summary>
        private void RefreshOnlineMessenger(string animateId = null)
        {
            Get<Expander>("OnlineGroup").Visibility = Visibility.Visible;
            Get<Expander>("OfflineGroup").Visibility = Visibility.Visible;
            var query = Get<TextBox>("Search").Text;
            // OrderByDescending on a bool puts favourites first; the sort is stable, so each group
            // keeps FriendQuery's order otherwise.
            var online = FriendQuery.Filter(service.Friends, query, true).OrderByDescending(b => socialContacts.Any(c => c.Id == b.Id && c.Favorite)).ToArray();
            var offline = FriendQuery.Filter(service.Friends, query, false).OrderByDescending(b => socialContacts.Any(c => c.Id == b.Id && c.Favorite)).ToArray();
            Get<Expander>("OnlineGroup").Header = Locale.T("ONLINE · ") + online.Length;
            Get<Expander>("OfflineGroup").Header = Locale.T("OFFLINE · ") + offline.Length;
            Fill(Get<StackPanel>("OnlineList"), online, animateId);
            Fill(Get<StackPanel>("OfflineList"), offline, animateId);
            // The empty note appears only when both groups are empty, and its wording depends on
            // whether a search was typed.
            Get<TextBlock>("Empty").Visibility = (online.Length + offline.Length) == 0 ? Visibility.Visible : Visibility.Collapsed;
            Get<TextBlock>("Empty").Text = string.IsNullOrWhiteSpace(query) ? OnlineLabel("No friends yet.", "Chưa có bạn bè.") : OnlineLabel("No friends match your search.", "Không có bạn bè phù hợp.");
            // The lists above are the local demo's too; the rest belongs to the online account.
            if (onlineService == null) return;
            Get<TextBlock>("SelfNickname").Text = onlineService.SignedInNickname; OwnerStyle.Name(Get<TextBlock>("SelfNickname"), ownId); Get<TextBlock>("SelfStatus").Text = "@" + onlineService.SignedInId;
            RefreshSelfPresence();
            // incoming counts contacts whose Relation is exactly "incoming"; unread totals every
            // contact's Unread, and both feed the tooltips and badges below.
            int incoming = socialContacts.Count(c => c.Relation == "incoming"), unread = socialContacts.Sum(c => c.Unread);
            Get<Button>("Add").ToolTip = OnlineLabel("Add friends", "Thêm bạn") + (incoming > 0 ? " · " + incoming : "");
            Get<Button>("Messages").ToolTip = OnlineLabel("Messages", "Tin nhắn") + (unread > 0 ? " · " + unread : "");
            Get<Button>("Add").Content = SocialBadge("add", incoming);
            Get<Button>("Messages").Content = SocialBadge(recent ? "back" : "message", unread);
            RefreshOnlineProfile();
            // Interrupted takes precedence over not-ready, so a dropped connection shows the retry
            // text even before the first successful connect.
            Get<TextBlock>("MessengerFooter").Text = socialInterrupted ? OnlineLabel("Connection unavailable · retrying…", "Chưa kết nối được · đang thử lại…") : !socialReady ? OnlineLabel("Connecting…", "Đang kết nối…")
                : OnlineLabel("Connected · voice and text rooms", "Đã kết nối · phòng voice và tin nhắn");
            if (onlineRooms != null) onlineRooms.RefreshAppearance();
        }

        /// <summary>
        /// Keeps a single online room window: an existing one is restored from minimized and
        /// activated instead of opening a second.
        /// </summary>
        private void OpenOnlineRooms()
        {
            if (onlineRooms != null) { if (onlineRooms.WindowState == WindowState.Minimized) onlineRooms.WindowState = WindowState.Normal; onlineRooms.Activate(); return; }
            try {
                // The private-message callback looks up the contact ignoring case; for an unknown
                // id it opens a chat with an offline Buddy whose id is also used as the nickname.
                var opened = new OnlineRoomsWindow(onlineService, window) { FriendRequest = id => AddOnlineFriend(id), BlockAccount = id => SetOnlineBlock(id, true),
                    PrivateMessage = id => { var c = socialContacts.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)); OpenOnlineChat(c == null ? new Buddy(id, id, Presence.Offline, "") : c.Buddy()); } };
                onlineRooms = opened;
                // The identity check stops a late Closed event from an older window clearing the
                // field after a newer one has been stored.
                opened.Closed += (s, e) => { if (onlineRooms == opened) onlineRooms = null; };
                if (!qa) opened.BeginRoomListTransition();
                opened.Show();
            } catch { onlineRooms = null; Notice(OnlineLabel("Could not open online rooms. Try again.", "Chưa mở được phòng online. Anh thử lại nhé.")); }
        }

        private void SignOutOnline()
        {
            // The online sign-out sends "offline", clears the saved login and then closes.
            SignOut(null, null);
        }

        /// <summary>
        /// Builds the main menu for online mode. It takes the main window's resources so it follows
        /// the current theme.
        /// </summary>
        private void OnlineMenu()
        {
            var menu = new ContextMenu { Resources = window.Resources };
            menu.Items.Add(Item(OnlineLabel("Online rooms", "Phòng online"), OpenOnlineRooms));
            menu.Items.Add(Item("Settings", SettingsDialog));
            menu.Items.Add(new Separator());
            var help = new MenuItem { Header = OnlineLabel("Help", "Trợ giúp") };
            help.Items.Add(Item(OnlineLabel("Help", "Trợ giúp"), VelsaVoHelp));
            help.Items.Add(Item(OnlineLabel("Report a problem", "Báo cáo vấn đề"), () => SupportCompose(true)));
            help.Items.Add(Item(OnlineLabel("Send feedback / suggestion", "Gửi góp ý / đề xuất"), () => SupportCompose(false)));
            menu.Items.Add(help);
            menu.Items.Add(Item(OnlineLabel("Check for Updates", "Kiểm tra cập nhật"), CheckVelsaVoUpdates));
            menu.Items.Add(Item("About VelsaVo", AboutVelsaVo));
            // The dashboard entry appears only when supportRole is exactly "admin", compared
            // case-sensitively.
            if (supportRole == "admin") menu.Items.Add(Item(OnlineLabel("Private support dashboard", "Quản trị góp ý riêng"), SupportDashboard));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Hide to system tray", HideToTray));
            menu.Items.Add(Item("Logout", SignOut));
            menu.Items.Add(Item("Exit VelsaVo", () => window.Close()));
            OpenMenu(Get<Button>("Menu"), menu);
        }

        /// <summary>
        /// Online and local settings use the same dialog.
        /// </summary>
        private Window BuildOnlineSettings() { return BuildSettingsDialog(); }

        internal OnlineRoomsWindow OnlineRoomForQa { get { return onlineRooms; } }
        /// <summary>
        /// Runs a fixed sequence of checks on the online Messenger and throws an Exception with a
        /// message at the first failure; on success it writes PNG renders and a PASS text file into
        /// folder. It changes shared state as it goes, leaving the theme at 3, the language at "en"
        /// and the window restored from the tray.
        /// </summary>
        internal void CheckOnlineMessenger(string folder)
        {
            if (service.Friends.Any() || Get<Expander>("OnlineGroup").Visibility != Visibility.Visible) throw new Exception("Online Messenger contains simulated friends");
            if (Get<StackPanel>("FriendsPanel").Children.Count != 3 || !new[] { "Messages", "Rooms", "Add", "SearchFriends", "Settings" }.All(name => Get<Button>(name).Visibility == Visibility.Visible)) throw new Exception("Original Messenger layout was not retained");
            if (Get<TextBlock>("SelfNickname").Text != onlineService.SignedInNickname) throw new Exception("Online profile mismatch");
            var profile = BuildOnlineProfile();
            if (profile.FindName("ProfileSave") == null || profile.FindName("ProfileNickname") == null) throw new Exception("Editable online profile missing");
            profile.Show(); RenderWindow(profile, System.IO.Path.Combine(folder, "online-profile.png"), 1, 360, 540); profile.Close();
            // Clicking Rooms and then calling OpenOnlineRooms directly must leave the same window
            // in onlineRooms with no Owner, which shows that a second open does not create a
            // duplicate.
            Get<Button>("Rooms").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            var first = onlineRooms;
            OpenOnlineRooms();
            if (first == null || first != onlineRooms || first.Owner != null) throw new Exception("Online room entry/duplicate/owner failure");
            // Invoking an empty action at ApplicationIdle waits until the dispatcher has processed
            // the minimize and hide before the room window's state is checked.
            window.WindowState = WindowState.Minimized; HideToTray(); window.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));
            if (!first.IsVisible || first.WindowState == WindowState.Minimized || !first.ShowInTaskbar) throw new Exception("Room must remain visible and independently accessible when Messenger minimizes/hides");
            ShowFromTray();
            foreach (int index in new[] { 1, 2, 3 })
            {
                theme = index; ApplyTheme(); RefreshOnlineMessenger();
                Render(System.IO.Path.Combine(folder, "online-messenger-" + index + ".png"), 1, 300, 735);
                // Reference equality on the "Bg" resource means the room window must share the
                // main window's brush object, not a copy with the same colour.
                if (!object.ReferenceEquals(first.Resources["Bg"], window.Resources["Bg"])) throw new Exception("Room theme did not follow Messenger");
                var settings = BuildOnlineSettings(); settings.Show(); RenderWindow(settings, System.IO.Path.Combine(folder, "online-settings-" + index + ".png"), 1, 640, 560); settings.Close();
            }
            Locale.Set("vi"); RefreshOnlineMessenger();
            if (!Get<TextBlock>("Empty").Text.Contains("bạn bè")) throw new Exception("Messenger language mismatch");
            Render(System.IO.Path.Combine(folder, "online-messenger-vi.png"), 1, 300, 500); Locale.Set("en"); RefreshOnlineMessenger();
            var fallback = (ImageSource)window.Resources["Avatar"]; var encoded = ProfilePhoto.Encode(System.IO.Path.Combine(folder, "online-messenger-1.png"));
            // An encoded screenshot must fit in 8192 characters and decode to a real image, while
            // a URL string must decode to the fallback avatar.
            if (encoded.Length > 8192 || object.ReferenceEquals(ProfilePhoto.Decode(encoded, fallback), fallback) || !object.ReferenceEquals(ProfilePhoto.Decode("https://untrusted.invalid/photo", fallback), fallback)) throw new Exception("Profile photo bounds or invalid-image fallback failed");
            first.Close(); if (onlineRooms != null) throw new Exception("Closed online room retained");
            OpenOnlineRooms(); if (onlineRooms == first) throw new Exception("Online room reopen failure"); onlineRooms.Close();
            // A second Messenger on the same onlineService is closed normally; afterwards its room
            // window must be gone while the service is still signed in.
            var secondShell = new Messenger(onlineService.SignedInId, onlineService.SignedInNickname, theme, true, onlineService); secondShell.Show(); secondShell.OpenOnlineRooms(); var room = secondShell.onlineRooms;
            secondShell.window.Close();
            if (secondShell.onlineRooms != null || room.IsVisible || !onlineService.SignedIn) throw new Exception("Normal Messenger close must close room without signing out");
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "online-messenger-ui-checks.txt"), "PASS online identity, no demo friends, Rooms routes to online transport, duplicate prevention, owner lifecycle, Light/Dark/Gold themes, Vietnamese small window and close/reopen. Mocked auth; no microphone opened.");
        }

        /// <summary>
        /// In online mode the count comes from the matching social contact, ignoring case. Locally
        /// an open chat's count is preferred over the stored one, and any error while loading gives
        /// 0.
        /// </summary>
        private int UnreadFor(Buddy buddy)
        {
            if (onlineService != null) { var contact = socialContacts.FirstOrDefault(x => string.Equals(x.Id, buddy.Id, StringComparison.OrdinalIgnoreCase)); return contact == null ? 0 : contact.Unread; }
            try { return chats.TryGetValue(buddy.Id, out var open) ? open.UnreadCount : (chatStore.Exists(ownId, buddy.Id) ? chatStore.Load(ownId, buddy.Id).UnreadCount : 0); }
            catch { return 0; }
        }

        private void ConversationChanged(Buddy buddy)
        {
            if (rooms != null) rooms.RefreshAppearance();
            int current = UnreadFor(buddy);
            int previous;
            // TryGetValue leaves previous at 0 for a buddy seen for the first time, so any unread
            // message then counts as new.
            lastUnread.TryGetValue(buddy.Id, out previous);
            lastUnread[buddy.Id] = current;
            Refresh();
            if (recent) RefreshRecent();
            PrivateChat open;
            // Notifies only when the unread count rose, for example from 2 to 3; a drop after
            // reading, or an unchanged count, stays silent. The chat must also be open in chats
            // and not muted.
            if (current > previous && notifications && chats.TryGetValue(buddy.Id, out open) && !open.NoticesMuted)
            {
                Notice("New demo message from " + buddy.Nickname);
                // tray is null when SetupTray returned early, so only the in-window notice is
                // shown then.
                if (tray != null) tray.ShowBalloonTip(2500, "RalriVo", "New demo message from " + buddy.Nickname, System.Windows.Forms.ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Online buddies get the online menu; the local menu works through the buddy's chat
        /// window, opening it first.
        /// </summary>
        private ContextMenu BuddyMenu(Buddy buddy)
        {
            if (onlineService != null) return OnlineBuddyMenu(buddy);
            var menu = new ContextMenu();
            menu.Items.Add(Item("Message", () => OpenChat(buddy)));
            // The call starts only if OpenChat registered the chat in chats; the item is disabled
            // for offline buddies.
            var call = Item("Voice call · LAN test", () => { OpenChat(buddy); PrivateChat open; if (chats.TryGetValue(buddy.Id, out open)) open.StartCall(); });
            call.IsEnabled = buddy.IsOnline;
            menu.Items.Add(call);
            menu.Items.Add(Item("View profile", () =>
            {
                var dialog = SmallDialog(buddy.Nickname + " — demo profile");
                var panel = new StackPanel { Margin = new Thickness(20) };
                panel.Children.Add(Label(buddy.Nickname));
                panel.Children.Add(Label("VelsaVo ID: " + buddy.Id));
                panel.Children.Add(Label((buddy.IsOnline ? buddy.Presence.ToString() : "Offline") + " · demo"));
                panel.Children.Add(Label(buddy.Status));
                dialog.Content = panel; ReviewDialog(dialog, "friend-profile.png");
            }));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Block / Unblock · local", () => { OpenChat(buddy); PrivateChat open; if (chats.TryGetValue(buddy.Id, out open)) open.ToggleBlock(); }));
            return menu;
        }

        /// <summary>
        /// Geometry.Parse throws on malformed path data. Binding the stroke by resource reference
        /// to "Ink" lets the icon recolour when the theme replaces that resource.
        /// </summary>
        private FrameworkElement Icon(string geometry)
        {
            var icon = new System.Windows.Shapes.Path { Data = Geometry.Parse(geometry), StrokeThickness = 1.5, Width = 18, Height = 18, Stretch = System.Windows.Media.Stretch.Uniform };
            icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Ink");
            return icon;
        }

        private FrameworkElement MessageIcon()
        {
            return UiIcons.Make("message", 18);
        }

        /// <summary>
        /// Sets the toolbar icons and the nickname tooltip, then, unless qa is set, creates the
        /// tray icon and its menu. Tray handlers post their work to the window's dispatcher with
        /// BeginInvoke rather than running it inside the tray event.
        /// </summary>
        private void SetupTray()
        {
            UiIcons.Set(window, "Messages", "message");
            UiIcons.Set(window, "Rooms", "people");
            UiIcons.Set(window, "Add", "add");
            UiIcons.Set(window, "SearchFriends", "search");
            UiIcons.Set(window, "Settings", "settings");
            UiIcons.Set(window, "Menu", "menu");
            Get<TextBlock>("SelfNickname").ToolTip = Get<TextBlock>("SelfNickname").Text + " · " + ownId;
            if (qa) return;
            // The tray icon reuses the icon associated with the running executable file.
            tray = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location), Text = onlineService == null ? "VelsaVo · local demo" : "VelsaVo · online", Visible = true };
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Open VelsaVo", null, (s, e) => window.Dispatcher.BeginInvoke(new Action(ShowFromTray)));
            menu.Items.Add(Locale.T("Exit VelsaVo"), null, (s, e) =>  window.Dispatcher.BeginInvoke((Action)(() => window.Close())));
            // The item texts are re-read from Locale every time the menu opens, so a language
            // change after startup still shows up here.
            menu.Opening += (s, e) => { menu.Items[0].Text = Locale.T("Open VelsaVo"); menu.Items[1].Text = Locale.T("Exit VelsaVo"); };
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => window.Dispatcher.BeginInvoke(new Action(ShowFromTray));
            tray.BalloonTipClicked += (s, e) => window.Dispatcher.BeginInvoke(new Action(ShowFromTray));
            // Minimizing always hides the window to the tray; ShowFromTray is the way back.
            window.StateChanged += (s, e) => { if (window.WindowState == WindowState.Minimized) HideToTray(); };
        }

        /// <summary>
        /// Sets the tray icon visible again whenever the window is hidden; tray is null when
        /// SetupTray returned before creating it.
        /// </summary>
        private void HideToTray() { trayHidden = true; window.Hide(); if (tray != null) tray.Visible = true; }
        /// <summary>
        /// The state is reset to Normal after Show so that a window hidden while minimized comes
        /// back full size before being activated.
        /// </summary>
        private void ShowFromTray() { trayHidden = false; window.Show(); window.WindowState = WindowState.Normal; window.Activate(); }

        /// <summary>
        /// Local room window, opened once and reused. The preference callbacks are read each time
        /// they are called, so changes in Settings reach an open room without reopening it.
        /// </summary>
        private void OpenRooms()
        {
            if (onlineService != null) { OpenOnlineRooms(); return; }
            if (rooms != null) { rooms.Activate(); return; }
            try { rooms = new RoomWindow(window.Resources, ownId, Get<TextBlock>("SelfNickname").Text, selfPresence, qa);
                rooms.RoomSkinEnabled = () => preferences.PurpleRoomSkin; rooms.RefreshAppearance(); rooms.EntryAnimationEnabled = () => preferences.PresenceAnimations; rooms.WarningSoundEnabled = () => preferences.RoomWarningSound; rooms.MicShortcutEnabled = () => preferences.RoomMicShortcut; rooms.CanPrivateMessage = CanPrivateChat; rooms.MemberAction = RoomMemberAction; rooms.FriendRequest = id => service.RequestFriend(id); rooms.IsBlocked = RoomMemberBlocked; rooms.IsVoiceMuted = RoomMemberMuted; rooms.KnownPeople = () => service.Friends.Select(b => new RoomMember { Id = b.Id, Name = b.Nickname, Presence = b.Presence }).ToArray();
                // Clears the field when the room window closes, so the next OpenRooms builds a new
                // one.
                rooms.Window.Closed += (s, e) => rooms = null;
                rooms.Show();
            } catch { rooms = null; Notice("Could not open the room window. Existing local data was retained."); }
        }

        /// <summary>
        /// Any failure to load the chat record, such as a missing one, counts as muted.
        /// </summary>
        private bool RoomMemberMuted(string id) { try { return chatStore.Load(ownId, id).Muted; } catch { return true; } }
        /// <summary>
        /// Likewise, a chat record that cannot be loaded counts as blocked.
        /// </summary>
        private bool RoomMemberBlocked(string id) { try { return chatStore.Load(ownId, id).Blocked; } catch { return true; } }
    }
}
