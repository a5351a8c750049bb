/*
 * Handles the room composer's text-style menu, room audio playback and shutdown, and a QA run that
 * drives a real loopback LAN room through the window. QaLan hosts a room on loopback with a clock
 * the test controls and joins a guest. It clicks buttons and sends PCM, checking window and room
 * state after each step, and writes screenshots and PASS text files. It hands off to
 * QaBackgroundStereo and to the presence and chat checks. Incoming audio goes through
 * PlayRoomFrame. StopLan tears down in this order: capture, playback, stereo worker, then the LAN
 * room.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;

namespace RalriVo {
  public sealed partial class RoomWindow {
    /// <summary>
    /// Builds a menu each time it opens. With colorOnly the color entries sit at the top level;
    /// otherwise Font, Text size and Text color are submenus. Each entry changes composerFormat and
    /// reapplies it. The selection is read before the menu opens so it can be put back when the
    /// menu closes.
    /// </summary>
    void OpenTextFormat(bool colorOnly = false) {
      var box = Get<TextBox>("RoomComposer"); int start = box.SelectionStart, length = box.SelectionLength;
      var menu = new ContextMenu { Resources = Window.Resources, PlacementTarget = Get<Button>(colorOnly ? "RoomTextColor" : "RoomTextFormat") };
      activeTextMenu = menu;
      if (!colorOnly) {
        var font = new MenuItem { Header = Locale.T("Font") };
        foreach (string choice in RoomTextFormat.Fonts) {
          var fontItem = new MenuItem { Header = choice, IsCheckable = true, IsChecked = composerFormat.Font == choice };
          // The foreach variable is new on each pass, so each item's handler sets its own font,
          // not the last one.
          fontItem.Click += delegate { composerFormat.Font = choice; ApplyComposerFormat(); };
          font.Items.Add(fontItem);
        }
        menu.Items.Add(font);
        var size = new MenuItem { Header = Locale.T("Text size") };
        foreach (int choice in RoomTextFormat.Sizes) {
          var sizeItem = new MenuItem { Header = choice.ToString(), IsCheckable = true, IsChecked = composerFormat.Size == choice };
          sizeItem.Click += delegate { composerFormat.Size = choice; ApplyComposerFormat(); };
          size.Items.Add(sizeItem);
        }
        menu.Items.Add(size);
      }
      var color = new MenuItem { Header = Locale.T("Text color") };
      foreach (string choice in RoomTextFormat.Colors) {
        var colorItem = new MenuItem { Header = Locale.T(choice), Foreground = FormatBrush(choice), IsCheckable = true, IsChecked = composerFormat.Color == choice };
        colorItem.Click += delegate { composerFormat.Color = choice; ApplyComposerFormat(); };
        // In colorOnly mode the "Text color" parent is never added, so the colors appear with no
        // submenu.
        if (colorOnly) menu.Items.Add(colorItem); else color.Items.Add(colorItem);
      }
      if (!colorOnly) menu.Items.Add(color);
      menu.Items.Add(new Separator());
      var reset = new MenuItem { Header = Locale.T("Reset text style") };
      // Reset replaces the whole format object with a default one instead of clearing fields one
      // by one.
      reset.Click += delegate { composerFormat = new RoomTextFormat(); ApplyComposerFormat(); };
      menu.Items.Add(reset);
      // Restores focus and the earlier selection, clamped because the text may have shrunk.
      // Example: start 10, length 5 and text now 12 chars gives Select(10, 2); text now 8 chars
      // gives Select(8, 0).
      menu.Closed += delegate {
        box.Focus();
        box.Select(Math.Min(start, box.Text.Length), Math.Min(length,
          box.Text.Length - Math.Min(start, box.Text.Length)));
      };
      menu.IsOpen = true;
    }
    /// <summary>
    /// Polls for up to 12 seconds. Each pass pushes a nested dispatcher frame that ends when a
    /// Background-priority item runs, so queued work of higher priority (such as OnUi callbacks)
    /// runs first; then it sleeps 20 ms. The condition is checked once more after the loop, so
    /// success at the deadline still passes. Otherwise it throws with name as the message.
    /// </summary>
    void QaWait(Func<bool> condition, string name) {
      DateTime deadline = DateTime.UtcNow.AddSeconds(12);
      while (!condition() && DateTime.UtcNow < deadline) {
        var frame = new DispatcherFrame();
        Window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate { frame.Continue = false; }));
        Dispatcher.PushFrame(frame); Thread.Sleep(20);
      }
      if (!condition()) throw new Exception(name);
    }
    /// <summary>
    /// Swaps the stereo worker for one that writes to a fake sink. It then blocks the UI thread in
    /// Thread.Sleep while the guest sends, so frames can only reach the sink off the dispatcher.
    /// </summary>
    void QaBackgroundStereo(RoomLan host, RoomLan peer, string folder) {
      roomStereoWorker.Dispose();
      var sink = new QaStereoOutput();
      // The turn check accepts a frame only while the host is joined, the guest owns the mic and
      // the frame's token equals the host's current mic token.
      roomStereoWorker = new RoomStereoAudio(delegate { return false; }, delegate(Guid t) {
        return host.Joined && host.Mic.Owner == peer.ParticipantId && host.Mic.Token == t;
      }, delegate { return false; }, null, delegate { return sink; }, null);
      // With the playback hook cleared and music gain at 100 %, output should match the sent bytes
      // exactly.
      qaRoomPlayback = null; localMuted = false; musicListenGain.Percent = 100; VoiceTick();
      int received = receivedVoiceFrames;
      // 48 samples per ms for 40 ms, two channels, two bytes each: 7680 bytes.
      byte[] pcm = new byte[48 * 40 * 2 * 2];
      // Little-endian frames: left high byte 16 gives 4096, right high byte 0xE0 gives -8192.
      for (int i = 0; i < pcm.Length; i += 4) { pcm[i + 1] = 16; pcm[i + 3] = unchecked((byte)-32); }
      // Delivering inside the UI-thread sleep proves TLS receive and PCM mixing do not wait for WPF.
      peer.SendMusicAudio(pcm); peer.SendMusicAudio(pcm); Thread.Sleep(250);
      // Two sends must give exactly two sink frames and raise the received count by two.
      if (sink.Count != 2 || receivedVoiceFrames != received + 2) throw new Exception("Stereo playback stalled with UI thread blocked");
      bool entered = false;
      // The frame list is locked while read because frames arrive off the UI thread. The entered
      // flag makes Exit run only if Enter succeeded.
      try { Monitor.Enter(sink.Frames, ref entered); if (!sink.Frames.All(f => f.SequenceEqual(pcm))) throw new Exception("Background TLS stereo samples changed at unity"); }
      finally { if (entered) Monitor.Exit(sink.Frames); }
      // Local mute plus StopPlayback must dispose the sink once and pass no new frames. The room
      // connection and the guest's mic ownership must stay.
      localMuted = true; StopPlayback(); VoiceTick(); peer.SendMusicAudio(pcm); peer.SendMusicAudio(pcm); Thread.Sleep(150);
      if (sink.Count != 2 || sink.Disposed != 1 || host.Joined != true || host.Mic.Owner != peer.ParticipantId)
        throw new Exception("Background stereo mute did not suppress output while preserving room authority");
      // Per-user mute is set for the guest only and cleared after the check.
      localMuted = false; IsVoiceMuted = id => id == peer.ParticipantId; VoiceTick();
      peer.SendMusicAudio(pcm); peer.SendMusicAudio(pcm); Thread.Sleep(150);
      if (sink.Count != 2) throw new Exception("User-muted stereo reached output"); IsVoiceMuted = null;
      // The existing block predicate is saved and put back, so later checks see the original
      // filter.
      var oldBlock = IsBlocked; IsBlocked = id => id == peer.ParticipantId; VoiceTick();
      peer.SendMusicAudio(pcm); peer.SendMusicAudio(pcm); Thread.Sleep(150);
      if (sink.Count != 2) throw new Exception("Blocked stereo reached output"); IsBlocked = oldBlock; VoiceTick();
      // Volume and gain at 100 % so the mono path should also pass samples through unchanged.
      roomStereoWorker.VoiceVolume = 100; listenGain.Percent = 100; int beforeMono = sink.Count;
      byte[] mono = new byte[16 * 20 * 2 * 2];
      // Every 16-bit sample is 4096 (high byte 16).
      for (int i = 0; i < mono.Length; i += 2) mono[i + 1] = 16;
      peer.SendAudio(mono); peer.SendAudio(mono); Thread.Sleep(250);
      if (sink.Count != beforeMono + 2) throw new Exception("Mono playback stalled with UI thread blocked");
      entered = false;
      // Skips the stereo frames already in the sink and compares only the two mono frames.
      try { Monitor.Enter(sink.Frames, ref entered); if (!sink.Frames.Skip(beforeMono).All(f => f.SequenceEqual(mono)))
        throw new Exception("Background mono PCM changed at unity"); }
      finally { if (entered) Monitor.Exit(sink.Frames); }
      // Resetting the capture meter and ticking twice must leave the listener's level bar nonzero.
      roomMeter.Reset(); VoiceTick();
      if (Get<ProgressBar>("RoomLevel").Value <= 0) throw new Exception("Listener meter erased while stopping inactive capture");
      VoiceTick();
      if (Get<ProgressBar>("RoomLevel").Value <= 0) throw new Exception("Listener meter reset by next room tick");
      // Walks each People row (Grid) into its StackPanels and their TextBlocks, looking for the
      // speaker badge.
      if (!Get<StackPanel>("People").Children.Cast<Grid>().SelectMany(r => r.Children.OfType<StackPanel>()).SelectMany(p => p.Children.OfType<TextBlock>())
        .Any(t => t.Text.Contains("Holding mic")))
        throw new Exception("Speaker member badge missing");
      Render(Path.Combine(folder, "rooms-receiver-meter.png"), 1, 1100, 920);
      peer.ReleaseMic();
      // Waits until the host sees no owner; then the level bar must drop to 0 while the room stays
      // joined.
      QaWait(() => host.Mic.Owner == null, "Stereo turn release failed"); VoiceTick();
      if (!host.Joined || host.Mic.Owner != null || Get<ProgressBar>("RoomLevel").Value != 0)
        throw new Exception("Stereo release disconnected room or retained meter");
      // Sets a local meter value of 90 during a host turn, then hands the mic to the guest. The
      // new remote turn must start at 0 and show "Listening".
      host.TakeMic(); Refresh(); roomMeter.Update(90, .1); host.ReleaseMic();
      QaWait(() => peer.Mic.Owner == null, "Preparing next turn"); peer.TakeMic();
      QaWait(() => host.Mic.Owner == peer.ParticipantId, "New speaker turn"); RefreshMic();
      if (Get<ProgressBar>("RoomLevel").Value != 0 || !Get<TextBlock>("MicCountdown").Text.StartsWith("Listening"))
        throw new Exception("New remote turn reused meter or showed local talking state");
      peer.ReleaseMic();
      QaWait(() => host.Mic.Owner == null, "Final turn cleanup");
      File.WriteAllText(Path.Combine(folder, "rooms-background-stereo-checks.txt"),
        "PASS listener meter survives repeated room ticks, driver level telemetry is shown, speaker member badge, release / next turn reset meter and listener state; real TLS Stereo Mix frames reach background output while UI thread is blocked 250 ms; original 48 kHz stereo and 16 kHz mono PCM preserved at 100% with UI stalled; local mute, user mute, block and release suppress output without ending room connection. Output device is a fake sink; no hardware audio recorded.\n");
    }
    /// <summary>
    /// Stops the voice timer so VoiceTick runs only when the test calls it. It counts warning
    /// sounds and passes a clock lambda to the host so the test sets time by hand.
    /// </summary>
    public void QaLan(string folder) {
      voiceTimer.Stop(); int warningCount = 0;
      WarningSound = () => warningCount++; WarningSoundEnabled = () => true;
      Show(); double clock = 0;
      RoomLan host = RoomLan.Create(System.Net.IPAddress.Loopback, "general", selfName, false,
        () => clock, false);
      AttachLan(host);
      // The guest is disposed at the end of the using block, before StopLan is checked.
      using (var peer = RoomLan.Join(host.Invitation, "LAN Guest", false)) {
        Func<bool> hostPaired = () => peer.Members.Any(m => m.ParticipantId == host.ParticipantId);
        QaWait(hostPaired, "Room UI LAN pairing failed"); Refresh(); RefreshMic();
        // After pairing, Take Mic is enabled but no capture or playback device has been opened.
        if (!Get<Button>("TakeMic").IsEnabled || roomCapture != null || roomPlayback != null)
          throw new Exception("Listening default consent guard failed");
        LanSetup(); if (setupWindow == null) throw new Exception("LAN setup missing"); setupWindow.Close();
        // The mic button's top may be at most 100 px above the composer's top.
        AudioMenu(); Get<Button>("AudioMenu"); var p = Get<Button>("TakeMic").TranslatePoint(new Point(), Window);
        if (p.Y < Get<TextBox>("RoomComposer").TranslatePoint(new Point(), Window).Y - 100)
          throw new Exception("Mic control is not near composer");
        Get<Button>("TakeMic").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); RefreshMic();
        if (host.Mic.Owner != host.ParticipantId || Get<Button>("TakeMic").Content as string != "Release Mic" || roomCapture != null)
          throw new Exception("Take/release UI state failed");
        requestCapture = false;
        // Picking a Stereo Mix source while holding the mic must release it and must not open
        // capture or leave a capture request set.
        ChooseRoomInput(new VoiceInputDevice { Id = 999, Name = "QA Stereo Mix" });
        if (host.Mic.Owner != null || (roomStereoWorker != null && roomStereoWorker.CaptureActive || roomCapture != null || requestCapture))
          throw new Exception("Source switch must release mic without opening capture");
        if (!RoomAudioStatus().Contains("QA Stereo Mix (unfiltered)")) throw new Exception("Stereo Mix source status missing");
        ChooseRoomInput(null); if (stereoInput != null || (roomStereoWorker != null && roomStereoWorker.CaptureActive || requestCapture))
          throw new Exception("Microphone source restore failed");
        // The turn token is kept so the check can prove local mute did not start a new turn.
        host.TakeMic(); Guid first = host.Mic.Token;
        Get<Button>("LocalMute").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (!localMuted || host.Mic.Token != first) throw new Exception("Local mute changed mic ownership");
        // At clock 80 the warning fires. RefreshMic runs twice to prove the sound plays once per
        // turn, not once per refresh.
        clock = 80; host.Tick(); RefreshMic(); RefreshMic();
        if (warningCount != 1) throw new Exception("Warning sound should fire once per speaker turn");
        if (!Get<TextBlock>("MicCountdown").Text.Contains("releasing soon")) throw new Exception("Mic warning UI missing");
        Render(Path.Combine(folder, "rooms-lan-warning.png"), 1, 1160, 740);
        // At clock 90 the turn times out and the mic is released.
        clock = 90; host.Tick(); Refresh(); RefreshMic();
        if (host.Mic.Owner != null || Get<TextBlock>("MicCountdown").Text != "Listening · mic off") throw new Exception("Timeout UI cleanup failed");
        peer.TakeMic(); Func<bool> remoteVisible = () => Get<TextBlock>("SpeakerName").Text == "LAN Guest";
        QaWait(remoteVisible, "Remote mic UI grant failed"); Refresh(); RefreshMic();
        if (Get<Button>("TakeMic").IsEnabled || Get<TextBlock>("SpeakerName").Text != "LAN Guest") throw new Exception("Only remote speaker receives treatment");
        Render(Path.Combine(folder, "rooms-lan-speaker.png"), 1, 1160, 740); Render(Path.Combine(folder, "rooms-lan-minimum.png"), 1, 940, 620);
        // Voice starts at 125 % and music at 100 % before any user change.
        if (listenGain.Percent != 125 || musicListenGain.Percent != 100) throw new Exception("Room initial listening boost missing");
        ShowRoomVolume(); var volume = (Slider)safetyWindow.FindName("RoomVolumeSlider"); volume.Value = 200;
        if (listenGain.Percent != 200 || host.Mic.Owner != peer.ParticipantId || !host.Joined)
          throw new Exception("Listening volume changed room ownership or connection");
        RenderSafety(Path.Combine(folder, "room-volume.png")); safetyWindow.Close();
        // The hook captures the post-gain frame instead of a real device.
        int played = 0; byte[] rendered = null; qaRoomPlayback = frame => { rendered = frame; played++; return true; };
        localMuted = false;
        byte[] received = new byte[16 * 20 * 2 * 2];
        // Each sample is 8192 (high byte 32), a quarter of full scale, so the meter should read
        // 20·log10(0.25) ≈ -12.0412 dB. At 200 % listening gain the rendered first sample is
        // 16384.
        for (int i = 0; i < received.Length; i += 2) { received[i] = 0; received[i + 1] = 32; }
        peer.SendAudio(received);
        Func<bool> hasAudio = () => !audioQueue.IsEmpty;
        QaWait(hasAudio, "Joiner audio never reached host room UI");
        VoiceTick();
        if (played != 1 || playedVoiceFrames != 1 || receivedVoiceFrames != 1 ||
            Get<ProgressBar>("RoomLevel").Value <= 0 || Math.Abs(receivedSignal.Db + 12.0412) > 0.001 ||
            receivedSignal.ClippedPercent != 0 || rendered == null || BitConverter.ToInt16(rendered, 0) != 16384)
          throw new Exception("Host room UI did not submit joiner PCM to output");
        ShowRoomVolume();
        ((Button)safetyWindow.FindName("RoomVolumeReset")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (listenGain.Percent != 100 || host.Mic.Owner != peer.ParticipantId)
          throw new Exception("Room volume reset changed mic ownership");
        safetyWindow.Close();
        // hasAudio waits until the frame is queued. VoiceTick then drains it, and under mute it
        // must not play.
        localMuted = true; peer.SendAudio(received); QaWait(hasAudio, "Muted audio arrival"); VoiceTick();
        if (played != 1 || host.Mic.Owner != peer.ParticipantId) throw new Exception("Mute must suppress output without changing mic owner");
        localMuted = false;
        var blockChecker = IsBlocked;
        IsBlocked = sender => sender == peer.ParticipantId;
        peer.SendAudio(received); QaWait(hasAudio, "Blocked audio arrival"); VoiceTick();
        if (played != 1) throw new Exception("Blocked voice reached output");
        IsBlocked = blockChecker;
        listenGain.Percent = 200;
        // Same layout as the background stereo check. With voice gain at 200 % but music at 100 %,
        // output must stay 4096 / -8192 and 7680 bytes, showing music uses its own gain.
        byte[] stereo = new byte[48 * 40 * 2 * 2];
        for (int i = 0; i < stereo.Length; i += 4) { stereo[i + 1] = 16; stereo[i + 3] = unchecked((byte)-32); }
        peer.SendMusicAudio(stereo); QaWait(hasAudio, "Stereo room UI arrival"); VoiceTick();
        if (played != 2 || rendered == null || rendered.Length != 7680 ||
            BitConverter.ToInt16(rendered, 0) != 4096 || BitConverter.ToInt16(rendered, 2) != -8192)
          throw new Exception("Stereo UI channel path failed");
        // A frame tagged with a random turn id matches no current turn and must be dropped.
        audioQueue.Enqueue(new IncomingAudio { Pcm = received, Turn = Guid.NewGuid() }); VoiceTick();
        if (played != 2) throw new Exception("Stale turn audio reached output");
        ShowRoomAudioCheck();
        if (!RoomAudioStatus().Contains("Voice received: yes") || !RoomAudioStatus().Contains("voice queued for playback"))
          throw new Exception("Room audio diagnosis missing");
        RenderSafety(Path.Combine(folder, "rooms-audio-check.png")); safetyWindow.Close();
        qaRoomPlayback = null;
        File.WriteAllText(Path.Combine(folder, "rooms-audio-pipeline-checks.txt"),
          "PASS actual TLS joiner PCM reaches host RoomWindow queue and output path; received/submitted state and nonzero meter; room mute, user block and stale turn suppress playback while preserving mic ownership. Output is a fake sink; no hardware/audio recording used. Actual two-PC silence is not reproduced.\n");
        QaBackgroundStereo(host, peer, folder);
        if (Get<StackPanel>("People").Children.Count != 2 || !Get<StackPanel>("People").Children.Cast<FrameworkElement>().Any(person => person.ContextMenu != null))
          throw new Exception("Member context menu absent");
        // 35 lines fill the history so it can scroll. From the top, a new message must move the
        // offset by at most 1 px, show the jump button and keep the draft.
        for (int i = 0; i < 35; i++) ReceiveLanMessage(new RoomMessage { AuthorId = peer.ParticipantId, Name = "LAN Guest", Text = "Retained LAN text line " + i });
        Window.UpdateLayout(); Get<ScrollViewer>("RoomScroll").ScrollToVerticalOffset(0); Window.UpdateLayout();
        double offset = Get<ScrollViewer>("RoomScroll").VerticalOffset;
        Get<TextBox>("RoomComposer").Text = "Draft while reading";
        ReceiveLanMessage(new RoomMessage { AuthorId = peer.ParticipantId, Name = "LAN Guest", Text = "New message while reading above" });
        Window.UpdateLayout();
        if (Math.Abs(Get<ScrollViewer>("RoomScroll").VerticalOffset - offset) > 1 ||
            Get<Button>("RoomNew").Visibility != Visibility.Visible || logs[selected].Draft != "Draft while reading")
          throw new Exception("Incoming message changed reader or draft");
        Render(Path.Combine(folder, "rooms-lan-new-messages.png"), 1, 1160, 740);
        Get<Button>("RoomNew").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (Get<Button>("RoomNew").Visibility != Visibility.Collapsed) throw new Exception("Jump to newest UI failed");
        string guest = peer.ParticipantId;
        var textBlockChecker = IsBlocked;
        // The guest id is copied to a local before the lambda uses it.
        IsBlocked = sender => sender == guest;
        RenderHistory(false);
        if (Get<StackPanel>("RoomHistory").Children.OfType<Border>().Any()) throw new Exception("Blocked public text not hidden");
        IsBlocked = textBlockChecker;
        host.TakeMic();
        // A source that cannot be found must still release the mic and appear in the Audio button
        // tooltip.
        ChooseRoomInput(new VoiceInputDevice { Id = 4294967294u, Name = "QA missing Stereo Mix" });
        if (host.Mic.Owner != null || CaptureActive || !Get<Button>("AudioMenu").ToolTip.ToString().Contains("QA missing Stereo Mix"))
          throw new Exception("Input switch failed to release mic / show source");
        // Taking the mic with that source must open nothing, must not fall back to the microphone
        // and must keep the room joined.
        ToggleMic(); VoiceTick();
        if (host.Mic.Owner != null || CaptureActive || stereoInput == null || !host.Joined)
          throw new Exception("Missing Stereo Mix switched to microphone or disconnected room");
        ChooseRoomInput(null);
        if (CaptureActive || host.Mic.Owner != null) throw new Exception("Input selection started capture without consent");
        QaRoomPresence(host, folder);
        QaChatTools(host, peer, folder);
        Get<TextBox>("RoomComposer").Text = "LAN UI send"; Send();
        if (logs[selected].Messages.Last().Text != "LAN UI send" || Get<TextBox>("RoomComposer").Text != "") throw new Exception("LAN send UI failed");
      }
      // After the guest leaves, StopLan must clear devices, the active room and the Take Mic
      // button.
      StopLan(); if (roomCapture != null || roomPlayback != null || ActiveLanRoom != null || Get<Button>("TakeMic").IsEnabled) throw new Exception("Room LAN close cleanup failed");
      Window.Close(); File.WriteAllText(Path.Combine(folder, "rooms-lan-ui-checks.txt"),
        "PASS input switch releases mic, missing Stereo Mix fails closed without source fallback or room disconnect, selected source tooltip, real TLS LAN room pairing, listening default, bottom Take/Release controls, local mute retains owner, 10-second warning, 90-second timeout, remote-only speaker treatment, member menus, preserved reading offset/draft, new-message jump, blocked text filtering, actual LAN text submission and cleanup. No microphone/playback opened; audio listening on two physical PCs remains pending.\n");
    }
    /// <summary>
    /// True while either the mono capture object or the stereo worker's capture is running.
    /// </summary>
    bool CaptureActive { get { return roomCapture != null || (roomStereoWorker != null && roomStereoWorker.CaptureActive); } }
    /// <summary>
    /// Uses the music or voice gain, then the QA hook if one is set, else a playback device. The
    /// device is rebuilt when its stereo mode differs from the frame. For example, a music frame
    /// while a mono device is open disposes it and opens a 48 kHz stereo one.
    /// </summary>
    bool PlayRoomFrame(byte[] pcm, bool music = false) {
      byte[] output = (music ? musicListenGain : listenGain).Process(pcm);
      if (qaRoomPlayback != null) return qaRoomPlayback(output);
      if (roomPlayback != null && roomPlayback.Stereo48 != music) { roomPlayback.Dispose(); roomPlayback = null; }
      if (roomPlayback == null) roomPlayback = new VoiceAudio(false, uint.MaxValue, true, music, uint.MaxValue);
      return roomPlayback.Play(output);
    }
    public static RoomWindow ActiveLanRoom { get; private set; }
    /// <summary>
    /// Work queued from other threads is skipped once the window has closed, so callbacks do not
    /// touch a torn-down window.
    /// </summary>
    void OnUi(Action action) {
      Window.Dispatcher.BeginInvoke(new Action(delegate { if (!closed) action(); }));
    }
    /// <summary>
    /// For the LAN room, members and speaker come straight from the live LAN object, with no
    /// activity entries. Every other room asks the service.
    /// </summary>
    RoomSnapshot SelectedSnapshot() {
      if (lan != null && selected == lan.RoomId)
        return new RoomSnapshot { Room = PublicRooms.Find(selected), Members = lan.Members, SpeakerId = lan.Mic.Owner, Activity = new string[0] };
      return service.Snapshot(selected);
    }
    void InitVoice() {
      InitRoomControls();
      Get<Button>("LanRoom").Click += delegate { LanSetup(); };
      Get<Button>("TakeMic").Click += delegate { ToggleMic(); };
      // Toggling mute also flushes playback and queued frames, so audio already received is not
      // played after muting.
      Get<Button>("LocalMute").Click += delegate { localMuted = !localMuted; StopPlayback(); RefreshMic(); };
      Get<Button>("AudioMenu").Click += delegate { AudioMenu(); };
      voiceTimer.Tick += delegate { VoiceTick(); };
      voiceTimer.Start();
      // closed is set before StopLan, so StopLan skips the refresh and repaint of a closed window.
      Window.Closed += delegate { closed = true; voiceTimer.Stop(); StopLan(); };
    }
    /// <summary>
    /// Level is zeroed only when capture was running or a capture turn was pending. Stopping idle
    /// capture therefore leaves the listener meter as it is.
    /// </summary>
    void StopCapture() {
      bool wasActive = CaptureActive || captureTurn != Guid.Empty;
      if (roomStereoWorker != null && roomStereoWorker.CaptureActive) roomStereoWorker.StopCapture();
      if (roomCapture != null) { roomCapture.Dispose(); roomCapture = null; }
      captureTurn = Guid.Empty;
      if (wasActive) level = 0;
    }
    /// <summary>
    /// Clears the playback turn and empties the incoming queue, so frames from before the stop are
    /// not played later.
    /// </summary>
    void StopPlayback() {
      if (roomStereoWorker != null) roomStereoWorker.StopPlayback();
      playbackTurn = Guid.Empty;
      if (roomPlayback != null) { roomPlayback.Dispose(); roomPlayback = null; }
      IncomingAudio dropped;
      while (audioQueue.TryDequeue(out dropped)) { }
    }
    /// <summary>
    /// Clears room text and any pending capture request first, then stops capture and playback.
    /// Only then does it dispose the stereo worker and the LAN room. After lan is null,
    /// SelectedSnapshot falls back to the service.
    /// </summary>
    void StopLan() {
      ForgetRoomText();
      requestCapture = false;
      StopCapture();
      StopPlayback();
      if (roomStereoWorker != null) { roomStereoWorker.Dispose(); roomStereoWorker = null; }
      if (lan != null) { RoomLan old = lan; lan = null; old.Dispose(); }
      if (ActiveLanRoom == this) ActiveLanRoom = null;
      if (!closed) { Refresh(); RenderHistory(false); }
    }
  }
}
