/*
 * Builds and wires the Messenger window's profile, settings, main menu, tray icon and room
 * windows, choosing a local demo path or an online path depending on whether onlineService is set.
 * Dialogs go through ReviewDialog, which either shows them modally or, when qa is set, renders
 * them to an image and closes them. RefreshOnlineMessenger rebuilds the friend lists, badges, self
 * header and footer from service.Friends and socialContacts, and is rerun after init, theme and
 * language changes. Each kind of room window is held in a single field that its Closed handler
 * clears, so a later open either brings back that window or builds a new one. CheckOnlineMessenger
 * drives these paths in order, throws on the first mismatch and writes rendered images plus a
 * summary file into the given folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RalriVo {
public sealed partial class Messenger {
    /// <summary>
    /// Online sessions hand off to BuildOnlineProfile and return early. In the local dialog, edits
    /// stay in the dialog's own controls until Save passes them to ApplyProfile, so closing the
    /// dialog any other way discards them. The id parameter is only displayed.
    /// </summary>
    private void ProfileDialog(string id) {
        if(onlineService != null) { ReviewDialog(BuildOnlineProfile(), "online-profile.png"); return; }
        var dialog = SmallDialog("Your profile");
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Label("VelsaVo ID: " + id));
        // The dialog's image starts from the main window's avatar source. Later assignments
        // replace only this image's Source, so the main window keeps its avatar until ApplyProfile
        // copies the new one across.
        var avatar = new Image { Source = Get<Image>("SelfAvatar").Source, Width = 64, Height = 64, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        panel.Children.Add(ProfilePhoto.Frame(avatar, 64));
        var photoActions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var changeAvatar = new Button { Content = "Change avatar" };
        var removeAvatar = new Button { Content = "Remove", Margin = new Thickness(8, 0, 0, 0) };
        photoActions.Children.Add(changeAvatar); photoActions.Children.Add(removeAvatar);
        panel.Children.Add(photoActions);
        panel.Children.Add(Label(Locale.T("Display name")));
        // MaxLength 20 matches the upper bound in ApplyProfile, but ApplyProfile trims first, so
        // padded input can still pass after trimming.
        var nickname = new TextBox { Text = Get<TextBlock>("SelfNickname").Text, MaxLength = 20 };
        panel.Children.Add(nickname);
        panel.Children.Add(Label("Personal status"));
        var statusBox = new TextBox { Text = personalStatus, MaxLength = 120 };
        panel.Children.Add(statusBox);
        var result = Label("Demo profile changes apply to this session only.");
        panel.Children.Add(result);
        changeAvatar.Click += (s, e) => {
            var pick = new Microsoft.Win32.OpenFileDialog {
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp",
                CheckFileExists = true
            };
            // ShowDialog returns a nullable bool. Cancel or null leaves the current avatar
            // untouched.
            if(pick.ShowDialog(dialog) != true) return;
            try {
                // 5L * 1024 * 1024 is 5,242,880 bytes, and the L keeps the product in long
                // arithmetic. Larger files are rejected before any decoding.
                if(new FileInfo(pick.FileName).Length > 5L * 1024 * 1024) { result.Text = "Choose an image smaller than 5 MB."; return; }
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole image during EndInit instead of leaving the file open.
                // That places decode failures inside this try, where the catch turns them into a
                // message.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Only the width is set, so the decoder keeps the aspect ratio. For example, a
                // 1024×768 file decodes to 256×192.
                image.DecodePixelWidth = 256;
                image.UriSource = new Uri(pick.FileName);
                image.EndInit();
                // Freezing makes the bitmap read-only so it can be shared with the main window's
                // image after Save.
                image.Freeze();
                avatar.Source = image;
                result.Text = "Avatar ready. Save to apply.";
            } catch { result.Text = "This image could not be opened. Try another file."; }
        };
        // Resets to the window's "Avatar" resource, the same fallback image CheckOnlineMessenger
        // passes to ProfilePhoto.Decode.
        removeAvatar.Click += (s, e) => avatar.Source = (ImageSource)window.Resources["Avatar"];
        var save = new Button { Content = Locale.T("Save"), IsDefault = true };
        panel.Children.Add(save);
        save.Click += (s, e) => {
            // When ApplyProfile rejects the input, the dialog stays open with the rule shown. Only
            // a successful apply closes it.
            if(!ApplyProfile(nickname.Text, statusBox.Text, avatar.Source)) { result.Text = "Enter a display name (1–20 characters); official system names are reserved."; return; }
            dialog.Close();
        };
        // The ScrollViewer lets the fixed-size dialog scroll when its content grows taller than
        // the window.
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        ReviewDialog(dialog, "messenger-profile.png");
    }
    /// <summary>
    /// Trims both values, validates them, and only then touches the UI, so a rejected call changes
    /// nothing. Limits: nickname 1–20 characters after trimming, status up to 120, and the nickname
    /// must not equal one of three reserved names, compared case-insensitively. The ^…$ anchors
    /// match whole names only, so a reserved name with extra characters appended passes. Example: "
    /// Ann  " becomes "Ann" and is accepted.
    /// </summary>
    private bool ApplyProfile(string nickname, string status, ImageSource avatar) {
        nickname = (nickname ?? "").Trim(); status = (status ?? "").Trim();
        if(nickname.Length == 0 || nickname.Length > 20 || status.Length > 120 ||
            System.Text.RegularExpressions.Regex.IsMatch(nickname, "^(alratra|alratra bot|system admin)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return false;
        Get<TextBlock>("SelfNickname").Text = nickname;
        personalStatus = status;
        // An empty status shows placeholder text, while the tooltip gets the empty string itself.
        Get<TextBlock>("SelfStatus").Text = status.Length == 0 ? "Set a status…" : status;
        Get<TextBlock>("SelfStatus").ToolTip = status;
        Get<Image>("SelfAvatar").Source = avatar;
        UpdateRoomProfile();
        Notice("Profile updated for this demo session.");
        return true;
    }
    /// <summary>
    /// Picks local or online settings, although BuildOnlineSettings currently returns the same
    /// BuildSettingsDialog result.
    /// </summary>
    private void SettingsDialog() {
        ReviewDialog(onlineService == null ? BuildSettingsDialog() : BuildOnlineSettings(), "messenger-settings.png");
    }
    /// <summary>
    /// With qa set, the window is rendered at scale 1 into the "qa" folder under the application
    /// base directory, at its own Width and Height, then closed. Otherwise ShowDialog blocks until
    /// the user closes it.
    /// </summary>
    private void ReviewDialog(Window dialog, string file) {
        if(qa) { RenderWindow(dialog, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", file), 1, dialog.Width, dialog.Height); dialog.Close(); }
        else dialog.ShowDialog();
    }
    /// <summary>
    /// Returns the Vietnamese text only when the current language is exactly "vi". Any other
    /// language gets English.
    /// </summary>
    private static string OnlineLabel(string en, string vi) { return Locale.Current.Language == "vi" ? vi : en; }
    /// <summary>
    /// Shows and enables the online toolbar buttons, runs InitSocial, then does the first
    /// RefreshOnlineMessenger, in that order.
    /// </summary>
    private void InitOnlineMessenger() {
        window.Title = "VelsaVo Beta — Messenger";
        foreach(var name in new[]{"Messages","Rooms","Add","SearchFriends","Settings"}) Get<Button>(name).Visibility = Visibility.Visible;
        Get<Button>("SelfPresence").IsEnabled = true;
        Get<Button>("Messages").IsEnabled = true;
        Get<Button>("Add").IsEnabled = true;
        InitSocial();
        RefreshOnlineMessenger();
    }
    /// <summary>
    /// animateId is passed through to Fill for both lists. Filter is called with true for the
    /// online list and false for the offline one. OrderByDescending on a bool puts favourites
    /// first, and because LINQ ordering is stable, the filtered order is kept within each group.
    /// </summary>
    private void RefreshOnlineMessenger(string animateId = null) {
        Get<Expander>("OnlineGroup").Visibility = Visibility.Visible;
        Get<Expander>("OfflineGroup").Visibility = Visibility.Visible;
        string searched = Get<TextBox>("Search").Text;
        var online = FriendQuery.Filter(service.Friends, searched, true)
            .OrderByDescending(b => socialContacts.Any(c => c.Id == b.Id && c.Favorite)).ToArray();
        var offline = FriendQuery.Filter(service.Friends, searched, false)
            .OrderByDescending(b => socialContacts.Any(c => c.Id == b.Id && c.Favorite)).ToArray();
        Get<Expander>("OnlineGroup").Header = Locale.T("ONLINE · ") + online.Length;
        Get<Expander>("OfflineGroup").Header = Locale.T("OFFLINE · ") + offline.Length;
        Fill(Get<StackPanel>("OnlineList"), online, animateId);
        Fill(Get<StackPanel>("OfflineList"), offline, animateId);
        // "Empty" appears only when both lists have no entries. Its text distinguishes an empty or
        // whitespace search from a search with no matches.
        Get<TextBlock>("Empty").Visibility = online.Length + offline.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Get<TextBlock>("Empty").Text = string.IsNullOrWhiteSpace(searched) ? OnlineLabel("No friends yet.", "Chưa có bạn bè.") : OnlineLabel("No friends match your search.", "Không có bạn bè phù hợp.");
        // The header always shows the signed-in nickname and "@" plus the signed-in id,
        // overwriting anything set locally.
        Get<TextBlock>("SelfNickname").Text = onlineService.SignedInNickname;
        OwnerStyle.Name(Get<TextBlock>("SelfNickname"), ownId);
        Get<TextBlock>("SelfStatus").Text = "@" + onlineService.SignedInId;
        RefreshSelfPresence();
        // Counts appear in tooltips only when above zero. For example, 3 incoming requests give
        // "Add friends · 3", and 0 gives "Add friends".
        int incoming = socialContacts.Count(c => c.Relation == "incoming");
        int unread = socialContacts.Sum(c => c.Unread);
        Get<Button>("Add").ToolTip = OnlineLabel("Add friends", "Thêm bạn") + (incoming > 0 ? " · " + incoming : "");
        Get<Button>("Messages").ToolTip = OnlineLabel("Messages", "Tin nhắn") + (unread > 0 ? " · " + unread : "");
        Get<Button>("Add").Content = SocialBadge("add", incoming);
        // The recent flag switches the Messages icon to "back" while keeping the unread badge.
        Get<Button>("Messages").Content = SocialBadge(recent ? "back" : "message", unread);
        RefreshOnlineProfile();
        // Footer precedence: an interrupted connection wins over not-ready, and "Connected"
        // appears only when neither applies.
        Get<TextBlock>("MessengerFooter").Text = socialInterrupted ? OnlineLabel("Connection unavailable · retrying…", "Chưa kết nối được · đang thử lại…") : !socialReady ? OnlineLabel("Connecting…", "Đang kết nối…") : OnlineLabel("Connected · voice and text rooms", "Đã kết nối · phòng voice và tin nhắn");
        if(onlineRooms != null) onlineRooms.RefreshAppearance();
    }
    /// <summary>
    /// Keeps at most one online rooms window per Messenger. An existing one is restored if
    /// minimized and activated. A new window gets its callbacks and is stored before Show.
    /// </summary>
    private void OpenOnlineRooms() {
        if(onlineRooms != null) { if(onlineRooms.WindowState == WindowState.Minimized) onlineRooms.WindowState = WindowState.Normal; onlineRooms.Activate(); return; }
        try {
            var opened = new OnlineRoomsWindow(onlineService, window);
            opened.FriendRequest = id => AddOnlineFriend(id);
            opened.BlockAccount = id => SetOnlineBlock(id, true);
            // The contact lookup ignores case. An unknown id opens a chat with a placeholder Buddy
            // that uses the id as its name and is marked Offline.
            opened.PrivateMessage = id => { var c = socialContacts.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)); OpenOnlineChat(c == null ? new Buddy(id, id, Presence.Offline, "") : c.Buddy()); };
            onlineRooms = opened;
            // The ReferenceEquals check stops an older window's late Closed event from clearing a
            // newer window stored in the field.
            opened.Closed += (s, e) => { if(ReferenceEquals(onlineRooms, opened)) onlineRooms = null; };
            // The room list transition is skipped when qa is set.
            if(!qa) opened.BeginRoomListTransition();
            opened.Show();
        } catch {
            onlineRooms = null;
            Notice(OnlineLabel("Could not open online rooms. Try again.", "Chưa mở được phòng online. Anh thử lại nhé."));
        }
    }
    private void OnlineMenu() {
        // Sharing the window's Resources gives the menu the current theme brushes.
        var menu = new ContextMenu { Resources = window.Resources };
        menu.Items.Add(Item(OnlineLabel("Online rooms", "Phòng online"), OpenOnlineRooms));
        menu.Items.Add(Item("Settings", SettingsDialog));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(OnlineLabel("Check for Updates", "Kiểm tra cập nhật"), CheckVelsaVoUpdates));
        menu.Items.Add(Item("About VelsaVo", AboutVelsaVo));
        menu.Items.Add(Item(OnlineLabel("Help", "Trợ giúp"), VelsaVoHelp));
        menu.Items.Add(Item(OnlineLabel("Report a problem", "Báo cáo vấn đề"), () => SupportCompose(true)));
        menu.Items.Add(Item(OnlineLabel("Send feedback / suggestion", "Gửi góp ý / đề xuất"), () => SupportCompose(false)));
        // The private dashboard item is added only when supportRole is exactly "admin".
        if(supportRole == "admin") menu.Items.Add(Item(OnlineLabel("Private support dashboard", "Quản trị góp ý riêng"), SupportDashboard));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Hide to system tray", HideToTray));
        menu.Items.Add(Item("Logout", SignOut));
        menu.Items.Add(Item("Exit VelsaVo", () => window.Close()));
        OpenMenu(Get<Button>("Menu"), menu);
    }
    private Window BuildOnlineSettings() { return BuildSettingsDialog(); }
    internal OnlineRoomsWindow OnlineRoomForQa { get { return onlineRooms; } }
    /// <summary>
    /// Runs the online UI in a fixed order, and each step depends on the state left by the previous
    /// one. It checks identity and an empty friend list, renders the profile, opens rooms twice to
    /// confirm a single instance, hides Messenger to the tray, cycles themes 1–3, switches
    /// language, checks photo encoding, then closes and reopens the room. It ends with a second
    /// Messenger whose close must close its room without signing out.
    /// </summary>
    internal void CheckOnlineMessenger(string folder) {
        if(service.Friends.Any() || Get<Expander>("OnlineGroup").Visibility != Visibility.Visible)
            throw new Exception("Online Messenger contains simulated friends");
        if(Get<StackPanel>("FriendsPanel").Children.Count != 3 || new[]{"Messages","Rooms","Add","SearchFriends","Settings"}.Any(name => Get<Button>(name).Visibility != Visibility.Visible))
            throw new Exception("Original Messenger layout was not retained");
        if(Get<TextBlock>("SelfNickname").Text != onlineService.SignedInNickname) throw new Exception("Online profile mismatch");
        var profile = BuildOnlineProfile();
        if(profile.FindName("ProfileSave") == null || profile.FindName("ProfileNickname") == null)
            throw new Exception("Editable online profile missing");
        profile.Show();
        RenderWindow(profile, System.IO.Path.Combine(folder, "online-profile.png"), 1, 360, 540);
        profile.Close();
        // The following check requires that this simulated click left onlineRooms set, and the
        // second OpenOnlineRooms must return that same instance without an owner.
        Get<Button>("Rooms").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        var first = onlineRooms;
        OpenOnlineRooms();
        if(first == null || first != onlineRooms || first.Owner != null) throw new Exception("Online room entry/duplicate/owner failure");
        window.WindowState = WindowState.Minimized;
        HideToTray();
        // Invoking an empty action at ApplicationIdle blocks until queued dispatcher work of
        // higher priority has run, so visibility is checked after the hide has been processed.
        window.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(()=> {}));
        if(!first.IsVisible || first.WindowState == WindowState.Minimized || !first.ShowInTaskbar)
            throw new Exception("Room must remain visible and independently accessible when Messenger minimizes/hides");
        ShowFromTray();
        foreach(int ti in new[] { 1, 2, 3 }) {
            theme = ti;
            ApplyTheme();
            RefreshOnlineMessenger();
            Render(System.IO.Path.Combine(folder, "online-messenger-" + ti + ".png"), 1, 300, 735);
            // Reference equality confirms the room window shares the Messenger's own "Bg" resource
            // object after each theme change.
            if(!ReferenceEquals(first.Resources["Bg"], window.Resources["Bg"])) throw new Exception("Room theme did not follow Messenger");
            var settingsDialog = BuildOnlineSettings();
            settingsDialog.Show();
            RenderWindow(settingsDialog, System.IO.Path.Combine(folder, "online-settings-" + ti + ".png"), 1, 640, 560);
            settingsDialog.Close();
        }
        Locale.Set("vi");
        RefreshOnlineMessenger();
        if(!Get<TextBlock>("Empty").Text.Contains("bạn bè")) throw new Exception("Messenger language mismatch");
        Render(System.IO.Path.Combine(folder, "online-messenger-vi.png"), 1, 300, 500);
        Locale.Set("en");
        RefreshOnlineMessenger();
        var fallback = (ImageSource)window.Resources["Avatar"];
        // The encoded photo must fit in 8192 characters and decode to something other than the
        // fallback. A URL string must decode to exactly the fallback.
        string encodedPhoto = ProfilePhoto.Encode(System.IO.Path.Combine(folder, "online-messenger-1.png"));
        if(encodedPhoto.Length > 8192 || ReferenceEquals(ProfilePhoto.Decode(encodedPhoto, fallback), fallback) ||
            !ReferenceEquals(ProfilePhoto.Decode("https://untrusted.invalid/photo", fallback), fallback))
            throw new Exception("Profile photo bounds or invalid-image fallback failed");
        first.Close();
        if(onlineRooms != null) throw new Exception("Closed online room retained");
        OpenOnlineRooms();
        if(onlineRooms == first) throw new Exception("Online room reopen failure");
        onlineRooms.Close();
        // A second Messenger shares onlineService. Closing its window must clear its room field,
        // hide that room and leave the service signed in.
        var next = new Messenger(onlineService.SignedInId, onlineService.SignedInNickname, theme, true, onlineService);
        next.Show();
        next.OpenOnlineRooms();
        var roomBeforeClose = next.onlineRooms;
        next.window.Close();
        if(next.onlineRooms != null || roomBeforeClose.IsVisible || !onlineService.SignedIn)
            throw new Exception("Normal Messenger close must close room without signing out");
        System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "online-messenger-ui-checks.txt"),
            "PASS online identity, no demo friends, Rooms routes to online transport, duplicate prevention, owner lifecycle, Light/Dark/Gold themes, Vietnamese small window and close/reopen. Mocked auth; no microphone opened.");
    }
    /// <summary>
    /// Online mode reads unread counts from socialContacts by case-insensitive id. Local mode
    /// prefers an open chat, then the stored conversation, and otherwise returns 0. Any exception
    /// also yields 0.
    /// </summary>
    private int UnreadFor(Buddy buddy) {
        if(onlineService != null) {
            var contact = socialContacts.FirstOrDefault(x => string.Equals(x.Id, buddy.Id, StringComparison.OrdinalIgnoreCase));
            return contact == null ? 0 : contact.Unread;
        }
        try { return chats.TryGetValue(buddy.Id, out var open) ? open.UnreadCount : chatStore.Exists(ownId, buddy.Id) ? chatStore.Load(ownId, buddy.Id).UnreadCount : 0; } catch { return 0; }
    }
    /// <summary>
    /// Remembers the last unread count per buddy and notifies only when it rises. For example, old
    /// 2 and new 3 notify, while 3 then 3 do not. A buddy seen for the first time starts from 0.
    /// </summary>
    private void ConversationChanged(Buddy buddy) {
        if(rooms != null) rooms.RefreshAppearance();
        int newValue = UnreadFor(buddy);
        lastUnread.TryGetValue(buddy.Id, out int oldValue);
        lastUnread[buddy.Id] = newValue;
        Refresh();
        if(recent) RefreshRecent();
        // A notice also requires notifications on and an open chat window whose notices aren't
        // muted, so a buddy without an open chat never triggers one.
        if(newValue > oldValue && notifications && chats.TryGetValue(buddy.Id, out var chat) && !chat.NoticesMuted) {
            Notice("New demo message from " + buddy.Nickname);
            // The balloon tip is shown for 2500 ms, and only if the tray icon exists.
            if(tray != null) tray.ShowBalloonTip(2500, "RalriVo", "New demo message from " + buddy.Nickname, System.Windows.Forms.ToolTipIcon.Info);
        }
    }
    private ContextMenu BuddyMenu(Buddy buddy) {
        if(onlineService != null) return OnlineBuddyMenu(buddy);
        var menu = new ContextMenu();
        menu.Items.Add(Item("Message", () => OpenChat(buddy, false)));
        // The call item opens the chat first so that chats holds an entry for StartCall. It is
        // enabled only while the buddy is online.
        var call = Item("Voice call · LAN test", () => {
            OpenChat(buddy, false);
            if(chats.TryGetValue(buddy.Id, out var chat)) chat.StartCall();
        });
        call.IsEnabled = buddy.IsOnline;
        menu.Items.Add(call);
        menu.Items.Add(Item("View profile", () => {
            var dialog = SmallDialog(buddy.Nickname + " — demo profile");
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(Label(buddy.Nickname));
            panel.Children.Add(Label("VelsaVo ID: " + buddy.Id));
            panel.Children.Add(Label((buddy.IsOnline ? buddy.Presence.ToString() : "Offline") + " · demo"));
            panel.Children.Add(Label(buddy.Status));
            dialog.Content = panel;
            ReviewDialog(dialog, "friend-profile.png");
        }));
        menu.Items.Add(new Separator());
        // Blocking goes through the chat window, which is opened first for the same reason as the
        // call item.
        menu.Items.Add(Item("Block / Unblock · local", () => {
            OpenChat(buddy, false);
            if(chats.TryGetValue(buddy.Id, out var chat)) chat.ToggleBlock();
        }));
        return menu;
    }
    /// <summary>
    /// Geometry.Parse throws on malformed path data. The stroke is bound by resource reference to
    /// "Ink", so it follows theme changes.
    /// </summary>
    private FrameworkElement Icon(string geometry) {
        var path = new System.Windows.Shapes.Path { Data = Geometry.Parse(geometry), StrokeThickness = 1.5, Width = 18, Height = 18, Stretch = Stretch.Uniform };
        path.SetResourceReference(Shape.StrokeProperty, "Ink");
        return path;
    }
    private FrameworkElement MessageIcon() { return UiIcons.Make("message", 18); }
    /// <summary>
    /// Toolbar icons and the nickname tooltip are always set. With qa set it returns before
    /// creating the tray, leaving tray null, which is why other code checks tray before use.
    /// </summary>
    private void SetupTray() {
        UiIcons.Set(window, "Messages", "message");
        UiIcons.Set(window, "Rooms", "people");
        UiIcons.Set(window, "Add", "add");
        UiIcons.Set(window, "SearchFriends", "search");
        UiIcons.Set(window, "Settings", "settings");
        UiIcons.Set(window, "Menu", "menu");
        Get<TextBlock>("SelfNickname").ToolTip = Get<TextBlock>("SelfNickname").Text + " · " + ownId;
        if(qa) return;
        tray = new System.Windows.Forms.NotifyIcon {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location),
            Text = onlineService == null ? "VelsaVo · local demo" : "VelsaVo · online",
            Visible = true
        };
        var menu = new System.Windows.Forms.ContextMenuStrip();
        // WinForms menu and icon events are marshalled to the WPF window through
        // Dispatcher.BeginInvoke.
        menu.Items.Add("Open VelsaVo", null, (s,e) => window.Dispatcher.BeginInvoke((Action)ShowFromTray, new object[]{}));
        menu.Items.Add(Locale.T("Exit VelsaVo"), null, (s,e) => window.Dispatcher.BeginInvoke((Action)(() => window.Close()), new object[]{}));
        // Menu texts are re-localised on every opening, so a language change after setup still
        // shows up.
        menu.Opening += (s, e) => { menu.Items[0].Text = Locale.T("Open VelsaVo"); menu.Items[1].Text = Locale.T("Exit VelsaVo"); };
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (s,e) => window.Dispatcher.BeginInvoke((Action)ShowFromTray, new object[]{});
        tray.BalloonTipClicked += (s,e) => window.Dispatcher.BeginInvoke((Action)ShowFromTray, new object[]{});
        // Minimizing the main window sends it to the tray instead of the taskbar.
        window.StateChanged += (s,e) => { if(window.WindowState == WindowState.Minimized) HideToTray(); };
    }
    /// <summary>
    /// Sets trayHidden, hides the window and makes sure the tray icon is visible. ShowFromTray
    /// reverses this and restores the Normal state.
    /// </summary>
    private void HideToTray() { trayHidden = true; window.Hide(); if(tray != null) tray.Visible = true; }
    private void ShowFromTray() { trayHidden = false; window.Show(); window.WindowState = WindowState.Normal; window.Activate(); }
    /// <summary>
    /// Online mode delegates to OpenOnlineRooms. In local mode only one RoomWindow exists at a
    /// time, and preferences are passed as lambdas, so each check reads the current setting.
    /// </summary>
    private void OpenRooms() {
        if(onlineService != null) { OpenOnlineRooms(); return; }
        if(rooms != null) { rooms.Activate(); return; }
        try {
            rooms = new RoomWindow(window.Resources, ownId, Get<TextBlock>("SelfNickname").Text, selfPresence, qa);
            rooms.RoomSkinEnabled = () => preferences.PurpleRoomSkin;
            rooms.RefreshAppearance();
            rooms.EntryAnimationEnabled = () => preferences.PresenceAnimations;
            rooms.WarningSoundEnabled = () => preferences.RoomWarningSound;
            rooms.MicShortcutEnabled = () => preferences.RoomMicShortcut;
            rooms.CanPrivateMessage = CanPrivateChat;
            rooms.MemberAction = RoomMemberAction;
            rooms.FriendRequest = id => service.RequestFriend(id);
            rooms.IsBlocked = RoomMemberBlocked;
            rooms.IsVoiceMuted = RoomMemberMuted;
            // Each call builds a fresh member array from the current friend list.
            rooms.KnownPeople = () => service.Friends.Select(b => new RoomMember {
                Id = b.Id, Name = b.Nickname, Presence = b.Presence
            }).ToArray();
            rooms.Window.Closed += (s,e) => rooms = null;
            rooms.Show();
        } catch { rooms = null; Notice("Could not open the room window. Existing local data was retained."); }
    }
    /// <summary>
    /// If the stored conversation cannot be loaded, the member is treated as muted (and, in
    /// RoomMemberBlocked, as blocked).
    /// </summary>
    private bool RoomMemberMuted(string id) { try { return chatStore.Load(ownId, id).Muted; } catch { return true; } }
    private bool RoomMemberBlocked(string id) { try { return chatStore.Load(ownId, id).Blocked; } catch { return true; } }
}

}
