/*
 * Builds the whole online-rooms window in code inside the constructor. It copies the owner's
 * resources so that the theme keys used throughout (Shell, Ink, Field, Edge, Muted and the rest)
 * resolve here too. The layout is a root DockPanel with a collapsible navigation column on the
 * left, a top strip (banner, announcement, camera dock) and a body holding the lobby card, the
 * entry-transition card and the two-column conversation grid. Most controls are fields of the
 * partial class: the constructor places, styles and wires them to handlers such as JoinClicked,
 * SendClicked, PollTick and CountTick. It then calls Reset and hooks Loaded.
 */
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
        /// <summary>
        /// Width and height are clamped to the work area; with a 1366×728 work area the window
        /// opens at 1180×728. Resources are copied entry by entry from the owner's dictionary at
        /// construction, so entries the owner replaces afterwards are not seen here. The `!` on
        /// SignedInId only silences the nullable warning; a null id would still be stored.
        /// </summary>
        public OnlineRoomsWindow(OnlineAuthService service,Window owner) { client=new(service); supportClient=new(service); selfId=service.SignedInId!; appearanceSource=owner; Title="VelsaVo Beta — "+T("Online rooms","Phòng online"); Width=Math.Min(1180,SystemParameters.WorkArea.Width); Height=Math.Min(900,SystemParameters.WorkArea.Height); MinWidth=0; MinHeight=0; ResizeMode=ResizeMode.CanResize; WindowStartupLocation=WindowStartupLocation.CenterScreen; foreach(var key in owner.Resources.Keys) Resources[key]=owner.Resources[key]; FontFamily=new("Segoe UI"); FontSize=14; SetResourceReference(BackgroundProperty,"Shell"); SetResourceReference(ForegroundProperty,"Ink");
            var root=new DockPanel{Margin=new Thickness(16)}; Content=root;
            var navigation=new DockPanel{Width=172,Margin=new Thickness(0,0,12,0)}; DockPanel.SetDock(navigation,Dock.Left); root.Children.Add(navigation);
            var navigationHeader=new DockPanel{Margin=new Thickness(0,0,0,14)}; DockPanel.SetDock(navigationHeader,Dock.Top); navigation.Children.Add(navigationHeader);
            // ContentTemplate is set to null locally, which overrides any template a copied style
            // might supply, so the icon set by UpdateRoomNavigationToggle is shown as is.
            roomNavigationToggle=new Button{Name="RoomNavigationToggle",Width=28,Height=28,Padding=new Thickness(0),ContentTemplate=null,VerticalAlignment=VerticalAlignment.Top}; DockPanel.SetDock(roomNavigationToggle,Dock.Right); navigationHeader.Children.Add(roomNavigationToggle);
            var navigationTitle=new TextBlock{Text="VelsaVo Beta",FontSize=17,FontWeight=FontWeights.Bold,VerticalAlignment=VerticalAlignment.Center}; navigationHeader.Children.Add(navigationTitle);
            var navigationTop=new StackPanel(); DockPanel.SetDock(navigationTop,Dock.Top); navigation.Children.Add(navigationTop);
            // The search box stays collapsed, but its TextChanged handler is still attached, so
            // RefreshRoomNavigation refilters whenever its text changes.
            roomSearchLabel.Visibility=Visibility.Collapsed; roomSearch.Visibility=Visibility.Collapsed; roomSearch.TextChanged+=(_,e)=>RefreshRoomNavigation();
            createOwnRoom=new Button{Content=RoomButton("enter",T("Create Room","Tạo phòng")),IsEnabled=false,Opacity=.45,HorizontalContentAlignment=HorizontalAlignment.Left,Padding=new Thickness(8,10,8,10),Margin=new Thickness(0,0,0,8),ToolTip=T("Coming soon","Sắp có")};
            navigationTop.Children.Add(createOwnRoom);
            var navigationList=new ScrollViewer{Content=roomNavigation,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled}; navigation.Children.Add(navigationList);
            // When hidden, the column shrinks to 28, the same width as the toggle, so only the
            // toggle stays visible. The toggle's own icon is refreshed on each click and once at
            // startup.
            roomNavigationToggle.Click+=(_,e)=>{roomNavigationHidden=!roomNavigationHidden;navigation.Width=roomNavigationHidden?28:172;navigationTop.Visibility=navigationList.Visibility=navigationTitle.Visibility=roomNavigationHidden?Visibility.Collapsed:Visibility.Visible;UpdateRoomNavigationToggle();};UpdateRoomNavigationToggle();
            var top=new StackPanel(); DockPanel.SetDock(top,Dock.Top); root.Children.Add(top);
            roomBanner=new Border{CornerRadius=new CornerRadius(14),Padding=new Thickness(14),Height=108,BorderThickness=new Thickness(1),ClipToBounds=true}; roomBanner.SetResourceReference(Border.BackgroundProperty,"Field"); roomBanner.SetResourceReference(Border.BorderBrushProperty,"Edge"); top.Children.Add(roomBanner);
            var bannerGrid=new Grid(); roomBanner.Child=bannerGrid;
            // Stretch.Fill scales the path's 0–750 coordinate range into the 280×56 box.
            // IsHitTestVisible=false keeps the decoration from taking mouse input.
            var wave=new System.Windows.Shapes.Path{Data=Geometry.Parse("M0,50 C90,-30 160,130 250,50 S410,-30 500,50 S660,130 750,50"),StrokeThickness=18,Opacity=.1,Stretch=Stretch.Fill,HorizontalAlignment=HorizontalAlignment.Right,Width=280,Height=56,IsHitTestVisible=false}; wave.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty,"AccentBlue"); bannerGrid.Children.Add(wave);
            var bannerLayout=new DockPanel(); bannerGrid.Children.Add(bannerLayout);
            AddCameraControl(bannerLayout, service);
            notificationBell.Name="RoomNotifications"; notificationBell.Content=UiIcons.Make("bell",20); notificationBell.ToolTip=T("Room notifications","Thông báo trong phòng"); notificationBell.VerticalAlignment=VerticalAlignment.Top; DockPanel.SetDock(notificationBell,Dock.Right); bannerLayout.Children.Add(notificationBell);
            DockPanel.SetDock(leave,Dock.Right); bannerLayout.Children.Add(leave);
            AddRoomSupportButtons(bannerLayout);
            // The banner children are snapshotted and cleared so they can be re-added in a fixed
            // order. At least five must exist here, or indexing throws IndexOutOfRangeException.
            // Any beyond the fifth are dropped by Clear and never re-added.
            var actions=bannerLayout.Children.Cast<UIElement>().ToArray(); bannerLayout.Children.Clear();
            // In a DockPanel, earlier Dock.Right children sit farther right, so actions[2] becomes
            // the rightmost item and actions[0] the innermost. Only Button children are resized to
            // 34×34.
            foreach(var item in new[]{actions[2],actions[3],actions[4],actions[1],actions[0]}){ if(item is Button icon){icon.Width=34;icon.Height=34;icon.Margin=new Thickness(4,0,0,0);} bannerLayout.Children.Add(item); }
            // A fresh ContextMenu is built on every click. It is given this window's Resources
            // because a popup menu is not in the window's visual tree and would otherwise miss the
            // theme keys. The sound item writes its checked state back to messageSounds. Opening
            // the menu also clears the unread count and resets the bell icon.
            notificationBell.Click+=(_,e)=>{unreadMessages=0; notificationBell.Content=UiIcons.Make("bell",20); var menu=new ContextMenu{Resources=Resources,PlacementTarget=notificationBell}; var sound=new MenuItem{Header=T("Sound for new messages while away","Âm báo tin mới khi xem cửa sổ khác"),IsCheckable=true,IsChecked=messageSounds};sound.Click+=(a,b)=>messageSounds=sound.IsChecked;menu.Items.Add(sound);AddRoomNotificationLog(menu);menu.IsOpen=true;};
            // Bringing the window to the front counts as having seen the messages, so the unread
            // count and the bell icon are reset.
            Activated+=(_,e)=>{unreadMessages=0;notificationBell.Content=UiIcons.Make("bell",20);};
            // Added after the right-docked actions, so it docks left of them. The titles panel
            // added next is the last child and fills the space between.
            DockPanel.SetDock(bannerIcon,Dock.Left); bannerIcon.SetResourceReference(BackgroundProperty,"Outgoing"); bannerIcon.SetResourceReference(ForegroundProperty,"AccentPurple"); bannerLayout.Children.Add(bannerIcon);
            var titles=new StackPanel{VerticalAlignment=VerticalAlignment.Center}; bannerLayout.Children.Add(titles); var titleLine=new StackPanel{Orientation=Orientation.Horizontal}; titles.Children.Add(titleLine); titleLine.Children.Add(heading); titleLine.Children.Add(bannerCount); bannerCount.SetResourceReference(TextBlock.ForegroundProperty,"Muted"); subtitle.TextWrapping=TextWrapping.Wrap;subtitle.SetResourceReference(TextBlock.ForegroundProperty,"Muted");titles.Children.Add(subtitle);
            status.FontSize=11; status.Margin=new Thickness(0,4,0,0); status.SetResourceReference(TextBlock.ForegroundProperty,"Muted"); titles.Children.Add(status);
            // Each item carries the room id in Tag and the display name in Content. The initial
            // selection happens before SelectionChanged is hooked, so the lobby is filled by the
            // direct UpdateLobby call further down.
            foreach(var item in PublicRooms.All) rooms.Items.Add(new ComboBoxItem{Content=item.Name,Tag=item.Id}); rooms.SelectedIndex=0;
            // Setting ContentTemplate to null locally overrides any template from the copied
            // styles, so the icons placed in these buttons render directly.
            enter.Name="EnterRoom"; leave.Name="LeaveRoom"; send.Name="RoomSend"; foreach(var button in new[]{enter,leave,send}) button.ContentTemplate=null;
            RoomLabels(); top.Children.Add(serviceAnnouncement); top.Children.Add(cameraDock);
            serviceAnnouncement.SetResourceReference(TextBlock.ForegroundProperty,"AccentPurple"); leave.Margin=new Thickness(4,0,0,0); leave.Width=34;leave.Height=34;leave.Padding=new Thickness(7);leave.VerticalAlignment=VerticalAlignment.Top;
            // The link reads activeRules at click time, so it shows whichever room's rules are
            // current. An empty string falls back to the prompt to select a room.
            roomRulesLink=new Button{Content=T("Room rules","Nội quy phòng"),FontSize=10,Padding=new Thickness(2),Margin=new Thickness(0,3,0,0),HorizontalAlignment=HorizontalAlignment.Right,Background=Brushes.Transparent,BorderThickness=new Thickness(0)}; roomRulesLink.SetResourceReference(ForegroundProperty,"Muted"); roomRulesLink.Click+=(_,e)=>MessageBox.Show(this,activeRules.Length>0?activeRules:T("Select a room to read its rules.","Chọn phòng để đọc nội quy."),"VelsaVo Beta"); DockPanel.SetDock(roomRulesLink,Dock.Bottom); roomRulesLink.Visibility=Visibility.Collapsed;
            root.Children.Add(body);
            lobby.HorizontalAlignment=HorizontalAlignment.Center; lobby.VerticalAlignment=VerticalAlignment.Center;
            lobby.Children.Add(new TextBlock{Text=T("VOICE & TEXT COMMUNITY","CỘNG ĐỒNG TRÒ CHUYỆN"),FontSize=11,Margin=new Thickness(0,0,0,16)});
            lobby.Children.Add(roomTitle); lobby.Children.Add(roomDescription);
            var lobbyHint=new TextBlock{Text=T("Enter to see who is here and start a conversation.","Vào phòng để xem ai đang ở đây và bắt đầu trò chuyện."),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,0)}; lobbyHint.SetResourceReference(TextBlock.ForegroundProperty,"Muted"); lobby.Children.Add(lobbyHint);
            adult.Content=T("I am 18 or older (18+ room)","Tôi từ 18 tuổi trở lên (phòng 18+)"); adult.Margin=new Thickness(0,16,0,0); lobby.Children.Add(adult);
            enter.Margin=new Thickness(0,20,0,0); enter.Padding=new Thickness(16,10,16,10); lobby.Children.Add(enter);
            // The lobby card shares the body with the entry-transition card and the conversation
            // grid; which one shows depends on visibility set elsewhere.
            lobbyCard=Card(lobby); lobbyCard.MaxWidth=520;lobbyCard.HorizontalAlignment=HorizontalAlignment.Center;lobbyCard.VerticalAlignment=VerticalAlignment.Center;body.Children.Add(lobbyCard);
            var transition=new StackPanel{Width=300,Margin=new Thickness(12)};
            var transitionIcon=UiIcons.Make("enter",34); transitionIcon.HorizontalAlignment=HorizontalAlignment.Center;transitionIcon.Margin=new Thickness(0,0,0,18);transition.Children.Add(transitionIcon);
            transition.Children.Add(entryTransitionText);
            var transitionNote=new TextBlock{Text=T("Getting your room ready…","Đang chuẩn bị phòng cho bạn…"),TextAlignment=TextAlignment.Center,Margin=new Thickness(0,10,0,20)}; transitionNote.SetResourceReference(TextBlock.ForegroundProperty,"Muted"); transition.Children.Add(transitionNote);
            var progress=new ProgressBar{IsIndeterminate=true,Height=5}; progress.SetResourceReference(Control.ForegroundProperty,"Primary"); transition.Children.Add(progress);
            // The transition card starts collapsed, and its progress bar is indeterminate, so it
            // shows activity without a percentage.
            entryTransitionCard=Card(transition); entryTransitionCard.HorizontalAlignment=HorizontalAlignment.Center;entryTransitionCard.VerticalAlignment=VerticalAlignment.Center;entryTransitionCard.Visibility=Visibility.Collapsed;body.Children.Add(entryTransitionCard);
            // Removing and re-adding body keeps it as root's last child, which DockPanel's default
            // LastChildFill makes fill the space left over. This holds even if the calls just
            // above have added children to root.
            rooms.SelectionChanged+=(_,e)=>{UpdateLobby();RefreshRoomNavigation();}; UpdateLobby(); RefreshRoomNavigation(); footer.Visibility=Visibility.Collapsed;root.Children.Remove(body);root.Children.Add(body);
            // The first column is star-sized and takes whatever width the fixed 220-pixel people
            // column leaves.
            conversation.Margin=new Thickness(0,4,0,0);conversation.ColumnDefinitions.Add(new ColumnDefinition());conversation.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(220)});body.Children.Add(conversation);
            var transcript=new DockPanel();var transcriptCard=Card(transcript);transcriptCard.Margin=new Thickness(0,0,12,0);conversation.Children.Add(transcriptCard);
            // The composer is docked to the bottom before the transcript area is added, so the
            // area added later fills the space above it.
            var composer=new DockPanel{Margin=new Thickness(0,12,0,0),Height=38,VerticalAlignment=VerticalAlignment.Center}; DockPanel.SetDock(composer,Dock.Bottom);transcript.Children.Add(composer);
            send.Width=38;send.Height=38;send.VerticalAlignment=VerticalAlignment.Center;send.Padding=new Thickness(7);send.Margin=new Thickness(6,0,0,0);send.SetResourceReference(BackgroundProperty,"Primary");send.SetResourceReference(ForegroundProperty,"PrimaryInk"); DockPanel.SetDock(send,Dock.Right);composer.Children.Add(send);
            // The picker is handed draft so that the chosen emoji is inserted into the message
            // being typed.
            var emoji=new Button{Content=UiIcons.Make("emoji",18),Width=38,Height=38,VerticalAlignment=VerticalAlignment.Center,Padding=new Thickness(7),Margin=new Thickness(0,0,6,0),ToolTip=T("Insert emoji","Chèn biểu cảm")}; DockPanel.SetDock(emoji,Dock.Left);composer.Children.Add(emoji);emoji.ContentTemplate=null;emoji.Click+=(_,e)=>new EmojiPicker(this,emoji,draft).Open();
            AddTextStyleButtons(composer); composer.Children.Add(draft);
            // The empty-state text and the message scroller share one grid cell, with the scroller
            // drawn on top.
            var transcriptArea=new Grid(); empty.Text=T("Say hello. Messages appear here while you are in the room.","Chào mọi người nhé. Tin nhắn hiện ở đây trong lúc anh ở trong phòng."); empty.SetResourceReference(TextBlock.ForegroundProperty,"Muted");transcriptArea.Children.Add(empty);scroll=new ScrollViewer{Content=messages,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            transcriptArea.Children.Add(scroll);transcript.Children.Add(transcriptArea);
            var side=new DockPanel();var sideCard=Card(side);Grid.SetColumn(sideCard,1);conversation.Children.Add(sideCard);
            var voicePanel=new StackPanel{Margin=new Thickness(0,0,0,12)}; DockPanel.SetDock(voicePanel,Dock.Top); side.Children.Add(voicePanel);
            // audioMenu is only styled here; it is placed into the mic button row further down,
            // where the Dock value has no effect because that parent is a WrapPanel.
            var audioHeader=new DockPanel(); audioMenu.Content=UiIcons.Make("settings",16);audioMenu.ContentTemplate=null;audioMenu.Width=28;audioMenu.Height=28;audioMenu.Padding=new Thickness(5);audioMenu.Margin=new Thickness(3,0,0,4);audioMenu.ToolTip=T("Audio settings","Cài đặt âm thanh");audioMenu.Name="RoomAudioSettings"; DockPanel.SetDock(audioMenu,Dock.Right);
            voiceMicIcon.Margin=new Thickness(0,0,7,8); DockPanel.SetDock(voiceMicIcon,Dock.Left); audioHeader.Children.Add(voiceMicIcon); audioHeader.Children.Add(voiceHeading);
            voicePanel.Children.Add(audioHeader);
            // The speaker avatar is framed between two wave visuals, which UpdateVoiceWaves drives
            // from the live input level.
            var waveRow=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,Height=48,Margin=new Thickness(0,0,0,2)}; waveRow.Children.Add(VoiceWave()); waveRow.Children.Add(OwnerStyle.Frame(voiceAvatar,44,speakerId)); waveRow.Children.Add(VoiceWave()); voicePanel.Children.Add(waveRow);
            // Below 660 pixels of window height the wave row is collapsed, so at 640 it is hidden
            // and the voice panel keeps its status, meter and queue visible.
            SizeChanged+=(_,e)=>waveRow.Visibility=ActualHeight<660?Visibility.Collapsed:Visibility.Visible;
            voiceStatus.FontSize=12; voiceStatus.TextAlignment=TextAlignment.Center; voicePanel.Children.Add(voiceStatus); meter.Visibility=Visibility.Collapsed; voicePanel.Children.Add(meter);
            RefreshSpeaker(); mic.Content=MicAction(false,T("Take Mic","Lấy mic")); mute.Content=MuteAction(); retryVoice.Content=UiIcons.Make("network",18);retryVoice.ToolTip=T("Reconnect","Nối lại");System.Windows.Automation.AutomationProperties.SetName(retryVoice,T("Reconnect","Nối lại"));
            var micButtons=new WrapPanel{Margin=new Thickness(6,0,0,0)}; DockPanel.SetDock(micButtons,Dock.Right);
            // At this point send is child 0, so inserting at 1 places the right-docked mic row
            // directly left of send.
            composer.Children.Insert(1,micButtons);
            foreach(var button in new[]{mic,mute}) {button.Width=38;button.Height=38;button.MinHeight=38;button.VerticalAlignment=VerticalAlignment.Center;button.Margin=new Thickness(0,0,6,0);button.Padding=new Thickness(7);micButtons.Children.Add(button);} foreach(var button in new[]{audioMenu}) {button.Margin=new Thickness(0);button.Width=38;button.Height=38;button.Padding=new Thickness(7);button.VerticalAlignment=VerticalAlignment.Center;micButtons.Children.Add(button);}
            retryVoice.Width=38;retryVoice.Height=38;retryVoice.MinHeight=38;retryVoice.Padding=new Thickness(7);retryVoice.Margin=new Thickness(0,0,6,0);retryVoice.VerticalAlignment=VerticalAlignment.Center;DockPanel.SetDock(retryVoice,Dock.Left);
            // Inserting before the last child keeps draft last, so draft still fills the remaining
            // composer width. Docked left, the retry button sits after the emoji and text-style
            // buttons.
            composer.Children.Insert(composer.Children.Count-1,retryVoice);
            mic.IsEnabled=false; retryVoice.Visibility=Visibility.Visible; retryVoice.Opacity=.55;
            // The else binds to the inner if, so nothing happens while voice is null. The button
            // releases when this user holds the mic or waits in the queue (Position above zero and
            // not UpNext); otherwise it takes the mic. uint.MaxValue is passed as the device id
            // when no input is chosen, and the Stereo Mix flag comes from the input's name.
            mic.Click+=(_,e)=>{if(voice!=null) if(voice.OwnsMic||voiceState!=null&&voiceState.Position>0&&!voiceState.UpNext)voice.Release();else voice.Take(input==null?uint.MaxValue:input.Id,input!=null&&VoiceInputDevice.IsStereoMix(input.Name));};
            // The effective mute is the room-wide toggle OR a per-user mute of the current speaker
            // held in mutedAudio.
            mute.Click+=(_,e)=>{roomMuted=!roomMuted;if(voice!=null)voice.Mute(roomMuted||mutedAudio.Contains(speakerId));mute.Content=MuteAction();};
            audioMenu.Click+=(_,e)=>AudioMenu();
            retryVoice.Click+=RetryClicked;
            // Each tick feeds the current level to the meter and the waves. If the voice client
            // reports an error while holding the mic, the mic is released and the user is told to
            // check the Windows microphone.
            audioTimer.Tick+=(_,e)=>{if(voice==null)return;meter.Value=voice.Level;UpdateVoiceWaves(voice.Level);if(!string.IsNullOrEmpty(voice.Error)&&voice.OwnsMic){voice.Release();voiceStatus.Text=T("Check Windows microphone and try again.","Kiểm tra mic Windows rồi thử lại nhé.");}};
            InitMicQueue(side);
            var peopleHeader=new StackPanel(); DockPanel.SetDock(peopleHeader,Dock.Top);side.Children.Add(peopleHeader); peopleHeader.Children.Add(peopleLabel);
            // people is the last child of side, so it fills the space under the voice panel, the
            // mic queue and the header.
            peopleSearch.Padding=new Thickness(8);peopleSearch.Margin=new Thickness(0,0,0,8);peopleSearch.ToolTip=T("Search people","Tìm người trong phòng");peopleSearch.Visibility=Visibility.Collapsed;peopleSearch.TextChanged+=(_,e)=>FillPeople();side.Children.Add(people);
            // The tooltip recomputes the count on each edit; with 12 characters typed it reads
            // "Enter to send · 12/500 characters · no links". This only displays the count and
            // does not limit input.
            people.BorderThickness=new Thickness(0); draft.Padding=new Thickness(10,6,10,6);draft.ToolTip=T("Enter to send · 0/500 characters · no links","Enter để gửi · 0/500 ký tự · không gửi link");draft.TextChanged+=(_,e)=>draft.ToolTip=T("Enter to send · ","Enter để gửi · ")+draft.Text.Length+T("/500 characters · no links","/500 ký tự · không gửi link");
            foreach(var control in new Control[]{draft,people,rooms,roomSearch,peopleSearch}){control.SetResourceReference(BackgroundProperty,"Field");control.SetResourceReference(ForegroundProperty,"Ink");control.SetResourceReference(BorderBrushProperty,"Edge");}
            // The template is parsed at runtime, and XamlReader.Parse throws on malformed markup.
            // A transparent ToggleButton covers the whole box and is bound two-way to
            // IsDropDownOpen, so a click anywhere opens or closes the popup. DynamicResource
            // lookups resolve against the copied window resources.
            rooms.Template=(ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ComboBox'><Grid><Border Background='{DynamicResource Field}' BorderBrush='{DynamicResource Edge}' BorderThickness='1' CornerRadius='6' Padding='10,8'><DockPanel><TextBlock DockPanel.Dock='Right' Text='⌄' Margin='10,0,0,0'/><ContentPresenter Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'/></DockPanel></Border><ToggleButton Focusable='False' IsChecked='{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}'><ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Border Background='Transparent'/></ControlTemplate></ToggleButton.Template></ToggleButton><Popup IsOpen='{TemplateBinding IsDropDownOpen}' Placement='Bottom' AllowsTransparency='True' Focusable='False'><Border Background='{DynamicResource Field}' BorderBrush='{DynamicResource Edge}' BorderThickness='1' MinWidth='220' Padding='6'><ScrollViewer MaxHeight='250' CanContentScroll='True'><ItemsPresenter/></ScrollViewer></Border></Popup></Grid></ControlTemplate>");
            // The leave call runs on the thread pool so closing does not wait on the network. The
            // Reset here puts the window in its initial state before it is shown. Loaded refreshes
            // the room counts and starts the 15 s count timer, which is stopped on close.
            enter.Click+=JoinClicked; leave.Click+=LeaveClicked; send.Click+=SendClicked; draft.PreviewKeyDown+=DraftKeyDown; timer.Tick+=PollTick;
            // Reset runs inside the constructor, before the window is shown and before Loaded is
            // hooked.
            Closed+=OnClosed; Reset(); Loaded+=WindowLoaded;
            // Closed handlers run in subscription order, so this stop runs after OnClosed.
            countTimer.Tick+=CountTick;Closed+=(_,e)=>countTimer.Stop();
        }
    }
}
