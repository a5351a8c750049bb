using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RalriVo
{
    public sealed partial class Messenger
    {
        internal Window BuildUpdateDialog(System.Func<System.Threading.Tasks.Task<System.Version>> latestVersion = null)
        {
            var fetchVersion = latestVersion ?? new System.Func<System.Threading.Tasks.Task<System.Version>>(BetaUpdate.LatestVersionAsync);
            var dialog = OnlineSupport.Dialog(window, OnlineLabel("Updates", "Cập nhật"), 430, 350);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // A window built in code has no name scope, and RegisterName throws without one.
            NameScope.SetNameScope(dialog, new NameScope());
            var panel = new StackPanel { Margin = new Thickness(24) };
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            var icon = new Border { Width = 42, Height = 42, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, 12, 0), Child = new TextBlock { Text = "V", FontSize = 26, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            icon.SetResourceReference(Border.BackgroundProperty, "Field");
            header.Children.Add(icon);
            var title = new StackPanel();
            title.Children.Add(new TextBlock { Text = "VelsaVo Beta", FontSize = 22, FontWeight = FontWeights.SemiBold });
            var details = new TextBlock { FontSize = 12 };
            title.Children.Add(details);
            header.Children.Add(title);
            panel.Children.Add(header);
            var hint = OnlineSupport.Label(OnlineLabel(
                "Check for a new version whenever you need. Your current chat stays open.",
                "Kiểm tra phiên bản mới khi cần. Cuộc trò chuyện hiện tại vẫn mở."));
            hint.Margin = new Thickness(0);
            hint.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            var statusPanel = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 18), Child = hint };
            statusPanel.SetResourceReference(Border.BackgroundProperty, "Field");
            panel.Children.Add(statusPanel);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var check = new Button { Content = OnlineLabel("Check for Updates", "Kiểm tra cập nhật"), MinHeight = 38, Padding = new Thickness(14, 7, 14, 7) };
            check.SetResourceReference(Control.BackgroundProperty, "Primary");
            check.SetResourceReference(Control.ForegroundProperty, "PrimaryInk");
            actions.Children.Add(check);
            var download = new Button { Content = OnlineLabel("Download", "Tải bản mới"), MinHeight = 38, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
            actions.Children.Add(download);
            panel.Children.Add(actions);
            // Registered so callers can find these controls through FindName on the dialog.
            dialog.RegisterName("UpdateCheck", check);
            dialog.RegisterName("UpdateStatus", hint);
            dialog.RegisterName("UpdateDownload", download);
            // Set when the dialog closes. A check that finishes afterwards leaves the state alone.
            var closed = false;
            // 0 idle, 1 checking, 2 newer version found, 3 up to date, anything else a failed
            // check.
            var state = 0;
            System.Version latest = null;
            var current = typeof(Messenger).Assembly.GetName().Version;
            dialog.Closed += delegate { closed = true; };
            // Rebuilds every text from state and the current language, so it can run again at any
            // time.
            var refresh = new System.Action(delegate
            {
                var release = new[] { "Updates are current.", "You already have the newest VelsaVo." }.Contains(Locale.CurrentCode);
                details.Text = release
                    ? OnlineLabel("Installed version ", "Đang dùng phiên bản ") + current + " • "
                    : "Beta version " + current + " • ";
                details.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                if (state == 0)
                {
                    hint.Text = OnlineLabel(
                        "Check for a new version whenever you need. Your current chat stays open.",
                        "Kiểm tra phiên bản mới khi cần. Cuộc trò chuyện hiện tại vẫn mở.");
                    check.Content = OnlineLabel("Check for Updates", "Kiểm tra cập nhật");
                    download.Visibility = Visibility.Collapsed;
                }
                else if (state == 1)
                {
                    hint.Text = OnlineLabel("Checking for updates...", "Đang kiểm tra bản mới...");
                    check.Content = OnlineLabel("Checking...", "Đang kiểm tra...");
                    download.Visibility = Visibility.Collapsed;
                }
                else if (state == 2)
                {
                    hint.Text = Languages.StringFormat(Locale.CurrentCode, "VelsaVo {0} is ready to download.", latest);
                    check.Content = OnlineLabel("Check Again", "Kiểm tra lại");
                    download.Visibility = Visibility.Visible;
                }
                else if (state == 3)
                {
                    hint.Text = OnlineLabel("You already have the newest VelsaVo.", "Anh đã có bản mới nhất.");
                    check.Content = OnlineLabel("Check Again", "Kiểm tra lại");
                    download.Visibility = Visibility.Collapsed;
                }
                else
                {
                    hint.Text = OnlineLabel(
                        "Could not check right now. Check your connection, then try again.",
                        "Chưa kiểm tra được. Kiểm tra kết nối rồi thử lại.");
                    check.Content = OnlineLabel("Check for Updates", "Kiểm tra cập nhật");
                    download.Visibility = Visibility.Collapsed;
                }
            });
            check.Click += async delegate
            {
                // Enters the checking state and clears any earlier result before awaiting, so a
                // stale version is never shown during a new check.
                state = 1;
                latest = null;
                refresh();
                try
                {
                    latest = await fetchVersion();
                    if (!closed)
                    {
                        state = latest != null && latest > current ? 2 : 3;
                        refresh();
                    }
                }
                catch
                {
                    // Any exception from the fetch ends in the failure state.
                    if (!closed)
                    {
                        state = 4;
                        refresh();
                    }
                }
            };
            download.Click += delegate { BetaUpdate.OpenDownload(); dialog.Close(); };
            dialog.MinWidth = 340;
            dialog.MinHeight = 300;
            dialog.Content = new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // Besides being watched, refresh runs once now so the dialog opens with its texts
            // filled in.
            LanguageUi.Watch(dialog, refresh);
            refresh();
            return dialog;
        }

        private void CheckVelsaVoUpdates()
        {
            // Show keeps the dialog modeless, so the main window stays usable during a check.
            BuildUpdateDialog().Show();
        }

        private void RefreshOnlineProfile()
        {
            // String != compares contents, so the avatar is decoded again only when the stored
            // photo text changes.
            if (displayedOnlineAvatar != onlineService.SignedInAvatar)
                {
                displayedOnlineAvatar = onlineService.SignedInAvatar;
                Get<Image>("SelfAvatar").Source = ProfilePhoto.Decode(displayedOnlineAvatar, (System.Windows.Media.ImageSource)window.Resources["Avatar"]);
            }
            // A null or empty status falls back to the ID. The tooltip always shows the ID.
            Get<TextBlock>("SelfStatus").Text = string.IsNullOrEmpty(onlineService.SignedInStatus) ? "@" + onlineService.SignedInId : onlineService.SignedInStatus;
            Get<TextBlock>("SelfStatus").ToolTip = "@" + onlineService.SignedInId;
        }

        private Window BuildOnlineProfile()
        {
            var dialog = SmallDialog(OnlineLabel("Your profile", "Hồ sơ của bạn"));
            dialog.Height = 540;
            NameScope.SetNameScope(dialog, new NameScope());
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(Label("VelsaVo ID: @" + onlineService.SignedInId));
            // Holds the pending photo until Save. Null becomes "", the same value Remove sets.
            var photo = onlineService.SignedInAvatar ?? "";
            var preview = new Image { Source = ProfilePhoto.Decode(photo, (System.Windows.Media.ImageSource)window.Resources["Avatar"]), Width = 80, Height = 80, HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(ProfilePhoto.Frame(preview, 80));
            var controls = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var change = new Button { Content = OnlineLabel("Change photo", "Đổi ảnh") };
            var remove = new Button { Content = OnlineLabel("Remove", "Xóa ảnh"), Margin = new Thickness(8, 0, 0, 0) };
            controls.Children.Add(change);
            controls.Children.Add(remove);
            panel.Children.Add(controls);
            panel.Children.Add(Label(OnlineLabel("Display name", "Tên hiển thị")));
            // MaxLength limits typing only. An existing longer value is loaded in full.
            var name = new TextBox { Text = onlineService.SignedInNickname, MaxLength = 20 };
            panel.Children.Add(name);
            dialog.RegisterName("ProfileNickname", name);
            panel.Children.Add(Label(OnlineLabel("Personal status", "Lời nhắn cá nhân")));
            var status = new TextBox { Text = onlineService.SignedInStatus ?? "", MaxLength = 120 };
            panel.Children.Add(status);
            var result = Label(OnlineLabel(
                "Your photo, name and status are visible to people in your room.",
                "Ảnh, tên và lời nhắn được hiển thị với người trong phòng."));
            panel.Children.Add(result);
            change.Click += delegate
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = OnlineLabel("Choose a profile photo", "Chọn ảnh đại diện"),
                    Filter = "PNG image|*.png|JPEG image|*.jpg;*.jpeg"
                };
                // ShowDialog returns null or false on cancel, and both leave the photo unchanged.
                if (dlg.ShowDialog(dialog) != true) return;
                var file = new FileInfo(dlg.FileName);
                // The limit is 1,000,000 bytes, not 1,048,576, so a 1,000,001-byte file is
                // rejected before it is read.
                if (file.Length > 1000000)
                {
                    result.Text = OnlineLabel("Choose PNG or JPEG up to 1 MB.", "Chọn ảnh PNG hoặc JPEG tối đa 1 MB.");
                    return;
                }
                try
                {
                    var data = ProfilePhoto.ReadJpeg(dlg.FileName);
                    // Whatever was picked is stored with a "jpeg:" prefix and base64 text, about
                    // 4/3 the size of the bytes ReadJpeg returned.
                    photo = "jpeg:" + Convert.ToBase64String(data);
                    preview.Source = ProfilePhoto.Decode(photo, (System.Windows.Media.ImageSource)window.Resources["Avatar"]);
                    result.Text = "";
                }
                catch
                {
                    result.Text = OnlineLabel("Choose an ordinary PNG or JPEG photo.", "Chọn ảnh PNG hoặc JPEG thường.");
                }
            };
            remove.Click += delegate { photo = ""; preview.Source = ProfilePhoto.Decode("", (System.Windows.Media.ImageSource)window.Resources["Avatar"]); };
            var save = new Button { Content = OnlineLabel("Save", "Lưu"), IsDefault = true, Margin = new Thickness(0, 10, 0, 0) };
            panel.Children.Add(save);
            dialog.RegisterName("ProfileSave", save);
            save.Click += async delegate
            {
                // Disabled to stop a second submit while saving. It is re-enabled only on failure,
                // since success closes the dialog.
                save.IsEnabled = false;
                try
                {
                    var saved = await onlineService.SaveProfileAsync(name.Text.Trim(), status.Text.Trim(), photo);
                    social.Call("reset", new SocialPayload());
                    // After the reset, local presence returns to Online and the dot is repainted
                    // to match.
                    selfPresence = Presence.Online;
                    Get<System.Windows.Shapes.Ellipse>("SelfDot").Fill = PresenceBrush(selfPresence);
                    RefreshOnlineProfile();
                    dialog.Close();
                    Notice(saved ? OnlineLabel("Profile updated.", "Đã cập nhật hồ sơ.") : OnlineLabel("That name is already used.", "Tên đó đã có người dùng."));
                }
                catch { save.IsEnabled = true; Notice(OnlineLabel("Could not update profile.", "Chưa cập nhật được hồ sơ.")); }
            };
            dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            return dialog;
        }

        private static string SocialQaJson(SocialResult value)
        {
            using (var memory = new MemoryStream())
            {
                // WriteObject emits UTF-8 JSON, which is why the bytes are decoded as UTF-8.
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(SocialResult)).WriteObject(memory, value);
                return System.Text.Encoding.UTF8.GetString(memory.ToArray());
            }
        }

        internal static async System.Threading.Tasks.Task CheckSocialUi(string folder)
        {
            // Only the snapshot runs on the thread pool. The await resumes on the caller's
            // context, so the windows created below stay on the thread that started this method.
            var snapshot = await System.Threading.Tasks.Task.Run(delegate { return SocialQa.LocalSnapshot((SocialResult value) => SocialQaJson(value)); });
            var check = snapshot.First(value => value.Name == "online-request-to-friend");
            var left = check.Before.SingleOrDefault(value => value.Id == check.Remove);
            var right = check.After.Single(value => value.Id == check.Remove);
            // Copies Before and appends the preview self row at the end. With 3 contacts, leftX
            // has 4 slots and self sits at index 3.
            var leftX = new SocialContact[check.Before.Length + 1];
            Array.Copy(check.Before, leftX, check.Before.Length);
            leftX[check.Before.Length] = new SocialContact { Id = check.Self, Nickname = "PreviewSelf", Status = "Online", DirectPort = 41001 };
            RenderRows(Path.Combine(folder, "social-list-friend-incoming.png"), leftX);
            RenderRows(Path.Combine(folder, "social-list-friend-sent.png"), check.After);
            var arguments = snapshot.First(value => value.Name == "id-conflict-arguments");
            Presence p;
            // An avatar of "offline" maps to offline presence. Anything else, including null, maps
            // to online, and Online is also the fallback if the parse fails.
            if (!Presence.TryParse(((check.Incoming.Avatar ?? "") == "offline" ? "offline" : "online"), true, out p))
                p = Presence.Online;
            var before5 = SocialQa.With(arguments.Before, arguments.IncomingRequest, left.Buddy(), p);
            var source = new SocialContact[before5.Length + 1];
            Buddy c = left.Buddy();
            c.Presence = p;
            source[0] = RowData(c);
            source[source.Length - 1] = arguments.IncomingRequest;
            RenderRows(Path.Combine(folder, "social-list-high-volume.png"), source);
            RenderRows(Path.Combine(folder, "social-list-high-volume-after.png"), arguments.After);
            RenderChatFrame(Path.Combine(folder, "online-chat-minimum-grow.png"), 440, 380, 1);
            RenderChatFrame(Path.Combine(folder, "online-chat-420x380.png"), 420, 380, 1);
            RenderChatFrame(Path.Combine(folder, "online-chat-200-grow.png"), 640, 560, 2);
            var host = new Dictionary<string, SocialContact[]>();
            var state = new State(host, "new-chat", new CancellationTokenSource());
            var chat = new OnlinePrivateChat(new SocialContact { Id = "chat-peer", Nickname = "Chat Peer" }, "new-chat", false, state, true);
            // The field is private, so it is reached by reflection. Stopping the timer keeps it
            // from firing while the frame is captured.
            var trait = typeof(OnlinePrivateChat).GetField("timer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(chat) as System.Windows.Threading.DispatcherTimer;
            if (trait != null)
                trait.Stop();
            chat.Window.WindowStartupLocation = WindowStartupLocation.Manual;
            // Placed far off-screen. The window still has to be shown to get a layout and render,
            // but it never appears on the desktop.
            chat.Window.Left = -20000;
            chat.Window.Top = -20000;
            chat.Window.Show();
            var feature = Path.Combine(folder, "online-chat-preview.png");
            WritePng(feature, RenderElement(chat.Window));
            chat.Window.Close();
            state = new State(host, "PreviewSelf", new CancellationTokenSource());
            chat = new OnlinePrivateChat(new SocialContact { Id = "chat-peer", Nickname = "Chat Peer" }, "PreviewSelf", false, state, true);
            chat.Window.WindowStartupLocation = WindowStartupLocation.Manual;
            chat.Window.Left = -20000;
            chat.Window.Top = -20000;
            chat.Window.Show();
            await WaitUntil(() => chat.Window.Title.Contains("invalid-self peer"));
            feature = Path.Combine(folder, "invalid-single-handoff-0PreviewSelf-global-high.png");
            WriteBitmap(RenderElement(chat.Window), feature);
            chat.Window.Close();
            feature = Path.Combine(folder, "online-chat-different-handoffs");
            state = new State(host, "reply-self", new CancellationTokenSource());
            var previewChat = new OnlinePrivateChat(new SocialContact { Id = "chat-peer", Nickname = "Chat Peer" }, "reply-self", false, state, true);
            BindingList<PrivateMessage> messageList = previewChat.Messages;
            messageList.Clear();
            messageList.Add(new PrivateMessage("reply-self", "Chat Peer", "released-time", ""));
            StackPanel stack = previewChat.Window.FindName("OnlineChatMessages") as StackPanel;
            Action setMaximum = () => previewChat.Window.WindowState = WindowState.Maximized;
            setMaximum();
            await SocialQa.Delay(50);
            // The added message and the re-maximize are handed in as callbacks so the helper can
            // capture frames around them.
            var released = SocialQa.HandoffFrames(previewChat.Window, stack, delegate { messageList.Add(new PrivateMessage("reply-self", "Chat Peer", "presence-time", "")); }, setMaximum);
            feature += "-" + released[0].ToLowerInvariant() + "-" + released[2].ToLowerInvariant() + ".png";
            WriteBitmap(released[1], feature);
            // Kept for the pixel comparison at the end of the method.
            var current = released[2];
            previewChat.Window.Close();
            feature = Path.Combine(folder, "online-maximized-panel-chat.png");
            string fixedEvent = "", windowEvent = "", behavior = "";
            int counting = 0;
            void message()
            {
                counting += 1;
                fixedEvent = "message";
            }
            void setting()
            {
                fixedEvent = "setting";
            }
            void maximized()
            {
                windowEvent = "windowstate";
            }
            void secondMessage()
            {
                counting += 1;
                behavior = "message";
            }
            void secondSetting()
            {
                behavior = "setting";
            }
            void secondWindow()
            {
                behavior = "windowstate";
            }
            // The finally block closes the window even when a check throws, so no off-screen
            // window is left open.
            try
            {
                chat.Opened = message;
                chat.TransferChanged = setting;
                chat.WindowStateChanged = maximized;
                chat.Window.WindowState = WindowState.Maximized;
                Image panel = chat.Window.FindName("OnlinePreview") as Image;
                if (fixedEvent != "message" || windowEvent != "windowstate" || panel == null || panel.Source == null)
                    throw new Exception("captured online chat events did not drive the visible panel/handoff state");
                chat.Opened = secondMessage;
                chat.TransferChanged = secondSetting;
                chat.WindowStateChanged = secondWindow;
                // Both markers are cleared before the second state change, so a write from the
                // first set of callbacks shows up in the check below.
                fixedEvent = "";
                windowEvent = "";
                chat.Window.WindowState = WindowState.Normal;
                if (behavior != "windowstate" || fixedEvent != "" || windowEvent != "")
                    throw new Exception("online chat switched callback bindings");
            }
            finally
            {
                chat.Window.Close();
            }
            var view = new OnlinePreview(Path.Combine(folder, "online"));
            var renderedPNG = view.Render(chat.Window);
            feature = OnlinePreview.AppendPanelState(feature, renderedPNG.Folder);
            WriteRGBA(renderedPNG, feature);
            var png = OnlinePreview.ReadHandoffAlpha(feature);
            // The rendered panel must be fully opaque (alpha 255) while the handoff layer stays
            // fully transparent (alpha 0).
            if (png.PanelAlpha != 255 || png.HandoffAlpha != 0)
                throw new Exception("released maximized panel did not retain the hidden preview handoff");
            int width = png.Width, height = png.Height;
            bool[] optimized = OnlinePreview.ReconstructHandoff(png.Handoff, png.Width, png.Height, current, Path.Combine(folder, "online", "diff.bin"));
            bool equal = true;
            // Pairs each flagged index with its neighbour by flipping the lowest bit, so 4 checks
            // 5 and 7 checks 6. The loop stops at the first mismatch.
            for (int index = 0; equal && index < optimized.Length; index++)
                if (optimized[index])
                    equal = equal && OnlinePreview.EqualPixel(optimized[index ^ 1], current, width);
            if (!equal)
                throw new Exception("rendered online preview substituted the wrong transferred handoff");
        }

        private void SendOfflineQuietly()
        {
            // Failures are swallowed so that sign-out goes on even when the offline notice cannot
            // be sent.
            try { social.Call("offline", new SocialPayload()); } catch { }
        }

        private bool ClearSavedLogin()
        {
            return onlineService.SignOut();
        }

        private async void SignOut(object sender, RoutedEventArgs e)
        {
            // Blocks re-entry while an earlier sign-out is still awaiting.
            if (onlineSigningOut) return;
            // Iterates a copy because closing a chat can remove it from the map. A chat that stays
            // after Close blocks sign-out below.
            foreach (var chat in onlineChats.Values.ToArray())
                chat.Window.Close();
            if (onlineChats.Count > 0)
            {
                Notice(OnlineLabel("Finish sending or save the PM draft before signing out.", "Gửi xong PM hoặc lưu bản nháp trước khi đăng xuất."));
                return;
            }
            // The flag is set and the window disabled before the first await, so nothing else can
            // start in the meantime.
            onlineSigningOut = true;
            window.IsEnabled = false;
            if (onlineRooms != null) onlineRooms.Close();
            socialTimer.Stop();
            try
            {
                // In qa mode no offline notice is sent over the network.
                if (!qa)
                    await System.Threading.Tasks.Task.Run(new Action(SendOfflineQuietly));
                // The returned bool is discarded. Only an exception counts as failure here.
                await System.Threading.Tasks.Task.Run(new Func<bool>(ClearSavedLogin));
                onlineSigningOut = false;
                SignedOut = true;
                window.Close();
            }
            catch
            {
                onlineSigningOut = false;
                window.IsEnabled = true;
                Notice(OnlineLabel("Could not clear saved login. Try signing out again.", "Chưa xóa được phiên đăng nhập. Anh thử đăng xuất lại nhé."));
            }
        }

        private sealed class SettingsDialogState
        {
            public Window dialog;
            public ListBox categories;
            public ScrollViewer body;
            public ComboBox appearance;
            public ComboBox language;
            public CheckBox purpleSkin;
            public CheckBox friendsOnly;
            public CheckBox friendsCalls;
            public CheckBox notices;
            public CheckBox sound;
            public CheckBox shortcut;
            public CheckBox motion;
            public Dictionary<string, StackPanel> sections;
            public Button save;
            public TextBlock result;
            public Messenger owner;

            public void AddSection(string name, UIElement[] elements)
            {
                var section = new StackPanel();
                section.Children.Add(new TextBlock { Text = Locale.T(name), FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 14) });
                foreach (var element in elements) section.Children.Add(element);
                // Dictionary.Add throws on a duplicate section name. The key is the untranslated
                // name, and only the title goes through Locale.T.
                sections.Add(name, section);
            }
            public void ReplaceSection(string key, UIElement[] elements)
            {
                // The key must already exist. The same StackPanel instance is refilled, so a body
                // already showing it updates in place.
                var section = sections[key];
                section.Children.Clear();
                section.Children.Add(new TextBlock { Text = Locale.T(key), FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 14) });
                foreach (var element in elements) section.Children.Add(element);
            }

            public void ShowSection(object s, SelectionChangedEventArgs e)
            {
                // The selected item must be one of the section keys. A null selection makes the
                // lookup throw.
                body.Content = sections[(string)categories.SelectedItem];
            }

            /// <summary>
            /// Click can be raised directly even while the button is disabled, so the IsEnabled
            /// test also blocks a second save while one is pending.
            /// </summary>
            public async void SaveSettings(object s, RoutedEventArgs e)
            {
                if (!save.IsEnabled) return;
                save.IsEnabled = false;
                // A language index of 1 gives "vi" and any other index, including -1, gives "en".
                // Theme takes the raw index. A null (indeterminate) check box counts as false.
                var candidate = new DevicePreferences
                {
                    Language = language.SelectedIndex == 1 ? "vi" : "en",
                    Theme = appearance.SelectedIndex,
                    FriendNotices = notices.IsChecked == true,
                    PresenceAnimations = motion.IsChecked == true,
                    RoomWarningSound = sound.IsChecked == true,
                    RoomMicShortcut = shortcut.IsChecked == true,
                    FriendsOnlyPm = friendsOnly.IsChecked == true,
                    FriendsOnlyCalls = friendsCalls.IsChecked == true,
                    PurpleRoomSkin = purpleSkin.IsChecked == true
                };
                try
                {
                    // The privacy change goes online before the local save. If the call throws,
                    // nothing is written locally. If the local save throws afterwards, the server
                    // already has the new value.
                    if (owner.onlineService != null && owner.socialReady)
                        await System.Threading.Tasks.Task.Run(() => owner.social.Call("privacy", new SocialPayload { FriendsOnly = candidate.FriendsOnlyPm }));
                    owner.preferencesStore.Save(candidate);
                }
                catch (Exception error)
                {
                    // An ArgumentException message is shown as is. Any other failure gets the
                    // generic text.
                    result.Text = error is ArgumentException
                        ? error.Message
                        : Locale.T("Could not save settings. Your choices and previous file were kept; check local storage.");
                    save.IsEnabled = true;
                    return;
                }
                // Live fields change only after both steps succeed, so a failed save leaves the
                // running settings untouched.
                owner.preferences = candidate; owner.theme = candidate.Theme; owner.notifications = candidate.FriendNotices; owner.animations = candidate.PresenceAnimations; Locale.Set(candidate.Language);
                owner.ApplyTheme(); if (owner.rooms != null) owner.rooms.RefreshAppearance();
                foreach (var chat in owner.chats.Values) chat.RefreshPresence();
                foreach (var chat in owner.onlineChats.Values) { chat.RefreshAppearance(); chat.Poll(); }
                dialog.Close();
                owner.Notice(owner.onlineService == null ? "Settings saved on this PC." : OnlineLabel("Settings saved. Privacy applies online.", "Đã lưu cài đặt. Quyền riêng tư áp dụng online."));
            }
        }

        public void QaSettings(string folder)
        {
            window.Show();
            var dialog = BuildSettingsDialog();
            dialog.Show();
            var categories = (ListBox)dialog.FindName("SettingsCategories");
            if (categories.Items.Count != 9) throw new Exception("Settings categories missing");
            foreach (string category in categories.Items.Cast<string>())
            {
                categories.SelectedItem = category;
                // Category names become file names, so "A / B c" is written as
                // "settings-A-B-c.png".
                RenderWindow(dialog, Path.Combine(folder, "settings-" + category.Replace(" / ", "-").Replace(" ", "-") + ".png"), 1, 640, 560);
            }
            categories.SelectedItem = "Audio";
            RenderWindow(dialog, Path.Combine(folder, "settings-audio-minimum.png"), 1, 440, 380);
            RenderWindow(dialog, Path.Combine(folder, "settings-audio-200.png"), 2, 640, 560);
            ((CheckBox)dialog.FindName("SettingsRoomSound")).IsChecked = false;
            ((CheckBox)dialog.FindName("SettingsRoomShortcut")).IsChecked = true;
            ((ComboBox)dialog.FindName("SettingsTheme")).SelectedIndex = 1;
            ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            var saved = preferencesStore.Load(new DevicePreferences());
            // Checks both the stored file and the live theme field, so a save that skipped the
            // apply step also fails.
            if (saved.RoomWarningSound || !saved.RoomMicShortcut || saved.Theme != 1 || theme != 1)
                throw new Exception("Settings save / theme apply failed");
            OpenRooms();
            if (rooms.WarningSoundEnabled() || !rooms.MicShortcutEnabled())
                throw new Exception("Room didn't receive live settings");
            rooms.Window.Close();
            dialog = BuildSettingsDialog();
            // A freshly built dialog has to read the saved choices back from storage.
            if (((CheckBox)dialog.FindName("SettingsRoomSound")).IsChecked != false || ((CheckBox)dialog.FindName("SettingsRoomShortcut")).IsChecked != true)
                throw new Exception("Settings reopen lost choices");
            ((ListBox)dialog.FindName("SettingsCategories")).SelectedItem = "Audio";
            RenderWindow(dialog, Path.Combine(folder, "settings-audio-light.png"), 1, 640, 560);
            dialog.Close();
            window.Close();
            File.WriteAllText(Path.Combine(folder, "settings-ui-checks.txt"),
                "PASS nine settings categories, compact/minimum and 200% renders, persistent save, live room warning/shortcut preferences, applied theme, reopening saved choices. Device chooser route uses Control Panel Sound for Windows default recording/playback devices. Target Windows 8.1/10/11; direct Windows 8.1/10 testing pending.\n");
        }

        private async void OnlineSocialTimeout(object sender, EventArgs e)
        {
            await SyncSocialAsync();
        }

        private SocialResult RequestSocialSync()
        {
            // Presence is sent as its enum name.
            return social.Call("sync", new SocialPayload { Presence = selfPresence.ToString() });
        }

        private static bool IsIncoming(SocialContact c)
        {
            return c.Relation == "incoming";
        }

        private static bool IsAccepted(SocialContact c)
        {
            return c.Relation == "accepted";
        }

        private static Buddy ToBuddy(SocialContact c)
        {
            return c.Buddy();
        }

        private static bool IsPendingIncoming(SocialContact c)
        {
            return c.Relation == "incoming";
        }

        private static void DoNothing()
        {
        }

        /// <summary>
        /// These use an ordinal, case-sensitive substring match, so a title in another language or
        /// case does not match.
        /// </summary>
        private static bool IsFeedbackWindow(Window w)
        {
            return w.Title.Contains("Send feedback");
        }

        private static bool IsAboutWindow(Window w)
        {
            return w.Title.Contains("About VelsaVo");
        }

        private static bool IsHelpWindow(Window w)
        {
            return w.Title.Contains("Help");
        }

        private static bool IsPrivateSupportWindow(Window w)
        {
            return w.Title.Contains("Private support");
        }
    }
}
