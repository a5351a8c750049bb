using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace RalriVo {
    internal sealed partial class OnlineRoomsWindow:Window {
        readonly OnlineRoomClient client; readonly OnlineSocialClient supportClient; OnlineRoomPersonCard profileCard; ListBoxItem profileHoverItem; OnlineRoomPerson profileHoverPerson; DispatcherTimer hoverTimer,profileTimer; bool ownCameraCard;
        readonly string selfId; readonly ComboBox rooms=new(){Width=220}; readonly CheckBox adult=new(); readonly Button enter=new(); readonly Button leave=new(); string? session; string? token;
        readonly Button send=new(); readonly TextBox draft=new(){MaxLength=500,AcceptsReturn=false,TextWrapping=TextWrapping.NoWrap,MinHeight=38,Height=38}; readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap};
        readonly TextBlock serviceAnnouncement=new(){TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,8,0,0),Visibility=Visibility.Collapsed}; readonly StackPanel messages=new(); readonly ListBox people=new(); readonly Grid conversation=new(); readonly Grid body=new(); readonly StackPanel lobby=new(){MaxWidth=460};
        readonly TextBlock roomTitle=new(){FontSize=24,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap}; readonly TextBlock roomDescription=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,0)}; readonly TextBlock peopleLabel=new(){Margin=new Thickness(0,0,0,10),FontWeight=FontWeights.SemiBold}; readonly TextBlock empty=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(16),HorizontalAlignment=HorizontalAlignment.Center}; readonly Button mic=new(); readonly Button mute=new(); readonly Button audioMenu=new(); readonly Button retryVoice=new(); readonly TextBlock voiceStatus=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)}; readonly ProgressBar meter=new(){Minimum=0,Maximum=100,Height=5,Margin=new Thickness(0,0,0,10)}; readonly DispatcherTimer audioTimer=new(){Interval=TimeSpan.FromMilliseconds(100)}; VoiceInputDevice? input; uint listeningVolume=125;
        bool roomMuted,closed,starting; string selfText=""; readonly HashSet<string> mutedText=new(StringComparer.OrdinalIgnoreCase); readonly TextBlock entryTransitionText=new(){FontSize=22,FontWeight=FontWeights.SemiBold,TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap};
        readonly Button bannerIcon=new(){Width=52,Height=52,ContentTemplate=null,IsHitTestVisible=false,Focusable=false,Padding=new Thickness(10),Margin=new Thickness(0,0,14,0)}; readonly StackPanel roomNavigation=new(); readonly TextBox roomSearch=new(){MaxLength=80},peopleSearch=new(){MaxLength=80}; OnlineRoomPerson[] roster=new OnlineRoomPerson[0];
        readonly Dictionary<string,int> roomCounts=new(); readonly DispatcherTimer countTimer=new(){Interval=TimeSpan.FromSeconds(15)}; TextBlock roomSearchLabel=new(){FontSize=11,Margin=new Thickness(0,0,0,5)}; TextBlock voiceHeading=new(){FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,8)}; Image voiceAvatar=new(){Width=44,Height=44,Stretch=Stretch.UniformToFill,Clip=new EllipseGeometry(new Point(22,22),22,22)}; TextBlock bannerCount=new(){FontSize=12,Margin=new Thickness(12,0,0,0),VerticalAlignment=VerticalAlignment.Center}; readonly List<System.Windows.Shapes.Rectangle> voiceBars=new(); ContentControl voiceMicIcon=new();
        string speakerId=""; readonly Button notificationBell=new(){Width=34,Height=34,Padding=new Thickness(7),ContentTemplate=null}; TextBlock heading=new(){FontSize=25,FontWeight=FontWeights.SemiBold}; TextBlock subtitle=new(){FontSize=12,Margin=new Thickness(0,5,0,0)}; TextBlock footer=new(){FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,0)}; string roomRole="";
        string activeRules="", activeRulesVersion=""; Button? roomRulesLink, createOwnRoom; readonly List<string> reportContext=new();
        RoomTextFormat composerStyle=new(); readonly Button textFont=new(){Width=38,Height=38,VerticalAlignment=VerticalAlignment.Center,ContentTemplate=null,Content="Aa",Padding=new Thickness(0)}; readonly Button textColor=new(){Width=38,Height=38,VerticalAlignment=VerticalAlignment.Center,ContentTemplate=null,Padding=new Thickness(0)};
        readonly object? appearanceSource; readonly HashSet<string> cameraPeople=new(StringComparer.OrdinalIgnoreCase); readonly Queue<string> roomNotices=new(); readonly Border cameraDock=new(){Height=184,Margin=new Thickness(0,4,0,0),Visibility=Visibility.Collapsed};
        /// <summary>
        /// Owner resources are copied key by key so the SetResourceReference keys used below
        /// (Shell, Ink, Field, Edge and others) resolve here. Entries the owner adds or replaces
        /// later are not seen. The size is capped at the work area so the window fits small
        /// screens.
        /// </summary>
        public OnlineRoomsWindow(OnlineAuthService service,Window owner) { client=new(service); supportClient=new(service); selfId=service.SignedInId!; appearanceSource=owner; Title="VelsaVo Beta — "+T("Online rooms","Phòng online"); Width=Math.Min(1180,SystemParameters.WorkArea.Width); Height=Math.Min(900,SystemParameters.WorkArea.Height); MinWidth=0; MinHeight=0; ResizeMode=ResizeMode.CanResize; WindowStartupLocation=WindowStartupLocation.CenterScreen; foreach(var key in owner.Resources.Keys) Resources[key]=owner.Resources[key]; FontFamily=new("Segoe UI"); FontSize=14; SetResourceReference(BackgroundProperty,"Shell"); SetResourceReference(ForegroundProperty,"Ink");
            var root=new DockPanel{Margin=new Thickness(16)}; Content=root;
            var navigation=new DockPanel{Width=172,Margin=new Thickness(0,0,12,0)}; DockPanel.SetDock(navigation,Dock.Left); root.Children.Add(navigation);
            var navigationHeader=new DockPanel{Margin=new Thickness(0,0,0,14)}; DockPanel.SetDock(navigationHeader,Dock.Top); navigation.Children.Add(navigationHeader);
            roomNavigationToggle=new Button{Name="RoomNavigationToggle",Width=28,Height=28,Padding=new Thickness(0),ContentTemplate=null,VerticalAlignment=VerticalAlignment.Top}; DockPanel.SetDock(roomNavigationToggle,Dock.Right); navigationHeader.Children.Add(roomNavigationToggle);
            var navigationTitle=new TextBlock{Text="VelsaVo Beta",FontSize=17,FontWeight=FontWeights.Bold,VerticalAlignment=VerticalAlignment.Center}; navigationHeader.Children.Add(navigationTitle);
            var navigationTop=new StackPanel(); DockPanel.SetDock(navigationTop,Dock.Top); navigation.Children.Add(navigationTop);
            // The search box starts collapsed, but its filter is already wired to the room list.
            roomSearchLabel.Visibility=Visibility.Collapsed; roomSearch.Visibility=Visibility.Collapsed; roomSearch.TextChanged+=(_,e)=>RefreshRoomNavigation();
            createOwnRoom=new Button{Content=RoomButton("enter",T("Create Room","Tạo phòng")),IsEnabled=false,Opacity=.45,HorizontalContentAlignment=HorizontalAlignment.Left,Padding=new Thickness(8,10,8,10),Margin=new Thickness(0,0,0,8),ToolTip=T("Coming soon","Sắp có")};
            navigationTop.Children.Add(createOwnRoom);
            var navigationList=new ScrollViewer{Content=roomNavigation,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled}; navigation.Children.Add(navigationList);
            // 28 matches the toggle's width, so only the toggle stays visible when the list is
            // hidden.
            roomNavigationToggle.Click+=(_,e)=>{roomNavigationHidden=!roomNavigationHidden;navigation.Width=roomNavigationHidden?28:172;navigationTop.Visibility=navigationList.Visibility=navigationTitle.Visibility=roomNavigationHidden?Visibility.Collapsed:Visibility.Visible;UpdateRoomNavigationToggle();};UpdateRoomNavigationToggle();
            var top=new StackPanel(); DockPanel.SetDock(top,Dock.Top); root.Children.Add(top);
            roomBanner=new Border{CornerRadius=new CornerRadius(14),Padding=new Thickness(14),Height=108,BorderThickness=new Thickness(1),ClipToBounds=true}; roomBanner.SetResourceReference(Border.BackgroundProperty,"Field"); roomBanner.SetResourceReference(Border.BorderBrushProperty,"Edge"); top.Children.Add(roomBanner);
            var bannerGrid=new Grid(); roomBanner.Child=bannerGrid;
            var wave=new System.Windows.Shapes.Path{Data=Geometry.Parse("M0,50 C90,-30 160,130 250,50 S410,-30 500,50 S660,130 750,50"),StrokeThickness=18,Opacity=.1,Stretch=Stretch.Fill,HorizontalAlignment=HorizontalAlignment.Right,Width=280,Height=56,IsHitTestVisible=false}; wave.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty,"AccentBlue"); bannerGrid.Children.Add(wave);
            var bannerLayout=new DockPanel(); bannerGrid.Children.Add(bannerLayout);
            AddCameraControl(bannerLayout, service);
            notificationBell.Name="RoomNotifications"; notificationBell.Content=UiIcons.Make("bell",20); notificationBell.ToolTip=T("Room notifications","Thông báo trong phòng"); notificationBell.VerticalAlignment=VerticalAlignment.Top; DockPanel.SetDock(notificationBell,Dock.Right); bannerLayout.Children.Add(notificationBell);
            DockPanel.SetDock(leave,Dock.Right); bannerLayout.Children.Add(leave);
            AddRoomSupportButtons(bannerLayout);
            // The indices below assume exactly five children at this point, from the three calls
            // and two adds above. Adding or removing a button there changes which item lands
            // where, and fewer than five throws.
            var actions=bannerLayout.Children.Cast<UIElement>().ToArray(); bannerLayout.Children.Clear();
            // All of these dock before bannerIcon and titles are added, so titles, as the last
            // child, fill whatever width the icons leave.
            foreach(var item in new[]{actions[2],actions[3],actions[4],actions[1],actions[0]}){ if(item is Button icon){icon.Width=34;icon.Height=34;icon.Margin=new Thickness(4,0,0,0);} bannerLayout.Children.Add(item); }
            // Opening the bell clears the unread count. The menu shares the window's Resources so
            // themed keys resolve inside it.
            notificationBell.Click+=(_,e)=>{unreadMessages=0; notificationBell.Content=UiIcons.Make("bell",20); var menu=new ContextMenu{Resources=Resources,PlacementTarget=notificationBell}; var sound=new MenuItem{Header=T("Sound for new messages while away","Âm báo tin mới khi xem cửa sổ khác"),IsCheckable=true,IsChecked=messageSounds};sound.Click+=(a,b)=>messageSounds=sound.IsChecked;menu.Items.Add(sound);AddRoomNotificationLog(menu);menu.IsOpen=true;};
            // Focusing the window also counts as reading, so the unread badge resets here.
            Activated+=(_,e)=>{unreadMessages=0;notificationBell.Content=UiIcons.Make("bell",20);};
            DockPanel.SetDock(bannerIcon,Dock.Left); bannerIcon.SetResourceReference(BackgroundProperty,"Outgoing"); bannerIcon.SetResourceReference(ForegroundProperty,"AccentPurple"); bannerLayout.Children.Add(bannerIcon);
            var titles=new StackPanel{VerticalAlignment=VerticalAlignment.Center}; bannerLayout.Children.Add(titles); var titleLine=new StackPanel{Orientation=Orientation.Horizontal}; titles.Children.Add(titleLine); titleLine.Children.Add(heading); titleLine.Children.Add(bannerCount); bannerCount.SetResourceReference(TextBlock.ForegroundProperty,"Muted"); subtitle.TextWrapping=TextWrapping.Wrap;subtitle.SetResourceReference(TextBlock.ForegroundProperty,"Muted");titles.Children.Add(subtitle);
            status.FontSize=11; status.Margin=new Thickness(0,4,0,0); status.SetResourceReference(TextBlock.ForegroundProperty,"Muted"); titles.Children.Add(status);
            foreach(var item in PublicRooms.All) rooms.Items.Add(new ComboBoxItem{Content=item.Name,Tag=item.Id}); rooms.SelectedIndex=0;
            enter.Name="EnterRoom"; leave.Name="LeaveRoom"; send.Name="RoomSend"; foreach(var button in new[]{enter,leave,send}) button.ContentTemplate=null;
            RoomLabels(); top.Children.Add(serviceAnnouncement); top.Children.Add(cameraDock);
            serviceAnnouncement.SetResourceReference(TextBlock.ForegroundProperty,"AccentPurple"); leave.Margin=new Thickness(4,0,0,0); leave.Width=34;leave.Height=34;leave.Padding=new Thickness(7);leave.VerticalAlignment=VerticalAlignment.Top;
            // With no room entered, the rules text is empty, so the link shows a prompt instead.
            roomRulesLink=new Button{Content=T("Room rules","Nội quy phòng"),FontSize=10,Padding=new Thickness(2),Margin=new Thickness(0,3,0,0),HorizontalAlignment=HorizontalAlignment.Right,Background=Brushes.Transparent,BorderThickness=new Thickness(0)}; roomRulesLink.SetResourceReference(ForegroundProperty,"Muted"); roomRulesLink.Click+=(_,e)=>MessageBox.Show(this,activeRules.Length>0?activeRules:T("Select a room to read its rules.","Chọn phòng để đọc nội quy."),"VelsaVo Beta"); DockPanel.SetDock(roomRulesLink,Dock.Bottom); roomRulesLink.Visibility=Visibility.Collapsed;
            root.Children.Add(body);
            lobby.HorizontalAlignment=HorizontalAlignment.Center; lobby.VerticalAlignment=VerticalAlignment.Center;
            lobby.Children.Add(new TextBlock{Text=T("VOICE & TEXT COMMUNITY","CỘNG ĐỒNG TRÒ CHUYỆN"),FontSize=11,Margin=new Thickness(0,0,0,16)});
            lobby.Children.Add(roomTitle); lobby.Children.Add(roomDescription);
            var lobbyHint=new TextBlock{Text=T("Enter to see who is here and start a conversation.","Vào phòng để xem ai đang ở đây và bắt đầu trò chuyện."),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,0)}; lobbyHint.SetResourceReference(TextBlock.ForegroundProperty,"Muted"); lobby.Children.Add(lobbyHint);
            adult.Content=T("I am 18 or older (18+ room)","Tôi từ 18 tuổi trở lên (phòng 18+)"); adult.Margin=new Thickness(0,16,0,0); lobby.Children.Add(adult);
            enter.Margin=new Thickness(0,20,0,0); enter.Padding=new Thickness(16,10,16,10); lobby.Children.Add(enter);
            lobbyCard=Card(lobby); lobbyCard.MaxWidth=520;lobbyCard.HorizontalAlignment=HorizontalAlignment.Center;lobbyCard.VerticalAlignment=VerticalAlignment.Center;body.Children.Add(lobbyCard);
            var transition=new StackPanel{Width=300,Margin=new Thickness(12)};
            var transitionIcon=UiIcons.Make("enter",34); transitionIcon.HorizontalAlignment=HorizontalAlignment.Center;transitionIcon.Margin=new Thickness(0,0,0,18);transition.Children.Add(transitionIcon);
            transition.Children.Add(entryTransitionText);
            var transitionNote=new TextBlock{Text=T("Getting your room ready…","Đang chuẩn bị phòng cho bạn…"),TextAlignment=TextAlignment.Center,Margin=new Thickness(0,10,0,20)}; transitionNote.SetResourceReference(TextBlock.ForegroundProperty,"Muted"); transition.Children.Add(transitionNote);
            var progress=new ProgressBar{IsIndeterminate=true,Height=5}; progress.SetResourceReference(Control.ForegroundProperty,"Primary"); transition.Children.Add(progress);
            entryTransitionCard=Card(transition); entryTransitionCard.HorizontalAlignment=HorizontalAlignment.Center;entryTransitionCard.VerticalAlignment=VerticalAlignment.Center;entryTransitionCard.Visibility=Visibility.Collapsed;body.Children.Add(entryTransitionCard);
            // Re-adding body keeps it the last child of root, so the DockPanel gives it the
            // remaining space.
            rooms.SelectionChanged+=(_,e)=>{UpdateLobby();RefreshRoomNavigation();}; UpdateLobby(); RefreshRoomNavigation(); footer.Visibility=Visibility.Collapsed;root.Children.Remove(body);root.Children.Add(body);
            conversation.Margin=new Thickness(0,4,0,0);conversation.ColumnDefinitions.Add(new ColumnDefinition());conversation.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(220)});body.Children.Add(conversation);
            var transcript=new DockPanel();var transcriptCard=Card(transcript);transcriptCard.Margin=new Thickness(0,0,12,0);conversation.Children.Add(transcriptCard);
            var composer=new DockPanel{Margin=new Thickness(0,12,0,0),Height=38,VerticalAlignment=VerticalAlignment.Center}; DockPanel.SetDock(composer,Dock.Bottom);transcript.Children.Add(composer);
            send.Width=38;send.Height=38;send.VerticalAlignment=VerticalAlignment.Center;send.Padding=new Thickness(7);send.Margin=new Thickness(6,0,0,0);send.SetResourceReference(BackgroundProperty,"Primary");send.SetResourceReference(ForegroundProperty,"PrimaryInk"); DockPanel.SetDock(send,Dock.Right);composer.Children.Add(send);
            var emoji=new Button{Content=UiIcons.Make("emoji",18),Width=38,Height=38,VerticalAlignment=VerticalAlignment.Center,Padding=new Thickness(7),Margin=new Thickness(0,0,6,0),ToolTip=T("Insert emoji","Chèn biểu cảm")}; DockPanel.SetDock(emoji,Dock.Left);composer.Children.Add(emoji);emoji.ContentTemplate=null;emoji.Click+=(_,e)=>new EmojiPicker(this,emoji,draft).Open();
            AddTextStyleButtons(composer); composer.Children.Add(draft);
            // empty and scroll share one Grid cell; scroll is added later, so it draws above
            // empty.
            var transcriptArea=new Grid(); empty.Text=T("Say hello. Messages appear here while you are in the room.","Chào mọi người nhé. Tin nhắn hiện ở đây trong lúc anh ở trong phòng."); empty.SetResourceReference(TextBlock.ForegroundProperty,"Muted");transcriptArea.Children.Add(empty);scroll=new ScrollViewer{Content=messages,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            transcriptArea.Children.Add(scroll);transcript.Children.Add(transcriptArea);
            var side=new DockPanel();var sideCard=Card(side);Grid.SetColumn(sideCard,1);conversation.Children.Add(sideCard);
            var voicePanel=new StackPanel{Margin=new Thickness(0,0,0,12)}; DockPanel.SetDock(voicePanel,Dock.Top); side.Children.Add(voicePanel);
            var audioHeader=new DockPanel(); audioMenu.Content=UiIcons.Make("settings",16);audioMenu.ContentTemplate=null;audioMenu.Width=28;audioMenu.Height=28;audioMenu.Padding=new Thickness(5);audioMenu.Margin=new Thickness(3,0,0,4);audioMenu.ToolTip=T("Audio settings","Cài đặt âm thanh");audioMenu.Name="RoomAudioSettings"; DockPanel.SetDock(audioMenu,Dock.Right);
            voiceMicIcon.Margin=new Thickness(0,0,7,8); DockPanel.SetDock(voiceMicIcon,Dock.Left); audioHeader.Children.Add(voiceMicIcon); audioHeader.Children.Add(voiceHeading);
            voicePanel.Children.Add(audioHeader);
            var waveRow=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,Height=48,Margin=new Thickness(0,0,0,2)}; waveRow.Children.Add(VoiceWave()); waveRow.Children.Add(OwnerStyle.Frame(voiceAvatar,44,speakerId)); waveRow.Children.Add(VoiceWave()); voicePanel.Children.Add(waveRow);
            // Below 660 px of window height the wave row is hidden to leave room for the people
            // list.
            SizeChanged+=(_,e)=>waveRow.Visibility=ActualHeight<660?Visibility.Collapsed:Visibility.Visible;
            voiceStatus.FontSize=12; voiceStatus.TextAlignment=TextAlignment.Center; voicePanel.Children.Add(voiceStatus); meter.Visibility=Visibility.Collapsed; voicePanel.Children.Add(meter);
            RefreshSpeaker(); mic.Content=MicAction(false,T("Take Mic","Lấy mic")); mute.Content=MuteAction(); retryVoice.Content=UiIcons.Make("network",18);retryVoice.ToolTip=T("Reconnect","Nối lại");System.Windows.Automation.AutomationProperties.SetName(retryVoice,T("Reconnect","Nối lại"));
            var micButtons=new WrapPanel{Margin=new Thickness(6,0,0,0)}; DockPanel.SetDock(micButtons,Dock.Right);
            // Index 1 puts the mic buttons right after send, so they dock just left of it.
            composer.Children.Insert(1,micButtons);
            foreach(var button in new[]{mic,mute}) {button.Width=38;button.Height=38;button.MinHeight=38;button.VerticalAlignment=VerticalAlignment.Center;button.Margin=new Thickness(0,0,6,0);button.Padding=new Thickness(7);micButtons.Children.Add(button);} foreach(var button in new[]{audioMenu}) {button.Margin=new Thickness(0);button.Width=38;button.Height=38;button.Padding=new Thickness(7);button.VerticalAlignment=VerticalAlignment.Center;micButtons.Children.Add(button);}
            retryVoice.Width=38;retryVoice.Height=38;retryVoice.MinHeight=38;retryVoice.Padding=new Thickness(7);retryVoice.Margin=new Thickness(0,0,6,0);retryVoice.VerticalAlignment=VerticalAlignment.Center;DockPanel.SetDock(retryVoice,Dock.Left);
            // Inserted before the last child so draft stays last and keeps filling the remaining
            // width.
            composer.Children.Insert(composer.Children.Count-1,retryVoice);
            // The mic stays disabled until a room is entered; the dimmed retry button marks voice
            // as not connected.
            mic.IsEnabled=false; retryVoice.Visibility=Visibility.Visible; retryVoice.Opacity=.55;
            // A user who holds the mic, or who is queued (Position above 0 and not up next),
            // releases it; anyone else takes it. uint.MaxValue stands for no chosen input device.
            mic.Click+=(_,e)=>{if(voice!=null) if(voice.OwnsMic||voiceState!=null&&voiceState.Position>0&&!voiceState.UpNext)voice.Release();else voice.Take(input==null?uint.MaxValue:input.Id,input!=null&&VoiceInputDevice.IsStereoMix(input.Name));};
            // Audio stays muted while either the whole room is muted or the current speaker is
            // individually muted.
            mute.Click+=(_,e)=>{roomMuted=!roomMuted;if(voice!=null)voice.Mute(roomMuted||mutedAudio.Contains(speakerId));mute.Content=MuteAction();};
            audioMenu.Click+=(_,e)=>AudioMenu();
            // Needs both session and token. The 400 ms pause comes before Retry, which runs off
            // the UI thread.
            retryVoice.Click+=async(_,e)=>{if(session==null||token==null)return;await Task.Delay(400);await Task.Run(()=>voice?.Retry());};
            // Runs every 100 ms. A voice error while holding the mic releases it so the user is
            // not left with a dead mic.
            audioTimer.Tick+=(_,e)=>{if(voice==null)return;meter.Value=voice.Level;UpdateVoiceWaves(voice.Level);if(!string.IsNullOrEmpty(voice.Error)&&voice.OwnsMic){voice.Release();voiceStatus.Text=T("Check Windows microphone and try again.","Kiểm tra mic Windows rồi thử lại nhé.");}};
            InitMicQueue(side);
            var peopleHeader=new StackPanel(); DockPanel.SetDock(peopleHeader,Dock.Top);side.Children.Add(peopleHeader); peopleHeader.Children.Add(peopleLabel);
            peopleSearch.Padding=new Thickness(8);peopleSearch.Margin=new Thickness(0,0,0,8);peopleSearch.ToolTip=T("Search people","Tìm người trong phòng");peopleSearch.Visibility=Visibility.Collapsed;peopleSearch.TextChanged+=(_,e)=>FillPeople();side.Children.Add(people);
            // The counter in the tooltip tracks MaxLength 500 set on draft.
            people.BorderThickness=new Thickness(0); draft.Padding=new Thickness(10,6,10,6);draft.ToolTip=T("Enter to send · 0/500 characters · no links","Enter để gửi · 0/500 ký tự · không gửi link");draft.TextChanged+=(_,e)=>draft.ToolTip=T("Enter to send · ","Enter để gửi · ")+draft.Text.Length+T("/500 characters · no links","/500 ký tự · không gửi link");
            foreach(var control in new Control[]{draft,people,rooms,roomSearch,peopleSearch}){control.SetResourceReference(BackgroundProperty,"Field");control.SetResourceReference(ForegroundProperty,"Ink");control.SetResourceReference(BorderBrushProperty,"Edge");}
            // A transparent ToggleButton covers the box and binds IsDropDownOpen two-way, so a
            // click anywhere opens the list. The popup list scrolls past 250 px.
            rooms.Template=(ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ComboBox'><Grid><Border Background='{DynamicResource Field}' BorderBrush='{DynamicResource Edge}' BorderThickness='1' CornerRadius='6' Padding='10,8'><DockPanel><TextBlock DockPanel.Dock='Right' Text='⌄' Margin='10,0,0,0'/><ContentPresenter Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'/></DockPanel></Border><ToggleButton Focusable='False' IsChecked='{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}'><ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Border Background='Transparent'/></ControlTemplate></ToggleButton.Template></ToggleButton><Popup IsOpen='{TemplateBinding IsDropDownOpen}' Placement='Bottom' AllowsTransparency='True' Focusable='False'><Border Background='{DynamicResource Field}' BorderBrush='{DynamicResource Edge}' BorderThickness='1' MinWidth='220' Padding='6'><ScrollViewer MaxHeight='250' CanContentScroll='True'><ItemsPresenter/></ScrollViewer></Border></Popup></Grid></ControlTemplate>");
            // access is -1 when the room is adult and the age box is unchecked, 1 whenever the box
            // is checked, and 0 otherwise. The 8000 ms token starts counting at creation, so the
            // 650 ms pause below uses part of it and leaves about 7.35 s for EnterAsync.
            enter.Click+=async(_,e)=>{if(client==null)return;enter.IsEnabled=false;RoomDefinition room=RoomFor();int access=room.Adult&&adult.IsChecked!=true?-1:adult.IsChecked==true?1:0;var cts=new System.Threading.CancellationTokenSource(8000);
            // Order matters here: the old voice client is stopped before its replacement is built,
            // and StateChanged is hooked before Start so the handler is in place when the client
            // begins. State changes go through BeginInvoke so the handler can touch controls
            // whatever thread raises them. The input falls back from the saved device name (only
            // when it has a DirectSound id) to the first microphone, then to MicrophoneFor; with
            // no device, uint.MaxValue is passed as the id. The rules version is the first 12
            // bytes of a SHA-256 over the UTF-8 rules text, giving 24 lowercase hex characters.
            // reportContext then holds rules, version and report id, in that order.
            try{starting=true;UpdateStatus(T("Connecting to room…","Đang kết nối vào phòng…"),true);await Task.Delay(650);PublicRoomAbuseResult result=await client.EnterAsync(selfId,room,access,cts.Token);session=result.Session;token=result.Token;mic.IsEnabled=true;retryVoice.Opacity=1.0;roomMuted=false;closed=false;voice?.Stop();voice=new(this);voice.StateChanged+=(_,_2)=>Dispatcher.BeginInvoke(()=>{if(voiceState?.HasMessageError==true&&input!=null)message.Text=T("Text chat needs recovery.","Chat chữ cần khôi phục.")+" ("+voiceFailure+" "+T("stage")+" "+input.Name+" "+VoiceInputDevice.DriverText(input.Name)+")";if(voiceState?.HasMessageError==true&&input!=null&&input.Name.IndexOf("[VAC Loopback]",StringComparison.OrdinalIgnoreCase)>=0)message.Text=T("VAC uses 2025-03-24 driver; stable build is 2025-03-24r1","VAC dùng driver 2025‑03‑24; bộ ổn định là 2025‑03‑24r1");if(Escape(session)!=session){session=null;mic.IsEnabled=false;retryVoice.Opacity=.55;};RefreshVoiceStatus(false);RefreshSpeaker();voice.Mute(roomMuted || mutedAudio.Contains(speakerId));});voice.Start();WasmListenEnabled=true;input=VoiceInputDevice.Microphones().FirstOrDefault(item=>item.Name.Equals(VoiceInputDevice.Selected,StringComparison.OrdinalIgnoreCase)&&item.DirectSoundId!=null)??VoiceInputDevice.Microphones().FirstOrDefault();if(input==null)input=VoiceInputDevice.MicrophoneFor(VoiceInputDevice.Listening,false);await Task.Delay(220);WasmDisplayName=client.DisplayNameFor(selfId!);voice.Take(input==null?uint.MaxValue:input.Id,input!=null&&VoiceInputDevice.IsStereoMix(input.Name));activeRules=room.Rules;reportContext.Clear();reportContext.Add(activeRules);reportContext.Add(activeRulesVersion=System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(activeRules)).Take(12).Select(x=>x.ToString("x2")).Aggregate((a,b)=>a+b));reportContext.Add(publicRoomReportID);UpdateStatus(T("","Mời nhập tin nhắn."),false);await RunEntryTransitionAsync(lobbyCard,entryTransitionCard,scroll);
                // The poll timer starts before the first Refresh. The room-count timer starts only
                // after a successful entry, and reconnections starts from 0 for the new room.
                timer.Start();await Refresh();Announce(room.Display+" — "+T("message, [name], camera, notice, and kick actions follow window focus.","hành động tin nhắn, [tên], camera, thông báo và đá thành viên theo tiêu điểm cửa sổ."));open=true;draft.Focus();footer.Visibility=Visibility.Collapsed;reconnections=0;await RefreshRoomsAsync(true);await RefreshRoomNavigationWorkbench();countTimer.Start();}
            catch(Exception ex) when(ex is TimeoutException||ex is TaskCanceledException){starting=false;UpdateStatus(T("Cannot connect to online rooms","Không kết nối được phòng online"),false);enter.IsEnabled=true;}
            catch(Exception ex){string detail=ex is OnlineRoomException || ex is InvalidOperationException?ex.Message:ex.GetType().Name;starting=false;UpdateStatus(detail,false);enter.IsEnabled=true;}finally{cts.Dispose();}};
            // The session is copied first so the leave request uses the value from before Reset
            // runs. Leave errors are ignored because local state is already cleared.
            leave.Click+=async(_,e)=>{open=false;retryVoice.Visibility=Visibility.Visible;retryVoice.Opacity=.55;roomRulesLink!.Visibility=Visibility.Collapsed;WasmListenEnabled=false;voice?.Stop();voice=null;string? exiting=session;Reset();UpdateStatus(T("Left room","Đã rời phòng"),false);if(exiting!=null)try{await client.LeaveAsync(exiting);}catch{}};
            // The button sends the raw draft; only the Ctrl+Enter path applies composerStyle. The
            // 4 s limit covers only SendAsync, and any failure resets the room. The button comes
            // back only if a session survived.
            send.Click+=async(_,e)=>{if(client==null||session==null)return;send.IsEnabled=false;var cts=new CancellationTokenSource(4000);try{await client.SendAsync(session,draft.Text,cts.Token);draft.Clear();await Refresh();}
                catch(OperationCanceledException){Reset();UpdateStatus(T("Did not reach server before your room expired","Chưa gửi kịp, phòng đã hết hạn"),false);}
                catch(OnlineAccountException){Reset();UpdateStatus(T("Check account@mail.example sign-in and language","Kiểm tra tài khoản account@mail.example và ngôn ngữ"),false);}
                catch(Exception ex){Reset();UpdateStatus(ex.Message,false);}finally{cts.Dispose();if(session!=null)send.IsEnabled=true;}};
            // Fires only for Ctrl with no other modifier; plain Enter and Ctrl+Shift+Enter fall
            // through. The style is cloned before the await so changes made while sending do not
            // alter the message.
            draft.PreviewKeyDown+=async(_,e)=>{if(e.Key!=Key.Enter||Keyboard.Modifiers!=ModifierKeys.Control)return;e.Handled=true;if(client==null||session==null)return;send.IsEnabled=false;var cts=new CancellationTokenSource(4000);try{var saved=composerStyle!.Clone();TextChoiceWindow.RememberStyle(saved);await client.SendAsync(session,TextChoiceWindow.Compose(draft.Text,saved),cts.Token);draft.Clear();await Refresh();}
            catch(OperationCanceledException){Reset();UpdateStatus(T("Did not reach server before your room expired","Chưa gửi kịp, phòng đã hết hạn"),false);}
            catch(OnlineAccountException){Reset();UpdateStatus(T("Check account@mail.example sign-in and language","Kiểm tra tài khoản account@mail.example và ngôn ngữ"),false);}
            catch(Exception ex){Reset();UpdateStatus(ex.Message,false);}finally{cts.Dispose();if(session!=null)send.IsEnabled=true;}};
            // Each tick needs a live session and stops the timer otherwise. After a good refresh
            // the mic is taken back if it was lost, unless entry is still starting, there is no
            // token, or the user muted the room; voice is assumed non-null while a session exists.
            // A 404 closes the room and sends leave on a worker thread without waiting. A 423
            // resets and shows the server text. Any other failure tries a rejoin: reconnections
            // counts consecutive failed ticks, so the first three rejoin and the fourth gives up.
            // A successful tick sets the count back to 0.
            timer.Tick+=async(_,e)=>{if(session==null){timer.Stop();return;}if(client!=null)try{await Refresh();serviceAnnouncement.Visibility=Visibility.Collapsed;if(!starting&&token!=null&&!roomMuted&&!voice!.OwnsMic)voice.Take(input==null?uint.MaxValue:input.Id,input!=null&&VoiceInputDevice.IsStereoMix(input.Name));reconnections=0;}
                catch(OnlineRoomException ex) when(ex.StatusCode==System.Net.HttpStatusCode.NotFound){closed=true;timer.Stop();string old=session;Reset();if(old!=null)_=Task.Run(()=>{try{client.Call("leave",new OnlineRoomPayload{Session=old});}catch{}});}
                catch(OnlineRoomException ex) when((int)ex.StatusCode==423){Reset();UpdateStatus(ex.Message,false);}
                catch(Exception){if(token==null){Reset();UpdateStatus(T("Room closed; inactive for 1 minute","Phòng đóng, không hoạt động 1 phút"),false);return;}string old=session;session=null;if(old==null){Reset();UpdateStatus(T("Room connection ended","Kết nối phòng đã kết thúc"),false);return;}if(++reconnections>3){Reset();UpdateStatus(T("Lost connection to international room","Mất kết nối phòng quốc tế"),false);return;}try{UpdateStatus(T("Connecting to message server…","Đang nối lại máy chủ tin nhắn…"),false);var recovered=await client.RejoinAsync(old,selfId);session=recovered.Session;token=recovered.Token;voice?.SetCredentials(session,token);roomMuted=false;voice?.Mute(mutedAudio.Contains(speakerId));if(recovered.Message!=null)UpdateStatus(recovered.Message+T(" Reconnecting audio…"," Nối lại âm thanh…"),false);mic.IsEnabled=true;retryVoice.Opacity=1;retryVoice.Visibility=Visibility.Visible;try{await Refresh();}catch{}if(!starting&&token!=null)_=Task.Run(()=>voice?.Retry());}catch(OnlineRoomException ex) when(ex.StatusCode==System.Net.HttpStatusCode.NotFound){Reset();UpdateStatus(T("Room is no longer available","Phòng hiện đã đóng"),false);}catch(OnlineRoomException ex) when((int)ex.StatusCode==423){Reset();UpdateStatus(ex.Message,false);}catch(OnlineRoomException ex) when((int)ex.StatusCode==429){UpdateStatus(ex.Message,false);}catch(Exception recoveryError){UpdateStatus(T("Still reconnecting · ","Còn đang nối lại · ")+recoveryError.GetType().Name,false);}}};
            // The leave call runs on the thread pool so closing does not wait on the network. The
            // Reset here puts the window in its initial state before it is shown. Loaded polls
            // every 50 ms until the window is visible, then runs the entrance.
            Closed+=(_,e)=>{closed=true;timer.Stop();string old=session;Reset();if(old!=null)_=Task.Run(()=>{try{client.Call("leave",new OnlineRoomPayload{Session=old});}catch{}});}; Reset(); this.Loaded+=async(_,e)=>{while(!IsVisible)await Task.Delay(50);await RunEntranceAsync();AttentionHighlighter.Scan(this);};
            // Count refresh errors are ignored, and the next 15 s tick tries again. The timer is
            // stopped on close.
            countTimer.Tick+=async(_,e)=>{if(client!=null)try{await RefreshRoomsAsync(false);}catch{}};Closed+=(_,e)=>countTimer.Stop();
        }
    }
}
