/*
 * Connects the room window to a LAN room link and runs its text and shared-mic voice path.
 * AttachLan subscribes to the link's events, and every handler first checks that the link is still
 * the current one. Text is sent through SendLanText and received through ReceiveLanMessage, and
 * both persist to the local log. A periodic VoiceTick drives capture, playback and the incoming
 * frame queue against the mic owner and turn token. RefreshMic then projects that state into the
 * buttons, meter and labels, and the remaining dialogs report or adjust audio settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace RalriVo;
public sealed partial class RoomWindow {
 /// <summary>
 /// Resets the per-connection counters, signal stats and error before switching to the new link, so
 /// the diagnostics only describe this connection. Each subscribed handler compares the link with
 /// the current lan field, so events from a link that has since been replaced are ignored.
 /// </summary>
 private void AttachLan(RoomLan link) {
  ForgetRoomText();
  receivedVoiceFrames = playedVoiceFrames = incomingDrops = playbackDrops = 0; inputSignal = new(); receivedSignal = new(); roomAudioError = "";
  roomEverConnected = link.Joined;
  lan = link;
  // Builds the stereo worker from three delegates. The first is true only while this participant
  // owns the mic for the given turn token. The second is true only while another participant owns
  // it for that token. The third forwards PCM through SendMusicAudio. The window's closed flag and
  // the link's join state are also checked on every call.
  roomStereoWorker = new(turn => !closed && link.Joined && link.Mic.Owner == link.ParticipantId && link.Mic.Token == turn,
   turn => !closed && link.Joined && link.Mic.Owner is not null && link.Mic.Owner != link.ParticipantId && link.Mic.Token == turn,
   pcm => link.SendMusicAudio(pcm));
  ActiveLanRoom = this;
  service.Leave();
  selected = link.RoomId;
  SelectRoom();
  // A rejected message is flagged in the log, and its text is put back into the composer only when
  // the draft is blank, so a newer draft is never overwritten. The loading flag brackets the
  // programmatic Text assignment, the same pattern used wherever code sets the composer.
  link.TextRejected += (id, reason) => OnUi(() => {
   if (!ReferenceEquals(lan,link)) return;
   var acknowledged=logs[link.RoomId]; var failed=acknowledged.Messages.FirstOrDefault(m=>m.Id==id); if(failed is null) return;
   failed.Rejected=true;
   if(string.IsNullOrWhiteSpace(acknowledged.Draft)){ acknowledged.Draft=failed.Text; loading=true; Get<TextBox>("RoomComposer").Text=acknowledged.Draft; loading=false; }
   dirty=true; SaveDraft(); RenderHistory(false); Notice("Not sent · "+reason);
  });
  link.ReportReceived += report => OnUi(() => { if(ReferenceEquals(lan,link)) Notice("New room report. Open ⋯ → Room reports to review."); });
  link.Changed += () => OnUi(()=>{ if(ReferenceEquals(lan,link)){ if(link.Joined) roomEverConnected=true; RememberRoomPeople(); Refresh(); } });
  // On loss, the capture request is cleared and both audio directions are stopped, so the mic does
  // not resume silently after a reconnect.
  link.Lost += () => OnUi(() => { if(!ReferenceEquals(lan,link)) return; ForgetRoomText(); requestCapture=false; StopCapture(); StopPlayback(); RenderHistory(false); Notice(link.TerminalReason ?? "LAN connection lost. Reconnecting; microphone is off."); Refresh(); });
  link.Error += text => OnUi(() => { if (ReferenceEquals(lan, link)) Notice(text); });
  // Runs on the link's thread, not through OnUi, so counters use Interlocked and the worker field
  // is read once into a local. Without a QA playback target, frames go straight to the stereo
  // worker. Otherwise they are queued with the current turn token, up to 4 entries, and any frame
  // beyond that is counted in incomingDrops.
  Action<byte[],bool> incoming=(pcm,music)=>{ if(!ReferenceEquals(lan,link)) return; Interlocked.Increment(ref receivedVoiceFrames); if(qaRoomPlayback is null){ var stereo=roomStereoWorker; if(stereo!=null) stereo.Receive(link.Mic.Token,pcm,music); return; } if(audioQueue.Count<4) audioQueue.Enqueue(new(){Pcm=pcm,Turn=link.Mic.Token,Music=music}); else Interlocked.Increment(ref incomingDrops); };
  link.Audio += p=>incoming(p,false); link.MusicAudio += p=>incoming(p,true);
  link.Message += message => OnUi(() => { if(ReferenceEquals(lan,link)) ReceiveLanMessage(message); });
  RememberRoomPeople(); Refresh(); Notice("Alratra Bot · Welcome. Respect others; voice + text only. Open ⋯ for rules and privacy.");
 }

 /// <summary>
 /// Duplicate ids are ignored, so a message echoed back after a local send is not added twice.
 /// </summary>
 private void ReceiveLanMessage(RoomMessage message) {
  if(!Joined || !historyAvailable || logs[selected].Messages.Any(m=>m.Id==message.Id)) return;
  visibleRoomMessages.Add(message.Id);
  var log=logs[selected]; log.Messages.Add(message);
  // The view counts as near the bottom when less than 30 units remain. For example,
  // ScrollableHeight 500 with VerticalOffset 480 leaves 20, so the history re-renders scrolled
  // down. Otherwise a "new messages" button counts the unseen arrivals.
  try { store.Save(log); var near=Get<ScrollViewer>("RoomScroll").ScrollableHeight-Get<ScrollViewer>("RoomScroll").VerticalOffset<30;
   RenderHistory(near); if(!near){ pendingNew++; Get<Button>("RoomNew").Content=pendingNew+" new messages ↓"; Get<Button>("RoomNew").Visibility=Visibility.Visible; } }
  catch { log.Messages.Remove(message); Notice("Incoming LAN message could not be saved. Check storage; local history and draft were kept."); }
 }

 private void SendLanText() {
  if(lan.RestrictedSeconds>0){ Notice("Text and microphone are temporarily paused; your draft is kept."); return; }
  if(!Joined || !historyAvailable){ Notice("Wait for the LAN room connection before sending."); return; }
  var log=logs[selected]; var text=log.Draft.Trim(); if(text.Length==0) return;
  // Slash commands are sent with a fresh id and are not stored in the log; the composer is cleared
  // only if the link accepted them.
  if(text is "/rules" or "/help") { if(lan.SendText(Guid.NewGuid().ToString("N"),text)) { loading=true; Get<TextBox>("RoomComposer").Clear(); loading=false; log.Draft=""; dirty=true; SaveDraft(); } return; }
  // A retry reuses the pending message when the room and text are unchanged, so it keeps the same
  // Id and is neither appended nor submitted as a second message.
  var message=pendingSend!=null && pendingRoom==selected && pendingSend.Text==text ? pendingSend : new RoomMessage { AuthorId=lan.ParticipantId, Name=selfName, Text=text, Format=RoomTextFormat.Normalize(composerFormat) };
  pendingSend=message; pendingRoom=selected; visibleRoomMessages.Add(message.Id);
  try {
   // The first attempt appends the message to storage. A retry finds it already logged, so it
   // clears Rejected, empties the draft and saves instead.
   if(!log.Messages.Any(m=>m.Id==message.Id)) store.Append(log,message);
   else { message.Rejected=false; log.Draft=""; store.Save(log); }
   dirty=false;
   // If the link refuses the text, it is written back into the draft and saved so the user can
   // retry. pendingSend stays set, so the retry reuses the same message.
   if(!lan.SendText(message.Id,text,message.Format)) {
    log.Draft=text; dirty=true; store.Save(log);
    Notice("Saved locally but not submitted to LAN. Text kept for retry.");
    return;
   }
   pendingSend=null; draftTimer.Stop(); loading=true; Get<TextBox>("RoomComposer").Clear(); loading=false; RenderHistory(true);
   Notice("Submitted to LAN room · saved on this PC.");
  } catch { Notice("Could not save/send. Your text is kept; check storage and connection."); }
 }

 private void ToggleMic() {
  if(lan is null || !lan.Joined){ Notice("Connect a LAN room first. Microphone is off."); return; }
  // Clicking while holding the mic releases it. While someone else holds it, the click does
  // nothing.
  var m=lan.Mic; if(m.Owner==lan.ParticipantId){ requestCapture=false; StopCapture(); lan.ReleaseMic(); return; }
  if(m.Owner is not null) return;
  if((LanVoiceWindow.Active != null && !LanVoiceWindow.Active.Finished) || (VoiceDemo.Active != null && !VoiceDemo.Active.Finished)) { Notice("End your private voice call before taking the room mic."); return; }
  // Only the request is recorded here. Capture actually starts in VoiceTick once the link reports
  // this participant as owner.
  requestCapture=true; if(!lan.TakeMic()) { requestCapture=false; Notice("Mic request could not be sent. Try again."); }
 }

 private void VoiceTick() {
  if(closed) return; try {
  if(lan!=null) {
   lan.Tick();
   var m=lan.Mic; var iOwn=lan.Joined && m.Owner==lan.ParticipantId;
   if(roomStereoWorker!=null) {
    roomStereoWorker.Volume=musicListenGain.Percent; roomStereoWorker.VoiceVolume=listenGain.Percent;
    // Playback is allowed only for the current token while another member speaks, the room is not
    // muted locally, and that speaker is neither blocked nor voice-muted.
    roomStereoWorker.SetPlaybackPolicy(m.Token,lan.Joined && !iOwn && m.Owner!=null && !localMuted && !(IsBlocked!=null && IsBlocked(m.Owner)) && !(IsVoiceMuted!=null && IsVoiceMuted(m.Owner)));
    if(!iOwn || stereoInput!=null){ level=roomStereoWorker.Level; lastLevel=DateTime.UtcNow; }
    if(roomStereoWorker.Error.Length>0){ roomAudioError=roomStereoWorker.Error; if(iOwn && stereoInput!=null && !roomStereoWorker.CaptureActive){ lan.ReleaseMic(); Notice("Stereo audio stopped. Check room audio for the device or connection error."); } }
   }
   // The playback device is dropped whenever the turn token changes or the speaker becomes
   // unhearable. The token is recorded afterwards, so each token change disposes the device at
   // most once.
   if(roomPlayback!=null && (playbackTurn!=m.Token || localMuted || !lan.Joined || m.Owner==null || (IsBlocked!=null && IsBlocked(m.Owner)) || (IsVoiceMuted!=null && IsVoiceMuted(m.Owner)))) { roomPlayback.Dispose(); roomPlayback=null; }
   playbackTurn=m.Token;
   if(roomPlayback!=null) roomPlayback.Pump();
   // Capture stops as soon as ownership is lost or the granted turn differs from the turn capture
   // started under.
   if(!iOwn || (captureTurn!=Guid.Empty && captureTurn!=m.Token)) StopCapture();
   if(iOwn && requestCapture && !CaptureActive) {
    // The request is cleared before the attempt, so a failing device is tried once per click
    // rather than on every tick.
    requestCapture=false;
    try {
     if(LanVoiceWindow.Active != null && !LanVoiceWindow.Active.Finished) throw new InvalidOperationException();
     if(stereoInput!=null) {
      // The saved stereo source must still be listed with both the same Id and the same Name;
      // otherwise the throw leads to the shared catch, which releases the mic.
      var stereo=VoiceAudio.InputDevices().FirstOrDefault(d=>d.Id==stereoInput.Id && d.Name==stereoInput.Name);
      if(stereo is null) throw new InvalidOperationException("Stereo Mix unavailable");
      if(!lan.SupportsStereo48) throw new InvalidOperationException("Update the room host for Stereo Mix");
      roomStereoWorker.StartCapture(stereo.Id,m.Token);
     } else {
      if(roomPlayback==null) roomPlayback=new VoiceAudio(false); roomPlayback.KeepAlive(); roomCapture=new VoiceDsp(true);
     }
     // captureTurn is what the ownership check above compares against the live token.
     captureTurn=m.Token; lastCapture=DateTime.UtcNow;
    } catch { StopCapture(); lan.ReleaseMic(); Notice("Microphone unavailable. Check Windows input/output devices and microphone access, then retry."); }
   }
   if(m.Owner!=null && !iOwn) requestCapture=false;
   if(roomCapture!=null) {
    bool sendFailed=false;
    // Each polled frame refreshes the capture timestamp, signal stats and meter level, and any
    // failed send is remembered.
    roomCapture.Poll(pcm => { lastCapture=DateTime.UtcNow; inputSignal.Inspect(pcm); level=Level(pcm); lastLevel=DateTime.UtcNow; if(!lan.SendAudio(pcm)) sendFailed=true; });
    // A failed send, or more than 3 seconds without a captured frame, ends the turn and gives the
    // mic back to the room.
    if(sendFailed || (DateTime.UtcNow-lastCapture).TotalSeconds>3) {
     StopCapture(); lan.ReleaseMic(); Notice("Audio input or send stopped; mic released. Check devices before retrying.");
    }
   }
   while(audioQueue.TryDequeue(out var incoming)) {
    // Queued frames from an earlier turn, or from a speaker who is no longer audible, are
    // discarded without counting as drops.
    if(incoming.Turn==lan.Mic.Token && !localMuted && lan.Joined && lan.Mic.Owner!=null && !(IsBlocked!=null && IsBlocked(lan.Mic.Owner)) && !(IsVoiceMuted!=null && IsVoiceMuted(lan.Mic.Owner))) {
     receivedSignal.Inspect(incoming.Pcm);
     if(PlayRoomFrame(incoming.Pcm,incoming.Music)) { playedVoiceFrames++; roomAudioError=""; level=Level(incoming.Pcm); lastLevel=DateTime.UtcNow; lastAudio=DateTime.UtcNow; }
     else playbackDrops++;
    }
   }
   if(iOwn && roomCapture!=null && roomPlayback==null) roomPlayback=new VoiceAudio(false);
   // After more than 40 ms with no played frame, KeepAlive is called and the timer restarts.
   if(roomPlayback!=null && (DateTime.UtcNow-lastAudio).TotalMilliseconds>40) { roomPlayback.KeepAlive(); lastAudio=DateTime.UtcNow; }
  }
  // The level falls to 0 when no source has updated it within 200 ms.
  if((DateTime.UtcNow-lastLevel).TotalMilliseconds>200) level=0;
  RefreshMic();
  } catch { roomAudioError="Windows audio device unavailable. Choose microphone / speakers in Windows, then retry."; requestCapture=false; StopCapture(); StopPlayback(); if(lan!=null && lan.Joined && lan.Mic.Owner==lan.ParticipantId) lan.ReleaseMic(); Notice("Audio device unavailable. Microphone released; check Windows audio devices."); }
 }
 /// <summary>
 /// Reads little-endian signed 16-bit samples and returns their RMS scaled by 350, capped at 100.
 /// For example, RMS 0.1 gives 35, and RMS 0.5 gives 175, which is capped to 100. An odd trailing
 /// byte is ignored, and an empty buffer yields 0 because the divisor is at least 1.
 /// </summary>
 private static double Level(byte[] pcm) { double avg=0; for(int i=0;i+1<pcm.Length;i+=2){ double value=(short)(pcm[i]|(pcm[i+1]<<8))/32768.0; avg+=value*value; } return Math.Min(100,Math.Sqrt(avg/Math.Max(1,pcm.Length/2))*350); }

 private void RefreshMic() {
  // When not joined, an empty RoomMicState is used, so every label below shows the no-owner state.
  var lanMember=lan!=null && lan.Joined; var state=lanMember ? lan.Mic : new RoomMicState(); var own=lanMember && state.Owner==lan.ParticipantId;
  UpdateWarningSound(state);
  var button=Get<Button>("TakeMic"); button.IsEnabled=lanMember && lan.RestrictedSeconds<=0 && (state.Owner is null || own);
  button.Opacity=button.IsEnabled ? 1 : .45;
  Get<Button>("RoomSend").Opacity=Joined && historyAvailable && (lan==null || lan.RestrictedSeconds<=0) ? 1 : .45;
  button.Content=Locale.T(own ? "Release Mic" : "Take Mic");
  button.ToolTip="Input: "+(stereoInput==null ? "Microphone · Windows default" : stereoInput.Name)+". Click once to talk; click again to release. "+(state.Unlimited ? "No time limit in this LAN test." : "Maximum 90 seconds.")+(MicShortcutEnabled!=null && MicShortcutEnabled() ? " Ctrl+Shift+M outside text fields." : "");
  Get<Button>("AudioMenu").ToolTip="Selected input: "+(stereoInput==null ? "Microphone · Windows default" : stereoInput.Name)+". Change source while mic is off.";
  Get<Button>("RoomSend").IsEnabled=Joined && historyAvailable && (lan==null || lan.RestrictedSeconds<=0);
  Get<Button>("LocalMute").Content=Locale.T(localMuted ? "Unmute room" : "Mute room");
  Get<Button>("LocalMute").ToolTip="Only changes what you hear. The speaker keeps their mic turn.";
  // Remaining seconds are rounded up, so 12.3 s shows as 13s; a listener's text gets a "Listening
  // · " prefix.
  Get<TextBlock>("MicCountdown").Text=state.Owner is null ? Locale.T("Listening · mic off") : state.Unlimited ? Locale.T(own ? "Talking · no time limit (LAN test)" : "Listening · no time limit (LAN test)") : (own ? "" : Locale.T("Listening · "))+Math.Ceiling(state.Remaining)+"s"+(state.Warning ? Locale.T(" · releasing soon") : "");
  Get<TextBlock>("MicCountdown").Foreground=(Brush)Window.Resources[state.Warning ? "Ink" : "Muted"];
  // Seconds since the previous refresh are measured with Stopwatch ticks and passed to the meter.
  var ticks=Stopwatch.GetTimestamp(); double elapsed=(double)(ticks-meterAt)/Stopwatch.Frequency; meterAt=ticks;
  // A new turn token resets the meter so the last speaker's level does not carry over.
  if(meterTurn!=state.Token){ meterTurn=state.Token; roomMeter.Reset(); level=0; }
  // The meter is held at rest under the same conditions that suppress playback; the owner's own
  // meter still runs while the room is muted.
  if(state.Owner==null || !lanMember || (localMuted && !own) || (state.Owner!=null && !own && ((IsBlocked!=null && IsBlocked(state.Owner)) || (IsVoiceMuted!=null && IsVoiceMuted(state.Owner))))) roomMeter.Reset(); else roomMeter.Update(level,elapsed);
  Get<ProgressBar>("RoomLevel").Value=roomMeter.Value;
  Get<ProgressBar>("RoomLevel").Foreground=lanMember ? Brushes.SeaGreen : Brushes.Gray;
  foreach(var grid in Get<StackPanel>("People").Children.OfType<Grid>()){
   if(grid.Tag is not RoomMember member)continue;
   // The last TextBlock inside each member row's panels holds the presence line; Invisible members
   // are shown as Offline.
   var text=grid.Children.OfType<StackPanel>().SelectMany(p=>p.Children.OfType<TextBlock>()).LastOrDefault();
   if(text is null)continue; var me=lanMember && member.Id==state.Owner;
   text.Text=Locale.T((member.Presence==Presence.Invisible?Presence.Offline:member.Presence).ToString())+(me?Locale.T(" · Holding mic"):"");
   text.FontWeight=me?FontWeights.SemiBold:FontWeights.Normal;
  }
  if(lan!=null){
   var member=lan.Members.FirstOrDefault(m=>m.Id==state.Owner);
   Get<TextBlock>("SpeakerName").Text=member==null?Locale.T("Mic available"):MemberDisplayName(member);
   Get<Image>("SpeakerAvatar").Visibility=member==null?Visibility.Collapsed:Visibility.Visible;
   // "Reconnecting" is shown only if the room was joined at some point, there is no terminal
   // reason, and reconnect attempts are not exhausted.
   Get<TextBlock>("SpeakerState").Text=Locale.T(!lanMember ? (roomEverConnected && lan.TerminalReason==null && !lan.ReconnectExhausted ? "Reconnecting · mic off" : "Disconnected · mic off") : !own ? (member==null ? "Listening · microphone off" : "Speaking · LAN") : !CaptureActive ? "Mic granted · starting audio" : stereoInput!=null ? "Stereo Mix · LAN" : "Talking · LAN");
  }
       var help=Get<TextBlock>("VoiceHelp");
  help.Text=Locale.T(lan!=null ? (!lanMember ? (lan.TerminalReason ?? (lan.ReconnectExhausted ? "Disconnected · join again" : "Reconnecting · microphone off.")) : lan.RestrictedSeconds>0 ? "Text / mic paused · "+Math.Ceiling(lan.RestrictedSeconds)+"s" : state.Unlimited ? "LAN test · no mic time limit · Release Mic to stop" : "LAN room · one mic at a time · no recording") : "Connect LAN room to enable voice.");
  Get<TextBlock>("RoomFooter").Text=Locale.T(lan==null ? "LOCAL DEMO · simulated members · chat clears when you leave · no public network or audio" : "LAN TEST · invited devices · encrypted transport · chat clears when you leave · not production accounts");
 }

 /// <summary>
 /// The receive and drop counters are read with Volatile because the audio handler increments them
 /// from another thread.
 /// </summary>
 private string RoomAudioStatus() => "Connection: "+(lan!=null && lan.Joined ? "LAN connected" : "not connected")
  +"\nVoice received: "+(Volatile.Read(ref receivedVoiceFrames)>0 ? "yes" : "none yet")
  +"\nSpeaker output: "+(playedVoiceFrames>0 || (roomStereoWorker!=null && roomStereoWorker.Played>0) ? "voice queued for playback" : "not started")
  +"\nRoom listen volume: voice "+listenGain.Percent+"%, Stereo Mix "+musicListenGain.Percent+"% (this PC only)"
  +"\nRoom sound: "+(localMuted ? "muted" : "on")
  +"\nCurrent speaker: "+(lan==null || lan.Mic.Owner==null ? "none" : lan.Mic.Owner==lan.ParticipantId ? "this PC" : "other PC")
  +"\nSpeaker blocked: "+(lan!=null && lan.Mic.Owner!=null && IsBlocked!=null && IsBlocked(lan.Mic.Owner) ? "yes" : "no")
  +"\nSpeaker muted: "+(lan!=null && lan.Mic.Owner!=null && IsVoiceMuted!=null && IsVoiceMuted(lan.Mic.Owner) ? "yes" : "no")
  +"\nInput source: "+(stereoInput==null ? "Microphone (voice filters)" : stereoInput.Name+" (unfiltered)")+"\nThis input: "+inputSignal.Describe()
  +"\nReceived voice: "+(roomStereoWorker!=null && roomStereoWorker.Played>0 ? roomStereoWorker.ReceivedDescription : receivedSignal.Describe())
  +"\nFrames skipped (incoming / playback): "+Volatile.Read(ref incomingDrops)+" / "+playbackDrops+"\n"+roomAudioError
  +(roomStereoWorker==null ? "" : "\n"+roomStereoWorker.Describe())+"\nNo audio recording or messages are included.";
 private void ShowRoomAudioCheck() {
  var panel=new StackPanel();
  var status=SafetyText(RoomAudioStatus());
  panel.Children.Add(status);
  panel.Children.Add(SafetyText("Speak normally while the other PC presses Refresh. Swap mic turns. Compare This microphone on the speaker PC with Received voice on the listener PC. Near clipping suggests overloaded input; a very low level during speech suggests weak input. These measurements do not identify echo or prove speaker loudness."));
  var refresh=new Button { Content="Refresh", HorizontalAlignment=HorizontalAlignment.Left };
  // Refresh rebuilds the whole status text, so the two PCs can compare readings after swapping
  // turns.
  refresh.Click+=(_,__)=>status.Text=RoomAudioStatus();
  panel.Children.Add(refresh);
  SafetyDialog("Room audio check",panel);
 }
 private void ChooseRoomInput(VoiceInputDevice device) {
  // Any held turn is stopped and released before the source changes, so a turn never switches
  // input mid-way. A null device means the default microphone.
  requestCapture=false; StopCapture();
  if(lan!=null && lan.Joined && lan.Mic.Owner==lan.ParticipantId) lan.ReleaseMic();
  // Input statistics restart so they describe only the newly chosen source.
  stereoInput=device; inputSignal=new(); RefreshMic();
  Notice(device==null ? "Microphone selected. Take Mic to talk." : "Stereo Mix selected. Computer sound will be shared while you hold the mic. Take Mic when ready.");
 }
 private void ShowRoomVolume() {
  var panel=new StackPanel();
  panel.Children.Add(SafetyText("Room listening volume"));
  panel.Children.Add(SafetyText("Changes only what you hear on this PC. It does not change the speaker's mic or Windows volume."));
  var label=SafetyText(listenGain.Percent+"%");
  panel.Children.Add(label);
  var slider=new Slider { Minimum=0,Maximum=200,Value=listenGain.Percent,TickFrequency=50,IsSnapToTickEnabled=false,Margin=new Thickness(4,14,4,14) };
  // Slider values from 0 to 200 are rounded to whole percent before being stored in the gain.
  slider.ValueChanged+=(_,__)=>{ listenGain.Percent=(int)Math.Round(slider.Value); label.Text=listenGain.Percent+"%"; };
  panel.Children.Add(slider);
  panel.Children.Add(SafetyText("Voice volume above. Stereo Mix volume below (default 100%, original sound)."));
  var musicLabel=SafetyText(musicListenGain.Percent+"%"); panel.Children.Add(musicLabel);
  var musicSlider=new Slider { Minimum=0,Maximum=200,Value=musicListenGain.Percent,TickFrequency=50,Margin=new Thickness(4,14,4,14) };
  musicSlider.ValueChanged+=(_,__)=>{ musicListenGain.Percent=(int)Math.Round(musicSlider.Value); musicLabel.Text=musicListenGain.Percent+"%"; };
  panel.Children.Add(musicSlider);
  panel.Children.Add(SafetyText("Voice defaults to 125%. Stereo Mix defaults to 100% without gain or limiting. Boost cannot repair distorted input."));
  var reset=new Button { Content="Reset to 100%",HorizontalAlignment=HorizontalAlignment.Left };
  // Reset assigns both slider values, and their ValueChanged handlers update the gains and labels.
  reset.Click+=(_,__)=>{ slider.Value=100; musicSlider.Value=100; };
  panel.Children.Add(reset);
  var dialog=SafetyDialog("Room volume",panel);
  // The dialog gets its own name scope, so the sliders and reset button can be looked up by these
  // names within it.
  NameScope.SetNameScope(dialog,new NameScope());
  dialog.RegisterName("RoomVolumeSlider",slider);
  dialog.RegisterName("RoomMusicVolumeSlider",musicSlider);
  dialog.RegisterName("RoomVolumeReset",reset);
 }
}
