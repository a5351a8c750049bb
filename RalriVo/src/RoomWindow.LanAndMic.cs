/*
 * Connects the room window to a LAN room link and runs its text chat and one-at-a-time shared mic.
 * AttachLan wires the link's events, and each handler first checks that the link is still the
 * current one. Incoming audio goes either to the stereo worker or to a small queue. VoiceTick is
 * the periodic driver: it advances the link, starts and stops capture and playback to follow who
 * holds the mic and the current turn token, drains the queue, and then calls RefreshMic to redraw
 * the controls. Taking the mic is two-step: ToggleMic only asks for it, and capture starts on a
 * later tick once ownership arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalriVo {
public sealed partial class RoomWindow {
    /// <summary>
    /// Resets per-room text, counters and signal statistics before adopting the link, so
    /// diagnostics never mix two rooms. roomEverConnected starts from the link's joined state and
    /// later lets RefreshMic tell "Reconnecting" apart from "Disconnected".
    /// </summary>
    void AttachLan(RoomLan link) {
        ForgetRoomText();
        receivedVoiceFrames = playedVoiceFrames = incomingDrops = playbackDrops = 0;
        inputSignal = new VoiceSignal(); receivedSignal = new VoiceSignal(); roomAudioError = "";
        roomEverConnected = link.Joined;
        lan = link;
        // The first predicate allows sending only while this participant owns the mic under the
        // given turn token. The second allows playback only while a different participant owns it
        // under that token. Any frame from an older turn is therefore refused.
        roomStereoWorker = new RoomStereoAudio(delegate(Guid turn) {
                return !closed && link.Joined && link.Mic.Owner == link.ParticipantId && link.Mic.Token == turn;
            }, delegate(Guid turn) {
                return !closed && link.Joined && link.Mic.Owner != null && link.Mic.Owner != link.ParticipantId && link.Mic.Token == turn;
            },
            pcm=>link.SendMusicAudio(pcm));
        ActiveLanRoom = this;
        // Leaves the local service room before selecting the LAN room, so only one room is active
        // at a time.
        service.Leave(); selected = link.RoomId; SelectRoom();
        // A rejected message is flagged, and its text goes back into the composer only when the
        // draft is blank, so newer typing is never overwritten. The loading flag is held up around
        // the programmatic composer change.
        link.TextRejected += delegate(string id, string reason){ OnUi(delegate { if(lan != link) return; RoomLog log = logs[link.RoomId]; RoomMessage m = log.Messages.FirstOrDefault(item=>item.Id == id); if(m == null) return; m.Rejected = true; if(String.IsNullOrWhiteSpace(log.Draft)) { log.Draft = m.Text; loading = true; Get<TextBox>("RoomComposer").Text = log.Draft; loading = false; } dirty = true; SaveDraft(); RenderHistory(false); Notice("Not sent · " + reason); }); };
        link.ReportReceived += delegate{ OnUi(delegate { if(lan != link) return; Notice("New room report. Open ⋯ → Room reports to review."); }); };
        link.Changed += delegate { OnUi(delegate { if(lan != link) return; if(link.Joined) roomEverConnected = true; RememberRoomPeople(); Refresh(); }); };
        // On loss, capture and playback stop and any pending mic request is dropped, so the mic
        // stays off until the user asks again after reconnecting.
        link.Lost += delegate { OnUi(delegate { if(lan != link) return; ForgetRoomText(); requestCapture = false; StopCapture(); StopPlayback(); RenderHistory(false); Notice(link.TerminalReason ?? "LAN connection lost. Reconnecting; microphone is off."); Refresh(); }); };
        link.Error += delegate(string text){ OnUi(delegate { if(lan == link) Notice(text); }); };
        // This handler is not marshalled to the UI thread, so its counters use Interlocked.
        // Without qaRoomPlayback, frames go straight to the stereo worker tagged with the current
        // turn. Otherwise at most 4 frames wait for VoiceTick and any extra frame is counted as an
        // incoming drop.
        Action<byte[],bool> incoming = delegate(byte[] pcm, bool music) { if(lan != link) return; Interlocked.Increment(ref receivedVoiceFrames); if(qaRoomPlayback == null) { RoomStereoAudio worker = roomStereoWorker; if(worker != null) worker.Receive(link.Mic.Token, pcm, music); return; } if(audioQueue.Count < 4) audioQueue.Enqueue(new IncomingAudio{ Pcm=pcm, Turn=link.Mic.Token, Music=music }); else Interlocked.Increment(ref incomingDrops); };
        link.Audio += pcm => incoming(pcm,false);
        link.MusicAudio += pcm => incoming(pcm,true);
        link.Message += delegate(RoomMessage message){ OnUi(delegate { if(lan == link) ReceiveLanMessage(message); }); };
        RememberRoomPeople(); Refresh();
        Notice("Alratra Bot · Welcome. Respect others; voice + text only. Open ⋯ for rules and privacy.");
    }
    /// <summary>
    /// Ignores a message when not joined, when history is unavailable, or when its Id is already in
    /// the log, so duplicate deliveries appear once.
    /// </summary>
    void ReceiveLanMessage(RoomMessage message) {
        if(!Joined || !historyAvailable || logs[selected].Messages.Any(m=>m.Id == message.Id)) return;
        visibleRoomMessages.Add(message.Id);
        RoomLog log = logs[selected]; log.Messages.Add(message);
        // A view within 30 pixels of the bottom counts as "at bottom" and auto-scrolls. Otherwise
        // the list stays put and the "new messages" button counts unseen arrivals.
        try { store.Save(log); bool bottom = Get<ScrollViewer>("RoomScroll").ScrollableHeight - Get<ScrollViewer>("RoomScroll").VerticalOffset < 30; RenderHistory(bottom); if(!bottom) { pendingNew++; Get<Button>("RoomNew").Content = pendingNew + " new messages ↓"; Get<Button>("RoomNew").Visibility = Visibility.Visible; } }
        catch { log.Messages.Remove(message); Notice("Incoming LAN message could not be saved. Check storage; local history and draft were kept."); }
    }
    /// <summary>
    /// Saves the draft locally before submitting it to the room. A retry of the same text reuses
    /// the earlier message and its Id.
    /// </summary>
    void SendLanText() {
        if(lan.RestrictedSeconds > 0) { Notice("Text and microphone are temporarily paused; your draft is kept."); return; }
        if(!Joined || !historyAvailable) { Notice("Wait for the LAN room connection before sending."); return; }
        RoomLog log = logs[selected]; string text = log.Draft.Trim(); if(text.Length == 0) return;
        // The /rules and /help commands are sent under a fresh Id and never stored in history. The
        // composer is cleared only if the send was accepted.
        if(text == "/rules" || text == "/help") { if(lan.SendText(Guid.NewGuid().ToString("N"), text)) { loading=true; Get<TextBox>("RoomComposer").Clear(); loading=false; log.Draft=""; dirty=true; SaveDraft(); } return; }
        // The earlier pendingSend object is reused only for the same room and identical trimmed
        // text. A retry after a failed or rejected send therefore keeps its Id instead of creating
        // a second message.
        RoomMessage message = pendingSend != null && pendingRoom == selected && pendingSend.Text == text ? pendingSend : new RoomMessage { AuthorId = lan.ParticipantId, Name = selfName, Text = text, Format = RoomTextFormat.Normalize(composerFormat) };
        pendingSend = message; pendingRoom = selected; visibleRoomMessages.Add(message.Id);
        // A new message is appended. One already in the log, such as a rejected one, has its flag
        // cleared and the log re-saved. If SendText fails, the text is restored as the draft and
        // pendingSend is kept for the next attempt.
        try { if(!log.Messages.Any(m=>m.Id == message.Id)) store.Append(log, message); else { message.Rejected = false; log.Draft=""; store.Save(log); } dirty = false; if(!lan.SendText(message.Id, text, message.Format)) { log.Draft=text; dirty=true; store.Save(log); Notice("Saved locally but not submitted to LAN. Text kept for retry."); return; } pendingSend = null; draftTimer.Stop(); loading=true; Get<TextBox>("RoomComposer").Clear(); loading=false; RenderHistory(true); Notice("Submitted to LAN room · saved on this PC."); }
        catch { Notice("Could not save/send. Your text is kept; check storage and connection."); }
    }
    /// <summary>
    /// Releases the mic if this PC holds it and does nothing if someone else does. Otherwise it
    /// refuses while a private call is active, then sets requestCapture and asks the link for the
    /// mic. Capture itself starts in VoiceTick once ownership is granted.
    /// </summary>
    void ToggleMic() { if(lan == null || !lan.Joined) { Notice("Connect a LAN room first. Microphone is off."); return; } RoomMicState state = lan.Mic; if(state.Owner == lan.ParticipantId) { requestCapture=false; StopCapture(); lan.ReleaseMic(); return; } if(state.Owner != null) return; if((LanVoiceWindow.Active != null && !LanVoiceWindow.Active.Finished) || (VoiceDemo.Active != null && !VoiceDemo.Active.Finished)) { Notice("End your private voice call before taking the room mic."); return; } requestCapture = true; if(!lan.TakeMic()) { requestCapture=false; Notice("Mic request could not be sent. Try again."); } }
    void VoiceTick() {
        if(closed) return;
        try {
            if(lan != null) {
                // Everything below follows from owner and state.Token. A change of token means a
                // new turn, even when the same person holds the mic again.
                lan.Tick(); RoomMicState state = lan.Mic; bool owner = lan.Joined && state.Owner == lan.ParticipantId;
                if(roomStereoWorker != null) {
                    roomStereoWorker.Volume = musicListenGain.Percent;
                    roomStereoWorker.VoiceVolume = listenGain.Percent;
                    // Stereo playback is allowed only when joined, someone else holds the mic,
                    // room sound is not muted locally, and that speaker is neither blocked nor
                    // voice-muted.
                    roomStereoWorker.SetPlaybackPolicy(state.Token, lan.Joined && !owner && state.Owner != null && !localMuted && (IsBlocked == null || !IsBlocked(state.Owner)) && (IsVoiceMuted == null || !IsVoiceMuted(state.Owner)));
                    // While this PC talks on the plain microphone, the meter level comes from its
                    // own frames further below instead of from the worker.
                    if(!owner || stereoInput != null) { level = roomStereoWorker.Level; lastLevel=DateTime.UtcNow; }
                    // A worker error is only shown unless this PC holds the mic with Stereo Mix
                    // and the worker's capture has stopped. In that case the mic is released too.
                    if(roomStereoWorker.Error.Length > 0) { roomAudioError = roomStereoWorker.Error; if(owner && stereoInput != null && !roomStereoWorker.CaptureActive) { lan.ReleaseMic(); Notice("Stereo audio stopped. Check room audio for the device or connection error."); } }
                }
                // The decoded-voice player is dropped whenever its turn is stale or playback is no
                // longer allowed. A later frame or a new capture creates it again.
                if(roomPlayback != null && (playbackTurn != state.Token || localMuted || !lan.Joined || state.Owner == null || (IsBlocked != null && IsBlocked(state.Owner)) || (IsVoiceMuted != null && IsVoiceMuted(state.Owner)))) { roomPlayback.Dispose(); roomPlayback = null; }
                playbackTurn = state.Token; if(roomPlayback != null) roomPlayback.Pump();
                if(!owner || (captureTurn != Guid.Empty && captureTurn != state.Token)) StopCapture();
                // requestCapture is cleared before the attempt, so a failed start is not retried
                // on every tick.
                if(owner && requestCapture && !CaptureActive) {
                    requestCapture = false;
                    // Stereo Mix is started only if the saved device still appears in the device
                    // list with the same Id and Name, and only if the host supports 48 kHz stereo.
                    // The microphone path creates the player first and keeps it alive, then opens
                    // the capture.
                    try { if(LanVoiceWindow.Active != null && !LanVoiceWindow.Active.Finished) throw new InvalidOperationException(); if(stereoInput != null) { VoiceInputDevice current = VoiceAudio.InputDevices().FirstOrDefault(d=>d.Id==stereoInput.Id && d.Name==stereoInput.Name); if(current == null) throw new InvalidOperationException("Stereo Mix unavailable"); if(!lan.SupportsStereo48) throw new InvalidOperationException("Update the room host for Stereo Mix"); roomStereoWorker.StartCapture(current.Id, state.Token); } else { if(roomPlayback == null) roomPlayback = new VoiceAudio(false); roomPlayback.KeepAlive(); roomCapture = new VoiceDsp(true); } captureTurn = state.Token; lastCapture=DateTime.UtcNow; }
                    catch { StopCapture(); lan.ReleaseMic(); Notice("Microphone unavailable. Check Windows input/output devices and microphone access, then retry."); }
                }
                // Another participant got the mic first, so this PC's outstanding request is
                // dropped.
                if(state.Owner != null && !owner) requestCapture=false;
                if(roomCapture != null) {
                    bool sendFailed = false;
                    roomCapture.Poll(pcm => { lastCapture=DateTime.UtcNow; inputSignal.Inspect(pcm); level=Level(pcm); lastLevel=DateTime.UtcNow; if(!lan.SendAudio(pcm)) sendFailed=true; });
                    // The mic is released after any failed send or after more than 3 seconds
                    // without a captured frame, so a dead input cannot hold the room's turn.
                    if(sendFailed || (DateTime.UtcNow - lastCapture).TotalSeconds > 3) { StopCapture(); lan.ReleaseMic(); Notice("Audio input or send stopped; mic released. Check devices before retrying."); }
                }
                // Queued frames are dropped silently if they belong to an older turn or if
                // playback is no longer allowed. A frame that fails to play counts as a playback
                // drop.
                IncomingAudio packet; while(audioQueue.TryDequeue(out packet)) { if(packet.Turn != lan.Mic.Token || localMuted || !lan.Joined || lan.Mic.Owner == null || (IsBlocked != null && IsBlocked(lan.Mic.Owner)) || (IsVoiceMuted != null && IsVoiceMuted(lan.Mic.Owner))) continue; receivedSignal.Inspect(packet.Pcm); if(PlayRoomFrame(packet.Pcm, packet.Music)) { playedVoiceFrames++; roomAudioError=""; level=Level(packet.Pcm); lastLevel=DateTime.UtcNow; lastAudio=DateTime.UtcNow; } else { playbackDrops++; } }
                // After 40 ms without played audio, KeepAlive is called on the player. While this
                // PC talks on the microphone, a player is kept in existence.
                if(owner && roomCapture != null && roomPlayback == null) roomPlayback = new VoiceAudio(false); if(roomPlayback != null && (DateTime.UtcNow - lastAudio).TotalMilliseconds > 40) { roomPlayback.KeepAlive(); lastAudio=DateTime.UtcNow; }
            }
            // The level falls to 0 when nothing has updated it for 200 ms, so the meter does not
            // freeze on the last value.
            if((DateTime.UtcNow - lastLevel).TotalMilliseconds > 200) level=0;
            RefreshMic();
        } catch {
            roomAudioError = "Windows audio device unavailable. Choose microphone / speakers in Windows, then retry.";
            requestCapture=false; StopCapture(); StopPlayback(); if(lan != null && lan.Joined && lan.Mic.Owner == lan.ParticipantId) lan.ReleaseMic();
            Notice("Audio device unavailable. Microphone released; check Windows audio devices.");
        }
    }
    /// <summary>
    /// Root mean square of 16-bit little-endian samples, scaled by 350 and capped at 100. An RMS of
    /// 0.1 gives 35, and a full-scale signal gives 100. An empty buffer gives 0 and an odd trailing
    /// byte is ignored.
    /// </summary>
    static double Level(byte[] pcm) { double sum=0; for(int i=0;i+1<pcm.Length;i+=2) { double v=(short)(pcm[i]|(pcm[i+1]<<8))/32768.0; sum+=v*v; } return Math.Min(100,Math.Sqrt(sum/Math.Max(1,pcm.Length/2))*350); }
    void RefreshMic() {
        // Without a joined link, an empty RoomMicState stands in, so every check below sees "no
        // owner".
        bool connected = lan != null && lan.Joined; RoomMicState state = connected ? lan.Mic : new RoomMicState(); bool owner = connected && state.Owner == lan.ParticipantId; UpdateWarningSound(state);
        // The mic button stays usable only while connected, not restricted, and the mic is free or
        // already held here.
        Button mic=Get<Button>("TakeMic"); mic.IsEnabled = connected && lan.RestrictedSeconds <= 0 && (state.Owner == null || owner); mic.Opacity=mic.IsEnabled ? 1:0.45; Get<Button>("RoomSend").Opacity=Joined && historyAvailable && (lan == null || lan.RestrictedSeconds <= 0) ? 1:0.45; mic.Content = Locale.T(owner ? "Release Mic" : "Take Mic"); mic.ToolTip = "Input: " + (stereoInput == null ? "Microphone · Windows default" : stereoInput.Name) + ". Click once to talk; click again to release. " + (state.Unlimited ? "No time limit in this LAN test." : "Maximum 90 seconds.") + (MicShortcutEnabled != null && MicShortcutEnabled() ? " Ctrl+Shift+M outside text fields." : "");
        Get<Button>("AudioMenu").ToolTip = "Selected input: " + (stereoInput == null ? "Microphone · Windows default" : stereoInput.Name) + ". Change source while mic is off.";
        Get<Button>("RoomSend").IsEnabled = Joined && historyAvailable && (lan == null || lan.RestrictedSeconds <= 0); Get<Button>("LocalMute").Content=Locale.T(localMuted?"Unmute room":"Mute room"); Get<Button>("LocalMute").ToolTip="Only changes what you hear. The speaker keeps their mic turn.";
        // Remaining seconds are rounded up, so 12.2 shows as 13s.
        Get<TextBlock>("MicCountdown").Text = state.Owner == null ? Locale.T("Listening · mic off") : state.Unlimited ? Locale.T(owner ? "Talking · no time limit (LAN test)" : "Listening · no time limit (LAN test)") : (owner ? "" : Locale.T("Listening · ")) + Math.Ceiling(state.Remaining) + "s" + (state.Warning ? Locale.T(" · releasing soon") : "");
        Get<TextBlock>("MicCountdown").Foreground = (Brush)Window.Resources[state.Warning ? "Ink" : "Muted"];
        // dt is the real time since the previous refresh, taken from Stopwatch ticks, so the
        // meter's motion does not depend on how often this runs.
        long now=System.Diagnostics.Stopwatch.GetTimestamp(); double dt=(now-meterAt)/(double)System.Diagnostics.Stopwatch.Frequency; meterAt=now;
        if(meterTurn != state.Token) { meterTurn=state.Token; roomMeter.Reset(); level=0; }
        // The meter is cleared when nobody holds the mic, when disconnected, when listening while
        // locally muted, or when the speaker is blocked or voice-muted. This mirrors the playback
        // rules in VoiceTick.
        if(state.Owner == null || !connected || (localMuted && !owner) || (state.Owner != null && !owner && ((IsBlocked != null && IsBlocked(state.Owner)) || (IsVoiceMuted != null && IsVoiceMuted(state.Owner))))) roomMeter.Reset(); else roomMeter.Update(level,dt);
        Get<ProgressBar>("RoomLevel").Value=roomMeter.Value; Get<ProgressBar>("RoomLevel").Foreground=(Brush)(connected?Brushes.SeaGreen:Brushes.Gray);
        // The status line of each member row is taken as the last TextBlock inside the row's
        // StackPanels. Invisible members are shown as Offline.
        foreach(Grid row in Get<StackPanel>("People").Children.OfType<Grid>()) { RoomMember member=row.Tag as RoomMember; if(member==null) continue; TextBlock status=row.Children.OfType<StackPanel>().SelectMany(p=>p.Children.OfType<TextBlock>()).LastOrDefault(); if(status==null) continue; bool speaking=connected && member.Id==state.Owner; status.Text=Locale.T((member.Presence==Presence.Invisible?Presence.Offline:member.Presence).ToString())+(speaking?Locale.T(" · Holding mic"):""); status.FontWeight=speaking?FontWeights.SemiBold:FontWeights.Normal; }
        if(lan != null) { RoomMember speaker = lan.Members.FirstOrDefault(m=>m.Id==state.Owner); Get<TextBlock>("SpeakerName").Text = speaker == null ? Locale.T("Mic available") : MemberDisplayName(speaker); Get<Image>("SpeakerAvatar").Visibility = speaker==null ? Visibility.Collapsed : Visibility.Visible; Get<TextBlock>("SpeakerState").Text=Locale.T(!connected ? (roomEverConnected && lan.TerminalReason == null && !lan.ReconnectExhausted ? "Reconnecting · mic off" : "Disconnected · mic off") : owner ? (!CaptureActive ? "Mic granted · starting audio" : stereoInput != null ? "Stereo Mix · LAN" : "Talking · LAN") : speaker == null ? "Listening · microphone off" : "Speaking · LAN"); }
        Get<TextBlock>("VoiceHelp").Text=Locale.T(lan != null ? (!connected ? (lan.TerminalReason ?? (lan.ReconnectExhausted ? "Disconnected · join again" : "Reconnecting · microphone off.")) : (lan.RestrictedSeconds > 0 ? "Text / mic paused · " + Math.Ceiling(lan.RestrictedSeconds) + "s" : (state.Unlimited ? "LAN test · no mic time limit · Release Mic to stop" : "LAN room · one mic at a time · no recording"))) : "Connect LAN room to enable voice.");
        Get<TextBlock>("RoomFooter").Text = Locale.T(lan == null ? "LOCAL DEMO · simulated members · chat clears when you leave · no public network or audio" : "LAN TEST · invited devices · encrypted transport · chat clears when you leave · not production accounts");
    }
    /// <summary>
    /// The two counters written by the audio handler with Interlocked are read here with
    /// Volatile.Read. The stereo worker's description replaces the received-signal summary once it
    /// has played anything.
    /// </summary>
    string RoomAudioStatus() { RoomMicState s = lan == null ? new RoomMicState() : lan.Mic; return "Connection: " + (lan != null && lan.Joined ? "LAN connected" : "not connected") + "\nVoice received: " + (Volatile.Read(ref receivedVoiceFrames) > 0 ? "yes" : "none yet") + "\nSpeaker output: " + (playedVoiceFrames > 0 || (roomStereoWorker != null && roomStereoWorker.Played > 0) ? "voice queued for playback" : "not started") + "\nRoom listen volume: voice " + listenGain.Percent + "%, Stereo Mix " + musicListenGain.Percent + "% (this PC only)" + "\nRoom sound: " + (localMuted ? "muted" : "on") + "\nCurrent speaker: " + (s.Owner == null ? "none" : s.Owner == lan.ParticipantId ? "this PC" : "other PC") + "\nSpeaker blocked: " + ((s.Owner != null && IsBlocked != null && IsBlocked(s.Owner)) ? "yes" : "no") + "\nSpeaker muted: " + ((s.Owner != null && IsVoiceMuted != null && IsVoiceMuted(s.Owner)) ? "yes" : "no") + "\nInput source: " + (stereoInput == null ? "Microphone (voice filters)" : stereoInput.Name + " (unfiltered)") + "\nThis input: " + inputSignal.Describe() + "\nReceived voice: " + (roomStereoWorker != null && roomStereoWorker.Played > 0 ? roomStereoWorker.ReceivedDescription : receivedSignal.Describe()) + "\nFrames skipped (incoming / playback): " + Volatile.Read(ref incomingDrops) + " / " + playbackDrops + "\n" + roomAudioError + (roomStereoWorker == null ? "" : "\n" + roomStereoWorker.Describe()) + "\nNo audio recording or messages are included."; }
    /// <summary>
    /// Refresh rebuilds the same status text, so the dialog can be compared while the other PC
    /// talks.
    /// </summary>
    void ShowRoomAudioCheck() { StackPanel p=new StackPanel(); TextBlock status=SafetyText(RoomAudioStatus()); p.Children.Add(status); p.Children.Add(SafetyText("Speak normally while the other PC presses Refresh. Swap mic turns. Compare This microphone on the speaker PC with Received voice on the listener PC. Near clipping suggests overloaded input; a very low level during speech suggests weak input. These measurements do not identify echo or prove speaker loudness.")); Button refresh=new Button{Content="Refresh",HorizontalAlignment=HorizontalAlignment.Left}; refresh.Click += (s,e)=>status.Text=RoomAudioStatus(); p.Children.Add(refresh); SafetyDialog("Room audio check",p); }
    /// <summary>
    /// Switching source first stops capture and releases the mic, and resets the input statistics
    /// so the two sources are never mixed. A null device means the Windows default microphone.
    /// </summary>
    void ChooseRoomInput(VoiceInputDevice device) { requestCapture=false; StopCapture(); if(lan != null && lan.Joined && lan.Mic.Owner == lan.ParticipantId) lan.ReleaseMic(); stereoInput=device; inputSignal=new VoiceSignal(); RefreshMic(); Notice(device==null ? "Microphone selected. Take Mic to talk." : "Stereo Mix selected. Computer sound will be shared while you hold the mic. Take Mic when ready."); }
    /// <summary>
    /// Each slider writes its rounded value straight into the gain. VoiceTick copies both gains to
    /// the stereo worker on its next tick.
    /// </summary>
    void ShowRoomVolume() { StackPanel p=new StackPanel(); p.Children.Add(SafetyText("Room listening volume")); p.Children.Add(SafetyText("Changes only what you hear on this PC. It does not change the speaker's mic or Windows volume.")); TextBlock label=SafetyText(listenGain.Percent+"%"); p.Children.Add(label); Slider slider=new Slider{Minimum=0,Maximum=200,Value=listenGain.Percent,TickFrequency=50,IsSnapToTickEnabled=false,Margin=new Thickness(4,14,4,14)}; slider.ValueChanged += (s,e)=> { listenGain.Percent=(int)Math.Round(slider.Value); label.Text=listenGain.Percent+"%"; }; p.Children.Add(slider);
        p.Children.Add(SafetyText("Voice volume above. Stereo Mix volume below (default 100%, original sound)."));
        TextBlock musicLabel=SafetyText(musicListenGain.Percent+"%"); p.Children.Add(musicLabel);
        Slider musicSlider=new Slider{Minimum=0,Maximum=200,Value=musicListenGain.Percent,TickFrequency=50,Margin=new Thickness(4,14,4,14)}; musicSlider.ValueChanged += (s,e)=>{ musicListenGain.Percent=(int)Math.Round(musicSlider.Value); musicLabel.Text=musicListenGain.Percent+"%"; }; p.Children.Add(musicSlider);
        p.Children.Add(SafetyText("Voice defaults to 125%. Stereo Mix defaults to 100% without gain or limiting. Boost cannot repair distorted input."));
        // Reset only moves the sliders, and their ValueChanged handlers update the gains and
        // labels. A fresh name scope lets the three controls be registered by name on this dialog.
        Button reset=new Button{Content="Reset to 100%",HorizontalAlignment=HorizontalAlignment.Left}; reset.Click+=(s,e)=> { slider.Value=100; musicSlider.Value=100; }; p.Children.Add(reset); Window dialog=SafetyDialog("Room volume",p); NameScope.SetNameScope(dialog,new NameScope()); dialog.RegisterName("RoomVolumeSlider",slider); dialog.RegisterName("RoomMusicVolumeSlider",musicSlider); dialog.RegisterName("RoomVolumeReset",reset); }
} }
