using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RalriVo {
 internal sealed partial class OnlineRoomsWindow:Window {
  StackPanel micQueuePanel=new StackPanel{Visibility=Visibility.Collapsed,Margin=new Thickness(0,0,0,10)};
  TextBlock micQueueTitle=new TextBlock{FontSize=12,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,4)};
  TextBlock micQueuePosition=new TextBlock{FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,3)};
  StackPanel micQueueNames=new StackPanel();
  HashSet<string> mutedAudio=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  SemaphoreSlim calls=new SemaphoreSlim(1,1);
  /// <summary>
  /// Runs every 4 seconds.
  /// </summary>
  DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(4)};
  /// <summary>
  /// DateTime.MaxValue means that no voice retry is scheduled.
  /// </summary>
  DateTime nextVoiceRetry=DateTime.MaxValue;
  ComboBox rooms=new ComboBox{Width=220};
  CheckBox adult=new CheckBox();
  Button enter=new Button(),leave=new Button(),send=new Button();
  /// <summary>
  /// The 500-character limit matches the count shown in the draft tooltip.
  /// </summary>
  TextBox draft=new TextBox{MaxLength=500,AcceptsReturn=false,TextWrapping=TextWrapping.NoWrap,MinHeight=38,Height=38};
  TextBlock status=new TextBlock{TextWrapping=TextWrapping.Wrap};
  TextBlock serviceAnnouncement=new TextBlock{TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,8,0,0),Visibility=Visibility.Collapsed};
  StackPanel messages=new StackPanel();
  ListBox people=new ListBox();
  Grid conversation=new Grid();
  Grid body=new Grid();
  StackPanel lobby=new StackPanel{MaxWidth=460};
  TextBlock roomTitle=new TextBlock{FontSize=24,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap};
  TextBlock roomDescription=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,0)};
  TextBlock peopleLabel=new TextBlock{Margin=new Thickness(0,0,0,10),FontWeight=FontWeights.SemiBold};
  TextBlock empty=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(16),HorizontalAlignment=HorizontalAlignment.Center};
  Button mic=new Button(),mute=new Button(),audioMenu=new Button(),retryVoice=new Button();
  TextBlock voiceStatus=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)};
  ProgressBar meter=new ProgressBar{Minimum=0,Maximum=100,Height=5,Margin=new Thickness(0,0,0,10)};
  DispatcherTimer audioTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};
  /// <summary>
  /// The listening volume starts at 125.
  /// </summary>
  int listeningVolume=125;
  HashSet<string> mutedText=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  TextBlock entryTransitionText=new TextBlock{FontSize=22,FontWeight=FontWeights.SemiBold,TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap};
  Button bannerIcon=new Button{Width=52,Height=52,ContentTemplate=null,IsHitTestVisible=false,Focusable=false,Padding=new Thickness(10),Margin=new Thickness(0,0,14,0)};
  StackPanel roomNavigation=new StackPanel();
  TextBox roomSearch=new TextBox{MaxLength=80};
  TextBox peopleSearch=new TextBox{MaxLength=80};
  OnlineRoomPerson[] roster=new OnlineRoomPerson[0];
  Dictionary<string,int> roomCounts=new Dictionary<string,int>();
  DispatcherTimer countTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(15)};
  TextBlock roomSearchLabel=new TextBlock{FontSize=11,Margin=new Thickness(0,0,0,5)};
  TextBlock voiceHeading=new TextBlock{FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,8)};
  /// <summary>
  /// The clip is a circle with radius 22 centred at (22,22), which fills the 44×44 avatar exactly.
  /// </summary>
  Image voiceAvatar=new Image{Width=44,Height=44,Stretch=Stretch.UniformToFill,Clip=new EllipseGeometry(new Point(22,22),22,22)};
  TextBlock bannerCount=new TextBlock{FontSize=12,Margin=new Thickness(12,0,0,0),VerticalAlignment=VerticalAlignment.Center};
  List<Rectangle> voiceBars=new List<Rectangle>();
  ContentControl voiceMicIcon=new ContentControl();
  string speakerId="";
  Button notificationBell=new Button{Width=34,Height=34,Padding=new Thickness(7),ContentTemplate=null};
  TextBlock heading=new TextBlock{FontSize=25,FontWeight=FontWeights.SemiBold};
  TextBlock subtitle=new TextBlock{FontSize=12,Margin=new Thickness(0,5,0,0)};
  TextBlock footer=new TextBlock{FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,0)};
  string roomRole="",activeRules="",activeRulesVersion="";
  List<string> reportContext=new List<string>();
  RoomTextFormat composerStyle=new RoomTextFormat();
  Button textFont=new Button{Width=38,Height=38,VerticalAlignment=VerticalAlignment.Center,ContentTemplate=null,Content="Aa",Padding=new Thickness(0)};
  Button textColor=new Button{Width=38,Height=38,VerticalAlignment=VerticalAlignment.Center,ContentTemplate=null,Padding=new Thickness(0)};

  public OnlineRoomsWindow(OnlineAuthService service,Window owner){client=new OnlineRoomClient(service);supportClient=new OnlineSocialClient(service);selfId=service.SignedInId;appearanceSource=owner;Title="VelsaVo Beta — "+T("Online rooms","Phòng online");Width=1180;Height=Math.Min(900,System.Windows.SystemParameters.WorkArea.Height);MinWidth=900;MinHeight=620;ResizeMode=ResizeMode.CanResize;WindowStartupLocation=WindowStartupLocation.CenterScreen;
   // Owner resources are copied key by key so the DynamicResource lookups below ("Shell", "Ink",
   // "Field", "Edge" and the accents) resolve in this separate window.
   foreach(object key in owner.Resources.Keys)Resources[key]=owner.Resources[key];FontFamily=new FontFamily("Segoe UI");FontSize=14;SetResourceReference(BackgroundProperty,"Shell");SetResourceReference(ForegroundProperty,"Ink");
   var root=new DockPanel{Margin=new Thickness(16)};Content=root;
   var navigationColumn=new DockPanel{Width=172,Margin=new Thickness(0,0,12,0)};DockPanel.SetDock(navigationColumn,Dock.Left);root.Children.Add(navigationColumn);
   var navigationHeader=new StackPanel();DockPanel.SetDock(navigationHeader,Dock.Top);navigationColumn.Children.Add(navigationHeader);navigationHeader.Children.Add(new TextBlock{Text="VelsaVo Beta",FontSize=21,FontWeight=FontWeights.Bold,Margin=new Thickness(0,0,0,20)});
   AddCameraControl(navigationHeader,service);
   navigationHeader.Children.Add(roomSearchLabel);roomSearch.Padding=new Thickness(8);roomSearch.Margin=new Thickness(0,0,0,14);navigationHeader.Children.Add(roomSearch);roomSearch.TextChanged+=delegate{RefreshRoomNavigation();};
   navigationColumn.Children.Add(new ScrollViewer{Content=roomNavigation,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
   var header=new StackPanel();DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
   var banner=new Border{CornerRadius=new CornerRadius(14),Padding=new Thickness(14),Height=108,BorderThickness=new Thickness(1),ClipToBounds=true};banner.SetResourceReference(Border.BackgroundProperty,"Field");banner.SetResourceReference(Border.BorderBrushProperty,"Edge");header.Children.Add(banner);
   var bannerLayer=new Grid();banner.Child=bannerLayer;
   var pulse=new Path{Data=Geometry.Parse("M0,50 C90,-30 160,130 250,50 S410,-30 500,50 S660,130 750,50"),StrokeThickness=18,Opacity=.1,Stretch=Stretch.Fill,HorizontalAlignment=HorizontalAlignment.Right,Width=280,Height=56,IsHitTestVisible=false};
   pulse.SetResourceReference(Path.StrokeProperty,"AccentBlue");bannerLayer.Children.Add(pulse);
   var wave=new DockPanel();
   bannerLayer.Children.Add(wave);
   notificationBell.Name="RoomNotifications";notificationBell.Content=UiIcons.Make("bell",20);notificationBell.ToolTip=T("Room notifications","Thông báo trong phòng");notificationBell.VerticalAlignment=VerticalAlignment.Top;
   DockPanel.SetDock(notificationBell,Dock.Right);wave.Children.Add(notificationBell);
   DockPanel.SetDock(leave,Dock.Right);wave.Children.Add(leave);
   AddRoomSupportButtons(wave);
   notificationBell.Click+=delegate{
    // Opening the menu counts as seeing new messages, so the unread count resets and the bell icon
    // returns to its plain form.
    unreadMessages=0;notificationBell.Content=UiIcons.Make("bell",20);
    // The menu gets this window's resources because a ContextMenu opens in its own popup and would
    // otherwise miss the copied theme keys.
    var menu=new ContextMenu{Resources=this.Resources,PlacementTarget=notificationBell};
    var sound=new MenuItem{Header=T("Sound for new messages while away","Âm báo tin mới khi xem cửa sổ khác"),IsCheckable=true,IsChecked=messageSounds};
    sound.Click+=delegate{messageSounds=sound.IsChecked;};
    menu.Items.Add(sound);
    menu.IsOpen=true;
   };
   // Bringing the window to the front also clears the unread count and resets the bell icon.
   Activated+=delegate{unreadMessages=0;notificationBell.Content=UiIcons.Make("bell",20);};
   DockPanel.SetDock(bannerIcon,Dock.Left);bannerIcon.SetResourceReference(Control.BackgroundProperty,"Outgoing");bannerIcon.SetResourceReference(Control.ForegroundProperty,"AccentPurple");wave.Children.Add(bannerIcon);
   var titleBlock=new StackPanel{VerticalAlignment=VerticalAlignment.Center};wave.Children.Add(titleBlock);
   var titleRow=new StackPanel{Orientation=Orientation.Horizontal};titleBlock.Children.Add(titleRow);
   titleRow.Children.Add(heading);titleRow.Children.Add(bannerCount);bannerCount.SetResourceReference(TextBlock.ForegroundProperty,"Muted");
   subtitle.TextWrapping=TextWrapping.Wrap;subtitle.SetResourceReference(TextBlock.ForegroundProperty,"Muted");titleBlock.Children.Add(subtitle);
   status.FontSize=11;status.Margin=new Thickness(0,4,0,0);status.SetResourceReference(TextBlock.ForegroundProperty,"Muted");titleBlock.Children.Add(status);
   // Each item's Tag holds the room id and its Content the display name; SelectedIndex 0 then
   // selects the first public room.
   foreach(var room in PublicRooms.All)rooms.Items.Add(new ComboBoxItem{Content=room.Name,Tag=room.Id});
   rooms.SelectedIndex=0;enter.Name="EnterRoom";leave.Name="LeaveRoom";send.Name="RoomSend";
   foreach(var button in new[] {enter,leave,send})button.ContentTemplate=null;
   RoomLabels();
   header.Children.Add(serviceAnnouncement);serviceAnnouncement.SetResourceReference(TextBlock.ForegroundProperty,"AccentPurple");leave.Margin=new Thickness(4,0,0,0);leave.Width=34;leave.Height=34;leave.Padding=new Thickness(7);leave.VerticalAlignment=VerticalAlignment.Top;
   root.Children.Add(body);
   lobby.HorizontalAlignment=HorizontalAlignment.Center;lobby.VerticalAlignment=VerticalAlignment.Center;
   lobby.Children.Add(new TextBlock{Text=T("VOICE & TEXT COMMUNITY","CỘNG ĐỒNG TRÒ CHUYỆN"),FontSize=11,Margin=new Thickness(0,0,0,16)});
   lobby.Children.Add(roomTitle);lobby.Children.Add(roomDescription);
   var lobbyHint=new TextBlock{Text=T("Enter to see who is here and start a conversation.","Vào phòng để xem ai đang ở đây và bắt đầu trò chuyện."),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,0)};lobbyHint.SetResourceReference(TextBlock.ForegroundProperty,"Muted");lobby.Children.Add(lobbyHint);
   adult.Content=T("I am 18 or older (18+ room)","Tôi từ 18 tuổi trở lên (phòng 18+)");adult.Margin=new Thickness(0,16,0,0);lobby.Children.Add(adult);
   enter.Margin=new Thickness(0,20,0,0);enter.Padding=new Thickness(16,10,16,10);lobby.Children.Add(enter);
   lobbyCard=Card(lobby);lobbyCard.MaxWidth=520;
   lobbyCard.HorizontalAlignment=HorizontalAlignment.Center;lobbyCard.VerticalAlignment=VerticalAlignment.Center;
   body.Children.Add(lobbyCard);
   var transition=new StackPanel{Width=300,Margin=new Thickness(12)};
   var transitionIcon=UiIcons.Make("enter",34);transitionIcon.HorizontalAlignment=HorizontalAlignment.Center;transitionIcon.Margin=new Thickness(0,0,0,18);transition.Children.Add(transitionIcon);
   transition.Children.Add(entryTransitionText);
   var loadingLine=new TextBlock{Text=T("Getting your room ready…","Đang chuẩn bị phòng cho bạn…"),TextAlignment=TextAlignment.Center,Margin=new Thickness(0,10,0,20)};loadingLine.SetResourceReference(TextBlock.ForegroundProperty,"Muted");transition.Children.Add(loadingLine);
   var progress=new ProgressBar{IsIndeterminate=true,Height=5};progress.SetResourceReference(Control.ForegroundProperty,"Primary");transition.Children.Add(progress);
   entryTransitionCard=Card(transition);entryTransitionCard.HorizontalAlignment=HorizontalAlignment.Center;entryTransitionCard.VerticalAlignment=VerticalAlignment.Center;entryTransitionCard.Visibility=Visibility.Collapsed;
   body.Children.Add(entryTransitionCard);
   // Changing the room updates both the lobby text and the navigation list so the highlighted
   // entry matches the selection.
   rooms.SelectionChanged+=delegate{UpdateLobby();RefreshRoomNavigation();};
   UpdateLobby();
   RefreshRoomNavigation();
   footer.SetResourceReference(TextBlock.ForegroundProperty,"Muted");DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
   // Removing and re-adding body makes it the last child of the DockPanel, so it takes the
   // remaining fill space after the footer was docked to the bottom; without this the footer would
   // be added after body and body would not fill.
   root.Children.Remove(body);root.Children.Add(body);
   conversation.Margin=new Thickness(0,16,0,0);conversation.ColumnDefinitions.Add(new ColumnDefinition());conversation.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(220)});body.Children.Add(conversation);
   var messagesSide=new DockPanel();var messagesTab=Card(messagesSide);messagesTab.Margin=new Thickness(0,0,12,0);conversation.Children.Add(messagesTab);
   var sendRow=new DockPanel{Margin=new Thickness(0,12,0,0),Height=38,VerticalAlignment=VerticalAlignment.Center};DockPanel.SetDock(sendRow,Dock.Bottom);messagesSide.Children.Add(sendRow);
   send.Width=38;send.Height=38;send.VerticalAlignment=VerticalAlignment.Center;send.Padding=new Thickness(7);send.Margin=new Thickness(6,0,0,0);send.SetResourceReference(Control.BackgroundProperty,"Primary");send.SetResourceReference(Control.ForegroundProperty,"PrimaryInk");DockPanel.SetDock(send,Dock.Right);sendRow.Children.Add(send);
   var emoji=new Button{Content=UiIcons.Make("emoji",18),Width=38,Height=38,VerticalAlignment=VerticalAlignment.Center,Padding=new Thickness(7),Margin=new Thickness(0,0,6,0),ToolTip=T("Insert emoji","Chèn biểu cảm")};
   DockPanel.SetDock(emoji,Dock.Left);sendRow.Children.Add(emoji);emoji.ContentTemplate=null;
   emoji.Click+=delegate{new EmojiPicker(this,emoji,draft).Open();};
   AddTextStyleButtons(sendRow);
   sendRow.Children.Add(draft);
   var emptyHost=new Grid();
   empty.Text=T("Say hello. Messages appear here while you are in the room.","Chào mọi người nhé. Tin nhắn hiện ở đây trong lúc anh ở trong phòng.");empty.SetResourceReference(TextBlock.ForegroundProperty,"Muted");emptyHost.Children.Add(empty);
   scroll=new ScrollViewer{Content=messages,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};emptyHost.Children.Add(scroll);messagesSide.Children.Add(emptyHost);
   var sidebar=new DockPanel();var peopleTab=Card(sidebar);Grid.SetColumn(peopleTab,1);conversation.Children.Add(peopleTab);
   var voiceHeader=new StackPanel{Margin=new Thickness(0,0,0,12)};DockPanel.SetDock(voiceHeader,Dock.Top);sidebar.Children.Add(voiceHeader);
   var voiceTitle=new DockPanel();
   audioMenu.Content=UiIcons.Make("settings",16);audioMenu.ContentTemplate=null;audioMenu.Width=28;audioMenu.Height=28;audioMenu.Padding=new Thickness(5);audioMenu.Margin=new Thickness(3,0,0,4);audioMenu.ToolTip=T("Audio settings","Cài đặt âm thanh");audioMenu.Name="RoomAudioSettings";DockPanel.SetDock(audioMenu,Dock.Right);
   voiceMicIcon.Margin=new Thickness(0,0,7,8);DockPanel.SetDock(voiceMicIcon,Dock.Left);voiceTitle.Children.Add(voiceMicIcon);voiceTitle.Children.Add(voiceHeading);voiceHeader.Children.Add(voiceTitle);
   var waveRow=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,Height=48,Margin=new Thickness(0,0,0,2)};
   waveRow.Children.Add(VoiceWave());
   waveRow.Children.Add(OwnerStyle.Frame(voiceAvatar,44,speakerId));
   waveRow.Children.Add(VoiceWave());
   voiceHeader.Children.Add(waveRow);
   // Below 660 pixels of window height the voice wave row is hidden to leave room for the people
   // list.
   SizeChanged+=delegate{waveRow.Visibility=ActualHeight<660?Visibility.Collapsed:Visibility.Visible;};
   voiceStatus.FontSize=12;voiceStatus.TextAlignment=TextAlignment.Center;voiceHeader.Children.Add(voiceStatus);
   meter.Visibility=Visibility.Collapsed;voiceHeader.Children.Add(meter);
   RefreshSpeaker();
   mic.Content=MicAction(false,T("Take Mic","Lấy mic"));mute.Content=MuteAction();
   retryVoice.Content=UiIcons.Make("network",18);retryVoice.ToolTip=T("Reconnect","Nối lại");AutomationProperties.SetName(retryVoice,T("Reconnect","Nối lại"));
   // Voice actions go in at index 1, after the send button and before the emoji button, so they
   // dock to the right next to send.
   var voiceActions=new WrapPanel{Margin=new Thickness(6,0,0,0)};DockPanel.SetDock(voiceActions,Dock.Right);sendRow.Children.Insert(1,voiceActions);
   foreach(var button in new[] {mic,mute}){button.Width=38;button.Height=38;button.MinHeight=38;button.VerticalAlignment=VerticalAlignment.Center;button.Margin=new Thickness(0,0,6,0);button.Padding=new Thickness(7);voiceActions.Children.Add(button);}
   audioMenu.Margin=new Thickness(0);audioMenu.Width=38;audioMenu.Height=38;audioMenu.Padding=new Thickness(7);audioMenu.VerticalAlignment=VerticalAlignment.Center;voiceActions.Children.Add(audioMenu);
   // Inserting before the last child keeps draft as the last child of sendRow, so the text box
   // fills whatever width is left.
   retryVoice.Width=38;retryVoice.Height=38;retryVoice.MinHeight=38;retryVoice.Padding=new Thickness(7);retryVoice.Margin=new Thickness(0,0,6,0);retryVoice.VerticalAlignment=VerticalAlignment.Center;DockPanel.SetDock(retryVoice,Dock.Left);sendRow.Children.Insert(sendRow.Children.Count-1,retryVoice);
   // The mic stays disabled and the reconnect button dimmed until a voice connection exists.
   mic.IsEnabled=false;retryVoice.Visibility=Visibility.Visible;retryVoice.Opacity=.55;
   mic.Click+=delegate{
    if(voice==null)return;
    // A second press releases instead of taking: when the mic is owned, or when waiting in the
    // queue at a position above zero and not yet up next, the press leaves the mic or the queue.
    if(voice.OwnsMic||voiceState!=null&&voiceState.Position>0&&!voiceState.UpNext){voice.Release();return;}
    // With no chosen input device uint.MaxValue is passed as the device id; the second argument is
    // true only when the chosen input is a stereo-mix device.
    voice.Take(input==null?uint.MaxValue:input.Id,input!=null&&VoiceInputDevice.IsStereoMix(input.Name));
   };
   // The mute applied to voice combines the room-wide toggle with a per-person mute of the current
   // speaker, so unmuting the room still keeps a muted speaker silent.
   mute.Click+=delegate{roomMuted=!roomMuted;if(voice!=null)voice.Mute(roomMuted||mutedAudio.Contains(speakerId));mute.Content=MuteAction();};
   audioMenu.Click+=delegate{AudioMenu();};
   audioTimer.Tick+=delegate{
    if(voice==null)return;
    meter.Value=voice.Level;UpdateVoiceWaves(voice.Level);
    // A voice error while holding the mic releases it, so a failing microphone never keeps the
    // floor for others; errors while only listening are left alone.
    if(!string.IsNullOrEmpty(voice.Error)&&voice.OwnsMic){voice.Release();voiceStatus.Text=T("Check Windows microphone and try again.","Kiểm tra mic Windows rồi thử lại nhé.");}
   };
   InitMicQueue(sidebar);
   var peopleHeader=new StackPanel();DockPanel.SetDock(peopleHeader,Dock.Top);sidebar.Children.Add(peopleHeader);
   peopleHeader.Children.Add(peopleLabel);
   peopleSearch.Padding=new Thickness(8);peopleSearch.Margin=new Thickness(0,0,0,8);peopleSearch.ToolTip=T("Search people","Tìm người trong phòng");peopleHeader.Children.Add(peopleSearch);
   peopleSearch.TextChanged+=delegate{FillPeople();};
   sidebar.Children.Add(people);people.BorderThickness=new Thickness(0);
   draft.Padding=new Thickness(10,6,10,6);draft.ToolTip=T("Enter to send · 0/500 characters · no links","Enter để gửi · 0/500 ký tự · không gửi link");
   // The tooltip shows the live character count against the 500 limit, which matches
   // draft.MaxLength.
   draft.TextChanged+=delegate{draft.ToolTip=T("Enter to send · ","Enter để gửi · ")+draft.Text.Length+T("/500 characters · no links","/500 ký tự · không gửi link");};
   foreach(Control control in new Control[] {draft,people,rooms,roomSearch,peopleSearch}){control.SetResourceReference(Control.BackgroundProperty,"Field");control.SetResourceReference(Control.ForegroundProperty,"Ink");control.SetResourceReference(Control.BorderBrushProperty,"Edge");}
   // This custom template draws the room picker with theme resources; the transparent toggle over
   // the border opens the drop-down, and the list scrolls at 250 pixels high.
   rooms.Template=(ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ComboBox'><Grid><Border Background='{DynamicResource Field}' BorderBrush='{DynamicResource Edge}' BorderThickness='1' CornerRadius='6' Padding='10,8'><DockPanel><TextBlock DockPanel.Dock='Right' Text='⌄' Margin='10,0,0,0'/><ContentPresenter Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'/></DockPanel></Border><ToggleButton Focusable='False' IsChecked='{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}'><ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Border Background='Transparent'/></ControlTemplate></ToggleButton.Template></ToggleButton><Popup IsOpen='{TemplateBinding IsDropDownOpen}' Placement='Bottom' AllowsTransparency='True' Focusable='False'><Border Background='{DynamicResource Field}' BorderBrush='{DynamicResource Edge}' BorderThickness='1' MinWidth='220' Padding='6'><ScrollViewer MaxHeight='250' CanContentScroll='True'><ItemsPresenter/></ScrollViewer></Border></Popup></Grid></ControlTemplate>");
   // The session is copied before Reset clears it, so the leave call still has the old session;
   // the call runs off the UI thread and any failure is swallowed because the window is already
   // gone.
   Closed+=delegate{closed=true;timer.Stop();var old=session;Reset();if(old!=null)Task.Run(delegate{try{client.Call("leave",new OnlineRoomPayload{Session=old});}catch{}});};
   // Reset runs once at construction, so the window starts out in the lobby state.
   Reset();
   Loaded+=async delegate{
    // The first count refresh is awaited before the 15-second timer starts, so two refreshes do
    // not overlap at load.
    await RefreshRoomCounts();countTimer.Start();
   };
   // Ticks after closing are ignored, because the stop in Closed may come after a tick already in
   // the queue.
   countTimer.Tick+=delegate{if(!closed)RefreshRoomCounts();};
   this.Closed+=delegate{countTimer.Stop();};
  }
 }}
