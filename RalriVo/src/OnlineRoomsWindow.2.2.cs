/*
 * Runs the online-rooms window from lobby to room and back: it builds the room and people lists,
 * joins and leaves rooms through server requests, polls history into chat rows, and manages the
 * live voice link and audio device menu. Join sets session and current, starts the poll timer and
 * then ConnectVoice. Each Poll tick feeds Apply and restarts voice once nextVoiceRetry has passed.
 * Leave and Reset clear that state. Both increment epoch, so a ConnectVoice still awaiting sees a
 * stale token and disposes what it built instead of installing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Runtime.Serialization.Json;
namespace RalriVo;
internal sealed partial class OnlineRoomsWindow : Window {
 /// <summary>
 /// Re-applies all localized text and theme resources in place without touching the session. The
 /// appearanceSource resources are copied key by key into the window, so elements bound with
 /// SetResourceReference pick up the new brushes. Lists and counts are rebuilt from the roster
 /// already held.
 /// </summary>
 internal void RefreshAppearance(){
  Title="VelsaVo Beta — "+T("Online rooms","Phòng online");audioMenu.ToolTip=T("Audio settings","Cài đặt âm thanh");retryVoice.ToolTip=T("Reconnect","Nối lại");
  AutomationProperties.SetName(retryVoice,T("Reconnect","Nối lại"));
  mute.Content=MuteAction();
  // Voice labels refresh only while a voice link is connected. Otherwise the mic queue is
  // refreshed with null, so no stale queue entries remain.
  if(session!=null){if(voiceState!=null&&voice!=null&&voice.Connected)RefreshVoiceLabels(voiceState,voice.OwnsMic);RefreshMicQueue(voice!=null&&voice.Connected?voiceState:null);}  foreach(var key in appearanceSource.Resources.Keys)Resources[key]=appearanceSource.Resources[key];
  RoomLabels();
  // Combo items keep the room id in Tag and only their displayed text is re-localized, so the
  // current selection survives a language switch.
  if(session!=null)peopleLabel.Text=T("People in room · ","Người trong phòng · ")+roster.Length;  adult.Content=T("I am 18 or older (18+ room)","Tôi từ 18 tuổi trở lên (phòng 18+)");foreach(ComboBoxItem item in rooms.Items)item.Content=Locale.T(PublicRooms.Find((string)item.Tag).Name);UpdateLobby();
  RefreshRoomNavigation();FillPeople();RefreshSpeaker();if(session!=null)bannerCount.Text=roster.Length+T(" online"," người online");
  ApplyComposerStyle();
 }
 /// <summary>
 /// Rebuilds one button per public room whose English name plus localized name contains the search
 /// text, ignoring case. An empty search matches every room. A count line appears only for rooms
 /// that RefreshCounts has stored.
 /// </summary>
 void RefreshRoomNavigation(){roomNavigation.Children.Clear();foreach(var room in PublicRooms.All)if((room.Name+" "+Locale.T(room.Name)).IndexOf(roomSearch.Text,StringComparison.OrdinalIgnoreCase)>=0){var id=room.Id;var sp=new StackPanel();sp.Children.Add(RoomButton(RoomIcon(id),Locale.T(room.Name)));if(roomCounts.TryGetValue(id,out int count)){var count2=new TextBlock{Text=count+T(" online"," người online"),FontSize=10,Margin=new Thickness(26,5,0,0)};count2.SetResourceReference(TextBlock.ForegroundProperty,"Muted");sp.Children.Add(count2);}
 // Buttons are disabled inside a room and while a join or leave is running, so switching rooms
 // needs a Leave first.
 var button=new Button{Content=sp,HorizontalContentAlignment=HorizontalAlignment.Left,Padding=new Thickness(8,10,8,10),Margin=new Thickness(0,0,0,6),IsEnabled=session==null&&!busy};
 // The button whose id matches the selected combo item's Tag uses the Outgoing background; all
 // others use Field.
 button.SetResourceReference(Control.BackgroundProperty,((ComboBoxItem)rooms.SelectedItem).Tag as string==id?"Outgoing":"Field");
 button.ToolTip=session==null?Locale.T(room.Description):T("Leave the current room before switching","Rời phòng hiện tại để chọn phòng khác");
 // A click only selects the matching combo item; it does not join.
 button.Click+=(_,_)=>{foreach(ComboBoxItem item in rooms.Items)if((string)item.Tag==id){rooms.SelectedItem=item;break;}};roomNavigation.Children.Add(button);}}
 /// <summary>
 /// Unlisted ids fall back to the message icon, and the vietnamese and english rooms share the
 /// globe icon.
 /// </summary>
 static string RoomIcon(string id)=>id switch{"friends"=>"people","night"=>"moon","music"=>"music","movies"=>"film","gaming"=>"game","life"=>"heart","vietnamese"or"english"=>"globe","unfiltered"=>"lock",_=>"message"};
 /// <summary>
 /// Requests the roster of every public room concurrently, without a session, and stores each
 /// people count. A room whose request fails or returns no people keeps its earlier count, or stays
 /// uncounted. Navigation is rebuilt once, after all requests settle.
 /// </summary>
 async Task RefreshCounts(){await Task.WhenAll(PublicRooms.All.Select(async room=>{try{var r=await OnlineRoomProtocol.PostAsync(OnlineRoomConfig.Api("rooms"),new OnlineRoomPayload{Action="roster",App="voice",Room=room.Id},null);if(r.People!=null)roomCounts[room.Id]=r.People.Length;}catch{}}));RefreshRoomNavigation();}
 /// <summary>
 /// Depth-first search that checks the root itself first and returns the first ScrollViewer found,
 /// or null if the subtree has none.
 /// </summary>
 static ScrollViewer PeopleScroll(DependencyObject root){if(root is ScrollViewer viewer)return viewer;for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++){var found=PeopleScroll(VisualTreeHelper.GetChild(root,i));if(found!=null)return found;}return null;}
 /// <summary>
 /// Rebuilds the people list but keeps the user's scroll position: the offset is read before Clear
 /// and restored after refilling. Order is admins, then moderators, then everyone else, each group
 /// by Id ignoring case. The search text matches either Name or Id.
 /// </summary>
 void FillPeople(){var scrollView=PeopleScroll(people);double offset=scrollView==null?0:scrollView.VerticalOffset;people.Items.Clear();foreach(var p in roster.OrderBy(x=>x.Role=="admin"?0:x.Role=="moderator"?1:2).ThenBy(x=>x.Id,StringComparer.OrdinalIgnoreCase))
 if((p.Name+" "+p.Id).IndexOf(peopleSearch.Text,StringComparison.OrdinalIgnoreCase)>=0){var row=new DockPanel{Margin=new Thickness(0,5,0,5)};var frame=OwnerStyle.Frame(new Image{Source=ProfilePhoto.Decode(p.Avatar,(ImageSource)Resources["Avatar"]),ToolTip=p.Status},32,p.Id);frame.Margin=new Thickness(0,0,8,0);row.Children.Add(frame);
 var text=new StackPanel();
 // The bold line shows the Id rather than Name, the same value the handle line below prefixes with
 // "@".
 var name=new TextBlock{Text=p.Id,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap};
 name.SetResourceReference(TextBlock.ForegroundProperty,"Ink");
 OwnerStyle.Name(name,p.Id);
 text.Children.Add(name);
 var handle=new TextBlock{Text="@"+p.Id,FontSize=11};
 handle.SetResourceReference(TextBlock.ForegroundProperty,"Muted");
 text.Children.Add(handle);
 // Any non-empty role other than admin gets the Moderator label.
 if(!string.IsNullOrEmpty(p.Role))text.Children.Add(new TextBlock{Text=p.Role=="admin"?T("Host / Admin","Chủ / Quản trị"):T("Moderator","Điều hành"),FontSize=10});
 if(voiceState?.Queue!=null){
  // Queue positions display 1-based, so index 0 becomes "#1".
  int qp=Array.FindIndex(voiceState.Queue,q=>string.Equals(q,p.Id,StringComparison.OrdinalIgnoreCase));
  if(qp>=0){var waiting=new TextBlock{Text=T("Waiting · #","Đang chờ · #")+(qp+1),FontSize=10};waiting.SetResourceReference(TextBlock.ForegroundProperty,"AccentPurple");text.Children.Add(waiting);}
 }
 row.Children.Add(text);
 row.ContextMenu=RoomPersonMenu(p.Id);
 people.Items.Add(row);
 }
 if(scrollView!=null)scrollView.ScrollToVerticalOffset(offset);}
 /// <summary>
 /// Does nothing when no room is selected. The 18+ checkbox is shown only for adults-only rooms,
 /// and Join sends the opt-in only while it is visible.
 /// </summary>
 void UpdateLobby(){if(rooms.SelectedItem is not ComboBoxItem item)return;var room=PublicRooms.Find((string)item.Tag);roomTitle.Text=Locale.T(room.Name);roomDescription.Text=Locale.T(room.Description);adult.Visibility=room.AdultsOnly?Visibility.Visible:Visibility.Collapsed;}
 /// <summary>
 /// The label is capped at 54 units wide and wraps, keeping voice buttons compact.
 /// </summary>
 static UIElement VoiceButton(string icon,string label){var p=new StackPanel{Orientation=Orientation.Horizontal};p.Children.Add(UiIcons.Make(icon,16));p.Children.Add(new TextBlock{Text=label,FontSize=11,MaxWidth=54,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(6,0,0,0)});return p;}
 /// <summary>
 /// Builds a new voice link and swaps it in for any existing one. The old link stays in reconnect
 /// and is disposed only after the new link is installed, or after a failure.
 /// </summary>
 async Task ConnectVoice(){
  // A model load failure other than cancellation schedules a retry 10 to 34 seconds out, since
  // Next(25) yields 0 to 24. Cancellation, a closed window or a left room ends quietly.
  if(session==null||IsClosed)return;MediaInferenceModel model;try{model=await MediaModelStore.Self(session);}catch(Exception ex){if(ex is OperationCanceledException||IsClosed||session==null)return;status.Text=Locale.T("Voice is paused. Your connection is not impaired — keep reading, or try again when voice is free.");nextVoiceRetry=DateTime.UtcNow.AddSeconds(10+new Random().Next(25));return;}
  // Snapshotting epoch lets each later check detect a Leave or Reset that happened during an
  // await.
  var token=epoch;var reconnect=voice;OnlineVoice next=null;
  // Voice filters from the audio menu apply only when capture is not direct. The session and epoch
  // are rechecked after every await, and a stale link is disposed instead of installed.
  try{var direct=await VoiceAudio.DirectCapture(input);if(session==null||IsClosed||token!=epoch){direct?.Dispose();return;}if(!direct.Direct)VoiceAudio.ApplyCaptureModel(audioMenu.ContextMenu,model,VoiceAudio.ModelMediaOptions(model));next=new OnlineVoice(selfId,SetMicQueue,HandlePrivateVoice,direct);await next.ConnectAsync(Locale.Current,Locale.EffectiveLanguage(Locale.Current,Locale.Speaks()),VoiceAudio.FilterState(audioMenu.ContextMenu,model));if(session==null||IsClosed||token!=epoch){next.Dispose();return;}
   // uint.MaxValue selects the Windows default output. A saved listening volume is pushed only if
   // the user moved the slider.
   voice=next;await voice.SelectOutputAsync(outputDevice==null?uint.MaxValue:outputDevice.Id);if(listeningVolumeAdjusted)await voice.SetVolumeAsync(listeningVolume);voice.LocalMuted=Application.Current.Properties["ListeningMuted"] is true;if(voiceState!=null)voice.Apply(voiceState,reconnect!=null);mic.IsEnabled=true;mute.IsEnabled=true;meter.Visibility=Visibility.Visible;RefreshMicQueue(voiceState);
   // The final check guards the awaits above. Success clears the failure count and sets
   // nextVoiceRetry to MinValue. A stale result rolls the controls back.
   if(session!=null&&!IsClosed&&token==epoch){reconnectFailures=0;nextVoiceRetry=DateTime.MinValue;status.Text=Locale.T("Live voice is connected. Ramp mixes your voice and speech; mic key supports push-to-talk or toggle.");}else{voice=null;next.Dispose();mic.IsEnabled=false;mute.IsEnabled=false;meter.Visibility=Visibility.Collapsed;return;}if(reconnect!=null){await reconnect.DisposeAsync().AsTask();voiceBars.ForEach(b=>{b.Height=4;b.Opacity=.35;});}return;}catch(Exception){next?.Dispose();}
  voice=null;AudioForegroundNeeds.Release();mic.IsEnabled=false;mute.IsEnabled=false;meter.Visibility=Visibility.Collapsed;
  // Backoff doubles per failure, with the count capped at 8. Replacing an existing link waits
  // minutes, at most 10; a first connect waits seconds, at most 60. For example, the third failure
  // waits 8 minutes after a reconnect, or 8 seconds otherwise.
  reconnectFailures=Math.Min(reconnectFailures+1,8);TimeSpan wait=reconnect!=null?TimeSpan.FromMinutes(Math.Min(10,Math.Pow(2,reconnectFailures))):TimeSpan.FromSeconds(Math.Min(60,Math.Pow(2,reconnectFailures)));nextVoiceRetry=DateTime.UtcNow+wait;if(reconnect!=null)await ((IAsyncDisposable)reconnect).DisposeAsync();
  if(session!=null)status.Text=Locale.T("Text chat stays open. Voice will try again");
  return;
 }
 /// <summary>
 /// Builds a fresh menu on every open, sharing the window's resources. Choosing a microphone only
 /// sets input, which DirectCapture reads the next time ConnectVoice runs. Choosing a device also
 /// resets the listening volume and clears the adjusted flag.
 /// </summary>
 void AudioMenu(){var menu=new ContextMenu{Resources=Resources};var system=new MenuItem{Header=T("Microphone · Windows default","Microphone · mặc định Windows"),IsCheckable=true,IsChecked=input==null};system.Click+=(_,_)=>{if(voice!=null)voice.Release();input=null;listeningVolume=125;listeningVolumeAdjusted=false;if(voice!=null)voice.Volume(listeningVolume,false);};menu.Items.Add(system);
  // A device is checked only if both Id and Name match. Stereo-mix devices default to 100 percent
  // and microphones to 125.
  foreach(var source in VoiceAudio.InputDevices()){var capture=source;var item=new MenuItem{Header=capture.Name,IsCheckable=true,IsChecked=input!=null&&input.Id==capture.Id&&input.Name==capture.Name,ToolTip=VoiceInputDevice.IsStereoMix(capture.Name)?T("Computer sound","Âm thanh máy tính"):T("Direct microphone · Windows device processing; VelsaVo voice filters apply to Windows default only","Mic trực tiếp · xử lý của thiết bị Windows; bộ lọc VelsaVo áp dụng cho mic mặc định Windows")};item.Click+=(_,_)=>{if(voice!=null)voice.Release();input=capture;listeningVolume=VoiceInputDevice.IsStereoMix(capture.Name)?100:125;listeningVolumeAdjusted=false;if(voice!=null)voice.Volume(listeningVolume,false);};menu.Items.Add(item);}
  // outputDevice is assigned only after SelectOutput returns, so a failed switch keeps the
  // previous choice and shows a status message.
  menu.Items.Add(new Separator());var output=new MenuItem{Header=T("Speakers / headphones","Loa / tai nghe")};var defaultOutput=new MenuItem{Header=T("Windows default","Mặc định Windows"),IsCheckable=true,IsChecked=outputDevice==null};defaultOutput.Click+=(_,_)=>{try{if(voice!=null)voice.SelectOutput(uint.MaxValue);outputDevice=null;}catch{status.Text=T("Could not change output. Try again.","Chưa đổi được loa. Thử lại nhé.");}};output.Items.Add(defaultOutput);
  foreach(var device in VoiceAudio.OutputDevices()){var selected=device;var item=new MenuItem{Header=selected.Name,IsCheckable=true,IsChecked=outputDevice!=null&&outputDevice.Id==selected.Id&&outputDevice.Name==selected.Name};item.Click+=(_,_)=>{try{if(voice!=null)voice.SelectOutput(selected.Id);outputDevice=selected;}catch{status.Text=T("Could not change output. Try again.","Chưa đổi được loa. Thử lại nhé.");}};output.Items.Add(item);}menu.Items.Add(output);
  var label=new MenuItem{Header=T("Listening volume","Âm lượng nghe")+" · "+listeningVolume+"%",IsEnabled=false};
  menu.Items.Add(label);
  // The slider runs from 0 to 200 in whole-percent steps.
  var slider=new Slider{Minimum=0,Maximum=200,Value=listeningVolume,Width=160,Margin=new Thickness(8),TickFrequency=1,IsSnapToTickEnabled=true};
  menu.Items.Add(new MenuItem{Header=slider,StaysOpenOnClick=true});
  // Moving the slider sets listeningVolumeAdjusted, so the value is reapplied when ConnectVoice
  // builds a new link.
  slider.ValueChanged+=(_,_)=> {listeningVolume=(int)slider.Value;label.Header=T("Listening volume","Âm lượng nghe")+" · "+listeningVolume+"%";slider.ToolTip=listeningVolume+"%";listeningVolumeAdjusted=true;if(voice!=null)voice.Volume(listeningVolume,true);};
  slider.ToolTip=listeningVolume+"%";
  audioMenu.ContextMenu=menu;menu.PlacementTarget=audioMenu;menu.IsOpen=true;}
 /// <summary>
 /// Returns the window to the lobby. Incrementing epoch invalidates any ConnectVoice in flight, and
 /// nextVoiceRetry = MaxValue stops Poll from retrying voice. The poll timer stops, and navigation
 /// is rebuilt so the room buttons enable again.
 /// </summary>
 void Reset(){CloseCamera();roomRestricted=rulesPending=false;reportContext.Clear();voiceState=null;RefreshMicQueue(null);activeRules=activeRulesVersion=""; reconnectFailures=0;nextVoiceRetry=DateTime.MaxValue;timer.Interval=TimeSpan.FromSeconds(4);send.IsEnabled=true;entryTransitionCard.Visibility=Visibility.Collapsed;conversation.Opacity=1;unreadMessages=0;notificationBell.Content=UiIcons.Make("bell",20);speakerId="";bannerCount.Text="";foreach(var bar in voiceBars){bar.Height=4;bar.Opacity=.35;}RefreshSpeaker();epoch++;audioTimer.Stop();if(voice!=null){voice.Dispose();voice=null;}mic.IsEnabled=false;meter.Value=0;session=current=null;roster=new OnlineRoomPerson[0];peopleSearch.Clear();messages.Children.Clear();people.Items.Clear();draft.Clear();empty.Visibility=Visibility.Visible;conversation.Visibility=Visibility.Collapsed;lobbyCard.Visibility=Visibility.Visible;leave.Visibility=Visibility.Collapsed;rooms.Visibility=enter.Visibility=Visibility.Visible;UpdateLobby();RoomLabels();enter.IsEnabled=rooms.IsEnabled=adult.IsEnabled=true;status.Text=T("Choose a room, then Enter. People appear after joining.","Chọn phòng rồi bấm Vào phòng. Danh sách người chỉ hiện sau khi vào.");timer.Stop();RefreshRoomNavigation();}
 /// <summary>
 /// Stamps every request with the app, worker, language and philosophy fields, then posts to the
 /// endpoint for the action.
 /// </summary>
 async Task<OnlineRoomResult> Request(string action,OnlineRoomPayload body){
  body.App="voice";body.Worker=OnlineRoomConfig.Worker(ApplyLocalAccessibility);body.Language=Locale.Current.Language;body.Philosophy=Locale.Philosophy;
  // For in-room actions, the current room is filled in only when the caller gave none.
  if(body.Room==null&&current!=null&&(action=="join"||action=="history"||action=="roster"||action=="send"||action=="leave"))body.Room=current;
  return await OnlineRoomProtocol.PostAsync(OnlineRoomConfig.Api(action),body,null);
 }
 /// <summary>
 /// Ignored while busy or already in a room. On success the lobby is swapped for the conversation,
 /// polling starts, and voice connects last. On failure only busy, send and the status text are
 /// restored.
 /// </summary>
 async Task Join(){
  if(busy||session!=null)return;busy=true;send.IsEnabled=false;var selected=rooms.SelectedItem as ComboBoxItem;var room=selected==null?null:PublicRooms.Find((string)selected.Tag);
  try{status.Text=Locale.T("Joining this room");
  var result=await Request("join",new OnlineRoomPayload{Room=room?.Id,AdultOptIn=adult.Visibility==Visibility.Visible&&adult.IsChecked==true});
  // current prefers the room id the server returns and falls back to the selected one.
  session=result.Session;current=result.Room??room?.Id;roomDescription.Text=Locale.T(result.Description??room?.Description);Apply(result);busy=false;send.IsEnabled=true;empty.Visibility=Visibility.Collapsed;conversation.Visibility=Visibility.Visible;entryTransitionCard.Visibility=Visibility.Collapsed;conversation.Opacity=1;lobbyCard.Visibility=Visibility.Collapsed;leave.Visibility=Visibility.Visible;body.Background=(Brush)Resources["StageGradient"];if(voiceState!=null&&Locale.Speaks()!=room.Language){rooms.Visibility=Visibility.Collapsed;enter.Visibility=Visibility.Collapsed;}enter.IsEnabled=rooms.IsEnabled=adult.IsEnabled=false;status.Text=Locale.T("Joined room. Live voice and text are active.");RefreshRoomNavigation();timer.Start();draft.Focus();await ConnectVoice();
 }catch(Exception){busy=false;send.IsEnabled=true;status.Text=Locale.T("Could not join the room right now.");}
 }
 /// <summary>
 /// Stops polling, bumps epoch and drops voice before the leave request, so no tick or reconnect
 /// runs against the ending session. A kick notice ends here. Any failure in the request or in
 /// Reset closes the window, and a count refresh failure is ignored.
 /// </summary>
 async Task Leave(){if(session==null||busy)return;busy=true;leave.IsEnabled=send.IsEnabled=false;timer.Stop();var ending=session;epoch++;if(voice!=null){_=voice.DisposeAsync();voice=null;AudioForegroundNeeds.Release();}try{var notice=await Request("leave",new OnlineRoomPayload{Session=ending});if(IsOwnerKicked(notice))return;busy=false;leave.IsEnabled=true;Reset();try{await RefreshCounts();}catch{}}catch{Close();}}
 /// <summary>
 /// Polls every 2 seconds while the window is active and every 5 otherwise. History is applied only
 /// when the room is not restricted. Voice is retried once nextVoiceRetry has passed, unless Reset
 /// set it to MaxValue. Other errors are dropped until the next tick.
 /// </summary>
 async Task Poll(){if(session==null)return;try{var result=await Request("history",new OnlineRoomPayload{Session=session});if(IsOwnerKicked(result))return;ApplyRoomPolicy(result);timer.Interval=TimeSpan.FromSeconds(IsActive?2:5);if(!roomRestricted)Apply(result);if(voiceState==null&&nextVoiceRetry!=DateTime.MaxValue&&DateTime.UtcNow>=nextVoiceRetry)_=ConnectVoice();}catch(ResponseTooLargeException){status.Text=Locale.T("Response was too large. It was safely ignored.");}catch(InvalidDataException){status.Text=Locale.T("Could not read this rooms response. Try again in a moment.");}catch{}}
 /// <summary>
 /// nearEnd is measured before new rows are added: within 40 pixels of the bottom. Responses with
 /// more than 50 people, more than 100 messages, or over-long names or ids throw IOException. The
 /// roster counts as changed when its length differs or any field differs at the same index, so
 /// reordering also triggers FillPeople.
 /// </summary>
 void Apply(OnlineRoomResult result){bool nearEnd=scroll.ScrollableHeight-scroll.VerticalOffset<40;ApplyRoomPolicy(result);ApplyNotice(result);if((result.People==null||result.People.Length>50)||result.Messages==null||result.Messages.Length>100)throw new IOException();peopleLabel.Text=T("People in room · ","Người trong phòng · ")+result.People.Length;foreach(var person in result.People)if(person.Name==null||person.Name.Length>20||person.Id==null||person.Id.Length>20)throw new IOException();bool rosterChanged=roster.Length!=result.People.Length||roster.Where((p,i)=>p.Id!=result.People[i].Id||p.Name!=result.People[i].Name||p.Avatar!=result.People[i].Avatar||p.Role!=result.People[i].Role||p.Status!=result.People[i].Status).Any();roster=result.People;if(rosterChanged){FillPeople();RefreshSpeaker();}bannerCount.Text=result.People.Length+T(" online"," người online");
  // Join and leave events become single muted notice lines and skip message validation.
  foreach(var message in result.Messages){if(message.Event=="joined"||message.Event=="left"){
   var notice=new TextBlock{Text="@"+message.Author+(message.Event=="joined"?T(" joined the room"," đã vào phòng"):T(" left the room"," đã rời phòng")),FontSize=12,Margin=new Thickness(8,4,8,4),TextWrapping=TextWrapping.Wrap};notice.SetResourceReference(TextBlock.ForegroundProperty,"Muted");messages.Children.Add(notice);continue;}
   // Messages are validated one at a time, so rows for earlier messages in the batch are already
   // added when a later one throws.
   if(message.Text==null||message.Text.Length>2000||message.Name==null||message.Name.Length>20)throw new IOException();
   // Utc is parsed round-trip with the invariant culture and shown as local HH:mm in the tooltip;
   // an unparsable time is omitted. Copy uses the captured text of this message.
   var row=new DockPanel();var utcText=DateTime.TryParse(message.Utc,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out var utc)?" · "+utc.ToLocalTime().ToString("HH:mm"):"";var name=new TextBlock{Text=(message.Author??message.Name)+" :",ToolTip=(message.Author??message.Name)+utcText,FontSize=14,MaxWidth=150,TextTrimming=TextTrimming.CharacterEllipsis,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,8,0)};name.SetResourceReference(TextBlock.ForegroundProperty,"AccentPurple");DockPanel.SetDock(name,Dock.Left);row.Children.Add(name);row.Children.Add(StyledMessage(message));var bubble=Card(row);bubble.Padding=new Thickness(8,5,8,5);bubble.Margin=new Thickness(0,0,0,5);bubble.SetResourceReference(Border.BackgroundProperty,"Field");var context=new ContextMenu{Resources=Resources};var copy=new MenuItem{Header=T("Copy message","Sao chép tin nhắn")};string copiedText=message.Text;copy.Click+=(_,_)=>{try{Clipboard.SetText(copiedText);}catch{status.Text=T("Could not copy. Try again.","Chưa sao chép được. Anh thử lại nhé.");}};context.Items.Add(copy);bubble.ContextMenu=context;
   // The row's Tag holds the sender, and it starts collapsed if that sender is in mutedText.
   var messageRow=new DockPanel{Tag=message.Author??message.Name,Visibility=mutedText.Contains(message.Author??message.Name)?Visibility.Collapsed:Visibility.Visible};
   var image=new Image{Width=24,Height=24,Margin=new Thickness(0,3,8,0),VerticalAlignment=VerticalAlignment.Top};
   // The avatar comes from the roster entry with the exact same Id; unknown authors get the
   // window's Avatar resource as fallback.
   var sender=System.Array.Find(roster,p=>p.Id==message.Author);
   image.Source=ProfilePhoto.Decode(sender?.Avatar,(ImageSource)Resources["Avatar"]);
   OwnerStyle.Name(name,message.Author);
   var frame=OwnerStyle.Frame(image,24,message.Author);
   frame.Margin=new Thickness(0,3,8,0);
   frame.VerticalAlignment=VerticalAlignment.Top;
   messageRow.Children.Add(frame);
   messageRow.Children.Add(bubble);
   messages.Children.Add(messageRow);
   if(message.Reaction)ExpireReaction(messageRow);}
  bool background=session!=null&&!IsActive;
  // Counts only plain messages from other, non-muted authors. For example, a batch with one own
  // message, one reaction and one from someone else gives 1.
  int unreadBatch=System.Array.FindAll(result.Messages,m=>!m.Reaction&&string.IsNullOrEmpty(m.Event)&&m.Author!=null&&m.Author!=selfId&&!mutedText.Contains(m.Author)).Length;
  // The bell badge and sound fire only while in a room with the window inactive; unreadMessages
  // keeps growing until Reset zeroes it.
  if(background&&unreadBatch>0){
   unreadMessages+=unreadBatch;
   var icon=new Grid();
   icon.Children.Add(UiIcons.Make("bell",20));
   var dot=new Ellipse{Width=6,Height=6,Fill=new SolidColorBrush(Color.FromRgb(244,75,92)),HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top};
   icon.Children.Add(dot);
   notificationBell.Content=icon;notificationBell.ToolTip=T("New room messages: ","Tin mới trong phòng: ")+unreadMessages;
   if(messageSounds)System.Media.SystemSounds.Asterisk.Play();}
  RefreshTextMute();
  while(messages.Children.Count>300)messages.Children.RemoveAt(0);
  // Auto-scrolls only when something arrived and the user was already near the bottom, so reading
  // older messages is not interrupted.
  if(result.Messages.Length>0&&nearEnd)scroll.ScrollToEnd();
 }
}
