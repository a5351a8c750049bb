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
/// OnlineVoice raises both callbacks on its socket threads, so they are marshalled to the UI thread,
/// and a call from a replaced client or an older epoch is ignored.
/// </summary>
void VoiceStateChanged(OnlineVoice next,int version,OnlineVoiceState state){Dispatcher.BeginInvoke((Action)(()=>{if(closed||version!=epoch||!ReferenceEquals(voice,next))return;ApplyVoiceState(next,state);}));}
/// <summary>
/// A dropped voice connection leaves the room as it is and schedules the next voice retry from PollTick.
/// </summary>
void VoiceStopped(OnlineVoice next,int version){Dispatcher.BeginInvoke((Action)(()=>{if(closed||version!=epoch||!ReferenceEquals(voice,next))return;voice=null;next.Dispose();audioTimer.Stop();voiceState=null;mic.IsEnabled=false;speakerId="";RefreshSpeaker();UpdateVoiceWaves(0);RefreshMicQueue(null);retryVoice.Visibility=Visibility.Visible;retryVoice.Opacity=.55;voiceStatus.Text=T("Voice paused · microphone off","Voice tạm ngắt · mic đã tắt");nextVoiceRetry=DateTime.UtcNow.AddSeconds(8);}));}
/// <summary>
/// The semaphore allows one server call at a time. Task.Run keeps the blocking client call off the
/// UI thread.
/// </summary>
async Task<OnlineRoomResult> Request(string action,OnlineRoomPayload body){await calls.WaitAsync();try{return await Task.Run(()=>client.Call(action,body));}finally{calls.Release();}}
}
}
