/*
 * Runs the room window's background work: button handlers and timer ticks call into polling, voice
 * reconnection and the room-count refresh. The shared polling, busy, listing and closed flags make
 * overlapping async calls skip instead of running twice. A rejected or failed room list leaves the
 * previous counts in place.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
namespace RalriVo {
sealed partial class OnlineRoomsWindow : Window {
/// <summary>
/// Thin bars are recognised only by a height of exactly 4.
/// </summary>
static bool IsThinBar(Rectangle b){return b.Height==4;}
async void RemoveLater(FrameworkElement row){
await Task.Delay(4000);
// Skipped if the window closed during the 4-second wait.
if(!closed)messages.Children.Remove(row);
}
async Task RetryConnection(){
// Polls only while failures are recorded; when the count is zero, voice connects instead,
// including right after a poll that resets it.
if(reconnectFailures>0&&!polling&&!busy&&session!=null){
polling=true;
try{await Poll();}finally{polling=false;}
}
if(reconnectFailures==0)await ConnectVoice();
}
async void RetryClicked(object s,RoutedEventArgs e){await RetryConnection();}
async void JoinClicked(object s,RoutedEventArgs e){await Join();}
async void LeaveClicked(object s,RoutedEventArgs e){await Leave();}
async void SendClicked(object s,RoutedEventArgs e){await Send();}
async void DraftKeyDown(object s,KeyEventArgs e){
// Shift+Enter falls through, so the text box keeps the key.
if(e.Key!=Key.Return||(Keyboard.Modifiers&ModifierKeys.Shift)!=0)return;
e.Handled=true;await Send();
}
async void PollTick(object s,EventArgs e){
if(polling||busy||session==null)return;
polling=true;
try{
await Poll();
if(session!=null&&reconnectFailures==0&&nextVoiceRetry<=DateTime.UtcNow)await ConnectVoice();
}finally{polling=false;}
}
async void WindowLoaded(object s,EventArgs e){
countTimer.Start();await RefreshCounts();
}
async void CountTick(object s,EventArgs e){await RefreshCounts();}
async Task RefreshCounts(){
if(closed||listing)return;listing=true;
try{
var r=await Request("list",new OnlineRoomPayload());
if(closed)return;
ApplyNotice(r);
// Lists that are missing or longer than 50 are ignored whole.
if(r.Rooms==null||r.Rooms.Length>50)return;
var seen=new HashSet<string>();
// A duplicate id or a count outside 0..Capacity abandons the update before roomCounts is cleared,
// so partial data is never applied.
foreach(var c in r.Rooms){PublicRooms.Find(c.Id);if(!seen.Add(c.Id)||c.Count<0||c.Count>PublicRooms.Capacity)return;}
roomCounts.Clear();foreach(var c in r.Rooms)roomCounts[c.Id]=c.Count;RefreshRoomNavigation();
}
catch(OnlineRoomRequestException x){if(x.Maintenance)Maintenance();}catch{}
finally{listing=false;}
}
}
}
