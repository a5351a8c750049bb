/*
 * Builds and wires the app's secondary windows: the update checker, the online profile editor and
 * the settings dialog. It also handles signing out and the social sync timer, and holds a settings
 * routine that saves screenshots and checks that saved choices persist. Each dialog builder
 * creates its controls in code, registers the ones other code must find under fixed names, and
 * hands those controls to a small state object (UpdateCheck, ProfileEditor, SettingsDialogState)
 * whose methods become the event handlers. Sign-out and settings save reach back into the owning
 * Messenger's fields, so they rely on its services and open-window dictionaries. The short static
 * predicates at the end test contact relations and window titles by exact or substring string
 * match.
 */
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
        /// <summary>
        /// Returns the update window without showing it; the caller decides how to show it. The
        /// optional delegate lets a caller supply its own version source; when it is null, the
        /// dialog asks BetaUpdate.LatestVersionAsync.
        /// </summary>
        internal Window BuildUpdateDialog(System.Func<System.Threading.Tasks.Task<System.Version>> latestVersion = null)
        {
            var fetchVersion = latestVersion ?? new System.Func<System.Threading.Tasks.Task<System.Version>>(BetaUpdate.LatestVersionAsync);
            var dialog = OnlineSupport.Dialog(window, OnlineLabel("Updates", "Cập nhật"), 430, 350);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // RegisterName below needs a name scope on this window, and a window built in code has
            // none of its own, so one is attached first.
            NameScope.SetNameScope(dialog, new NameScope());
            var panel = new StackPanel { Margin = new Thickness(24) };
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            var icon = new Border { Width = 42, Height = 42, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, 12, 0), Child = new TextBlock { Text = "V", FontSize = 26, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            // A resource reference rather than a fixed brush, so a theme change restyles the icon
            // while the dialog is open; the other SetResourceReference calls follow the same rule.
            icon.SetResourceReference(Border.BackgroundProperty, "Field");
            header.Children.Add(icon);
            var title = new StackPanel();
            title.Children.Add(new TextBlock { Text = "VelsaVo Beta", FontSize = 22, FontWeight = FontWeights.SemiBold });
            var details = new TextBlock { FontSize = 12 };
            title.Children.Add(details);
            header.Children.Add(title);
            panel.Children.Add(header);
            // This label starts as a hint but is also registered as UpdateStatus and handed to
            // UpdateCheck, so it doubles as the status line.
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
            // Starts collapsed, so only the check button is offered when the dialog opens.
            var download = new Button { Content = OnlineLabel("Download", "Tải bản mới"), MinHeight = 38, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
            actions.Children.Add(download);
            panel.Children.Add(actions);
            // These names let code that holds only the window reach the controls through FindName.
            dialog.RegisterName("UpdateCheck", check);
            dialog.RegisterName("UpdateStatus", hint);
            dialog.RegisterName("UpdateDownload", download);
            // The check runs in UpdateCheck, whose fields are the controls built above.
            var update = new UpdateCheck { fetchVersion = fetchVersion, dialog = dialog, versionText = details, hint = hint, check = check, download = download, current = typeof(Messenger).Assembly.GetName().Version };
            details.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            // Stored as a single delegate so the same instance is given to LanguageUi.Watch and
            // then called once to fill in the initial text.
            update.refresh = update.Refresh;
            dialog.Closed += update.OnClosed;
            check.Click += update.Check;
            download.Click += update.Download;
            dialog.MinWidth = 340;
            dialog.MinHeight = 300;
            dialog.Content = new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // Watch is registered before the first refresh, so both the initial language and later
            // language switches go through the same refresh.
            LanguageUi.Watch(dialog, update.refresh);
            update.refresh();
            return dialog;
        }

        private void CheckVelsaVoUpdates()
        {
            // Show rather than ShowDialog, so the main window and any open chat stay usable while
            // updates are checked.
            BuildUpdateDialog().Show();
        }

        private void RefreshOnlineProfile()
        {
            if (displayedOnlineAvatar != onlineService.SignedInAvatar)
                {
                displayedOnlineAvatar = onlineService.SignedInAvatar;
                Get<Image>("SelfAvatar").Source = ProfilePhoto.Decode(displayedOnlineAvatar, (System.Windows.Media.ImageSource)window.Resources["Avatar"]);
            }
            Get<TextBlock>("SelfStatus").Text = string.IsNullOrEmpty(onlineService.SignedInStatus) ? "@" + onlineService.SignedInId : onlineService.SignedInStatus;
            Get<TextBlock>("SelfStatus").ToolTip = "@" + onlineService.SignedInId;
        }

        /// <summary>
        /// The editor state object receives every control, and its handlers do the photo change,
        /// photo removal and saving; this method only lays out the controls and wires them.
        /// </summary>
        private Window BuildOnlineProfile()
        {
            var dialog = SmallDialog(OnlineLabel("Your profile", "Hồ sơ của bạn"));
            dialog.Height = 540;
            NameScope.SetNameScope(dialog, new NameScope());
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(Label("VelsaVo ID: @" + onlineService.SignedInId));
            // A missing avatar becomes an empty string, so the decoder and the editor both start
            // from a non-null value.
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
            // MaxLength limits only what can be typed in the box: 20 characters for the name and
            // 120 for the status.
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
            var editor = new ProfileEditor { dialog = dialog, photo = photo, preview = preview, change = change, remove = remove, name = name, status = status, result = result, owner = this };
            change.Click += editor.ChangePhoto;
            remove.Click += editor.RemovePhoto;
            var save = new Button { Content = OnlineLabel("Save", "Lưu"), IsDefault = true, Margin = new Thickness(0, 10, 0, 0) };
            panel.Children.Add(save);
            dialog.RegisterName("ProfileSave", save);
            // The save button is assigned after the editor is created because it is built further
            // down the panel.
            editor.save = save;
            save.Click += editor.Save;
            dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            return dialog;
        }

        /// <summary>
        /// Serializes a SocialResult with the data-contract JSON serializer into a memory stream
        /// and decodes the bytes as UTF-8, returning the JSON text.
        /// </summary>
        private static string SocialQaJson(SocialResult value)
        {
            using (var memory = new MemoryStream())
            {
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(SocialResult)).WriteObject(memory, value);
                return System.Text.Encoding.UTF8.GetString(memory.ToArray());
            }
        }

        private void SendOfflineQuietly()
        {
            // Every exception is swallowed, so a failed offline notice never stops sign-out from
            // going on.
            try { social.Call("offline", new SocialPayload()); } catch { }
        }

        private bool ClearSavedLogin()
        {
            // Runs on a pool thread from SignOut. Its bool result is not checked there; only an
            // exception sends SignOut to its error branch.
            return onlineService.SignOut();
        }

        /// <summary>
        /// The onlineSigningOut flag blocks re-entry while the awaits below are pending. Open PM
        /// windows are closed first, and if any entry is left in onlineChats afterwards, sign-out
        /// stops with a notice. Only after that is the main window disabled, the rooms window
        /// closed and the social timer stopped. On success the flag is cleared, SignedOut is set
        /// and the main window closes; on failure the window is re-enabled so the user can try
        /// again.
        /// </summary>
        private async void SignOut(object sender, RoutedEventArgs e)
        {
            if (onlineSigningOut) return;
            // Iterates over a copy, so onlineChats can change while the windows close. The count
            // check that follows treats any entry still present as a chat that stayed open.
            foreach (var chat in onlineChats.Values.ToArray())
                chat.Window.Close();
            if (onlineChats.Count > 0)
            {
                Notice(OnlineLabel("Finish sending or save the PM draft before signing out.", "Gửi xong PM hoặc lưu bản nháp trước khi đăng xuất."));
                return;
            }
            onlineSigningOut = true;
            window.IsEnabled = false;
            if (onlineRooms != null) onlineRooms.Close();
            socialTimer.Stop();
            try
            {
                // When qa is set, the offline call is skipped and only the saved login is cleared.
                if (!qa)
                    await System.Threading.Tasks.Task.Run(new Action(SendOfflineQuietly));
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

        /// <summary>
        /// Holds the settings dialog's controls so its handlers can read them. Sections are keyed
        /// by their untranslated category name, and Locale.T translates that name only for the
        /// heading.
        /// </summary>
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

            /// <summary>
            /// Dictionary.Add throws for a duplicate name, so each category can be added only once.
            /// </summary>
            public void AddSection(string name, UIElement[] elements)
            {
                var section = new StackPanel();
                section.Children.Add(new TextBlock { Text = Locale.T(name), FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 14) });
                foreach (var element in elements) section.Children.Add(element);
                sections.Add(name, section);
            }
            /// <summary>
            /// Keeps the same StackPanel and only replaces its children. If that section is the one
            /// shown in body, it updates in place. A key that was never added throws.
            /// </summary>
            public void ReplaceSection(string key, UIElement[] elements)
            {
                var section = sections[key];
                section.Children.Clear();
                section.Children.Add(new TextBlock { Text = Locale.T(key), FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 14) });
                foreach (var element in elements) section.Children.Add(element);
            }

            public void ShowSection(object s, SelectionChangedEventArgs e)
            {
                // Category items are the section keys themselves, so the selected item is cast to
                // string and used directly for the lookup.
                body.Content = sections[(string)categories.SelectedItem];
            }

            /// <summary>
            /// Disabling save blocks a second click while the await is pending. Checkboxes count as
            /// on only when IsChecked is true, so an indeterminate state saves as off. Language
            /// index 1 maps to "vi" and any other index to "en". The privacy call is made only when
            /// online and social sync is ready, and it runs before the local save, so if it throws,
            /// no file is written. On any failure nothing is applied in memory and the button is
            /// re-enabled. Otherwise the candidate is copied into the owner and pushed to the
            /// theme, rooms and chat windows before the dialog closes.
            /// </summary>
            public async void SaveSettings(object s, RoutedEventArgs e)
            {
                if (!save.IsEnabled) return;
                save.IsEnabled = false;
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
                    if (owner.onlineService != null && owner.socialReady)
                        await System.Threading.Tasks.Task.Run(() => owner.social.Call("privacy", new SocialPayload { FriendsOnly = candidate.FriendsOnlyPm }));
                    owner.preferencesStore.Save(candidate);
                }
                catch (Exception error)
                {
                    // An ArgumentException's own message is shown as it is; every other error gets
                    // the generic localized text.
                    result.Text = error is ArgumentException
                        ? error.Message
                        : Locale.T("Could not save settings. Your choices and previous file were kept; check local storage.");
                    save.IsEnabled = true;
                    return;
                }
                // The owner's fields change only here, after the save succeeded, so a failed save
                // leaves the running app on its previous settings.
                owner.preferences = candidate; owner.theme = candidate.Theme; owner.notifications = candidate.FriendNotices; owner.animations = candidate.PresenceAnimations; Locale.Set(candidate.Language);
                owner.ApplyTheme(); if (owner.rooms != null) owner.rooms.RefreshAppearance();
                foreach (var chat in owner.chats.Values) chat.RefreshPresence();
                foreach (var chat in owner.onlineChats.Values) { chat.RefreshAppearance(); chat.Poll(); }
                dialog.Close();
                owner.Notice(owner.onlineService == null ? "Settings saved on this PC." : OnlineLabel("Settings saved. Privacy applies online.", "Đã lưu cài đặt. Quyền riêng tư áp dụng online."));
            }
        }

        /// <summary>
        /// Any failed check throws, so the summary text file is written only if every check passes.
        /// Each category is rendered to a PNG named from the category, with " / " and spaces turned
        /// into hyphens (a category "A / B c" gives "settings-A-B-c.png"). The Audio section is
        /// also rendered at 440 by 380 and, for the file named 200, with 2 in place of 1.
        /// </summary>
        public void QaSettings(string folder)
        {
            window.Show();
            var dialog = BuildSettingsDialog();
            dialog.Show();
            var categories = (ListBox)dialog.FindName("SettingsCategories");
            // The dialog must list exactly 9 categories.
            if (categories.Items.Count != 9) throw new Exception("Settings categories missing");
            foreach (string category in categories.Items.Cast<string>())
            {
                categories.SelectedItem = category;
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
            // Checks both the stored preferences and the owner's theme field, which SaveSettings
            // sets only after a successful save.
            if (saved.RoomWarningSound || !saved.RoomMicShortcut || saved.Theme != 1 || theme != 1)
                throw new Exception("Settings save / theme apply failed");
            OpenRooms();
            // Opens a rooms window after the save to confirm it reads the new sound and shortcut
            // choices.
            if (rooms.WarningSoundEnabled() || !rooms.MicShortcutEnabled())
                throw new Exception("Room didn't receive live settings");
            rooms.Window.Close();
            // A freshly built dialog must show the saved choices, which shows that the builder
            // reads the stored preferences.
            dialog = BuildSettingsDialog();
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
            // Timer tick handler; async void, so a sync started here runs on after the tick
            // handler returns.
            await SyncSocialAsync();
        }

        private SocialResult RequestSocialSync()
        {
            // Sends the current self presence as its string name with each sync request.
            return social.Call("sync", new SocialPayload { Presence = selfPresence.ToString() });
        }

        private static bool IsIncoming(SocialContact c)
        {
            // Exact, case-sensitive match on the relation text; "Incoming" would not match.
            return c.Relation == "incoming";
        }

        private static bool IsAccepted(SocialContact c)
        {
            // Exact, case-sensitive match on "accepted".
            return c.Relation == "accepted";
        }

        private static Buddy ToBuddy(SocialContact c)
        {
            return c.Buddy();
        }

        /// <summary>
        /// Uses the same exact "incoming" test as IsIncoming.
        /// </summary>
        private static bool IsPendingIncoming(SocialContact c)
        {
            return c.Relation == "incoming";
        }

        private static void DoNothing()
        {
        }

        private static bool IsFeedbackWindow(Window w)
        {
            // Case-sensitive substring match on the title, so any window whose title contains this
            // text matches.
            return w.Title.Contains("Send feedback");
        }

        private static bool IsAboutWindow(Window w)
        {
            return w.Title.Contains("About VelsaVo");
        }

        private static bool IsHelpWindow(Window w)
        {
            // Matches any window whose title contains "Help" anywhere, not only a title that is
            // exactly "Help".
            return w.Title.Contains("Help");
        }

        private static bool IsPrivateSupportWindow(Window w)
        {
            return w.Title.Contains("Private support");
        }
    }
}
