using System; using System.IO; using System.Windows; using System.Windows.Controls; using System.Windows.Media.Animation; using System.Threading.Tasks;
namespace RalriVo {
sealed partial class OnlineRoomsWindow:Window{
/// <summary>
/// Setting the retry time 15 seconds ahead before any await limits how often a failing connection
/// is attempted. The voiceConnecting flag stops overlapping attempts.
/// </summary>
async Task ConnectVoice(){if(session==null||voiceConnecting||selfId==null)return;voiceConnecting=true;nextVoiceRetry=DateTime.UtcNow.AddSeconds(15);int version=epoch;string sid=session;OnlineVoice next=null;mic.IsEnabled=false;retryVoice.Visibility=Visibility.Visible;retryVoice.Opacity=.55;voiceStatus.Text=T("Connecting voice…","Đang kết nối voice…");
// The callbacks capture this attempt's client and epoch, so events from a replaced client can be
// told apart. Success pushes the next retry to DateTime.MaxValue, which stops automatic retries.
try{try{if(voice!=null){voice.Dispose();voice=null;}var ticket=await Request("voice-ticket",new OnlineRoomPayload{Session=sid});if(closed||version!=epoch)return;next=new OnlineVoice(selfId,state=>VoiceStateChanged(next,version,state),()=>VoiceStopped(next,version));if(outputDevice!=null)next.SelectOutput(outputDevice.Id);voice=next;next.Volume(listeningVolume,listeningVolumeAdjusted);next.Mute(roomMuted);await next.Connect(ticket.Ticket);if(closed||version!=epoch){next.Dispose();return;}nextVoiceRetry=DateTime.MaxValue;audioTimer.Start();}
catch{if(next!=null)next.Dispose();if(!closed&&version==epoch){if(ReferenceEquals(voice,next))voice=null;voiceStatus.Text=T("Voice unavailable or room full (50 people).","Voice chưa kết nối hoặc phòng đã đủ 50 người.");retryVoice.Visibility=Visibility.Visible;}}}finally{voiceConnecting=false;}}
/// <summary>
/// The semaphore allows one server call at a time. Task.Run keeps the blocking client call off the
/// UI thread.
/// </summary>
async Task<OnlineRoomResult> Request(string action,OnlineRoomPayload body){await calls.WaitAsync();try{return await Task.Run(()=>client.Call(action,body));}finally{calls.Release();}}
async Task EnterRoom(){if(busy||session!=null)return;string room=(string)((ComboBoxItem)rooms.SelectedItem).Tag;if(room=="unfiltered"&&adult.IsChecked!=true){status.Text=T("Please confirm you are 18 or older.","Anh cần xác nhận đủ 18 tuổi.");return;}busy=true;RefreshRoomNavigation();enter.IsEnabled=rooms.IsEnabled=adult.IsEnabled=false;int version=epoch;bool adultConfirmed=adult.IsChecked==true;status.Text=T("Entering room…","Đang vào phòng…");entryTransitionText.Text=status.Text+"\n"+Locale.T(PublicRooms.Find(room).Name);lobbyCard.Visibility=Visibility.Collapsed;entryTransitionCard.Visibility=Visibility.Visible;
// If the window closed or the epoch moved while join was running, the session just granted is left
// again. Otherwise the server would keep presence for a room nobody shows.
try{if(closed||version!=epoch)return;var metadata=await Request("metadata",new OnlineRoomPayload{Room=room});roomRole=metadata.Role??"";if(closed||version!=epoch)return;if(!AcknowledgeRules(room,metadata)){Reset();return;}var result=await Request("join",new OnlineRoomPayload{Room=room,AdultConfirmed=adultConfirmed,RulesVersion=metadata.RulesVersion});if(closed||version!=epoch){if(result.Session!=null)await Request("leave",new OnlineRoomPayload{Session=result.Session});return;}if(string.IsNullOrEmpty(result.Session)||result.Room!=room)throw new IOException();session=result.Session;current=room;entryTransitionCard.Visibility=Visibility.Collapsed;conversation.Visibility=Visibility.Visible;conversation.BeginAnimation(OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(220)));lobbyCard.Visibility=Visibility.Collapsed;leave.Visibility=Visibility.Visible;enter.Visibility=rooms.Visibility=adult.Visibility=Visibility.Collapsed;status.Text=T("Connected · ","Đã kết nối · ")+Locale.T(PublicRooms.Find(room).Name);RoomLabels();Apply(result);timer.Start();draft.Focus();ConnectVoice();}
catch(OnlineRoomRequestException error){if(!closed&&version==epoch){if(error.Maintenance)Maintenance();else{Reset();status.Text=error.Message;}}}
catch{if(!closed&&version==epoch){Reset();status.Text=T("Could not enter. Please try again.","Chưa vào được phòng. Anh thử lại nhé.");}}
finally{busy=false;RefreshRoomNavigation();if(!closed&&session==null)enter.IsEnabled=rooms.IsEnabled=adult.IsEnabled=true;}}
/// <summary>
/// Reset runs before the request, so the window has left the room even if the server call fails.
/// </summary>
async Task Leave(){if(busy)return;string sid=session;Reset();if(sid==null)return;try{await Request("leave",new OnlineRoomPayload{Session=sid});}catch{if(!closed&&session==null)status.Text=T("Left on this PC. Server presence expires shortly.","Đã rời trên máy này. Trạng thái trên máy chủ sẽ tự hết hạn.");}}
/// <summary>
/// A poll failing with 409, when not under maintenance, counts as a lost session. The room is
/// rejoined with fresh rules, old messages are cleared, and voice is due for a retry right away.
/// </summary>
async Task PollAsync(){string sid=session;int version=epoch;if(sid==null)return;try{OnlineRoomResult result=null;try{result=await Request("poll",new OnlineRoomPayload{Session=sid});}catch(OnlineRoomRequestException error)when(error.Status==409&&!error.Maintenance){result=null;}if(result==null){var metadata=await Request("metadata",new OnlineRoomPayload{Room=current});if(closed||version!=epoch)return;if(!AcknowledgeRules(current,metadata)){await Leave();return;}activeRulesVersion=metadata.RulesVersion;activeRules=metadata.Rules??"";result=await Request("join",new OnlineRoomPayload{Room=current,AdultConfirmed=adult.IsChecked==true,RulesVersion=activeRulesVersion});if(closed||version!=epoch){if(result.Session!=null)await Request("leave",new OnlineRoomPayload{Session=result.Session});return;}if(string.IsNullOrEmpty(result.Session)||result.Room!=current)throw new IOException();session=result.Session;messages.Children.Clear();nextVoiceRetry=DateTime.UtcNow;}
// Statuses 401, 403 and 426 end the session, but the typed draft is carried across Reset so
// signing in again loses no text. A 403 shows the server's own message.
if(!closed&&version==epoch){if(result.Room!=current)throw new IOException();Apply(result);if(session==null)return;reconnectFailures=0;timer.Interval=TimeSpan.FromSeconds(4);send.IsEnabled=!roomRestricted&&!rulesPending;status.Text=T("Connected · ","Đã kết nối · ")+Locale.T(PublicRooms.Find(current).Name);}}catch(OnlineRoomRequestException error){if(closed||version!=epoch)return;if(error.Maintenance)Maintenance();else if(error.Status==401||error.Status==403||error.Status==426){string kept=draft.Text;Reset();draft.Text=kept;status.Text=error.Status==403?error.Message:T("Please sign in again or update the app. Your draft was kept.","Đăng nhập lại hoặc cập nhật ứng dụng. Nội dung đang gõ vẫn được giữ.");}else Reconnecting();}
catch{if(!closed&&version==epoch)Reconnecting();}}
}
}
