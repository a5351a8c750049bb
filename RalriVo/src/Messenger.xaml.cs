/*
 * Partial of the messenger window class. It handles room-member actions, automated room-window
 * checks, device preferences, the settings dialog, issue reports, friend presence notices with
 * generated tones, and online social setup. InitPreferences loads preferences once and copies them
 * into the theme, notification and animation fields. The settings dialog reads those fields, and
 * PersistPreferences writes them back. The settings dialog builds one panel per category in a
 * dictionary, refills those panels when an online service exists, and shows the selected panel in
 * a scroll viewer. InitSocial ties a timer to SyncSocial and adds window close handlers.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Media;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace RalriVo
{
    public sealed partial class Messenger
    {
        /// <summary>
        /// The action string is matched by prefix ("Message", "Report", "Block", "Mute"), so extra
        /// words after the prefix do not matter. If the member is not a known friend, a temporary
        /// Buddy is built from the member's id and name, with the " · demo" suffix removed from the
        /// name.
        /// </summary>
        private void RoomMemberAction(RoomMember member, string action)
        {
            var friend = service.Friends.FirstOrDefault(b => b.Id == member.Id) ??
                new Buddy(member.Id, member.Name.Replace(" · demo", ""), member.Presence,
                    "Room member · local PM preview");
            // Message and Report both open the chat. Report passes true to OpenChat, and once the
            // chat exists it forwards the report through that chat.
            if (action.StartsWith("Message") || action.StartsWith("Report"))
            { OpenChat(friend, action.StartsWith("Report")); if (action.StartsWith("Report") && chats.TryGetValue(friend.Id, out var chat)) chat.ReportFromRoom(); return; }
            // If a chat for this person is already open, the toggle goes through the chat so its
            // own state and display stay consistent. The persisted conversation is not touched
            // here.
            if (chats.TryGetValue(friend.Id, out var existing))
            {
                if (action.StartsWith("Block")) existing.ToggleBlock();
                else if (action.StartsWith("Mute")) existing.ToggleRoomMute();
                return;
            }
            // With no open chat, the stored conversation is changed directly. An action that is
            // neither Block nor Mute still reaches this point, so the conversation is loaded,
            // saved unchanged and reported as changed.
            var conversation = chatStore.Load(ownId, friend.Id);
            if (action.StartsWith("Block")) conversation.Blocked = !conversation.Blocked;
            else if (action.StartsWith("Mute")) conversation.Muted = !conversation.Muted;
            chatStore.Save(conversation);
            // Lets the rest of the messenger react to the saved block or mute state.
            ConversationChanged(friend);
        }
        private void UpdateRoomProfile()
        {
            // Does nothing until a room window exists. It passes the current nickname text and
            // presence to that window.
            if (rooms != null) rooms.UpdateProfile(Get<TextBlock>("SelfNickname").Text, selfPresence);
        }
        /// <summary>
        /// Runs a fixed series of room-window checks and throws at the first one that fails. Every
        /// "rooms != null" check after a Qa step expects the room window to have cleared the rooms
        /// field when it closed.
        /// </summary>
        public void QaRooms(string folder)
        {
            window.Show();
            // Raises a real Click on the Rooms button, so the check covers the same path a user
            // takes.
            Get<System.Windows.Controls.Button>("Rooms").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            if (rooms == null) throw new Exception("Messenger room entry failed");
            var firstWindow = rooms;
            // A second OpenRooms call must reuse the existing window rather than create a new one.
            OpenRooms();
            if (!ReferenceEquals(rooms, firstWindow)) throw new Exception("Duplicate room window created");
            // The two callbacks let the room checks switch the theme to index 1 and then index 2
            // ("Light" and "Dark" in the settings list) and apply it.
            firstWindow.Qa(folder, () => { theme = 1; ApplyTheme(); }, () => { theme = 2; ApplyTheme(); });
            if (rooms != null) throw new Exception("Closed room window retained");
            // Each later check opens a fresh room window, because the previous one must already be
            // closed and released.
            OpenRooms();
            rooms.QaLan(folder);
            if (rooms != null) throw new Exception("LAN room window cleanup failed");
            OpenRooms();
            rooms.QaSafety(folder);
            if (rooms != null) throw new Exception("Safety room window cleanup failed");
            window.Close();
        }
        private void InitPreferences()
        {
            // Automated runs write to a new uniquely named file under the app's qa folder, so runs
            // never share or overwrite the user's preferences file.
            preferencesStore = new PreferencesStore(qa ?
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", "preferences-" + Guid.NewGuid().ToString("N") + ".xml") :
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalriVo", "preferences.xml"));
            // The current field values act as defaults. If loading fails, these defaults stay in
            // place.
            preferences = new DevicePreferences
            {
                Language = Locale.Current.Language, Theme = theme,
                FriendNotices = notifications, PresenceAnimations = animations
            };
            // A read failure is reported but not rethrown, and the message says the existing file
            // was kept.
            try { preferences = preferencesStore.Load(preferences); }
            catch { Notice("Saved settings could not be read. Existing file was kept."); }
            // The locale is left alone in automated runs so test text stays predictable.
            if (!qa) Locale.Set(preferences.Language);
            theme = preferences.Theme;
            notifications = preferences.FriendNotices;
            animations = preferences.PresenceAnimations;
        }
        /// <summary>
        /// Builds a changed copy and saves that. The preferences field is replaced only after Save
        /// returns, so a throwing Save leaves the previous preferences in memory.
        /// </summary>
        private void PersistPreferences()
        {
            var updated = preferences.Copy();
            updated.Theme = theme; updated.FriendNotices = notifications;
            updated.PresenceAnimations = animations;
            preferencesStore.Save(updated);
            preferences = updated;
        }
        private Window BuildSettingsDialog()
        {
            var dialog = SmallDialog("Settings");
            // Gives the dialog its own name scope so the RegisterName calls below work and
            // controls can be looked up by name later.
            dialog.SetValue(NameScope.NameScopeProperty, new NameScope());
            // Both size limits are capped to the work area so the dialog fits on small screens.
            // For example, on a 1024×500 work area the height becomes 500 rather than 560.
            dialog.Width = Math.Min(640, System.Windows.SystemParameters.WorkArea.Width);
            dialog.Height = Math.Min(560, System.Windows.SystemParameters.WorkArea.Height);
            dialog.MinWidth = 440; dialog.MinHeight = 380;
            var root = new Grid { Margin = new Thickness(16) };
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(145) });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            // Each category string must match a key added to sections exactly. SelectionChanged
            // looks panels up by the selected string, and a missing key would throw.
            var categories = new ListBox
            {
                Name = "SettingsCategories",
                ItemsSource = new[] { "Account", "Profile", "Notifications", "Audio", "Privacy", "Blocked Users", "Appearance", "General", "Help / About" },
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = (Brush)window.Resources["Ink"],
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 14, 0)
            };
            categories.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            categories.ItemTemplate = LanguageUi.Items();
            dialog.RegisterName(categories.Name, categories);
            var itemStyle = new Style(typeof(ListBoxItem));
            itemStyle.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, (Brush)window.Resources["Ink"]));
            itemStyle.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(6, 7, 6, 7)));
            categories.ItemContainerStyle = itemStyle;
            root.Children.Add(categories);
            var body = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            Grid.SetColumn(body, 1);
            root.Children.Add(body);
            // SelectedIndex uses the theme number directly as an index into the four names, so
            // theme values run 0 to 3.
            var appearance = new ComboBox
            {
                Name = "SettingsTheme", ItemsSource = new[] { "System", "Light", "Dark", "Gold" },
                SelectedIndex = theme
            };
            appearance.ItemTemplate = LanguageUi.Items();
            dialog.RegisterName(appearance.Name, appearance);
            var language = new ComboBox
            {
                Name = "SettingsLanguage",
                ItemsSource = new[] { "English", "Tiếng Việt" },
                SelectedIndex = Locale.Current.Language == "vi" ? 1 : 0
            };
            dialog.RegisterName(language.Name, language);
            // Creates a checkbox with wrapping, translated text set from an initial value. The
            // named ones are registered so they can be found by name later.
            Func<string, bool, CheckBox> check = (text, value) => new CheckBox
            {
                Content = new TextBlock { Text = Locale.T(text), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)window.Resources["Ink"] },
                Foreground = (Brush)window.Resources["Ink"], IsChecked = value, Margin = new Thickness(0, 10, 0, 10)
            };
            var purpleSkin = check("Room background accents", preferences.PurpleRoomSkin);
            purpleSkin.Name = "SettingsPurpleRoomSkin";
            dialog.RegisterName(purpleSkin.Name, purpleSkin);
            var friendsOnly = check("Only chat privately with friends", preferences.FriendsOnlyPm);
            friendsOnly.Name = "SettingsFriendsOnlyPm";
            dialog.RegisterName(friendsOnly.Name, friendsOnly);
            var friendsCalls = check("Only allow private calls with friends", preferences.FriendsOnlyCalls);
            friendsCalls.Name = "SettingsFriendsOnlyCalls";
            dialog.RegisterName(friendsCalls.Name, friendsCalls);
            var notices = check(onlineService == null
                ? Locale.T("Friend online notices")
                : OnlineLabel("Friend online/offline notices and gentle sounds", "Thông báo và âm thanh nhẹ khi bạn online/offline"),
                notifications);
            var sound = check("Play a gentle sound with 10 seconds left on my mic turn", preferences.RoomWarningSound);
            sound.Name = "SettingsRoomSound";
            dialog.RegisterName(sound.Name, sound);
            var shortcut = check("Enable Ctrl+Shift+M to take / release the room mic", preferences.RoomMicShortcut);
            shortcut.Name = "SettingsRoomShortcut";
            dialog.RegisterName(shortcut.Name, shortcut);
            var motion = check("Presence animations", animations);
            // Maps each category name to its panel. Dictionary.Add throws on a duplicate name, so
            // each category is added exactly once in the first pass.
            var sections = new Dictionary<string, StackPanel>();
            Action<string, UIElement[]> add = (name, items) =>
            {
                var panel = new StackPanel();
                foreach (var item in items) panel.Children.Add(item);
                sections.Add(name, panel);
            };
            // Creates a full-width, left-aligned button that runs the given action when clicked.
            Func<string, Action, Button> action = (text, click) =>
            {
                var b = new Button
                {
                    Content = new TextBlock { Text = Locale.T(text), TextWrapping = TextWrapping.Wrap },
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 10)
                };
                b.Click += (s, e) => click();
                return b;
            };
            add("Account", new UIElement[]
            {
                Label("VelsaVo ID: " + ownId),
                Label(Locale.T("Local demo account. Online registration and recovery are not connected yet."))
            });
            add("Profile", new UIElement[]
            {
                Label("Display name: " + Get<TextBlock>("SelfNickname").Text),
                action(Locale.T("Edit profile"), () => ProfileDialog(ownId)),
                Label(Locale.T("Profile changes apply to this demo session. Your saved chat history is kept."))
            });
            add("Notifications", new UIElement[] { notices, sound, Label(Locale.T("Mic warning plays once per turn, only for the person holding the mic.")) });
            // The device button first prepares any active LAN room for a device change. It then
            // refuses to continue while a private LAN or demo voice call has not finished. A
            // failure to open Windows sound settings falls back to a hint.
            add("Audio", new UIElement[] { Label(Locale.T("Microphone and speakers use Windows default devices. Voice uses noise reduction and echo cancellation to keep your voice natural.")),
                action(Locale.T("Choose microphone / speakers"), () => { if (RoomWindow.ActiveLanRoom != null) RoomWindow.ActiveLanRoom.PrepareDeviceChange();
                    if ((LanVoiceWindow.Active != null && !LanVoiceWindow.Active.Finished) || (VoiceDemo.Active != null && !VoiceDemo.Active.Finished)) { Notice("End your private voice call before changing devices."); return; }
                    try { WindowsAudioSettings.Open(); } catch { Notice("Open Control Panel → Sound to choose recording and playback devices."); } }),
                shortcut, Label("Shortcut works only in the active room window, away from text fields. Microphone stays off until you take it; each turn is at most 90 seconds.") });
            // Shared by Privacy and Blocked Users. It opens or reuses the room window and then
            // shows its privacy view, but only if a window exists.
            var openSafety = new Action(() =>
            {
                OpenRooms(); if (rooms != null) rooms.ShowPrivacy();
            });
            add("Privacy", new UIElement[] { friendsOnly, friendsCalls,
                Label(Locale.T("LAN invitations do not verify account identity. Share them only with a trusted person.")),
                Label(Locale.T("People outside your friends list cannot start private chat on this PC. Saved history and drafts are kept. Online enforcement is not connected yet.")),
                Label("Block hides a person's messages and voice on your device. Mute silences only their voice. Reports in a LAN room go to its host; no private messages or recordings are attached."),
                action(Locale.T("Manage blocked users"), openSafety) });
            add("Blocked Users", new UIElement[]
            {
                Label(Locale.T("Review and unblock people known from your friends and room participants on this PC.")),
                action(Locale.T("Open blocked users"), openSafety)
            });
            add("Appearance", new UIElement[] { Label(Locale.T("Theme")), appearance, purpleSkin,
                Label(Locale.T("System follows your Windows light/dark preference. The theme applies to Messenger, private chat and rooms.")) });
            add("General", new UIElement[] { Label(Locale.T("Language")), language, motion,
                Label(Locale.T("Messenger width stays compact; height is adjustable. Minimize keeps VelsaVo in the system tray. Closing Messenger exits after saving drafts.")) });
            add("Help / About", new UIElement[]
            {
                Label("VelsaVo Beta\nTalk. Meet. Be You."),
                Label("Milestone 9 · LAN test build. Room voice is currently a LAN test. Target: Windows 8.1, 10 and 11. Windows 8.1 needs .NET Framework 4.8. Audio between two physical PCs still needs listening tests."),
                action(Locale.T("Room rules and help"), () => { OpenRooms(); if (rooms != null) rooms.ShowRoomHelp(); }),
            });
            // With an online service, add is reassigned to refill the existing panels instead of
            // adding new keys. The online sections therefore replace the local ones under the same
            // names.
            if (onlineService != null)
                add = (name, items) =>
                {
                    // Clearing first matters. Controls reused below, such as notices, language,
                    // motion and appearance, are already children of this same panel, and WPF
                    // throws when an element is added while it still has another parent.
                    var panel = sections[name];
                    panel.Children.Clear();
                    foreach (var item in items) panel.Children.Add(item);
                };
            if (onlineService != null)
            {
                // Each reused control goes back into the section with the same name it had before,
                // which keeps the single-parent rule.
                add("Account", new UIElement[] { Label("VelsaVo ID: @" + onlineService.SignedInId), Label(OnlineLabel(
                    "Your online account is connected. Remembered login is protected on this Windows account; passwords are never saved.",
                    "Tài khoản online đã kết nối. Phiên đăng nhập được bảo vệ trên tài khoản Windows này; không lưu mật khẩu.")) });
                add("Profile", new UIElement[] { Label(onlineService.SignedInNickname), action(Locale.T("Edit profile"), () => ProfileDialog(ownId)),
                    Label(OnlineLabel("Photo, name and status are saved to your online account.", "Ảnh, tên và lời nhắn được lưu vào tài khoản online.")) });
                add("Notifications", new UIElement[] { notices, Label(OnlineLabel("Friend requests and unread PM appear in Messenger. Individual PM notifications can be muted from its menu.", "Lời mời và PM chưa đọc hiện trong Messenger. Có thể tắt thông báo riêng từng PM trong menu.")) });
                add("Audio", new UIElement[] { Label(OnlineLabel("Choose Microphone or Stereo Mix using Audio in your room. Microphone stays off until you take it.", "Chọn Microphone hoặc Stereo Mix ở nút Âm thanh trong phòng. Mic chỉ bật khi anh lấy mic.")), action(Locale.T("Choose microphone / speakers"), () =>
                { try { WindowsAudioSettings.Open(); } catch { Notice("Open Control Panel → Sound."); } }) });
                // Friends-only PM can be changed only once social data is ready. Calls and the
                // room accent option are disabled and left out of the online sections.
                friendsOnly.IsEnabled = socialReady;
                friendsCalls.IsEnabled = false;
                add("Privacy", new UIElement[] { friendsOnly, Label(OnlineLabel(
                    "Friends-only PM and blocks are enforced online. Both users must allow strangers to message without friendship. Private calls are hidden. PM keeps the latest 200 messages; room chat clears when you leave.",
                    "Chỉ nhận PM từ bạn bè và chặn tài khoản được áp dụng online. Cả hai phải cho phép người lạ mới nhắn được khi chưa kết bạn. Cuộc gọi riêng đang ẩn. PM lưu 200 tin gần nhất; chat room xóa khi rời phòng.")) });
                add("Blocked Users", new UIElement[] { Label(OnlineLabel(
                    "Blocking stops friend requests and PM in both directions. Unblocking does not automatically restore friendship.",
                    "Chặn sẽ ngừng lời mời và PM cả hai chiều. Bỏ chặn không tự kết bạn lại.")),
                    action(OnlineLabel("Manage blocked accounts", "Quản lý tài khoản đã chặn"), OnlineBlockedDialog) });
                purpleSkin.IsEnabled = false;
                add("Appearance", new UIElement[] { Label(Locale.T("Theme")), appearance,
                    Label(OnlineLabel("One theme applies to Messenger, profile, settings and rooms.", "Màu giao diện đồng bộ Messenger, hồ sơ, cài đặt và phòng.")) });
                add("General", new UIElement[] { Label(Locale.T("Language")), language, motion,
                    Label(Locale.T("Messenger width stays compact; height is adjustable. Minimize keeps VelsaVo in the system tray. Closing Messenger exits after saving drafts.")) });
                add("Help / About", new UIElement[] { Label("VelsaVo Beta · " + typeof(Messenger).Assembly.GetName().Version),
                    action(OnlineLabel("Check for Updates", "Kiểm tra cập nhật"), CheckVelsaVoUpdates),
                    Label(OnlineLabel("Online voice and text rooms. Up to 50 people per room, one microphone at a time.",
                    "Phòng voice và chat online. Tối đa 50 người mỗi phòng, một mic mỗi lượt.")),
                    action(Locale.T("Enter Chat Room"), OpenOnlineRooms),
                    action(OnlineLabel("Prepare an issue report", "Tạo thông tin báo lỗi"), PrepareIssueReport) });
            }
            // The handler is attached before SelectedIndex is set to 0. That way the first
            // selection fires it and fills the body with the Account panel. In the reverse order
            // the body would start empty.
            categories.SelectionChanged += (s, e) =>
                body.Content = sections[(string)categories.SelectedItem];
            categories.SelectedIndex = 0;
            var footer = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
            Grid.SetRow(footer, 1); Grid.SetColumnSpan(footer, 2);
            var save = new Button { Name = "SettingsSave", Content = Locale.T("Save"), IsDefault = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            dialog.RegisterName(save.Name, save);
            DockPanel.SetDock(save, Dock.Right); footer.Children.Add(save);
            var result = new TextBlock { Text = Locale.T("Preferences are saved on this PC."), TextWrapping = TextWrapping.Wrap, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            footer.Children.Add(result);
            root.Children.Add(footer);
            // Holds every control that Save reads, including ones hidden in online mode, so one
            // SaveSettings handler covers both layouts.
            var state = new SettingsDialogState { dialog = dialog, categories = categories, body = body, appearance = appearance, language = language, purpleSkin = purpleSkin,
                friendsOnly = friendsOnly, friendsCalls = friendsCalls, notices = notices, sound = sound, shortcut = shortcut, motion = motion, sections = sections, save = save, result = result, owner = this };
            save.Click += state.SaveSettings;
            dialog.Content = root;
            LanguageUi.Static(dialog);
            return dialog;
        }
        private void PrepareIssueReport()
        {
            var dialog = SmallDialog(OnlineLabel("Issue report", "Thông tin báo lỗi"));
            var panel = new StackPanel { Margin = new Thickness(20) };
            // Gathers version, OS version, theme index, language and whether an online room is
            // joined. It then adds a blank template for the user to complete.
            var report = "VelsaVo Beta " + typeof(Messenger).Assembly.GetName().Version +
                "\nWindows: " + Environment.OSVersion.Version +
                "\nSkin: " + theme + "\nLanguage: " + Locale.Current.Language +
                "\nRoom: " + (onlineRooms != null && onlineRooms.Joined ? "joined" : "not joined") +
                "\n\n" + OnlineLabel("What happened:\nSteps to reproduce:\nExpected result:\n", "Lỗi gặp phải:\nCác bước gây lỗi:\nKết quả mong muốn:\n");
            // The box is editable, so the user can change or remove anything before copying.
            var text = new TextBox { Text = report, AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap, MinHeight = 200 };
            panel.Children.Add(text);
            panel.Children.Add(Label(OnlineLabel("Review and share this manually. Passwords, session tokens and chat history are not included.", "Anh xem rồi tự gửi thông tin này. Không kèm mật khẩu, phiên đăng nhập hay nội dung chat.")));
            var copy = new Button { Content = OnlineLabel("Copy report", "Sao chép báo lỗi") };
            copy.Click += (s, e) =>
            {
                // The dialog closes only after the clipboard write succeeds. If Clipboard.SetText
                // throws, the dialog stays open with the text so the user can retry.
                try { System.Windows.Clipboard.SetText(text.Text); dialog.Close(); }
                catch { Notice(OnlineLabel("Could not copy. Please retry.", "Chưa sao chép được. Anh thử lại nhé.")); }
            };
            panel.Children.Add(copy);
            dialog.Content = panel;
            dialog.Show();
        }
        private static bool ContactOnline(SocialContact contact)
        {
            // Away and Busy count as online. Any other value, including null or a different
            // capitalization, counts as offline.
            return contact.Presence == "Online" || contact.Presence == "Away" || contact.Presence == "Busy";
        }
        /// <summary>
        /// Builds a mono 16-bit PCM WAV in memory with two 0.2 s halves (3200 samples each at 16
        /// kHz), 0.4 s in total. An online tone plays 660 Hz then 440 Hz, and an offline tone plays
        /// 440 Hz then 660 Hz.
        /// </summary>
        private static MemoryStream PresenceTone(bool online)
        {
            const int rate = 16000, half = 3200;
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // RIFF size is 36 header bytes after this field plus the data size: 36 + 12800 =
            // 12836.
            writer.Write(12836);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // 16-byte fmt chunk, then format 1 (PCM) and 1 channel.
            writer.Write(16);
            writer.Write((short)1); writer.Write((short)1);
            // Byte rate is 16000 samples × 2 bytes = 32000. Below that, block align is 2 and there
            // are 16 bits per sample.
            writer.Write(rate); writer.Write(32000);
            writer.Write((short)2); writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            // Data size is 6400 samples × 2 bytes = 12800. It must match the loop count below or
            // the header would misstate the length.
            writer.Write(12800);
            for (var i = 0; i < 2 * half; i++)
            {
                // Time restarts at each half, so each tone begins at phase zero.
                var time = i % half / (double)rate;
                // The comparison picks 660 Hz for the first half when online is true, and for the
                // second half when it is false.
                double frequency = (i < half) == online ? 660 : 440;
                // A sin² envelope takes each half from silence up to full level and back to
                // silence, which avoids clicks. At sample 1600 of a half it peaks at 1.
                var envelope = Math.Pow(Math.Sin(Math.PI * (i % half) / half), 2);
                // A peak of 1800 out of 32767 keeps the tone quiet.
                writer.Write((short)(1800 * envelope * Math.Sin(2 * Math.PI * frequency * time)));
            }
            writer.Flush();
            // Rewinds so the player reads the WAV from the start.
            stream.Position = 0;
            return stream;
        }
        private void PlayPresenceSound(bool online)
        {
            // An assigned PresenceSound hook replaces real playback, even in automated runs.
            if (PresenceSound != null) { PresenceSound(online); return; }
            if (qa) return;
            try
            {
                // One player per direction is created on first use and cached. Later notices
                // replay it without rebuilding the tone.
                var player = online ? friendOnlineSound : friendOfflineSound;
                if (player == null)
                {
                    player = new SoundPlayer(PresenceTone(online));
                    player.Load();
                    if (online) friendOnlineSound = player;
                    else friendOfflineSound = player;
                }
                player.Play();
            }
            catch { }
        }
        private void FriendPresenceNotice(SocialContact[] previous, bool eligible)
        {
            if (!eligible) return;
            // A change counts only for unmuted friends who were accepted in both snapshots (ids
            // compared ignoring case). It must either cross online/offline, or now be Busy or Away
            // with a different presence than before. Online→Away counts, while Away→Online does
            // not because both count as online. Contacts missing from the previous snapshot are
            // ignored.
            var changed = socialContacts.Where(c => !c.Muted && c.Relation == "accepted" && previous.Any(p =>
                string.Equals(p.Id, c.Id, StringComparison.OrdinalIgnoreCase) && p.Relation == "accepted" &&
                (ContactOnline(p) != ContactOnline(c) || (c.Presence == "Busy" || c.Presence == "Away") && p.Presence != c.Presence))).ToArray();
            if (changed.Length == 0) return;
            var first = changed[0];
            // The animation refresh runs even when text notices are off. Only the first changed
            // contact is refreshed.
            if (animations) Refresh(first.Id);
            if (!notifications) return;
            var online = ContactOnline(first);
            // The single-friend text reports Busy or Away before checking online/offline. For
            // example, Offline→Busy reads "is busy."
            var text = "@" + first.Id + (first.Presence == "Busy" ? OnlineLabel(" is busy.", " đang bận.")
                : first.Presence == "Away" ? OnlineLabel(" is away.", " đang vắng mặt.")
                : online ? OnlineLabel(" is now online.", " vừa online.") : OnlineLabel(" went offline.", " vừa offline."));
            // With two or more changes, only a count is shown.
            if (changed.Length > 1)
                text = changed.Length + OnlineLabel(" friends changed their online status.", " người bạn vừa đổi trạng thái online.");
            Notice(text);
            // Sound plays only when at least one contact crossed online/offline. The tone follows
            // the first contact's state, even when that contact only changed between Busy and
            // Away.
            if (changed.Any(c => previous.Any(p =>
                string.Equals(p.Id, c.Id, StringComparison.OrdinalIgnoreCase) && ContactOnline(p) != ContactOnline(c))))
                PlayPresenceSound(online);
            // The tray balloon repeats the same text for 2500 ms when a tray icon exists.
            if (tray != null) tray.ShowBalloonTip(2500, "VelsaVo Beta", text, System.Windows.Forms.ToolTipIcon.Info);
        }
        private static UIElement SocialButton(string icon, string text)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(UiIcons.Make(icon, 16));
            panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            return panel;
        }
        private UIElement SocialBadge(string icon, int count)
        {
            var grid = new Grid { Width = 24, Height = 24 };
            grid.Children.Add(UiIcons.Make(icon, 18));
            // Zero or negative counts show only the icon. Counts above 99 are shown as "99+" to
            // fit the small badge.
            if (count > 0)
                grid.Children.Add(new Border
                {
                    Background = (Brush)window.Resources["Primary"], CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(2, 0, 2, 0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(9, -5, -7, 0),
                    Child = new TextBlock
                    {
                        Text = count > 99 ? "99+" : count.ToString(), FontSize = 9,
                        FontWeight = FontWeights.Bold, Foreground = (Brush)window.Resources["PrimaryInk"]
                    }
                });
            return grid;
        }
        private void InitSocial()
        {
            social = new OnlineSocialClient(onlineService);
            // Automated runs use a unique drafts folder under qa, so they never read or write real
            // drafts.
            onlineDrafts = new ChatStore(qa ?
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", "online-drafts-" + Guid.NewGuid().ToString("N")) :
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelsaVo", "OnlineDrafts"));
            Get<System.Windows.Controls.Button>("SelfPresence").IsEnabled = true;
            socialTimer.Tick += (s, e) => SyncSocial();
            window.Closing += (s, e) =>
            {
                // Iterates over a snapshot, so the loop still works if closing a chat window
                // removes its entry from onlineChats.
                foreach (var chat in onlineChats.Values.ToArray()) chat.Window.Close();
                // Any chat still open after its Close call blocks the messenger from closing, and
                // the user gets a notice.
                if (onlineChats.Count > 0)
                {
                    e.Cancel = true; Notice(OnlineLabel("A private message is finishing or a draft needs attention.", "PM đang gửi hoặc bản nháp cần được lưu."));
                }
            };
            window.Closed += (s, e) =>
            {
                socialTimer.Stop();
                if (requestsDialog != null) requestsDialog.Close();
                // The offline call runs on a background task and its errors are ignored, so
                // closing does not wait on the network. It is skipped in automated runs and when
                // not signed in.
                if (!qa && onlineService.SignedIn) System.Threading.Tasks.Task.Run(() =>
                { try { social.Call("offline", new SocialPayload()); } catch { } });
            };
            // Outside automated runs, one sync runs right away instead of waiting for the first
            // timer tick.
            if (!qa) { socialTimer.Start(); SyncSocial(); }
        }
    }
}
