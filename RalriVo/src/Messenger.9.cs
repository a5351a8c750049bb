/*
 * Holds the Messenger's session state and sign-out entry point, plus QA routines that drive the
 * live UI by looking up named controls, setting their values and raising Click events. Every check
 * throws an Exception on failure, and each routine ends by writing a PASS text file and PNG
 * renders into the given folder. QaIntegration runs QaDraftsAndFocus first, then covers PM send, a
 * cancelled logout, voice, rooms and settings, and finishes with a full logout. QaLanguage
 * switches to Vietnamese and back, then runs QaFriendsOnlyPrivacy and a login-view check before
 * signing out. The routines rely on demo friends "David_01" and "Linh_07", and later steps reuse
 * chats and rooms opened by earlier ones, so their order matters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace RalriVo
{
    public sealed partial class Messenger
    {
        readonly Window window;
        readonly DemoFriendsService service;
        readonly bool qa;
        readonly string ownId;
        readonly ChatStore chatStore;
        int theme;
        bool searchOpen;
        Presence selfPresence;
        /// <summary>
        /// Read by SignOut after window.Close to tell whether the close actually went through.
        /// </summary>
        bool messengerClosed;
        internal Window WindowForIntegration { get { return window; } }
        internal bool SignedOut { get; private set; }
        internal int ThemeChoice { get { return theme; } }
        /// <summary>
        /// When an online service is present, sign-out goes entirely through SignOutOnline.
        /// Otherwise SignedOut is raised before Close so the close path can see it. If
        /// messengerClosed is still false afterwards, the close did not complete, and the flag is
        /// reset so the session stays signed in.
        /// </summary>
        internal void SignOut()
        {
            if (onlineService != null) { SignOutOnline(); return; }
            SignedOut = true; window.Close(); if (!messengerClosed) SignedOut = false;
        }
        public Action SignOutCompleted;
        public Action<int> ThemeChanged;
        bool recent;
        readonly OnlineAuthService onlineService;
        OnlineRoomsWindow onlineRooms;
        bool onlineSigningOut;
        string selectedBuddyId;
        System.Windows.Forms.NotifyIcon tray;
        bool trayHidden;
        RoomWindow rooms;
        DevicePreferences preferences;
        PreferencesStore preferencesStore;
        OnlineSocialClient social;
        bool socialBusy, socialReady, socialInterrupted;
        internal Action<bool> PresenceSound;
        /// <summary>
        /// Keyed by buddy Id; the QA checks use ContainsKey to tell whether OpenChat was allowed to
        /// open a window.
        /// </summary>
        readonly Dictionary<string, PrivateChat> chats;
        readonly string settings;
        SoundPlayer friendOnlineSound, friendOfflineSound;
        bool notifications;
        ChatStore onlineDrafts;
        Window requestsDialog;
        StackPanel requestsPanel;
        TextBox requestIdentity;
        string displayedOnlineAvatar;
        /// <summary>
        /// Proves that a chat with only an unsent draft shows in Recent, reopens with its text, and
        /// keeps that draft when a message arrives without taking focus from another PM.
        /// </summary>
        void QaDraftsAndFocus(string folder)
        {
            var friend = service.Friends.First(b => b.Id == "David_01");
            OpenChat(friend, false);
            PrivateChat chat = chats[friend.Id];
            ((TextBox)chat.Window.FindName("Composer")).Text = "Unsent draft without messages";
            // QaFlushDraft returns false when the draft could not be written, so a failed save
            // stops the check here.
            if (!chat.QaFlushDraft()) throw new Exception("Draft save failed");
            chat.Window.Close(); RefreshRecent();
            // Single() requires Recent to hold exactly one row, so the draft-only chat must be its
            // only entry.
            Button row = Get<StackPanel>("RecentPanel").Children.OfType<Button>().Single();
            if (!((StackPanel)row.Content).Children.OfType<TextBlock>().First().Text.Contains("Draft"))
                throw new Exception("Draft-only chat missing from Recent");
            // Clicking the row reopens the chat, so the entry is read from chats again because the
            // earlier window was closed.
            row.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            chat = chats[friend.Id];
            if (((TextBox)chat.Window.FindName("Composer")).Text != "Unsent draft without messages")
                throw new Exception("Draft-only Recent reopen lost text");
            var other = service.Friends.First(b => b.Id == "Linh_07"); OpenChat(other, false);
            PrivateChat privateChat = chats[other.Id];
            privateChat.Window.Activate();
            TextBox composer = (TextBox)privateChat.Window.FindName("Composer"); composer.Focus();
            // Focus is captured only after confirming it sits in Linh's composer, so the later
            // comparison really tests for stolen focus.
            IInputElement oldKeyboard = Keyboard.FocusedElement;
            if (oldKeyboard != composer) throw new Exception("Notification focus test prerequisite failed");
            chat.QaIncomingMessage();
            // An incoming message for David must leave keyboard focus in Linh's window, must not
            // activate its own window, and must count as exactly one unread.
            if (Keyboard.FocusedElement != oldKeyboard || chat.Window.IsActive || chat.UnreadCount != 1)
                throw new Exception("PM notification stole keyboard / lost unread");
            if (((TextBox)chat.Window.FindName("Composer")).Text != "Unsent draft without messages")
                throw new Exception("Incoming PM discarded draft");
            // Shows the Recent view if it is hidden so the render includes the draft row; it is
            // toggled again after rendering.
            if (!recent) ToggleRecent(); RefreshRecent();
            Render(Path.Combine(folder, "messenger-draft-recent.png"), 1, 314, 735); ToggleRecent();
            chat.Window.Close();
            File.WriteAllText(Path.Combine(folder, "chat-drafts-focus-checks.txt"),
                "PASS draft-only chat appears in Recent, opens with unsent text restored, incoming message preserves draft and unread count, notifications do not steal another PM composer keyboard focus. Explicit local demo messages only.\n");
        }
        /// <summary>
        /// End-to-end pass that ends in a real logout, so it must run last on this Messenger
        /// instance.
        /// </summary>
        public void QaIntegration(string folder)
        {
            QaDraftsAndFocus(folder);
            var friend = service.Friends.First(b => b.Id == "Linh_07"); OpenChat(friend, false);
            PrivateChat privateChat = chats[friend.Id];
            privateChat.QaPmTextFormat(folder);
            ((TextBox)privateChat.Window.FindName("Composer")).Text = "Integration PM retained";
            ((Button)privateChat.Window.FindName("Send")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // One Send click must store exactly one message in the history for this pair of ids.
            if (chatStore.Load(ownId, friend.Id).Messages.Count != 1) throw new Exception("Integrated PM send failed");
            RoomTextFormat historyFormat = chatStore.Load(ownId, friend.Id).Messages.Single().Format;
            // The stored Format must carry the font, size and color that were in effect before
            // sending, showing that style survives a history reload.
            if (historyFormat.Font != "Verdana" || historyFormat.Size != 18 || historyFormat.Color != "Purple")
                throw new Exception("PM styled history reload failed");
            privateChat.RenderQa(Path.Combine(folder, "pm-styled-message.png"));
            string historyPath = chatStore.PathFor(ownId, friend.Id);
            // The history bytes are kept so the file can be restored after it is overwritten with
            // three junk bytes, making the logout save fail.
            byte[] original = File.ReadAllBytes(historyPath);
            File.WriteAllBytes(historyPath, new byte[] { 1, 2, 3 });
            ((TextBox)privateChat.Window.FindName("Composer")).Text = "Keep draft when logout cannot save";
            window.Hide(); SignOut();
            // A logout that cannot save must be cancelled: no sign-out flag, no close, the chat
            // still registered and its draft intact.
            if (SignedOut || messengerClosed || !chats.ContainsKey(friend.Id) || ((TextBox)privateChat.Window.FindName("Composer")).Text != "Keep draft when logout cannot save")
                throw new Exception("Cancelled logout lost draft or session");
            // Restoring the original bytes before going on lets the later history loads and the
            // final logout succeed.
            File.WriteAllBytes(historyPath, original);
            window.Show();
            ((TextBox)privateChat.Window.FindName("Composer")).Clear();
            privateChat.QaVoice(folder);
            // After the private voice QA, the static Active reference must be cleared.
            if (LanVoiceWindow.Active != null) throw new Exception("Private voice cleanup failed");
            // Each room QA must leave rooms null, so OpenRooms is called again before the next
            // room step.
            OpenRooms(); RoomWindow roomWindow = rooms;
            roomWindow.QaLan(folder);
            if (rooms != null || RoomWindow.ActiveLanRoom != null) throw new Exception("Integrated room cleanup failed");
            OpenRooms(); rooms.QaSafety(folder);
            if (rooms != null) throw new Exception("Integrated safety cleanup failed");
            Window dialog = BuildSettingsDialog(); dialog.Show();
            ((ComboBox)dialog.FindName("SettingsTheme")).SelectedIndex = 1;
            ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Saving through the dialog must persist the chosen theme index to the preferences
            // store.
            if (preferencesStore.Load(new DevicePreferences()).Theme != 1) throw new Exception("Integrated settings persistence failed");
            OpenRooms(); roomWindow = rooms;
            // A voice window opened outside the room checks that logout also finishes stray
            // private calls.
            LanVoiceWindow moderatedVoice = new LanVoiceWindow(privateChat.Window, friend.Nickname); moderatedVoice.Show();
            roomWindow.QaPrepareLogout(); SignOut();
            // A full logout must hide the window, empty chats, drop the room, clear both static
            // room and voice references, finish the voice window, and leave the room's logout
            // state clean.
            if (window.IsVisible || chats.Count != 0 || rooms != null || RoomWindow.ActiveLanRoom != null || LanVoiceWindow.Active != null || !moderatedVoice.Finished || !roomWindow.QaLogoutClean)
                throw new Exception("Logout did not clean windows/voice/room");
            // PM history must survive logout with the text sent earlier.
            if (chatStore.Load(ownId, friend.Id).Messages.Single().Text != "Integration PM retained") throw new Exception("Logout discarded PM history");
            File.WriteAllText(Path.Combine(folder, "integration-ui-checks.txt"),
                "PASS verified demo login -> Messenger -> private text -> private LAN voice/reconnect -> public LAN text -> Take Mic/release/90-second timeout -> block/report/moderation -> saved Settings -> Logout. Logout closes PM, room and private call setup, releases room authority and clears active voice references while preserving PM history. Public messages are session-only. Hardware audio and remote Internet accounts not tested.\n");
        }
        /// <summary>
        /// Expects rooms to be open already, since it reads rooms.Window from its first check.
        /// </summary>
        void QaFriendsOnlyPrivacy(string folder)
        {
            Window dialog = BuildSettingsDialog(); dialog.Show();
            ((ComboBox)dialog.FindName("SettingsTheme")).SelectedIndex = 3;
            ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Theme index 3 must be saved and also switch the open room window's "Gold" resource
            // to true without reopening it.
            if (preferencesStore.Load(new DevicePreferences()).Theme != 3 || !(bool)rooms.Window.Resources["Gold"])
                throw new Exception("Gold theme persistence/live update failed");
            Render(Path.Combine(folder, "messenger-gold.png"), 1, 314, 735);
            rooms.QaLanguageRender(folder); File.Copy(Path.Combine(folder, "language-room-vi.png"), Path.Combine(folder, "rooms-gold.png"), true);
            // Every open chat renders to the same path, so only the last one's image remains.
            foreach (var chat in chats.Values) chat.RenderQa(Path.Combine(folder, "pm-gold.png"));
            dialog = BuildSettingsDialog(); dialog.Show(); ((ListBox)dialog.FindName("SettingsCategories")).SelectedItem = "Appearance";
            RenderWindow(dialog, Path.Combine(folder, "settings-gold.png"), 1, 640, 560);
            ((ComboBox)dialog.FindName("SettingsTheme")).SelectedIndex = 2;
            ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            dialog = BuildSettingsDialog(); dialog.Show(); ((CheckBox)dialog.FindName("SettingsPurpleRoomSkin")).IsChecked = false;
            ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // A LinearGradientBrush room background marks the purple skin, so opting out must
            // remove it and opting in must bring it back live.
            if (preferencesStore.Load(new DevicePreferences()).PurpleRoomSkin || rooms.Window.Background is LinearGradientBrush) throw new Exception("Room skin opt-out failed");
            dialog = BuildSettingsDialog(); dialog.Show(); ((CheckBox)dialog.FindName("SettingsPurpleRoomSkin")).IsChecked = true;
            ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (!preferencesStore.Load(new DevicePreferences()).PurpleRoomSkin || !(rooms.Window.Background is LinearGradientBrush)) throw new Exception("Room skin live apply failed");
            // Friend-only calling must already be on before any setting is touched.
            if (!preferences.FriendsOnlyCalls) throw new Exception("Stranger calls allowed by default");
            var friend = service.Friends.First(b => b.IsOnline); OpenChat(friend, false);
            PrivateChat privateFriendChat = chats[friend.Id];
            // The stranger shares the friend's nickname but not the Id, so the later checks prove
            // policy is decided by identity, not display name.
            Buddy sameNameStranger = new Buddy("lan-unverified-stranger", friend.Nickname, Presence.Online, "Same name, different identity");
            OpenChat(sameNameStranger, false); PrivateChat strangerChat = chats[sameNameStranger.Id];
            ((TextBox)strangerChat.Window.FindName("Composer")).Text = "Keep stranger draft";
            if (CanPrivateCall(sameNameStranger.Id) || !CanPrivateCall(friend.Id) || ((Button)strangerChat.Window.FindName("Call")).IsEnabled)
                throw new Exception("Friend call identity guard failed");
            // Starting a call to the stranger must not leave an unfinished voice window active.
            strangerChat.StartCall();
            if (LanVoiceWindow.Active != null && !LanVoiceWindow.Active.Finished) throw new Exception("Stranger voice window opened");
            dialog = BuildSettingsDialog(); dialog.Show(); ((ListBox)dialog.FindName("SettingsCategories")).SelectedItem = "Privacy";
            ((CheckBox)dialog.FindName("SettingsFriendsOnlyPm")).IsChecked = true;
            ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // After saving friends-only PM, the check is decided per Id: the same-nickname
            // stranger is refused and the real friend allowed.
            if (!preferencesStore.Load(new DevicePreferences()).FriendsOnlyPm
                || CanPrivateChat(sameNameStranger.Id) || !CanPrivateChat(friend.Id))
                throw new Exception("Saved identity-based friends-only policy failed");
            strangerChat.QaPrivacy(false); privateFriendChat.QaPrivacy(true);
            Buddy newStranger = new Buddy("another-stranger", "Other", Presence.Online, "");
            // With the policy on, OpenChat for a new stranger must not register a chat.
            OpenChat(newStranger, false);
            if (chats.ContainsKey(newStranger.Id)) throw new Exception("Stranger PM opening allowed");
            dialog = BuildSettingsDialog(); dialog.Show(); ((ListBox)dialog.FindName("SettingsCategories")).SelectedItem = "Privacy";
            RenderWindow(dialog, Path.Combine(folder, "privacy-friends-only.png"), 1, 640, 560); dialog.Close();
            dialog = BuildSettingsDialog(); dialog.Show(); ((CheckBox)dialog.FindName("SettingsFriendsOnlyPm")).IsChecked = false;
            ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Turning the setting off must let the same stranger's chat open.
            strangerChat.QaPrivacy(true); OpenChat(newStranger, false);
            if (!chats.ContainsKey(newStranger.Id)) throw new Exception("Privacy opt-out did not restore PM");
            File.WriteAllText(Path.Combine(folder, "privacy-ui-checks.txt"), "PASS persisted friends-only setting, exact friend identity rather than nickname, stranger entry/send/incoming/typing rejected, existing draft retained, friend controls remain usable, disabling setting restores open-window controls and stranger entry. Local preview only; no server enforcement or hardware audio tested.");
        }
        /// <summary>
        /// Language QA; it also runs the privacy checks and ends the session with SignOut.
        /// </summary>
        public void QaLanguage(string folder)
        {
            window.Show(); var friend = service.Friends.First(b => b.Id == "Linh_07"); OpenChat(friend, false);
            PrivateChat chat = chats[friend.Id];
            // The message text is the literal "Send", the same as the English button label, so the
            // later comparison shows that translating the UI does not rewrite stored message text.
            TextBox composer = (TextBox)chat.Window.FindName("Composer"); composer.Text = "Send";
            ((Button)chat.Window.FindName("Send")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            composer.Text = "Keep this draft / giu ban nhap";
            OpenRooms(); rooms.QaLanguagePrepare();
            // Captures the stored text before the switch so it can be compared afterwards.
            string messageText = chatStore.Load(ownId, friend.Id).Messages.Single().Text;
            Window dialog = BuildSettingsDialog(); dialog.Show();
            ((ListBox)dialog.FindName("SettingsCategories")).SelectedItem = "General";
            ((ComboBox)dialog.FindName("SettingsLanguage")).SelectedIndex = 1;
            ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Language index 1 must map to "vi", be saved, and relabel the already-open PM and
            // room windows live.
            if (Locale.Current.Language != "vi" || preferencesStore.Load(new DevicePreferences()).Language != "vi"
                || (string)((Button)chat.Window.FindName("Send")).Content != "Gửi"
                || (string)((Button)rooms.Window.FindName("RoomSend")).Content != "Gửi"
                || !((TextBlock)rooms.Window.FindName("PeopleCount")).Text.StartsWith("Người trong phòng"))
                throw new Exception("Vietnamese settings / live window switch failed");
            // The switch must leave the draft, the stored message and the contact nickname
            // unchanged.
            if (composer.Text != "Keep this draft / giu ban nhap"
                || chatStore.Load(ownId, friend.Id).Messages.Single().Text != messageText
                || ((TextBlock)chat.Window.FindName("Contact")).Text != friend.Nickname)
                throw new Exception("Language switch changed message/draft/name");
            chat.RenderQa(Path.Combine(folder, "language-pm-vi.png"));
            rooms.QaLanguageRender(folder);
            Render(Path.Combine(folder, "language-messenger-vi.png"), 1, 314, 735);
            dialog = BuildSettingsDialog(); dialog.Show(); ((ListBox)dialog.FindName("SettingsCategories")).SelectedItem = "General";
            RenderWindow(dialog, Path.Combine(folder, "language-settings-vi.png"), 1, 640, 560); dialog.Close();
            // Switches the locale back directly, without the dialog, and checks that open windows
            // relabel to English while the draft stays.
            Locale.Set("en");
            if ((string)((Button)chat.Window.FindName("Send")).Content != "Send" || composer.Text != "Keep this draft / giu ban nhap")
                throw new Exception("English switch did not restore labels / retain draft");
            // Runs while the room window from the earlier OpenRooms is still open, which
            // QaFriendsOnlyPrivacy needs.
            QaFriendsOnlyPrivacy(folder);
            Desktop loginView = new Desktop(true, true, null);
            loginView.QaLanguage(folder);
            Locale.Set("en"); SignOut();
            File.WriteAllText(Path.Combine(folder, "language-ui-checks.txt"), "PASS Settings language saved/reopened, English/Vietnamese switch updates existing Messenger/PM/room, drafts and literal message/name retained, Login selector preserves credentials, bilingual default/minimum renders. Locked room names/brand unchanged. No hardware audio or online account used.");
        }
        /// <summary>
        /// Because of the "as" cast, returns null when no element has that name or it is not a T.
        /// </summary>
        T Get<T>(string name) where T:class { return window.FindName(name) as T; }
    }
}
