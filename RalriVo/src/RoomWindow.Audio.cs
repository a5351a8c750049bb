/*
 * Holds the room window's audio lifecycle, its text-style menu and a pair of scripted checks that
 * drive a real loopback LAN room through the window. Received voice waits in audioQueue until
 * VoiceTick drains it. PlayRoomFrame applies the listening gain and sends each frame to the QA
 * hook or to a lazily created VoiceAudio output, while stereo room audio goes through
 * roomStereoWorker. StopCapture, StopPlayback and StopLan share the fields roomCapture,
 * roomPlayback, roomStereoWorker, audioQueue and lan, and StopLan calls the other two before it
 * disposes the worker and the LAN room. The closed flag set on window close makes queued UI
 * callbacks and the final refresh do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace RalriVo
{
    public sealed partial class RoomWindow
    {
        /// <summary>
        /// Builds and opens a context menu that edits composerFormat; with colorOnly it shows the
        /// colour entries at top level, otherwise it nests fonts, sizes and colours in submenus.
        /// Every item applies its change through ApplyComposerFormat, and Reset swaps in a new
        /// default RoomTextFormat.
        /// </summary>
        void OpenTextFormat(bool colorOnly = false)
        {
            TextBox box = Get<TextBox>("RoomComposer");
            // The caret and selection are captured before the menu takes focus, so they can be put
            // back when it closes.
            int start = box.SelectionStart, length = box.SelectionLength;
            ContextMenu menu = new ContextMenu { Resources = Window.Resources, PlacementTarget = Get<Button>(colorOnly ? "RoomTextColor" : "RoomTextFormat") };
            // The open menu is kept in activeTextMenu so the rest of the window can reach it while
            // it is shown.
            activeTextMenu = menu;
            if (!colorOnly)
            {
                MenuItem fonts = new MenuItem { Header = Locale.T("Font") };
                foreach (string font in RoomTextFormat.Fonts)
                {
                    // The check mark reflects the current style by exact string match, so a font
                    // not listed in RoomTextFormat.Fonts leaves every item unchecked.
                    MenuItem item = new MenuItem { Header = font, IsCheckable = true, IsChecked = composerFormat.Font == font };
                    // The foreach variable is captured per iteration, so each handler sets its own
                    // font rather than the last one.
                    item.Click += delegate { composerFormat.Font = font; ApplyComposerFormat(); };
                    fonts.Items.Add(item);
                }
                menu.Items.Add(fonts);
                MenuItem sizes = new MenuItem { Header = Locale.T("Text size") };
                foreach (int size in RoomTextFormat.Sizes)
                {
                    MenuItem item = new MenuItem { Header = size.ToString(), IsCheckable = true, IsChecked = composerFormat.Size == size };
                    item.Click += delegate { composerFormat.Size = size; ApplyComposerFormat(); };
                    sizes.Items.Add(item);
                }
                menu.Items.Add(sizes);
            }
            MenuItem colors = new MenuItem { Header = Locale.T("Text color") };
            foreach (string color in RoomTextFormat.Colors)
            {
                // Each colour name is localised for display, while the raw name is the value
                // stored and passed to FormatBrush.
                MenuItem item = new MenuItem { Header = Locale.T(color), Foreground = FormatBrush(color), IsCheckable = true, IsChecked = composerFormat.Color == color };
                item.Click += delegate { composerFormat.Color = color; ApplyComposerFormat(); };
                if (colorOnly) menu.Items.Add(item);
                else colors.Items.Add(item);
            }
            if (!colorOnly) menu.Items.Add(colors);
            menu.Items.Add(new Separator());
            MenuItem reset = new MenuItem { Header = Locale.T("Reset text style") };
            reset.Click += delegate { composerFormat = new RoomTextFormat(); ApplyComposerFormat(); };
            menu.Items.Add(reset);
            menu.Closed += delegate
            {
                box.Focus();
                // The saved selection is clamped to the current text, which may have shrunk while
                // the menu was open. For example, start 10 and length 5 with 12 characters left
                // selects from 10 for 2 characters.
                box.Select(Math.Min(start, box.Text.Length), Math.Min(length, box.Text.Length - Math.Min(start, box.Text.Length)));
            };
            menu.IsOpen = true;
        }
        /// <summary>
        /// Polls condition for up to 12 seconds and throws an Exception carrying name if it still
        /// fails. Each pass pushes a dispatcher frame that ends once Background-priority work has
        /// run, so pending UI callbacks such as OnUi can update state on this thread. It then
        /// sleeps 20 ms before checking again.
        /// </summary>
        void QaWait(Func<bool> condition, string name)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(12);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                DispatcherFrame frame = new DispatcherFrame();
                Window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate { frame.Continue = false; }));
                Dispatcher.PushFrame(frame);
                System.Threading.Thread.Sleep(20);
            }
            if (!condition()) throw new Exception(name);
        }
        void QaBackgroundStereo(RoomLan host, RoomLan peer, string folder)
        {
            // Replaces the stereo worker with one whose output factory always returns the same
            // QaStereoOutput, so frame counts, contents and disposals can be read back. Its turn
            // check accepts a frame only while the host is joined, the peer holds the mic and the
            // token matches.
            roomStereoWorker.Dispose();
            var sink = new QaStereoOutput();
            roomStereoWorker = new RoomStereoAudio(delegate { return false; },
                delegate(Guid t) { return host.Joined && host.Mic.Owner == peer.ParticipantId && host.Mic.Token == t; },
                delegate { return false; }, null, delegate { return sink; }, null);
            // Clearing the QA playback hook and setting both gains to 100 means frames should
            // reach the sink unchanged.
            qaRoomPlayback = null;
            localMuted = false;
            musicListenGain.Percent = 100;
            VoiceTick();
            // voiceBase snapshots the received-frame counter so only this step's frames are
            // counted. Each stereo frame is 7680 bytes of 16-bit little-endian pairs, with left
            // 0x1000 = 4096 and right 0xE000 = -8192.
            int voiceBase = receivedVoiceFrames; byte[] stereo = new byte[7680];
            for (int i = 0; i < stereo.Length; i += 4) { stereo[i + 1] = 16; stereo[i + 3] = 224; }
            peer.SendMusicAudio(stereo); peer.SendMusicAudio(stereo);
            // Sleeping blocks the UI thread, so the two frames can only reach the sink if the
            // worker plays them off the dispatcher.
            System.Threading.Thread.Sleep(250);
            if (sink.Count != 2 || receivedVoiceFrames != voiceBase + 2) throw new Exception("Stereo playback stalled with UI thread blocked");
            lock (sink.Frames) if (!sink.Frames.All(delegate(byte[] f) { return f.SequenceEqual(stereo); })) throw new Exception("Background TLS stereo samples changed at unity");
            // Local mute runs StopPlayback, which should dispose the sink once; later frames must
            // not raise Count above 2, and the peer must keep the mic.
            localMuted = true; StopPlayback(); VoiceTick();
            peer.SendMusicAudio(stereo); peer.SendMusicAudio(stereo); System.Threading.Thread.Sleep(150);
            if (sink.Count != 2 || sink.Disposed != 1 || !host.Joined || host.Mic.Owner != peer.ParticipantId) throw new Exception("Background stereo mute did not suppress output while preserving room authority");
            // Per-user mute and then blocking are each checked in turn, and each must keep the
            // peer's frames out of the sink. The original IsBlocked delegate is saved and restored
            // afterwards.
            localMuted = false; IsVoiceMuted = delegate(string id) { return id == peer.ParticipantId; }; VoiceTick();
            peer.SendMusicAudio(stereo); peer.SendMusicAudio(stereo); System.Threading.Thread.Sleep(150);
            if (sink.Count != 2) throw new Exception("User-muted stereo reached output");
            IsVoiceMuted = null; var blockCheck = IsBlocked;
            IsBlocked = delegate(string id) { return id == peer.ParticipantId; }; VoiceTick();
            peer.SendMusicAudio(stereo); peer.SendMusicAudio(stereo); System.Threading.Thread.Sleep(150);
            if (sink.Count != 2) throw new Exception("Blocked stereo reached output");
            IsBlocked = blockCheck; VoiceTick(); roomStereoWorker.VoiceVolume = 100; listenGain.Percent = 100;
            int before = sink.Count;
            // Mono frames are 1280 bytes, which is 640 samples of 0x1000 = 4096, sent through the
            // voice path at unity volume.
            byte[] mono = new byte[1280]; for (int i = 0; i < mono.Length; i += 2) mono[i + 1] = 16;
            peer.SendAudio(mono); peer.SendAudio(mono);
            System.Threading.Thread.Sleep(250);
            if (sink.Count != before + 2) throw new Exception("Mono playback stalled with UI thread blocked");
            lock (sink.Frames) if (!sink.Frames.Skip(before).All(delegate(byte[] f) { return f.SequenceEqual(mono); })) throw new Exception("Background mono PCM changed at unity");
            // After the meter is reset, two VoiceTicks must still show a level above zero. This
            // relies on StopCapture clearing level only when capture had actually been active.
            roomMeter.Reset();
            VoiceTick();
            if (Get<ProgressBar>("RoomLevel").Value <= 0.0) throw new Exception("Listener meter erased while stopping inactive capture");
            VoiceTick();
            if (Get<ProgressBar>("RoomLevel").Value <= 0.0) throw new Exception("Listener meter reset by next room tick");
            // Searches member rows, which are Grids holding StackPanels of TextBlocks, for the
            // speaker badge text.
            if (!Get<StackPanel>("People").Children.Cast<Grid>().SelectMany(delegate(Grid r) { return r.Children.OfType<StackPanel>(); })
                .SelectMany(delegate(StackPanel p) { return p.Children.OfType<TextBlock>(); }).Any(delegate(TextBlock t) { return t.Text.Contains("Holding mic"); })) throw new Exception("Speaker member badge missing");
            Render(Path.Combine(folder, "rooms-receiver-meter.png"), 1.0, 1100, 920);
            // Releasing the turn must zero the meter while the room stays joined.
            peer.ReleaseMic(); QaWait(delegate { return host.Mic.Owner == null; }, "Stereo turn release failed"); VoiceTick();
            if (!host.Joined || host.Mic.Owner != null || Get<ProgressBar>("RoomLevel").Value != 0.0) throw new Exception("Stereo release disconnected room or retained meter");
            // The host briefly speaks with a high meter reading and then releases; when the peer
            // takes a new turn, the meter must read 0 and the countdown must show a listening
            // state.
            host.TakeMic(); Refresh(); roomMeter.Update(90, 0.1); host.ReleaseMic();
            QaWait(delegate { return peer.Mic.Owner == null; }, "Preparing next turn"); peer.TakeMic();
            QaWait(delegate { return host.Mic.Owner == peer.ParticipantId; }, "New speaker turn"); RefreshMic();
            if (Get<ProgressBar>("RoomLevel").Value != 0.0 || !Get<TextBlock>("MicCountdown").Text.StartsWith("Listening")) throw new Exception("New remote turn reused meter or showed local talking state");
            peer.ReleaseMic(); QaWait(delegate { return host.Mic.Owner == null; }, "Final turn cleanup");
            File.WriteAllText(Path.Combine(folder, "rooms-background-stereo-checks.txt"),
                "PASS listener meter survives repeated room ticks, driver level telemetry is shown, speaker member badge, release / next turn reset meter and listener state; real TLS Stereo Mix frames reach background output while UI thread is blocked 250 ms; original 48 kHz stereo and 16 kHz mono PCM preserved at 100% with UI stalled; local mute, user mute, block and release suppress output without ending room connection. Output device is a fake sink; no hardware audio recorded.\n");
        }
        /// <summary>
        /// Runs the room window against a real loopback LAN room. The host and a joining peer
        /// exchange messages and audio over the network, and each step checks UI state, mic
        /// ownership, playback counts and rendered images, writing a summary file at the end.
        /// </summary>
        public void QaLan(string folder)
        {
            // Stopping the timer means VoiceTick only runs when these steps call it, so each check
            // sees a known number of ticks. The warning sound is replaced with a counter.
            voiceTimer.Stop(); int warningCount = 0; WarningSound = delegate { warningCount++; };
            WarningSoundEnabled = delegate { return true; };
            // The host's clock reads the local clock variable, so setting it to 80 and then 90
            // drives the warning and the timeout without waiting.
            Show(); double clock = 0; RoomLan host = RoomLan.Create(IPAddress.Loopback, "general", selfName, false, delegate { return clock; }, false); AttachLan(host);
            RoomLan peer = RoomLan.Join(host.Invitation, "LAN Guest", false);
            try
            {
                QaWait(delegate { return Joined && peer.Joined; }, "Room UI LAN pairing failed");
                // By default the user is only listening: Take Mic is available, and neither
                // capture nor playback has been opened yet.
                Refresh(); RefreshMic(); if (!Get<Button>("TakeMic").IsEnabled || roomCapture != null || roomPlayback != null) throw new Exception("Listening default consent guard failed");
                LanSetup();
                if (setupWindow == null) throw new Exception("LAN setup missing"); setupWindow.Close();
                AudioMenu();
                Get<Button>("AudioMenu");
                Point micPosition = Get<Button>("TakeMic").TranslatePoint(new Point(), Window);
                if (micPosition.Y < Get<TextBox>("RoomComposer").TranslatePoint(new Point(), Window).Y - 100) throw new Exception("Mic control is not near composer");
                Get<Button>("TakeMic").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                RefreshMic(); if (host.Mic.Owner != host.ParticipantId || (string)Get<Button>("TakeMic").Content != "Release Mic" || roomCapture != null) throw new Exception("Take/release UI state failed");
                // Choosing a stereo source while holding the mic must release the mic and must not
                // open capture; requestCapture is cleared first, so any capture could only come
                // from the switch itself.
                requestCapture = false; ChooseRoomInput(new VoiceInputDevice { Id = 999, Name = "QA Stereo Mix" });
                if (host.Mic.Owner != null || (roomStereoWorker != null && roomStereoWorker.CaptureActive) || roomCapture != null || requestCapture) throw new Exception("Source switch must release mic without opening capture");
                if (!RoomAudioStatus().Contains("QA Stereo Mix (unfiltered)")) throw new Exception("Stereo Mix source status missing");
                ChooseRoomInput(null); if (stereoInput != null || (roomStereoWorker != null && roomStereoWorker.CaptureActive) || requestCapture) throw new Exception("Microphone source restore failed");
                host.TakeMic(); Guid turn = host.Mic.Token;
                // Local mute is checked against the turn token so a mute cannot silently start a
                // new turn.
                Get<Button>("LocalMute").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                if (!localMuted || host.Mic.Token != turn) throw new Exception("Local mute changed mic ownership");
                // RefreshMic is called twice at the warning time to show the warning sound fires
                // only once per turn.
                clock = 80; host.Tick(); RefreshMic(); RefreshMic();
                if (warningCount != 1) throw new Exception("Warning sound should fire once per speaker turn");
                if (!Get<TextBlock>("MicCountdown").Text.Contains("releasing soon")) throw new Exception("Mic warning UI missing");
                Render(Path.Combine(folder, "rooms-lan-warning.png"), 1.0, 1160, 740);
                clock = 90; host.Tick(); Refresh(); RefreshMic();
                if (host.Mic.Owner != null || Get<TextBlock>("MicCountdown").Text != "Listening · mic off") throw new Exception("Timeout UI cleanup failed");
                peer.TakeMic();
                QaWait(delegate { return host.Mic.Owner == peer.ParticipantId; }, "Remote mic UI grant failed");
                Refresh(); RefreshMic();
                if (Get<Button>("TakeMic").IsEnabled || Get<TextBlock>("SpeakerName").Text != "LAN Guest") throw new Exception("Only remote speaker receives treatment");
                Render(Path.Combine(folder, "rooms-lan-speaker.png"), 1.0, 1160, 740); Render(Path.Combine(folder, "rooms-lan-minimum.png"), 1.0, 940, 620);
                // Listening starts at 125 percent for voice and 100 percent for music.
                if (listenGain.Percent != 125 || musicListenGain.Percent != 100) throw new Exception("Room initial listening boost missing");
                ShowRoomVolume();
                var slider = (Slider)safetyWindow.FindName("RoomVolumeSlider");
                slider.Value = 200;
                if (listenGain.Percent != 200 || host.Mic.Owner != peer.ParticipantId || !host.Joined) throw new Exception("Listening volume changed room ownership or connection");
                RenderSafety(Path.Combine(folder, "room-volume.png"));
                safetyWindow.Close();
                byte[] rendered = null; int played = 0; byte[] pcm = new byte[1280];
                qaRoomPlayback = delegate(byte[] audio) { rendered = audio; played++; return true; };
                localMuted = false;
                // Each 16-bit sample is 0x2000 = 8192, a quarter of full scale, so the received
                // level is 20·log10(0.25) ≈ -12.0412 dB. With listenGain set to 200, the frame
                // passed to the hook starts with 16384.
                for (int i = 0; i < pcm.Length; i += 2) { pcm[i] = 0; pcm[i + 1] = 32; }
                peer.SendAudio(pcm);
                QaWait(delegate { return !audioQueue.IsEmpty; }, "Joiner audio never reached host room UI");
                VoiceTick(); if (played != 1 || playedVoiceFrames != 1 || receivedVoiceFrames != 1 || Get<ProgressBar>("RoomLevel").Value <= 0.0 ||
                    Math.Abs(receivedSignal.Db + 12.0412) > 0.001 || receivedSignal.ClippedPercent != 0 || rendered == null || BitConverter.ToInt16(rendered, 0) != 16384) throw new Exception("Host room UI did not submit joiner PCM to output");
                ShowRoomVolume(); var reset = (Button)safetyWindow.FindName("RoomVolumeReset"); reset.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                if (listenGain.Percent != 100 || host.Mic.Owner != peer.ParticipantId) throw new Exception("Room volume reset changed mic ownership");
                safetyWindow.Close(); localMuted = true; peer.SendAudio(pcm);
                QaWait(delegate { return !audioQueue.IsEmpty; }, "Muted audio arrival"); VoiceTick();
                if (played != 1 || host.Mic.Owner != peer.ParticipantId) throw new Exception("Mute must suppress output without changing mic owner");
                localMuted = false; var previousBlock = IsBlocked;
                IsBlocked = delegate(string id) { return id == peer.ParticipantId; }; peer.SendAudio(pcm);
                QaWait(delegate { return !audioQueue.IsEmpty; }, "Blocked audio arrival"); VoiceTick();
                if (played != 1) throw new Exception("Blocked voice reached output");
                // Voice gain stays at 200 percent while the music gain is 100, so the stereo frame
                // must arrive unchanged at 4096 and -8192, which shows it used musicListenGain.
                IsBlocked = previousBlock; listenGain.Percent = 200;
                byte[] stereo = new byte[7680];
                for (int i = 0; i < stereo.Length; i += 4) { stereo[i + 1] = 16; stereo[i + 3] = 224; }
                peer.SendMusicAudio(stereo);
                QaWait(delegate { return !audioQueue.IsEmpty; }, "Stereo room UI arrival"); VoiceTick();
                if (played != 2 || rendered == null || rendered.Length != stereo.Length || BitConverter.ToInt16(rendered, 0) != 4096 ||
                    BitConverter.ToInt16(rendered, 2) != -8192) throw new Exception("Stereo UI channel path failed");
                // A frame tagged with a fresh random turn does not match the current turn, so
                // VoiceTick must drop it.
                audioQueue.Enqueue(new IncomingAudio { Pcm = pcm, Turn = Guid.NewGuid() }); VoiceTick(); if (played != 2) throw new Exception("Stale turn audio reached output");
                ShowRoomAudioCheck();
                if (!RoomAudioStatus().Contains("Voice received: yes") || !RoomAudioStatus().Contains("voice queued for playback"))
                    throw new Exception("Room audio diagnosis missing");
                RenderSafety(Path.Combine(folder, "rooms-audio-check.png")); safetyWindow.Close(); qaRoomPlayback = null;
                File.WriteAllText(Path.Combine(folder, "rooms-audio-pipeline-checks.txt"),
                    "PASS actual TLS joiner PCM reaches host RoomWindow queue and output path; received/submitted state and nonzero meter; room mute, user block and stale turn suppress playback while preserving mic ownership. Output is a fake sink; no hardware/audio recording used. Actual two-PC silence is not reproduced.\n");
                QaBackgroundStereo(host, peer, folder);
                if (Get<StackPanel>("People").Children.Count != 2 || !Get<StackPanel>("People").Children.Cast<FrameworkElement>().Any(delegate(FrameworkElement p) { return p.ContextMenu != null; }))
                    throw new Exception("Member context menu absent");
                // Thirty-five lines make the history scrollable. After scrolling to the top, a new
                // message must leave the offset within one pixel, keep the draft and show the
                // jump-to-newest button.
                for (int i = 0; i < 35; i++) ReceiveLanMessage(new RoomMessage { AuthorId = peer.ParticipantId, Name = "LAN Guest", Text = "Retained LAN text line " + i });
                Window.UpdateLayout(); Get<ScrollViewer>("RoomScroll").ScrollToVerticalOffset(0); Window.UpdateLayout();
                double offset = Get<ScrollViewer>("RoomScroll").VerticalOffset; Get<TextBox>("RoomComposer").Text = "Draft while reading";
                ReceiveLanMessage(new RoomMessage { AuthorId = peer.ParticipantId, Name = "LAN Guest", Text = "New message while reading above" });
                Window.UpdateLayout();
                if (Math.Abs(Get<ScrollViewer>("RoomScroll").VerticalOffset - offset) > 1 ||
                    Get<Button>("RoomNew").Visibility != Visibility.Visible || logs[selected].Draft != "Draft while reading") throw new Exception("Incoming message changed reader or draft");
                Render(Path.Combine(folder, "rooms-lan-new-messages.png"), 1.0, 1160, 740);
                Get<Button>("RoomNew").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                if (Get<Button>("RoomNew").Visibility != Visibility.Collapsed) throw new Exception("Jump to newest UI failed");
                string guest = peer.ParticipantId; var previousBlocked = IsBlocked; IsBlocked = delegate(string id) { return id == guest; }; RenderHistory(false);
                if (Get<StackPanel>("RoomHistory").Children.OfType<Border>().Any()) throw new Exception("Blocked public text not hidden");
                IsBlocked = previousBlocked;
                host.TakeMic();
                // Choosing an input the checks treat as missing must still release the mic and
                // show its name in the audio menu tooltip.
                ChooseRoomInput(new VoiceInputDevice { Id = 4294967294u, Name = "QA missing Stereo Mix" });
                if (host.Mic.Owner != null || CaptureActive || !Get<Button>("AudioMenu").ToolTip.ToString().Contains("QA missing Stereo Mix")) throw new Exception("Input switch failed to release mic / show source");
                // Toggling the mic with that source selected must neither capture nor fall back to
                // the microphone, and the room must stay joined.
                ToggleMic(); VoiceTick();
                if (host.Mic.Owner != null || CaptureActive || stereoInput == null || !host.Joined) throw new Exception("Missing Stereo Mix switched to microphone or disconnected room");
                ChooseRoomInput(null);
                if (CaptureActive || host.Mic.Owner != null) throw new Exception("Input selection started capture without consent");
                QaRoomPresence(host, folder);
                QaChatTools(host, peer, folder);
                Get<TextBox>("RoomComposer").Text = "LAN UI send"; Send();
                if (logs[selected].Messages.Last().Text != "LAN UI send" || Get<TextBox>("RoomComposer").Text != "") throw new Exception("LAN send UI failed");
            }
            finally { peer.Dispose(); }
            // StopLan must leave no capture, no playback and no active room, and it must disable
            // Take Mic.
            StopLan(); if (roomCapture != null || roomPlayback != null || ActiveLanRoom != null || Get<Button>("TakeMic").IsEnabled) throw new Exception("Room LAN close cleanup failed");
            Window.Close();
            File.WriteAllText(Path.Combine(folder, "rooms-lan-ui-checks.txt"),
                "PASS input switch releases mic, missing Stereo Mix fails closed without source fallback or room disconnect, selected source tooltip, real TLS LAN room pairing, listening default, bottom Take/Release controls, local mute retains owner, 10-second warning, 90-second timeout, remote-only speaker treatment, member menus, preserved reading offset/draft, new-message jump, blocked text filtering, actual LAN text submission and cleanup. No microphone/playback opened; audio listening on two physical PCs remains pending.\n");
        }
        /// <summary>
        /// Capture counts as active when either the voice capture or the stereo worker's capture is
        /// running.
        /// </summary>
        bool CaptureActive { get { return roomCapture != null || (roomStereoWorker != null && roomStereoWorker.CaptureActive); } }
        /// <summary>
        /// Applies the music or voice gain and submits the result; music marks 48 kHz stereo
        /// frames. When the QA hook is set it receives the processed frame instead of any device.
        /// Otherwise the cached output is rebuilt whenever its Stereo48 mode differs from the frame
        /// kind, so mono and stereo never share a device. Returns the hook's or the device's Play
        /// result.
        /// </summary>
        bool PlayRoomFrame(byte[] pcm, bool music = false)
        {
            byte[] boosted = (music ? musicListenGain : listenGain).Process(pcm);
            if (qaRoomPlayback != null) return qaRoomPlayback(boosted);
            if (roomPlayback != null && roomPlayback.Stereo48 != music) { roomPlayback.Dispose(); roomPlayback = null; }
            if (roomPlayback == null) roomPlayback = new VoiceAudio(false, uint.MaxValue, true, music, uint.MaxValue);
            return roomPlayback.Play(boosted);
        }
        public static RoomWindow ActiveLanRoom { get; private set; }
        /// <summary>
        /// Queues action on the UI dispatcher without waiting and skips it if the window has closed
        /// by the time it runs.
        /// </summary>
        void OnUi(Action action) { Window.Dispatcher.BeginInvoke(new Action(delegate { if (!closed) action(); })); }
        RoomSnapshot SelectedSnapshot()
        {
            // For the joined LAN room, the snapshot comes from the live LAN members and mic owner
            // with no activity entries; any other room comes from the service.
            return lan != null && selected == lan.RoomId
                ? new RoomSnapshot { Room = PublicRooms.Find(selected), Members = lan.Members, SpeakerId = lan.Mic.Owner, Activity = new string[0] }
                : service.Snapshot(selected);
        }
        void InitVoice()
        {
            InitRoomControls();
            Get<Button>("LanRoom").Click += delegate { LanSetup(); };
            Get<Button>("TakeMic").Click += delegate { ToggleMic(); };
            // Toggling local mute also flushes playback, so frames queued before the mute are
            // dropped rather than played later.
            Get<Button>("LocalMute").Click += delegate { localMuted = !localMuted; StopPlayback(); RefreshMic(); };
            Get<Button>("AudioMenu").Click += delegate { AudioMenu(); };
            voiceTimer.Tick += delegate { VoiceTick(); };
            voiceTimer.Start();
            // closed is set before StopLan, so pending OnUi callbacks do nothing and StopLan skips
            // its refresh.
            Window.Closed += delegate { closed = true; voiceTimer.Stop(); StopLan(); };
        }
        void StopCapture()
        {
            // wasActive is read before teardown; it also counts a turn id that is still set. The
            // meter level is cleared only then, so stopping an idle capture keeps a listener's
            // meter.
            bool wasActive = CaptureActive || captureTurn != Guid.Empty;
            if (roomStereoWorker != null && roomStereoWorker.CaptureActive) roomStereoWorker.StopCapture();
            if (roomCapture != null) { roomCapture.Dispose(); roomCapture = null; }
            captureTurn = Guid.Empty;
            if (wasActive) level = 0;
        }
        void StopPlayback()
        {
            if (roomStereoWorker != null) roomStereoWorker.StopPlayback();
            playbackTurn = Guid.Empty;
            if (roomPlayback != null) { roomPlayback.Dispose(); roomPlayback = null; }
            // Draining the queue stops audio received before the stop from playing on the next
            // VoiceTick.
            IncomingAudio ignored; while (audioQueue.TryDequeue(out ignored)) { }
        }
        void StopLan()
        {
            ForgetRoomText();
            // Capture is stopped before the stereo worker and the LAN room are disposed; clearing
            // requestCapture first keeps capture from being reopened.
            requestCapture = false; StopCapture(); StopPlayback();
            if (roomStereoWorker != null) { roomStereoWorker.Dispose(); roomStereoWorker = null; }
            // lan is cleared before Dispose, so the field no longer points at the room while it
            // shuts down.
            if (lan != null) { RoomLan old = lan; lan = null; old.Dispose(); }
            if (ActiveLanRoom == this) ActiveLanRoom = null;
            // A closed window is not refreshed, because its controls are no longer shown.
            if (!closed) { Refresh(); RenderHistory(false); }
        }
    }
}
