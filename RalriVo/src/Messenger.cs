/*
 * Holds the Messenger's session state and QA routines that drive the live UI through its real
 * controls. The routines find controls by name, set their values, raise Click events and throw an
 * Exception on any mismatch; along the way they write PNG renders and PASS text files into the
 * given folder. QaIntegration runs the draft and focus checks first, then PM send, a cancelled
 * logout, voice, room, settings and a final logout. QaLanguage switches to Vietnamese and back,
 * then runs the theme and privacy checks and ends with a sign out. The routines share the chats
 * dictionary, the rooms field and the chat and preference stores, so each step depends on the
 * windows earlier steps left open.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Linq;
using Webview = Microsoft.Web.WebView2.Wpf.WebView2;
using WebMessageReceivedEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs;
using Colors = System.Windows.Media.Colors;
using FontFamily = System.Windows.Media.FontFamily;
using ComboBox = System.Windows.Controls.ComboBox;
using Brushes = System.Windows.Media.Brushes;
using PixelFormats = System.Windows.Media.PixelFormats;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using System.Windows.Input;
using System.Windows.Resources;
using System.Windows.Media;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using WebSocket = System.Net.WebSockets.ClientWebSocket;

namespace RalriVo {
public sealed partial class Messenger {
  readonly Window window;
  readonly DemoFriendsService service;
  readonly bool qa;
  readonly string ownId;
  readonly ChatStore chatStore;
  /// <summary>
  /// PM windows keyed by Buddy.Id; the checks read a chat from here after OpenChat, and use
  /// ContainsKey to tell whether OpenChat refused a buddy.
  /// </summary>
  readonly Dictionary<string, PrivateChat> chats = new Dictionary<string, PrivateChat>();
  readonly string settings;
  int theme;
  bool notifications;
  bool searchOpen;
  Presence selfPresence;
  /// <summary>
  /// Read by SignOut right after window.Close to decide whether the close actually went through.
  /// </summary>
  bool messengerClosed;
  public Action SignOutCompleted;
  public Action<int> ThemeChanged;
  bool recent;
  /// <summary>
  /// When non-null, SignOut takes the online sign-out path instead of closing the local window.
  /// </summary>
  readonly OnlineAuthService onlineService;
  // Online account mode
  OnlineRoomsWindow onlineRooms;
  bool onlineSigningOut;
  string selectedBuddyId;
  System.Windows.Forms.NotifyIcon tray;
  bool trayHidden;
  RoomWindow rooms;
  DevicePreferences preferences;
  PreferencesStore preferencesStore;
  OnlineSocialClient social;
  bool socialBusy;
  bool socialReady;
  bool socialInterrupted;
  internal Action<bool> PresenceSound;
  System.Media.SoundPlayer friendOnlineSound;
  System.Media.SoundPlayer friendOfflineSound;
  ChatStore onlineDrafts;
  Window requestsDialog;
  StackPanel requestsPanel;
  TextBox requestIdentity;
  string displayedOnlineAvatar;
  /// <summary>
  /// Exposes the main window so other QA code can use it as an owner or render target.
  /// </summary>
  internal Window WindowForIntegration { get { return window; } }
  /// <summary>
  /// Saves a draft-only chat, reopens it from Recent, and then proves that an incoming PM neither
  /// steals focus from another composer nor drops the draft.
  /// </summary>
  void QaDraftsAndFocus(string folder) {
    Buddy friend = service.Friends.First(b => b.Id == "David_01");
    OpenChat(friend, false); PrivateChat chat = chats[friend.Id];
    ((TextBox)chat.Window.FindName("Composer")).Text = "Unsent draft without messages";
    // QaFlushDraft must report success before the window closes; RefreshRecent runs afterwards so
    // Recent is rebuilt from stored data rather than from an open window.
    if (!chat.QaFlushDraft()) throw new Exception("Draft save failed"); chat.Window.Close(); RefreshRecent();
    // Single throws if Recent holds zero cards or more than one, so this step expects the draft
    // chat to be the only entry.
    Button card = this.Get<StackPanel>("RecentPanel").Children.OfType<Button>().Single();
    if (!((StackPanel)card.Content).Children.OfType<TextBlock>().First().Text.Contains("Draft")) throw new Exception("Draft-only chat missing from Recent");
    // The chat is looked up again because clicking the card opens a new window, and the earlier
    // reference still points at the closed one.
    card.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); chat = chats[friend.Id];
    if (((TextBox)chat.Window.FindName("Composer")).Text != "Unsent draft without messages") throw new Exception("Draft-only Recent reopen lost text");
    // Keep one PM composer focused, then prove an explicit incoming PM does not steal it.
    Buddy other = service.Friends.First(b => b.Id == "Linh_07"); OpenChat(other, false); PrivateChat otherChat = chats[other.Id];
    otherChat.Window.Activate(); TextBox focused = (TextBox)otherChat.Window.FindName("Composer"); focused.Focus();
    // Confirms focus really sits in the other composer first, so a failure below can't come from a
    // missing Focus call.
    IInputElement before = Keyboard.FocusedElement; if (before != focused) throw new Exception("Notification focus test prerequisite failed");
    chat.QaIncomingMessage();
    // The background chat must leave keyboard focus where it was, stay inactive and show an unread
    // count of exactly 1.
    if (!object.ReferenceEquals(Keyboard.FocusedElement, before) || chat.Window.IsActive || chat.UnreadCount != 1) throw new Exception("PM notification stole keyboard / lost unread");
    if (((TextBox)chat.Window.FindName("Composer")).Text != "Unsent draft without messages") throw new Exception("Incoming PM discarded draft");
    // Shows Recent if it is hidden so the 314 by 735 render includes it, then toggles it once
    // afterwards.
    if (!recent) ToggleRecent(); RefreshRecent(); Render(Path.Combine(folder, "messenger-draft-recent.png"), 1, 314, 735); ToggleRecent();
    chat.Window.Close(); File.WriteAllText(Path.Combine(folder, "chat-drafts-focus-checks.txt"), "PASS draft-only chat appears in Recent, opens with unsent text restored, incoming message preserves draft and unread count, notifications do not steal another PM composer keyboard focus. Explicit local demo messages only.\n");
  }
  /// <summary>
  /// Full local walkthrough from PM text to logout; a later step fails if an earlier one leaves a
  /// window open or a field set.
  /// </summary>
  public void QaIntegration(string folder) {
    QaDraftsAndFocus(folder);
    Buddy online = service.Friends.First(b => b.Id == "Linh_07"); OpenChat(online, false); PrivateChat pm = chats[online.Id];
    pm.QaPmTextFormat(folder);
    ((TextBox)pm.Window.FindName("Composer")).Text = "Integration PM retained";
    ((Button)pm.Window.FindName("Send")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    // The send must produce exactly one stored message for this buddy, read back through the store
    // rather than from the window.
    if (chatStore.Load(ownId, online.Id).Messages.Count != 1) throw new Exception("Integrated PM send failed");
    RoomTextFormat pmFormat = chatStore.Load(ownId, online.Id).Messages.Single().Format;
    // The stored message must reload with Verdana, size 18 and Purple, proving the format survives
    // the round trip to disk.
    if (pmFormat.Font != "Verdana" || pmFormat.Size != 18 || pmFormat.Color != "Purple") throw new Exception("PM styled history reload failed");
    pm.RenderQa(Path.Combine(folder, "pm-styled-message.png"));
    // Failed shutdown persistence must cancel logout and retain unsaved work.
    string file = chatStore.PathFor(ownId, online.Id); byte[] original = File.ReadAllBytes(file); File.WriteAllBytes(file, new byte[]{1,2,3});
    ((TextBox)pm.Window.FindName("Composer")).Text = "Keep draft when logout cannot save"; window.Hide(); SignOut();
    // SignOut resets SignedOut to false when the close did not complete, and the chat, its entry
    // and its unsent draft must all survive.
    if (SignedOut || messengerClosed || !chats.ContainsKey(online.Id) || ((TextBox)pm.Window.FindName("Composer")).Text != "Keep draft when logout cannot save") throw new Exception("Cancelled logout lost draft or session");
    // Restores the history file and shows the window again, so the later logout can save normally.
    File.WriteAllBytes(file, original); window.Show(); ((TextBox)pm.Window.FindName("Composer")).Clear();
    pm.QaVoice(folder);
    // Voice QA must leave no active LanVoiceWindow behind.
    if (LanVoiceWindow.Active != null) throw new Exception("Private voice cleanup failed");
    OpenRooms(); RoomWindow room = rooms; room.QaLan(folder);
    // Room QA must end with both the rooms field and the static active room reference cleared.
    if (rooms != null || RoomWindow.ActiveLanRoom != null) throw new Exception("Integrated room cleanup failed");
    OpenRooms(); rooms.QaSafety(folder); if (rooms != null) throw new Exception("Integrated safety cleanup failed");
    // Theme index 1 is saved, then read back from the store using fresh defaults, so only
    // persisted data can pass.
    Window dialog = BuildSettingsDialog(); dialog.Show(); ((ComboBox)dialog.FindName("SettingsTheme")).SelectedIndex=1;
    ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    if (preferencesStore.Load(new DevicePreferences()).Theme!=1) throw new Exception("Integrated settings persistence failed");
    // Leaves a room and a voice window open on purpose, so the final SignOut has to clean up both.
    OpenRooms(); room = rooms; LanVoiceWindow voice = new LanVoiceWindow(pm.Window, online.Nickname); voice.Show(); room.QaPrepareLogout(); SignOut();
    if (window.IsVisible || chats.Count != 0 || rooms != null || RoomWindow.ActiveLanRoom != null || LanVoiceWindow.Active != null || !voice.Finished || !room.QaLogoutClean) throw new Exception("Logout did not clean windows/voice/room");
    // Logout must keep the single message sent earlier in this run.
    if (chatStore.Load(ownId, online.Id).Messages.Single().Text != "Integration PM retained") throw new Exception("Logout discarded PM history");
    File.WriteAllText(Path.Combine(folder, "integration-ui-checks.txt"), "PASS verified demo login -> Messenger -> private text -> private LAN voice/reconnect -> public LAN text -> Take Mic/release/90-second timeout -> block/report/moderation -> saved Settings -> Logout. Logout closes PM, room and private call setup, releases room authority and clears active voice references while preserving PM history. Public messages are session-only. Hardware audio and remote Internet accounts not tested.\n");
  }
  /// <summary>
  /// Needs rooms to be open, since rooms.Window is read at once; QaLanguage opens it before calling
  /// here.
  /// </summary>
  void QaFriendsOnlyPrivacy(string folder) {
    var dialog = BuildSettingsDialog(); dialog.Show(); ((ComboBox)dialog.FindName("SettingsTheme")).SelectedIndex = 3;
    ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    // Theme index 3 must persist, and the open room window's Gold resource must already be true,
    // proving the change applied live.
    if (preferencesStore.Load(new DevicePreferences()).Theme != 3 || !(bool)rooms.Window.Resources["Gold"])
      throw new Exception("Gold theme persistence/live update failed");
    Render(Path.Combine(folder, "messenger-gold.png"), 1, 314, 735);
    rooms.QaLanguageRender(folder);
    // Reuses the render QaLanguageRender just wrote as the gold room screenshot.
    File.Copy(Path.Combine(folder, "language-room-vi.png"), Path.Combine(folder, "rooms-gold.png"), true);
    // Every open PM renders to the same file, so the last chat enumerated is the one kept.
    foreach (PrivateChat chat in chats.Values) {
      chat.RenderQa(Path.Combine(folder, "pm-gold.png"));
    }
    dialog = BuildSettingsDialog(); dialog.Show(); ((ListBox)dialog.FindName("SettingsCategories")).SelectedItem = "Appearance";
    // After the render the theme is saved as index 2, so the later checks run under that theme.
    RenderWindow(dialog, Path.Combine(folder, "settings-gold.png"), 1, 640, 560); ((ComboBox)dialog.FindName("SettingsTheme")).SelectedIndex = 2;
    ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    dialog = BuildSettingsDialog(); dialog.Show(); ((CheckBox)dialog.FindName("SettingsPurpleRoomSkin")).IsChecked=false;
    ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    // Turning the skin off must persist and also drop the room window's gradient background.
    if (preferencesStore.Load(new DevicePreferences()).PurpleRoomSkin || rooms.Window.Background is LinearGradientBrush) throw new Exception("Room skin opt-out failed");
    // Default call preference is friends-only. Prove the live Privacy
    // controls, friend eligibility, identity-based stranger rejection, and
    // that unsaved stranger drafts are retained until the policy changes.
    dialog = BuildSettingsDialog(); dialog.Show(); ((CheckBox)dialog.FindName("SettingsPurpleRoomSkin")).IsChecked=true;
    ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    if (!preferencesStore.Load(new DevicePreferences()).PurpleRoomSkin || !(rooms.Window.Background is LinearGradientBrush)) throw new Exception("Room skin live apply failed");
    // The test expects FriendsOnlyCalls to be true without ever setting it.
    if (!preferences.FriendsOnlyCalls) throw new Exception("Stranger calls allowed by default");
    Buddy online = service.Friends.First(b => b.IsOnline);
    OpenChat(online, false); PrivateChat pm = chats[online.Id];
    // Same nickname as a real friend but a different Id, so any eligibility check that passes here
    // would be matching by name.
    Buddy sameName = new Buddy("lan-unverified-stranger", online.Nickname, Presence.Online, "Same name, different identity"); OpenChat(sameName, false);
    PrivateChat stranger = chats[sameName.Id]; ((TextBox)stranger.Window.FindName("Composer")).Text = "Keep stranger draft";
    // The stranger must be refused a call while the friend is allowed, and the stranger's Call
    // button must be disabled.
    if (CanPrivateCall(sameName.Id) || !CanPrivateCall(online.Id) || ((Button)stranger.Window.FindName("Call")).IsEnabled) throw new Exception("Friend call identity guard failed");
    // The disabled PM Call button must be ignored too, not only by its visual state.
    stranger.StartCall(); if (LanVoiceWindow.Active != null && !LanVoiceWindow.Active.Finished) throw new Exception("Stranger voice window opened");
    dialog = BuildSettingsDialog(); dialog.Show(); ((ListBox)dialog.FindName("SettingsCategories")).SelectedItem="Privacy";
    ((CheckBox)dialog.FindName("SettingsFriendsOnlyPm")).IsChecked = true;
    ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    // With friends-only PM saved, chat eligibility must split by Id exactly as call eligibility
    // did above.
    if (!preferencesStore.Load(new DevicePreferences()).FriendsOnlyPm || CanPrivateChat(sameName.Id) || !CanPrivateChat(online.Id))
      throw new Exception("Saved identity-based friends-only policy failed");
    // The stranger's window is checked as blocked and the friend's as usable; the draft typed
    // above must still be there.
    stranger.QaPrivacy(false); pm.QaPrivacy(true);
    Buddy other = new Buddy("another-stranger", "Other", Presence.Online, "");
    // OpenChat refuses silently, so the only sign of refusal is that no entry is added to chats.
    OpenChat(other, false); if (chats.ContainsKey(other.Id)) throw new Exception("Stranger PM opening allowed");
    dialog = BuildSettingsDialog(); dialog.Show(); ((ListBox)dialog.FindName("SettingsCategories")).SelectedItem="Privacy";
    RenderWindow(dialog, Path.Combine(folder, "privacy-friends-only.png"), 1, 640, 560); dialog.Close();
    dialog = BuildSettingsDialog(); dialog.Show(); ((CheckBox)dialog.FindName("SettingsFriendsOnlyPm")).IsChecked=false;
    ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    // Clearing the setting must re-enable the stranger's open window and let a new stranger chat
    // open.
    stranger.QaPrivacy(true); OpenChat(other, false); if (!chats.ContainsKey(other.Id)) throw new Exception("Privacy opt-out did not restore PM");
    File.WriteAllText(Path.Combine(folder, "privacy-ui-checks.txt"), "PASS persisted friends-only setting, exact friend identity rather than nickname, stranger entry/send/incoming/typing rejected, existing draft retained, friend controls remain usable, disabling setting restores open-window controls and stranger entry. Local preview only; no server enforcement or hardware audio tested.");
  }
  /// <summary>
  /// Needs a sent message and a draft in place before the switch, so it can prove the switch
  /// changes only labels.
  /// </summary>
  public void QaLanguage(string folder) {
    window.Show(); Buddy online = service.Friends.First(b => b.Id == "Linh_07"); OpenChat(online, false); PrivateChat pm = chats[online.Id];
    // Sends one message so the stored history has exactly one literal text to compare after the
    // switch.
    TextBox composer=(TextBox)pm.Window.FindName("Composer"); composer.Text="Send"; ((Button)pm.Window.FindName("Send")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    composer.Text="Keep this draft / giu ban nhap"; OpenRooms(); rooms.QaLanguagePrepare();
    string sent=chatStore.Load(ownId,online.Id).Messages.Single().Text;
    Window dialog=BuildSettingsDialog(); dialog.Show(); ((ListBox)dialog.FindName("SettingsCategories")).SelectedItem="General";
    ((ComboBox)dialog.FindName("SettingsLanguage")).SelectedIndex=1; ((Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    // Language index 1 must save as "vi" and relabel the controls of already open PM and room
    // windows without reopening them.
    if (Locale.Current.Language!="vi" || preferencesStore.Load(new DevicePreferences()).Language!="vi" || (string)((Button)pm.Window.FindName("Send")).Content!="Gửi" || (string)((Button)rooms.Window.FindName("RoomSend")).Content!="Gửi" || !((TextBlock)rooms.Window.FindName("PeopleCount")).Text.StartsWith("Người trong phòng")) throw new Exception("Vietnamese settings / live window switch failed");
    // The draft, the stored message text and the contact's nickname must come through the switch
    // unchanged.
    if (composer.Text!="Keep this draft / giu ban nhap" || chatStore.Load(ownId,online.Id).Messages.Single().Text!=sent || ((TextBlock)pm.Window.FindName("Contact")).Text!=online.Nickname) throw new Exception("Language switch changed message/draft/name");
    pm.RenderQa(Path.Combine(folder,"language-pm-vi.png")); rooms.QaLanguageRender(folder); Render(Path.Combine(folder,"language-messenger-vi.png"),1,314,735);
    dialog=BuildSettingsDialog(); dialog.Show(); ((ListBox)dialog.FindName("SettingsCategories")).SelectedItem="General"; RenderWindow(dialog,Path.Combine(folder,"language-settings-vi.png"),1,640,560); dialog.Close();
    // Switches back through Locale.Set directly rather than the dialog, and open labels must
    // follow.
    Locale.Set("en"); if ((string)((Button)pm.Window.FindName("Send")).Content!="Send" || composer.Text!="Keep this draft / giu ban nhap") throw new Exception("English switch did not restore labels / retain draft");
    QaFriendsOnlyPrivacy(folder);
    // After the Messenger checks, runs the Desktop language check, resets to English and ends with
    // a sign out.
    Desktop desktop=new Desktop(true,true,null); desktop.QaLanguage(folder); Locale.Set("en"); SignOut();
    File.WriteAllText(Path.Combine(folder,"language-ui-checks.txt"),"PASS Settings language saved/reopened, English/Vietnamese switch updates existing Messenger/PM/room, drafts and literal message/name retained, Login selector preserves credentials, bilingual default/minimum renders. Locked room names/brand unchanged. No hardware audio or online account used.");
  }
  /// <summary>
  /// Set to true by SignOut and reset to false when the window close did not complete.
  /// </summary>
  internal bool SignedOut { get; private set; }
  internal int ThemeChoice { get { return theme; } }
  /// <summary>
  /// Local sign out works through window.Close; whatever runs on close decides success by setting
  /// messengerClosed.
  /// </summary>
  internal void SignOut() {
    if (onlineService != null) { SignOutOnline(); return; }
    SignedOut = true; window.Close(); if (!messengerClosed) SignedOut = false;
  }
  /// <summary>
  /// Returns null when no element has that name or it is not of type T.
  /// </summary>
  T Get<T>(string name) where T:class { return window.FindName(name) as T; }
}
}
