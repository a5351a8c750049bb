/*
 * Pulls captured PCM frames from a COM media object and runs a two-window voice call demo on one
 * PC. VoiceDsp activates the COM object by class id, writes int properties through its
 * property-store interface, sets its output type, and then Poll drains frames through an unmanaged
 * 1280-byte buffer. VoiceDemo builds a caller window and a receiver window under one parent and
 * drives a LocalVoiceSession from a 20 ms dispatcher timer. Session frames go to VoiceAudio
 * playback, and Refresh makes the buttons and status text match the session state. Show must run
 * before ticks start, and disposing closes both windows and clears the static Active slot.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Runtime.InteropServices;

namespace RalriVo
{
    public sealed class VoiceDsp : IDisposable
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the return value. The method order must match the COM
        /// vtable, so no method may be removed or reordered.
        /// </summary>
        [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IStore { [PreserveSig] int Count(out uint count); [PreserveSig] int At(uint i, out Key key); [PreserveSig] int Get(ref Key key, out Variant value); [PreserveSig] int Set(ref Key key, ref Variant value); [PreserveSig] int Commit(); }
        /// <summary>
        /// Only SetOutputType, AllocateStreamingResources, FreeStreamingResources and ProcessOutput
        /// are called, but every preceding method must stay declared to keep their vtable slots.
        /// </summary>
        [ComImport, Guid("d8ad0f58-5494-4102-97c5-ec798e59bcf4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMediaObject { [PreserveSig] int GetStreamCount(out uint input, out uint output); [PreserveSig] int GetInputStreamInfo(uint i, out uint flags); [PreserveSig] int GetOutputStreamInfo(uint i, out uint flags); [PreserveSig] int GetInputType(uint i, uint index, IntPtr type); [PreserveSig] int GetOutputType(uint i, uint index, IntPtr type); [PreserveSig] int SetInputType(uint i, ref MediaType type, uint flags); [PreserveSig] int SetOutputType(uint i, ref MediaType type, uint flags); [PreserveSig] int GetInputCurrentType(uint i, IntPtr type); [PreserveSig] int GetOutputCurrentType(uint i, IntPtr type); [PreserveSig] int GetInputSizeInfo(uint i, out uint size, out uint lookahead, out uint alignment); [PreserveSig] int GetOutputSizeInfo(uint i, out uint size, out uint alignment); [PreserveSig] int GetInputMaxLatency(uint i, out long latency); [PreserveSig] int SetInputMaxLatency(uint i, long latency); [PreserveSig] int Flush(); [PreserveSig] int Discontinuity(uint i); [PreserveSig] int AllocateStreamingResources(); [PreserveSig] int FreeStreamingResources(); [PreserveSig] int GetInputStatus(uint i, out uint flags); [PreserveSig] int ProcessInput(uint i, IMediaBuffer buffer, uint flags, long time, long length); [PreserveSig] int ProcessOutput(uint flags, uint count, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] Output[] buffers, out uint status); [PreserveSig] int Lock(int locked); }
        /// <summary>
        /// The 24-byte explicit layout puts the type tag at offset 0 and the payload at offset 8.
        /// Only an int payload is ever written.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)] private struct Variant { [FieldOffset(0)] public ushort Type; [FieldOffset(8)] public int Value; }
        private struct Key { public Guid Id; public uint Pid; }
        private struct MediaType { public Guid Major; public Guid Subtype; public int Fixed; public int Compressed; public uint SampleSize; public Guid Format; public IntPtr Unknown; public uint Size; public IntPtr Data; }
        /// <summary>
        /// ProcessOutput fills Status for each buffer, and Poll reads it to decide whether to keep
        /// pulling.
        /// </summary>
        private struct Output { [MarshalAs(UnmanagedType.Interface)] public IMediaBuffer Buffer; public uint Status; public long Timestamp; public long Duration; }
        [Guid("59eff8b9-938c-4a26-82f2-95cb84cdc837"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMediaBuffer { [PreserveSig] int SetLength(uint length); [PreserveSig] int GetMaxLength(out uint length); [PreserveSig] int GetBufferAndLength(out IntPtr buffer, out uint length); }

        /// <summary>
        /// Managed IMediaBuffer handed to the COM object. Data is a fixed 1280-byte unmanaged
        /// block, and Length counts how many of its bytes are valid.
        /// </summary>
        [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
        private sealed class Buffer : IMediaBuffer, IDisposable
        {
            public IntPtr Data = Marshal.AllocHGlobal(1280);
            public uint Length;
            /// <summary>
            /// A length above capacity returns a failure HRESULT and leaves Length unchanged.
            /// </summary>
            public int SetLength(uint length) { if (length > 1280) return unchecked((int)0x80070057); Length = length; return 0; }
            public int GetMaxLength(out uint length) { length = 1280; return 0; }
            public int GetBufferAndLength(out IntPtr buffer, out uint length) { buffer = Data; length = Length; return 0; }
            /// <summary>
            /// Zeroing the pointer makes a second Dispose do nothing.
            /// </summary>
            public void Dispose() { if (Data != IntPtr.Zero) { Marshal.FreeHGlobal(Data); Data = IntPtr.Zero; } }
        }
        /// <summary>
        /// Negative HRESULTs become exceptions. Zero and positive success codes pass silently.
        /// </summary>
        private static void Check(int result) { if (result < 0) Marshal.ThrowExceptionForHR(result); }
        /// <summary>
        /// Writes one int property, chosen by pid, into the same COM instance through its
        /// property-store interface. The key's set id stays fixed, and any failure throws through
        /// Check.
        /// </summary>
        private void Set(uint pid, ushort type, int value) { Key key = new Key { Id = new Guid("6f52c567-0360-4bd2-9617-ccbf1421c939"), Pid = pid }; Variant v = new Variant { Type = type, Value = value }; Check(((IStore)instance).Set(ref key, ref v)); }
        /// <summary>
        /// With start false, the object is configured but streaming resources are not allocated, so
        /// Poll returns without output. On any failure, Dispose releases whatever was built and the
        /// exception is rethrown.
        /// </summary>
        public VoiceDsp(bool start)
        {
            try
            {
                instance = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("745057c7-f353-4f2d-a7ee-58434477730e")));
                dmo = (IMediaObject)instance;
                Set(2, 3, 0); Set(3, 11, -1);
                Set(4, 3, -1); Set(5, 11, -1); Set(8, 3, 1); Set(9, 11, 0);
                // The format block is unmanaged memory filled from the byte table below. The
                // finally frees it whether or not SetOutputType throws.
                MediaType format = new MediaType { Major = new Guid("73647561-0000-0010-8000-00aa00389b71"), Subtype = new Guid("00000001-0000-0010-8000-00aa00389b71"), Fixed = 1, Format = new Guid("05589f81-c356-11ce-bf01-00aa0055595a"), Size = 18, Data = Marshal.AllocHGlobal(18) };
                try { Marshal.Copy(new byte[] { 1, 0, 1, 0, 128, 62, 0, 0, 0, 125, 0, 0, 2, 0, 16, 0, 0, 0 }, 0, format.Data, 18); Check(dmo.SetOutputType(0, ref format, 0)); } finally { Marshal.FreeHGlobal(format.Data); }
                buffer = new Buffer();
                if (start) { Check(dmo.AllocateStreamingResources()); allocated = true; }
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Makes at most four ProcessOutput calls per poll. Length is reset to 0 before each call,
        /// so a call that writes nothing raises no callback. Each filled buffer is copied into a
        /// new array before frame runs, and the loop stops as soon as the status bit tested below
        /// is clear.
        /// </summary>
        public void Poll(Action<byte[]> frame)
        {
            if (!allocated) return;
            for (int packet = 0; packet < 4; packet++)
            {
                buffer.Length = 0;
                Output[] output = { new Output { Buffer = buffer } };
                uint status; Check(dmo.ProcessOutput(0, 1, output, out status));
                if (buffer.Length > 0) { byte[] data = new byte[(int)buffer.Length]; Marshal.Copy(buffer.Data, data, 0, data.Length); frame(data); }
                if ((output[0].Status & 0x01000000) == 0) break;
            }
        }
        /// <summary>
        /// Safe to call on a partly built instance from the constructor's catch. It frees streaming
        /// resources before releasing the COM object, and only then frees the buffer.
        /// </summary>
        public void Dispose()
        {
            if (dmo != null && allocated) { dmo.FreeStreamingResources(); allocated = false; }
            dmo = null;
            if (instance != null) { Marshal.FinalReleaseComObject(instance); instance = null; }
            if (buffer != null) { buffer.Dispose(); buffer = null; }
        }
        private object instance;
        private IMediaObject dmo;
        private Buffer buffer;
        private bool allocated;
    }

    // A two-endpoint demonstration on this PC, each endpoint in its own window.
    // No real person is contacted; microphone audio is only played back locally.
    // Closing either call window ends the call and closes both windows.
    public sealed class VoiceDemo : IDisposable
    {
        private readonly Window caller; private readonly Window receiver;
        private readonly TextBlock callerState; private readonly TextBlock receiverState; private readonly TextBlock notice;
        private readonly Button accept; private readonly Button muteCaller; private readonly Button muteReceiver; private readonly Button startAudio;
        /// <summary>
        /// The session takes its clock as a delegate; here it reads UTC now.
        /// </summary>
        private readonly LocalVoiceSession session = new LocalVoiceSession(() => DateTime.UtcNow);
        /// <summary>
        /// The 20 ms interval sets the pace of ringing, ticking, audio pumping and microphone
        /// polling.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        /// <summary>
        /// connected holds the first time Refresh saw Connected. It is never cleared, so the shown
        /// duration keeps counting from the first connection through any reconnect.
        /// </summary>
        private VoiceAudio audio; private bool closed; private int ticks; private DateTime? connected;

        /// <summary>
        /// Holds at most one unfinished demo. A finished one is disposed and replaced by the next
        /// constructor.
        /// </summary>
        public static VoiceDemo Active { get; private set; }
        public VoiceDemo(Window parent, string peer)
        {
            // Both checks run before any window is made, so a refused demo leaves nothing to clean
            // up.
            if (RoomWindow.ActiveLanRoom != null) throw new InvalidOperationException("End the room LAN session before starting a private voice call.");
            if (Active != null && !Active.Finished) throw new InvalidOperationException("Another demo call is active. End it first.");
            // The old demo's Dispose clears Active only if it still points to it, and then this
            // demo takes the slot.
            if (Active != null) Active.Dispose(); Active = this;
            StackPanel callerPanel, receiverPanel;
            caller = View(parent, "VelsaVo Beta — Voice · local demo", peer, out callerState, out callerPanel);
            receiver = View(parent, "VelsaVo Beta — Demo receiver", "Incoming from You · demo", out receiverState, out receiverPanel);
            // Each click flips the current mute state instead of setting a fixed one.
            muteCaller = Add(callerPanel, "Mute", () => session.Mute(true, !session.CallerMuted));
            startAudio = Add(callerPanel, "Start microphone / local playback", StartAudio);
            Add(callerPanel, "End call", () => session.End("Call ended"));
            notice = new TextBlock { Text = "Two endpoints on this PC. No real contact is called. Audio starts only when you choose Start microphone; playback uses this PC's speakers/headphones.", TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin=new Thickness(0,14,0,0) };
            callerPanel.Children.Add(notice);
            accept = Add(receiverPanel, "Accept demo call", () => session.Accept());
            muteReceiver = Add(receiverPanel, "Mute demo sender", () => session.Mute(false, !session.ReceiverMuted));
            Add(receiverPanel, "Decline / End", () => session.End("Demo receiver ended the call"));
            Add(receiverPanel, "Demo: disconnect link", () => session.Disconnect());
            Add(receiverPanel, "Demo: restore link", () => session.RestoreLink());
            session.Changed += () => Refresh();
            // Any received frame is played while audio exists. The sender flag is not checked.
            session.Frame += (fromCaller, pcm) => { if (audio != null) audio.Play(pcm); };
            // The tenth tick, about 200 ms after Show, rings the receiver once. After that, every
            // tick advances the session, pumps playback and sends captured frames as the caller.
            // Every 50th tick, about once a second, refreshes the duration text. Any exception
            // stops audio and is shown in the notice instead of escaping the dispatcher.
            timer.Tick += (s, e) => { try { if (++ticks == 10) session.Ring(); session.Tick(); if (audio != null) { audio.Pump(); audio.Poll(pcm => session.Send(session.Id, true, pcm)); } if (ticks % 50 == 0) Refresh(); } catch (Exception ex) { StopAudio(); notice.Text = "Audio stopped: " + ex.Message; Refresh(); } };
            // Dispose closes both windows, which raises these handlers again. The closed flag
            // makes those nested calls return at once.
            caller.Closed += (s,e)=>Dispose(); receiver.Closed += (s,e)=>Dispose();
            Refresh();
        }
        public bool Finished { get { return closed || session.State == VoiceState.Ended || session.State == VoiceState.Failed; } }
        public void Show()
        {
            // The receiver is moved after both windows are shown, so its 30-pixel offset is taken
            // from where the caller was placed.
            caller.Show(); receiver.Show(); receiver.Left = caller.Left+30; receiver.Top = caller.Top+30;
            timer.Start(); caller.Activate();
        }
        public void Activate() { caller.Activate(); }
        private Window View(Window parent, string title, string name, out TextBlock state, out StackPanel panel)
        {
            // Shares the parent's resource dictionary and reads its Bg, Ink and Avatar entries.
            Window w = new Window { Owner = parent, Title = title, Width=370,Height=420,MinWidth=340,MinHeight=380, WindowStartupLocation = WindowStartupLocation.CenterOwner, Resources = parent.Resources, Background=(Brush)parent.Resources["Bg"], Foreground=(Brush)parent.Resources["Ink"], FontFamily = parent.FontFamily, FontSize = 14 };
            panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(new Image { Source = (ImageSource)parent.Resources["Avatar"], Width = 58, Height = 58, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,0,0,12) });
            panel.Children.Add(new TextBlock { Text = name, FontSize = 21, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
            state = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 14) };
            panel.Children.Add(state); w.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            return w;
        }
        /// <summary>
        /// Returns the button so callers can keep it and change its enabled state or caption in
        /// Refresh.
        /// </summary>
        private Button Add(StackPanel panel, string title, Action action)
        {
            Button b = new Button { Content = title, Margin = new Thickness(0,6,0,0) };
            b.Click += (s,e)=>action(); panel.Children.Add(b); return b;
        }
        /// <summary>
        /// The microphone starts only on request and only when connected, unmuted and not already
        /// running. A construction failure leaves audio null and shows the error in the notice.
        /// </summary>
        private void StartAudio()
        {
            if (session.State != VoiceState.Connected || session.CallerMuted || audio != null) return;
            try { audio = new VoiceAudio(); notice.Text = "Microphone active · local playback only · no audio is saved or sent over the internet."; }
            catch (Exception ex) { StopAudio(); notice.Text = ex.Message; }
            Refresh();
        }
        private void StopAudio() { if (audio != null) { audio.Dispose(); audio = null; } }
        /// <summary>
        /// Refresh keeps the UI in step with the session. Whenever the call is not connected or the
        /// caller is muted, audio is stopped, so after an unmute or reconnect the user must press
        /// Start again. Example: 75 seconds after the first connection, the duration reads " ·
        /// 01:15".
        /// </summary>
        private void Refresh()
        {
            bool active = session.State == VoiceState.Connected;
            if (!active || session.CallerMuted) StopAudio();
            if (active && connected == null) connected = DateTime.UtcNow;
            string duration = connected == null ? "" : " · " + (DateTime.UtcNow - connected.Value).ToString("mm\\:ss");
            callerState.Text = session.State + duration + " · local demo" + (session.CallerMuted ? " · Muted":"") + "\n" + (audio==null ? "Microphone off" : "Microphone active / local playback");
            // While not connected, the receiver shows the session's reason text in place of media
            // status.
            receiverState.Text = session.State + " · demo endpoint" + (session.ReceiverMuted?" · Muted":"") + "\n" + (active ? (audio==null ? "Demo media inactive" : "Receiving local microphone audio") : session.Reason);
            accept.IsEnabled = session.State == VoiceState.Ringing;
            // Mute stays available while reconnecting, so it can be toggled during a link drop.
            // The receiver's mute button follows the same rule.
            muteCaller.IsEnabled = active || session.State == VoiceState.Reconnecting;
            muteReceiver.IsEnabled = muteCaller.IsEnabled;
            startAudio.IsEnabled = active && !session.CallerMuted && audio == null;
            muteCaller.Content = session.CallerMuted ? "Unmute" : "Mute";
            muteReceiver.Content = session.ReceiverMuted ? "Unmute demo sender" : "Mute demo sender";
            // Terminal states stop the timer, so no more ringing, ticks or audio pumping happen.
            if (session.State == VoiceState.Ended || session.State == VoiceState.Failed) { timer.Stop(); StopAudio(); }
        }
        public void Disconnect() { session.Disconnect(); }
        public void Restore() { session.RestoreLink(); }
        public void End(string reason) { session.End(reason); }
        /// <summary>
        /// The session is ended before audio stops and the windows close. Active is cleared only if
        /// it still points to this demo.
        /// </summary>
        public void Dispose()
        {
            if (closed) return; closed = true; timer.Stop(); session.End("Call window closed"); StopAudio();
            caller.Close(); receiver.Close(); if (Active == this) Active = null;
        }
        /// <summary>
        /// Scripted UI check. It rings directly instead of waiting for the timer and runs
        /// synchronously on the UI thread, so timer ticks cannot interleave. After each session
        /// call it checks button states or status text at once and throws on a mismatch, so it
        /// relies on that call having already refreshed the UI. It saves four PNG renders, never
        /// starts audio, and writes a pass summary only if the final Dispose hides both windows.
        /// </summary>
        public void Qa(string folder)
        {
            Show(); session.Ring();
            if (!accept.IsEnabled || startAudio.IsEnabled) throw new Exception("Ringing UI failed");
            Render(receiver, System.IO.Path.Combine(folder,"voice-ringing.png"));
            accept.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (session.State != VoiceState.Connected || !startAudio.IsEnabled || audio != null) throw new Exception("Accept UI or consent failed");
            Render(caller, System.IO.Path.Combine(folder,"voice-connected.png"));
            muteCaller.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (!session.CallerMuted || startAudio.IsEnabled) throw new Exception("Mute UI failed");
            Render(caller, System.IO.Path.Combine(folder,"voice-muted.png"));
            session.Disconnect();
            if (startAudio.IsEnabled || !callerState.Text.Contains("Reconnecting")) throw new Exception("Disconnect UI failed");
            Render(caller, System.IO.Path.Combine(folder,"voice-reconnecting.png"));
            // The Tick after RestoreLink must bring the state back to Connected while the earlier
            // mute is kept.
            session.RestoreLink(); session.Tick();
            if (session.State != VoiceState.Connected || !session.CallerMuted) throw new Exception("Reconnect UI failed");
            session.End("QA ended");
            if (startAudio.IsEnabled || !callerState.Text.Contains("Ended")) throw new Exception("End UI failed");
            Dispose();
            if (caller.IsVisible || receiver.IsVisible) throw new Exception("Call cleanup failed");
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder,"voice-ui-checks.txt"), "PASS ringing, accept, microphone remains off until explicit start, mute, disconnect, reconnect preserves mute, end and closing both call windows.\n4 voice renders. No microphone capture or playback was performed by QA.\n");
        }
        /// <summary>
        /// A visual can have only one parent, so the window's content is moved into a Border that
        /// carries the same resources, brush, font and size, laid out at a fixed 370x380, and
        /// rendered at 96 dpi to PNG. The content is then put back into the window.
        /// </summary>
        private void Render(Window window, string path)
        {
            FrameworkElement content = (FrameworkElement)window.Content; window.Content = null;
            Border host = new Border { Child = content, Resources = window.Resources, Background=(Brush)window.Resources["Bg"], Width=370,Height=380 };
            TextElement.SetForeground(host, (Brush)window.Resources["Ink"]); TextElement.SetFontFamily(host, window.FontFamily); TextElement.SetFontSize(host, window.FontSize);
            host.Measure(new Size(370,380)); host.Arrange(new Rect(0,0,370,380)); host.UpdateLayout();
            RenderTargetBitmap bitmap = new RenderTargetBitmap(370,380,96,96,System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(host);
            PngBitmapEncoder encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (System.IO.FileStream file=System.IO.File.Create(path)) encoder.Save(file); host.Child=null; window.Content=content;
        }
    }
}
