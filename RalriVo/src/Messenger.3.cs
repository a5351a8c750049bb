/*
 * Builds and runs several Messenger features: room-member actions, the settings dialog with its
 * saved device preferences, an issue-report helper, and friend presence notices with generated
 * tones. Preferences are loaded once by InitPreferences into the preferences object and the theme,
 * notifications and animations fields. The settings dialog edits those fields and writes them back
 * through PersistPreferences. FriendPresenceNotice compares the previous contact snapshot with
 * socialContacts, then can refresh an entry, post a notice, play a cached tone and show a tray
 * balloon. QaRooms drives the rooms window and throws as soon as any window lifecycle check fails.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Windows.Controls.Primitives;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Linq;
using System.Media;
using System.Runtime.ExceptionServices;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Threading;
namespace RalriVo {
  public sealed partial class Messenger {
    /// <summary>
    /// Uses the friend entry when one exists; otherwise it builds a temporary Buddy with the " ·
    /// demo" suffix removed from the name. Actions are matched by prefix. Message and Report open a
    /// chat, and Report also files a report on that chat. For Block and Mute, an open chat window
    /// toggles its own state. With no open window, the stored conversation flag is flipped and
    /// saved, and ConversationChanged refreshes the UI. Other actions change nothing on an open
    /// chat, but they still re-save a closed conversation.
    /// </summary>
    void RoomMemberAction(RoomMember member,string action){var buddy=service.Friends.FirstOrDefault(b=>b.Id==member.Id)??new Buddy(member.Id,member.Name.Replace(" · demo",""),member.Presence,"Room member · local PM preview");if(action.StartsWith("Message")||action.StartsWith("Report")){OpenChat(buddy,action.StartsWith("Report"));if(action.StartsWith("Report")&&chats.TryGetValue(buddy.Id,out var report))report.ReportFromRoom();return;}if(chats.TryGetValue(buddy.Id,out var chat)){if(action.StartsWith("Block"))chat.ToggleBlock();else if(action.StartsWith("Mute"))chat.ToggleRoomMute();return;}var conversation=chatStore.Load(ownId,buddy.Id);if(action.StartsWith("Block"))conversation.Blocked=!conversation.Blocked;else if(action.StartsWith("Mute"))conversation.Muted=!conversation.Muted;chatStore.Save(conversation);ConversationChanged(buddy);}
    /// <summary>
    /// Pushes the current nickname text and selfPresence to the rooms window, and does nothing when
    /// no rooms window is open.
    /// </summary>
    void UpdateRoomProfile(){if(rooms!=null)rooms.UpdateProfile(Get<TextBlock>("SelfNickname").Text,selfPresence);}
    public void QaRooms(string folder){
      // Clicks the Rooms button through a routed Click event, so the same handler runs as for a
      // user click.
      window.Show();Get<Button>("Rooms").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
      // A second OpenRooms must return the existing window. A new instance means duplicate room
      // windows.
      if(rooms==null)throw new Exception("Messenger room entry failed");var firstWindow=rooms;OpenRooms();if(!ReferenceEquals(rooms,firstWindow))throw new Exception("Duplicate room window created");
      // The two callbacks switch the theme to 1 and then 2 during the room test. Once the window
      // closes, the rooms field must have been cleared.
      firstWindow.Qa(folder,()=>{theme=1;ApplyTheme();},()=>{theme=2;ApplyTheme();});if(rooms!=null)throw new Exception("Closed room window retained");
      // The LAN and safety checks each run on a fresh window, and each window must also clear the
      // field when it closes.
      OpenRooms();rooms.QaLan(folder);if(rooms!=null)throw new Exception("LAN room window cleanup failed");
      OpenRooms();rooms.QaSafety(folder);if(rooms!=null)throw new Exception("Safety room window cleanup failed");
      window.Close();
    }
    void InitPreferences(){
      // QA runs get a unique preferences file under the app folder, so tests never share or
      // overwrite the user's LocalApplicationData copy.
      preferencesStore=new PreferencesStore(qa?Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa","preferences-"+Guid.NewGuid().ToString("N")+".xml"):Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RalriVo","preferences.xml"));
      // The starting values come from the current fields and locale, so they stay in effect if
      // loading fails.
      preferences=new DevicePreferences{Language=Locale.Current.Language,Theme=theme,FriendNotices=notifications,PresenceAnimations=animations};
      // A read failure keeps the defaults built above and leaves the file on disk alone.
      try{preferences=preferencesStore.Load(preferences);}catch{Notice("Saved settings could not be read. Existing file was kept.");}
      // QA keeps the current locale, so test output does not depend on a saved language.
      if(!qa)Locale.Set(preferences.Language);
      theme=preferences.Theme;notifications=preferences.FriendNotices;animations=preferences.PresenceAnimations;
    }
    /// <summary>
    /// Works on a copy and swaps preferences only after Save returns. If Save throws, the in-memory
    /// preferences keep their last saved values, and the Save button's handler reports the error.
    /// </summary>
    void PersistPreferences(){var update=preferences.Copy();update.Theme=theme;update.FriendNotices=notifications;update.PresenceAnimations=animations;preferencesStore.Save(update);preferences=update;}
    Window BuildSettingsDialog(){
      // Gives the dialog its own name scope, so the RegisterName calls below can register named
      // controls on the dialog.
      var dialog=SmallDialog("Settings");NameScope.SetNameScope(dialog,new NameScope());
      // Clamps the preferred 640×490 size to the screen work area, so the dialog fits on small
      // displays.
      dialog.Width=Math.Min(640,SystemParameters.WorkArea.Width);dialog.Height=Math.Min(490,SystemParameters.WorkArea.Height);dialog.MinWidth=440;dialog.MinHeight=380;
      // Row 0 holds the category list and the content panel, and the auto-height row 1 holds the
      // footer. Column 0 is a fixed 150-pixel list.
      var root=new Grid{Margin=new Thickness(16)};root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
      root.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(150)});root.ColumnDefinitions.Add(new ColumnDefinition());
      var categories=new ListBox{Name="SettingsCategories",ItemsSource=new[]{"General","Appearance","Account","Profile","Audio","Notifications","Privacy","Blocked Users","Help / About"},Background=Brushes.Transparent,Foreground=(Brush)window.Resources["Ink"],BorderThickness=new Thickness(0),Margin=new Thickness(0,0,14,0)};
      categories.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty,ScrollBarVisibility.Disabled);categories.ItemTemplate=LanguageUi.Items();dialog.RegisterName(categories.Name,categories);var itemStyle=new Style(typeof(ListBoxItem));
      itemStyle.Setters.Add(new Setter(Control.ForegroundProperty,(Brush)window.Resources["Ink"]));itemStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(6,7,6,7)));
      // DataTrigger with an empty Binding compares each item string to the category name. Account,
      // Audio, Privacy and Help / About get an extra 9-pixel top margin, which splits the list
      // into visual groups.
      foreach(var category in new[]{"Account","Audio","Privacy","Help / About"}){var trigger=new DataTrigger{Binding=new Binding(),Value=category};trigger.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(0,9,0,0)));itemStyle.Triggers.Add(trigger);}
      categories.ItemContainerStyle=itemStyle;root.Children.Add(categories);
      var body=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
      var content=new Border{CornerRadius=new CornerRadius(12),Padding=new Thickness(16),Child=body};content.SetResourceReference(Border.BackgroundProperty,"Panel");Grid.SetColumn(content,1);root.Children.Add(content);
      // The theme value is used directly as the list index: 0 System, 1 Light, 2 Dark, 3 Gold.
      var themeBox=new ComboBox{Name="SettingsTheme",ItemsSource=new[]{"System","Light","Dark","Gold"},SelectedIndex=theme};themeBox.ItemTemplate=LanguageUi.Items();dialog.RegisterName(themeBox.Name,themeBox);
      // Index 1 stands for the "vi" language code. Any other current language selects English.
      var languageBox=new ComboBox{Name="SettingsLanguage",ItemsSource=new[]{"English","Tiếng Việt"},SelectedIndex=Locale.Current.Language=="vi"?1:0};dialog.RegisterName(languageBox.Name,languageBox);
      Func<string,bool,CheckBox> checkbox=(caption,value)=>new CheckBox{Content=new TextBlock{Text=Locale.T(caption),TextWrapping=TextWrapping.Wrap,Foreground=(Brush)window.Resources["Ink"]},Foreground=(Brush)window.Resources["Ink"],IsChecked=value,Margin=new Thickness(0,10,0,10)};
      var purpleSkin=checkbox("Room background accents",preferences.PurpleRoomSkin);purpleSkin.Name="SettingsPurpleRoomSkin";dialog.RegisterName(purpleSkin.Name,purpleSkin);
      var friendsOnly=checkbox("Only chat privately with friends",preferences.FriendsOnlyPm);friendsOnly.Name="SettingsFriendsOnlyPm";dialog.RegisterName(friendsOnly.Name,friendsOnly);
      var friendsCalls=checkbox("Only allow private calls with friends",preferences.FriendsOnlyCalls);friendsCalls.Name="SettingsFriendsOnlyCalls";dialog.RegisterName(friendsCalls.Name,friendsCalls);
      var notices=checkbox(onlineService==null?Locale.T("Friend online notices"):OnlineLabel("Friend online/offline notices and gentle sounds","Thông báo và âm thanh nhẹ khi bạn online/offline"),notifications);
      var sound=checkbox("Play a gentle sound with 10 seconds left on my mic turn",preferences.RoomWarningSound);sound.Name="SettingsRoomSound";dialog.RegisterName(sound.Name,sound);
      var shortcut=checkbox("Enable Ctrl+Shift+M to take / release the room mic",preferences.RoomMicShortcut);shortcut.Name="SettingsRoomShortcut";dialog.RegisterName(shortcut.Name,shortcut);
      var motion=checkbox("Presence animations",animations);
      // Each section is a panel with a bold title, stored in sections under its title and also
      // recorded in window.Resources together with its title and children. Titles must match the
      // category list strings exactly, because the selection handler looks panels up by the
      // selected string.
      var sections=new Dictionary<string,StackPanel>();Action<string,UIElement[]> section=(title,children)=>{var panel=new StackPanel();window.Resources[LanguageUi.Key+":"+title]=new[]{(object)panel,title,children};panel.Children.Add(new TextBlock{Text=Locale.T(title),FontSize=18,FontWeight=FontWeights.Bold,TextWrapping=TextWrapping.Wrap});foreach(var child in children)panel.Children.Add(child);sections[title]=panel;};
      // Builds a left-aligned, wrapping button that runs the given action when clicked.
      Func<string,Action,Button> text=(value,action)=>{var button=new Button{Content=new TextBlock{Text=Locale.T(value),TextWrapping=TextWrapping.Wrap},HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,10,0,10)};button.Click+=(_,__)=>action();return button;};
      section("Account",new[]{Label("VelsaVo ID: "+ownId),Label(Locale.T("Local demo account. Online registration and recovery are not connected yet."))});
      section("Profile",new[]{Label("Display name: "+Get<TextBlock>("SelfNickname").Text),text(Locale.T("Edit profile"),()=>ProfileDialog(ownId)),Label(Locale.T("Profile changes apply to this demo session. Your saved chat history is kept."))});
      section("Notifications",new[]{notices,sound,Label(Locale.T("Mic warning plays once per turn, only for the person holding the mic."))});
      // The active LAN room is prepared for a device change before the call check. Device changes
      // are refused while a private LAN or demo voice call is still unfinished. If the Windows
      // sound settings cannot be opened, a notice points to Control Panel instead.
      section("Audio",new[]{Label(Locale.T("Microphone and speakers use Windows default devices. Voice uses noise reduction and echo cancellation to keep your voice natural.")),text(Locale.T("Choose microphone / speakers"),()=>{if(RoomWindow.ActiveLanRoom!=null)RoomWindow.ActiveLanRoom.PrepareDeviceChange();if((LanVoiceWindow.Active!=null&&!LanVoiceWindow.Active.Finished)||(VoiceDemo.Active!=null&&!VoiceDemo.Active.Finished)){Notice("End your private voice call before changing devices.");return;}try{WindowsAudioSettings.Open();}catch{Notice("Open Control Panel → Sound to choose recording and playback devices.");}}),shortcut,Label("Shortcut works only in the active room window, away from text fields. Microphone stays off until you take it; each turn is at most 90 seconds.")});
      // Blocked-user management lives in the rooms window, so this opens rooms first and shows its
      // privacy view only if a window now exists.
      Action blocked=()=>{OpenRooms();if(rooms!=null)rooms.ShowPrivacy();};
      section("Privacy",new[]{friendsOnly,friendsCalls,Label(Locale.T("LAN invitations do not verify account identity. Share them only with a trusted person.")),Label(Locale.T("People outside your friends list cannot start private chat on this PC. Saved history and drafts are kept. Online enforcement is not connected yet.")),Label("Block hides a person's messages and voice on your device. Mute silences only their voice. Reports in a LAN room go to its host; no private messages or recordings are attached."),text(Locale.T("Manage blocked users"),blocked)});
      section("Blocked Users",new[]{Label(Locale.T("Review and unblock people known from your friends and room participants on this PC.")),text(Locale.T("Open blocked users"),blocked)});
      section("Appearance",new[]{Label(Locale.T("Theme")),themeBox,purpleSkin,Label(Locale.T("System follows your Windows light/dark preference. The theme applies to Messenger, private chat and rooms."))});
      section("General",new[]{Label(Locale.T("Language")),languageBox,motion,Label(Locale.T("Messenger width stays compact; height is adjustable. Minimize keeps VelsaVo in the system tray. Closing Messenger exits after saving drafts."))});
      section("Help / About",new[]{Label("VelsaVo Beta\nTalk. Meet. Be You."),Label("Milestone 9 · LAN test build. Room voice is currently a LAN test. Target: Windows 8.1, 10 and 11. Windows 8.1 needs .NET Framework 4.8. Audio between two physical PCs still needs listening tests."),text(Locale.T("Room rules and help"),()=>{OpenRooms();if(rooms!=null)rooms.ShowRoomHelp();})});
      // When an online service is present, each of the nine sections is rebuilt with online text.
      // The sections entries and resource entries with the same titles are replaced, so the
      // offline panels are never shown.
      if(onlineService!=null){
        // Same as section, except that a small muted "Settings" caption is placed above the title.
        Action<string,UIElement[]> osection=(title,children)=>{var panel=new StackPanel();window.Resources[LanguageUi.Key+":"+title]=new[]{(object)panel,title,children};
          panel.Children.Add(new TextBlock{Text=Locale.T("Settings"),FontSize=12,Foreground=(Brush)window.Resources["Muted"],Margin=new Thickness(0,0,0,10)});panel.Children.Add(new TextBlock{Text=Locale.T(title),FontSize=18,FontWeight=FontWeights.Bold,TextWrapping=TextWrapping.Wrap});
          foreach(var child in children)panel.Children.Add(child);sections[title]=panel;};
        osection("Account",new[]{Label("VelsaVo ID: @"+onlineService.SignedInId),Label(OnlineLabel("Your online account is connected. Remembered login is protected on this Windows account; passwords are never saved.","Tài khoản online đã kết nối. Phiên đăng nhập được bảo vệ trên tài khoản Windows này; không lưu mật khẩu."))});
        osection("Profile",new[]{Label(onlineService.SignedInNickname),text(Locale.T("Edit profile"),()=>ProfileDialog(ownId)),Label(OnlineLabel("Photo, name and status are saved to your online account.","Ảnh, tên và lời nhắn được lưu vào tài khoản online."))});
        osection("Notifications",new[]{notices,Label(OnlineLabel("Friend requests and unread PM appear in Messenger. Individual PM notifications can be muted from its menu.","Lời mời và PM chưa đọc hiện trong Messenger. Có thể tắt thông báo riêng từng PM trong menu."))});
        osection("Audio",new[]{Label(OnlineLabel("Choose Microphone or Stereo Mix using Audio in your room. Microphone stays off until you take it.","Chọn Microphone hoặc Stereo Mix ở nút Âm thanh trong phòng. Mic chỉ bật khi anh lấy mic.")),text(Locale.T("Choose microphone / speakers"),()=>{try{WindowsAudioSettings.Open();}catch{Notice("Open Control Panel → Sound.");}})});
        // Friends-only PM can only be edited when the social service is ready, and the Save
        // handler also forces the value off otherwise.
        friendsOnly.IsEnabled=socialReady;
        // Private calls are hidden online, so this option is locked.
        friendsCalls.IsEnabled=false;
        osection("Privacy",new[]{friendsOnly,Label(OnlineLabel("Friends-only PM and blocks are enforced online. Both users must allow strangers to message without friendship. Private calls are hidden. PM keeps the latest 200 messages; room chat clears when you leave.","Chỉ nhận PM từ bạn bè và chặn tài khoản được áp dụng online. Cả hai phải cho phép người lạ mới nhắn được khi chưa kết bạn. Cuộc gọi riêng đang ẩn. PM lưu 200 tin gần nhất; chat room xóa khi rời phòng."))});
        osection("Blocked Users",new[]{Label(OnlineLabel("Blocking stops friend requests and PM in both directions. Unblocking does not automatically restore friendship.","Chặn sẽ ngừng lời mời và PM cả hai chiều. Bỏ chặn không tự kết bạn lại.")),text(OnlineLabel("Manage blocked accounts","Quản lý tài khoản đã chặn"),OnlineBlockedDialog)});
        // The room-accent option is disabled online and left out of the online Appearance section.
        purpleSkin.IsEnabled=false;osection("Appearance",new[]{Label(Locale.T("Theme")),themeBox,Label(OnlineLabel("One theme applies to Messenger, profile, settings and rooms.","Màu giao diện đồng bộ Messenger, hồ sơ, cài đặt và phòng."))});
        osection("General",new[]{Label(Locale.T("Language")),languageBox,motion,Label(Locale.T("Messenger width stays compact; height is adjustable. Minimize keeps VelsaVo in the system tray. Closing Messenger exits after saving drafts."))});
        // The About text shows the running assembly version, which the issue report also uses.
        osection("Help / About",new[]{Label("VelsaVo Beta · "+typeof(Messenger).Assembly.GetName().Version),text(OnlineLabel("Check for Updates","Kiểm tra cập nhật"),CheckVelsaVoUpdates),Label(OnlineLabel("Online voice and text rooms. Up to 50 people per room, one microphone at a time.","Phòng voice và chat online. Tối đa 50 người mỗi phòng, một mic mỗi lượt.")),text(Locale.T("Enter Chat Room"),OpenOnlineRooms),text(OnlineLabel("Prepare an issue report","Tạo thông tin báo lỗi"),PrepareIssueReport)});
      }
      // Every panel's visibility is updated and the selected panel becomes the scroll body.
      // Setting SelectedIndex after the handler is attached fires it once, so General is shown
      // when the dialog opens.
      categories.SelectionChanged+=(_,__)=>{foreach(var pair in sections)pair.Value.Visibility=pair.Key==(string)categories.SelectedItem?Visibility.Visible:Visibility.Collapsed;body.Content=sections[(string)categories.SelectedItem];};categories.SelectedIndex=0;
      // IsDefault lets Enter trigger Save from anywhere in the dialog.
      var footer=new DockPanel{Margin=new Thickness(0,16,0,0)};Grid.SetRow(footer,1);Grid.SetColumnSpan(footer,2);var save=new Button{Name="SettingsSave",Content=Locale.T("Save"),IsDefault=true,HorizontalAlignment=HorizontalAlignment.Right};save.MinWidth=88;save.Padding=new Thickness(14,7,14,7);save.SetResourceReference(Control.BackgroundProperty,"Primary");save.SetResourceReference(Control.ForegroundProperty,"PrimaryInk");dialog.RegisterName(save.Name,save);DockPanel.SetDock(save,Dock.Right);footer.Children.Add(save);
      var result=new TextBlock{Text=Locale.T("Preferences are saved on this PC."),TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,12,0)};footer.Children.Add(result);
      root.Children.Add(footer);
      // Steps run in order: theme, language outside QA, fields, persist, room profile, then close.
      // If a step throws, the dialog stays open with an error message, but the theme and locale
      // may already have been applied. FriendsOnlyPm is saved as false whenever the online service
      // is present but not ready.
      save.Click+=(_,__)=>{try{ApplyTheme(themeBox.SelectedIndex);if(!qa)Locale.Set(languageBox.SelectedIndex==1?"vi":"en");notifications=notices.IsChecked==true;animations=motion.IsChecked==true;preferences.PurpleRoomSkin=false;preferences.FriendsOnlyPm=friendsOnly.IsChecked==true&&!(onlineService!=null&&!socialReady);preferences.FriendsOnlyCalls=friendsCalls.IsChecked==true;preferences.RoomWarningSound=sound.IsChecked==true;preferences.RoomMicShortcut=shortcut.IsChecked==true;PersistPreferences();UpdateRoomProfile();dialog.Close();}catch{result.Text=qa?"QA: settings were not saved":Locale.T("Could not save this setting. Please try again.");}};
      dialog.Content=root;
      // Runs only after all content is attached, so the whole finished tree is passed to
      // LanguageUi.Static.
      LanguageUi.Static(dialog);
      return dialog;
    }
    /// <summary>
    /// Shows a non-modal dialog with an editable report. Nothing is sent; the user copies the text
    /// out.
    /// </summary>
    void PrepareIssueReport(){var dialog=SmallDialog(OnlineLabel("Issue report","Thông tin báo lỗi"));var panel=new StackPanel{Margin=new Thickness(20)};
      // The theme is written as its number, for example "Skin: 2" for Dark. Room status reads
      // "joined" only when the online rooms window exists and reports Joined.
      string report="VelsaVo Beta "+typeof(Messenger).Assembly.GetName().Version+"\nWindows: "+Environment.OSVersion.Version+"\nSkin: "+theme+"\nLanguage: "+Locale.Current.Language+"\nRoom: "+(onlineRooms!=null&&onlineRooms.Joined?"joined":"not joined")+"\n\n"+OnlineLabel("What happened:\nSteps to reproduce:\nExpected result:\n","Lỗi gặp phải:\nCác bước gây lỗi:\nKết quả mong muốn:\n");
      var text=new TextBox{Text=report,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=200};panel.Children.Add(text);panel.Children.Add(Label(OnlineLabel("Review and share this manually. Passwords, session tokens and chat history are not included.","Anh xem rồi tự gửi thông tin này. Không kèm mật khẩu, phiên đăng nhập hay nội dung chat.")));
      // The dialog closes only after the clipboard copy succeeds. A failed copy keeps it open with
      // a retry notice.
      var copy=new Button{Content=OnlineLabel("Copy report","Sao chép báo lỗi")};copy.Click+=(_,__)=>{try{Clipboard.SetText(text.Text);dialog.Close();}catch{Notice(OnlineLabel("Could not copy. Please retry.","Chưa sao chép được. Anh thử lại nhé."));}};panel.Children.Add(copy);dialog.Content=panel;dialog.Show();
    }
    /// <summary>
    /// Away and Busy count as online. Any other presence value, including unknown ones, counts as
    /// offline.
    /// </summary>
    static bool ContactOnline(SocialContact contact){return contact.Presence=="Online"||contact.Presence=="Away"||contact.Presence=="Busy";}
    /// <summary>
    /// Writes an in-memory 16-bit mono PCM WAV at 16000 Hz: 6400 samples, or 12800 data bytes,
    /// lasting 0.4 s. It is made of two 3200-sample notes. Because &lt; binds before ==, online
    /// plays 660 Hz then 440 Hz, and offline plays 440 then 660. Each note has a sin² envelope with
    /// peak amplitude 1800, so it fades in and out without clicks. The stream is rewound before
    /// return so the player reads from the start.
    /// </summary>
    static MemoryStream PresenceTone(bool online){var output=new MemoryStream();var wav=new BinaryWriter(output);wav.Write(Encoding.ASCII.GetBytes("RIFF"));wav.Write(36+6400*2);wav.Write(Encoding.ASCII.GetBytes("WAVEfmt "));wav.Write(16);wav.Write((short)1);wav.Write((short)1);wav.Write(16000);wav.Write(32000);wav.Write((short)2);wav.Write((short)16);wav.Write(Encoding.ASCII.GetBytes("data"));wav.Write(6400*2);for(int i=0;i<6400;i++){double t=(i%3200)/16000d,freq=i<3200==online?660:440,env=Math.Pow(Math.Sin(Math.PI*(i%3200)/3200),2);wav.Write((short)(1800*env*Math.Sin(2*Math.PI*freq*t)));}wav.Flush();output.Position=0;return output;}
    /// <summary>
    /// A PresenceSound hook, when set, replaces playback entirely, and QA stays silent. Each
    /// direction builds its tone once and caches the player. Any playback error is swallowed, so a
    /// sound failure never interrupts presence updates.
    /// </summary>
    void PlayPresenceSound(bool online){if(PresenceSound!=null){PresenceSound(online);return;}if(qa)return;try{var player=online?friendOnlineSound:friendOfflineSound;if(player==null){player=new SoundPlayer(PresenceTone(online));player.Load();if(online)friendOnlineSound=player;else friendOfflineSound=player;}player.Play();}catch{}}
    void FriendPresenceNotice(SocialContact[] previous,bool eligible){if(!eligible)return;
      // A change counts only for unmuted, accepted contacts that were also accepted in the
      // previous snapshot, with IDs matched case-insensitively. Either they crossed between online
      // and offline, or they are now Busy or Away with a presence different from before. Example:
      // Online→Busy qualifies, Busy→Online does not, and Online→Offline does.
      var changed=socialContacts.Where(c=>!c.Muted&&c.Relation=="accepted"&&previous.Any(p=>string.Equals(p.Id,c.Id,StringComparison.OrdinalIgnoreCase)&&p.Relation=="accepted"&&(ContactOnline(p)!=ContactOnline(c)||((c.Presence=="Busy"||c.Presence=="Away")&&p.Presence!=c.Presence)))).ToArray();
      if(changed.Length==0)return;var first=changed[0];
      // Only the first changed contact is refreshed. This happens even when notices are turned
      // off.
      if(animations)Refresh(first.Id);
      if(!notifications)return;
      // Busy and Away wording comes before the online/offline wording. With two or more changes, a
      // count message replaces the named one.
      bool online=ContactOnline(first);string meaning=first.Presence=="Busy"?OnlineLabel(" is busy.", " đang bận."):first.Presence=="Away"?OnlineLabel(" is away.", " đang vắng mặt."):online?OnlineLabel(" is now online.", " vừa online."):OnlineLabel(" went offline.", " vừa offline.");string text="@"+first.Id+meaning;
      if(changed.Length>1)text=changed.Length+OnlineLabel(" friends changed their online status." , " người bạn vừa đổi trạng thái online.");
      // The tone plays only if some contact actually crossed online/offline, not for
      // Away/Busy-only changes. Its direction comes from the first changed contact.
      Notice(text);if(changed.Any(c=>previous.Any(p=>string.Equals(p.Id,c.Id,StringComparison.OrdinalIgnoreCase)&&ContactOnline(p)!=ContactOnline(c))))PlayPresenceSound(online);
      // The tray balloon repeats the notice text for 2500 ms when a tray icon exists.
      if(tray!=null)tray.ShowBalloonTip(2500,"VelsaVo Beta",text,System.Windows.Forms.ToolTipIcon.Info);}
    static UIElement SocialButton(string icon,string text){var stack=new StackPanel{Orientation=Orientation.Horizontal};stack.Children.Add(UiIcons.Make(icon,16));stack.Children.Add(new TextBlock{Text=text,Margin=new Thickness(7,0,0,0),VerticalAlignment=VerticalAlignment.Center});return stack;}
    /// <summary>
    /// A zero or negative count shows only the icon. Counts above 99 show "99+" in a small badge at
    /// the top-right corner.
    /// </summary>
    UIElement SocialBadge(string icon,int count){var grid=new Grid{Width=24,Height=24};grid.Children.Add(UiIcons.Make(icon,18));if(count>0)grid.Children.Add(new Border{Background=(Brush)window.Resources["Primary"],CornerRadius=new CornerRadius(7),Padding=new Thickness(2,0,2,0),HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(9,-5,-7,0),Child=new TextBlock{Text=count>99?"99+":count.ToString(),FontSize=9,FontWeight=FontWeights.Bold,Foreground=(Brush)window.Resources["PrimaryInk"]}});return grid;}
  }
}
