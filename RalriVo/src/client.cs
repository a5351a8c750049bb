/*
 * Runs room audio on one background worker thread, stores room data encrypted on disk, and formats
 * server notices and text styles. Callers of RoomStereoAudio queue commands through Invoke and
 * wait for them, while network frames go into a bounded queue that the worker drains. On each pass
 * the worker sends captured audio, then buffers received audio through a jitter buffer into the
 * output device. RoomStore writes each room's draft and people as XML, protected for the current
 * Windows user and tied to both account and room. ServerNotice converts a server's maintenance
 * time into local time and minutes remaining, and RoomTextFormat keeps bubble styling within fixed
 * choices.
 */
namespace RalriVo {
    using Concentus;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Media;
    using System.IO.Compression;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Runtime;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Automation.Peers;
    using System.Windows.Automation.Provider;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Shell;
    using System.Windows.Threading;
    using System.Xml;
    using System.Xml.Linq;
    using WinForms = System.Windows.Forms;

    /// <summary>
    /// The capture, output, jitter and turn fields are used only on the worker thread, either in
    /// Loop or inside actions run through Invoke. Levels and descriptions are guarded by metrics,
    /// and the playback permission by policy.
    /// </summary>
    public sealed class RoomStereoAudio : IDisposable {
        private readonly Thread thread;
        /// <summary>
        /// Bounded to 64 pending commands, so a stalled worker makes Invoke fail instead of
        /// queueing without limit.
        /// </summary>
        private readonly BlockingCollection<Action> controls = new BlockingCollection<Action>(64);
        private readonly ConcurrentQueue<Packet> received = new ConcurrentQueue<Packet>();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly Func<uint, IAudioCapture> openCapture;
        private readonly Func<bool, IAudioOutput> openOutput;
        private readonly Func<Guid, bool> canCapture;
        private readonly Func<Guid, bool> canPlay;
        private readonly Func<byte[], bool> send;
        private readonly object policy = new object();
        private readonly object metrics = new object();
        private Guid permittedTurn;
        private bool permitted;
        private IAudioCapture capture;
        private IAudioOutput output;
        private Guid captureTurn, outputTurn;
        private volatile bool active;
        /// <summary>
        /// count tracks how many packets sit in received, so Receive can cap the queue at 8 without
        /// taking a lock.
        /// </summary>
        private int count, drops, played = 0, disposed;
        private StereoJitterBuffer jitter = new StereoJitterBuffer(true);
        private bool outputMusic = true;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private double inputLevel, outputLevel, capturedAt;
        private long inputAt, outputAt, signalAt;
        private volatile bool running = true;
        private int volume = 100, voiceVolume = 125;
        private string error = "";
        private string inputDescription = "no recent samples", outputDescription = "no recent samples";

        /// <summary>
        /// If openFormatOutput is given it takes precedence. If only openOutput is given, the music
        /// flag is ignored and every output comes from that one factory. The worker starts before
        /// the constructor returns.
        /// </summary>
        public RoomStereoAudio(Func<Guid, bool> canCapture, Func<Guid, bool> canPlay,
            Func<byte[], bool> send, Func<uint, IAudioCapture> openCapture = null,
            Func<IAudioOutput> openOutput = null, Func<bool, IAudioOutput> openFormatOutput = null) {
            this.canCapture = canCapture;
            this.canPlay = canPlay;
            this.send = send;
            this.openCapture = openCapture ?? (id => new VoiceAudio(true, id, false, true, uint.MaxValue));
            Func<bool, IAudioOutput> output = openFormatOutput;
            if (output == null) output = music => openOutput == null
                ? new VoiceAudio(false, uint.MaxValue, true, music, uint.MaxValue)
                : openOutput();
            this.openOutput = output;
            thread = new Thread(Loop) { IsBackground = true, Name = "RalriVo room audio" };
            thread.Start();
        }
        public bool CaptureActive { get { return active; } }
        /// <summary>
        /// The range is 0 to 200. Volatile access is used because the worker reads this value in
        /// the playback callback while the UI thread may be writing it.
        /// </summary>
        public int Volume {
            get { return Volatile.Read(ref volume); }
            set {
                if (value < 0 || value > 200) throw new ArgumentOutOfRangeException("value");
                Volatile.Write(ref volume, value);
            }
        }
        public int VoiceVolume {
            get { return Volatile.Read(ref voiceVolume); }
            set {
                if (value < 0 || value > 200) throw new ArgumentOutOfRangeException("value");
                Volatile.Write(ref voiceVolume, value);
            }
        }
        /// <summary>Describes the newest playback frames.</summary>
        public string ReceivedDescription {
            get {
                // Reports the newest description only if a frame was played within the last 2
                // seconds. The level sampled from the output device does not update signalAt, so
                // it does not keep this text alive.
                lock (metrics) return (double)(Stopwatch.GetTimestamp() - signalAt) / Stopwatch.Frequency > 2
                    ? "no recent samples" : outputDescription;
            }
        }
        public int Played { get { return Volatile.Read(ref played); } }
        public int Drops { get { return Volatile.Read(ref drops); } }
        public string Error { get { lock (metrics) return error; } }
        public double Level {
            get {
                lock (metrics) {
                    long now = Stopwatch.GetTimestamp();
                    // Returns 0 once the newer of the two timestamps is more than 0.2 s old. For
                    // example, if input was metered 0.1 s ago and output 0.5 s ago, the input
                    // level is returned.
                    if ((double)(now - Math.Max(inputAt, outputAt)) / Stopwatch.Frequency > 0.2) return 0;
                    // Room mixes both directions; report the dominant recent stereo before gain.
                    return inputAt > outputAt ? inputLevel : outputLevel;
                }
            }
        }
        public string Describe() {
            lock (metrics) return "Stereo input: " + inputDescription +
                "\nReceived audio (" + (outputMusic ? "Stereo Mix stereo" : "microphone mono") + "): " +
                outputDescription + "\nRoom audio skipped: " + drops + "; playback gaps: " +
                jitter.Underruns + "\n" + error;
        }
        /// <summary>
        /// Runs the action on the worker and blocks until it finishes, rethrowing any exception it
        /// raised on the calling thread. A 3-second timeout sets running to false, so the worker
        /// ends and later calls do nothing.
        /// </summary>
        private void Invoke(Action action) {
            if (!running) return;
            Exception failure = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            // The action is wrapped so that done is set even if the action throws, and it is
            // skipped if the worker was stopped while it waited in the queue.
            if (!controls.TryAdd(delegate{try{if(running)action();}catch(Exception ex){failure=ex;}finally{done.Set();}}))
            { done.Dispose(); throw new InvalidOperationException("Audio control queue busy"); }
            wake.Set();
            if (!done.Wait(3000)) { running = false; wake.Set(); throw new InvalidOperationException("Audio device did not respond"); }
            done.Dispose();
            if (failure != null) throw failure;
        }
        public void StartCapture(uint device, Guid turn) { Invoke(delegate {
            // Any earlier capture is closed before the turn is checked, so a refused start also
            // leaves capture off.
            CloseCapture();
            if (!canCapture(turn)) throw new InvalidOperationException("Microphone turn ended");
            capture = openCapture(device); captureTurn = turn;
            // Resets the silence watchdog in Loop, giving a new device 3 seconds to produce its
            // first audio.
            capturedAt = clock.Elapsed.TotalSeconds;
            active = true;
            lock (metrics) error = "";
        }); }
        public void StopCapture() { Invoke(CloseCapture); }
        /// <summary>
        /// Only one turn can be permitted at a time. Setting the policy also wakes the worker, so a
        /// revoked turn closes its output within one pass.
        /// </summary>
        public void SetPlaybackPolicy(Guid turn, bool allowed) { lock (policy) { permittedTurn = turn; permitted = allowed; } wake.Set(); }
        private bool Allowed(Guid turn) { lock (policy) if (!permitted || permittedTurn != turn) return false;
            return canPlay(turn); }
        /// <summary>
        /// Rejects empty or oversized frames and lengths that are not a multiple of 4 for music or
        /// 2 for voice. For example, a 1000-byte music frame is accepted but a 1002-byte one is
        /// refused. The buffer is cloned so the caller can reuse it.
        /// </summary>
        public bool Receive(Guid turn, byte[] pcm, bool music = true) {
            if (!running || pcm == null || pcm.Length == 0 ||
                pcm.Length > (music ? 7680 : 1280) || pcm.Length % (music ? 4 : 2) != 0) return false;
            // With eight packets already queued, the ninth increment returns 9, so the increment
            // is undone and the packet counts as a drop.
            if (Interlocked.Increment(ref count) > 8) { Interlocked.Decrement(ref count); Interlocked.Increment(ref drops); return false; }
            received.Enqueue(new Packet { Turn = turn, Pcm = (byte[])pcm.Clone(), Music = music });
            wake.Set();
            return true;
        }
        public void StopPlayback() {
            // Revoke before the command so any already queued or concurrently
            // arriving network frames cannot reopen playback.
            SetPlaybackPolicy(Guid.Empty, false);
            Invoke(CloseOutput);
        }
        private void CloseCapture() {
            lock (metrics) { inputLevel = 0; inputAt = 0; }
            active = false;
            if (capture != null) { capture.Dispose(); capture = null; } captureTurn = Guid.Empty;
        }
        private void CloseOutput() {
            lock (metrics) { outputLevel = 0; outputAt = 0; }
            if (output != null) { output.Dispose(); output = null; } outputTurn = Guid.Empty;
            jitter.Clear();
            // Drains undelivered packets and decrements count for each one, so count again matches
            // the queue length.
            Packet p; while (received.TryDequeue(out p)) Interlocked.Decrement(ref count);
        }
        /// <summary>
        /// Measures the dominant left or right channel, retaining enough gain
        /// for a one-sided stereo recording to remain visible.
        /// </summary>
        private static double Measure(byte[] pcm) {
            VoiceSignal signal = new VoiceSignal();
            signal.Inspect(pcm);
            // Converts decibels to an amplitude ratio, scales it by 350, and caps the result at
            // 100. For example, -20 dB gives 0.1 × 350 = 35, while -10 dB gives about 110.7, which
            // is capped to 100.
            return Math.Min(100.0, Math.Pow(10.0, signal.Db / 20.0) * 350.0);
        }
        private void Loop() {
            try {
                while (running) {
                    // Queued commands run first, so a start or stop issued by a caller takes
                    // effect before this pass polls any devices.
                    Action action; while (controls.TryTake(out action)) action();
                    if (!running) break;
                    try {
                        if (capture != null) {
                            if (!canCapture(captureTurn)) CloseCapture();
                            else capture.Poll(pcm => {
                                // Frames delivered after the turn ended or the worker stopped are
                                // discarded instead of sent.
                                if (!running || !canCapture(captureTurn)) return;
                                capturedAt = clock.Elapsed.TotalSeconds;
                                VoiceSignal meter = new VoiceSignal();
                                meter.Inspect(pcm);
                                lock (metrics) {
                                    inputDescription = meter.Describe();
                                    inputLevel = Measure(pcm);
                                    inputAt = Stopwatch.GetTimestamp();
                                }
                                // A failed send throws out of Poll, and the catch below closes
                                // both directions and records the message.
                                if (!send(pcm)) throw new InvalidOperationException("Stereo audio send stopped");
                            });
                            // This is a watchdog: if no frame arrived for more than 3 seconds
                            // since the last one, or since the start, capture is treated as
                            // failed.
                            if (capture != null && clock.Elapsed.TotalSeconds - capturedAt > 3)
                                throw new InvalidOperationException("Stereo input stopped producing audio");
                        }
                        if (output != null && !Allowed(outputTurn)) CloseOutput();
                        Packet packet;
                        while (received.TryDequeue(out packet)) { Interlocked.Decrement(ref count);
                            if (Allowed(packet.Turn)) {
                                // A new turn or a switch between music and voice discards the
                                // device and buffered audio, because the jitter buffer and output
                                // are built for one format.
                                if (outputTurn != packet.Turn || outputMusic != packet.Music) {
                                    if (output != null) output.Dispose();
                                    output = null; jitter.Clear(); jitter = new StereoJitterBuffer(packet.Music);
                                    outputMusic = packet.Music; outputTurn = packet.Turn;
                                }
                                if (!jitter.Add(packet.Pcm, clock.Elapsed.TotalSeconds)) Interlocked.Increment(ref drops);
                            }
                        }
                        // The output opens only once audio is buffered and the turn is still
                        // allowed, so permitted silence does not hold a device open.
                        if (jitter.Count > 0 && output == null && Allowed(outputTurn)) output = openOutput(outputMusic);
                        if (output != null) {
                            output.Pump();
                            jitter.Pump(clock.Elapsed.TotalSeconds, pcm => {
                                // Returning false stops this pump pass. Output is limited to 3
                                // queued frames, and the remaining frames wait in the jitter
                                // buffer.
                                if (!Allowed(outputTurn) || output.BufferedFrames >= 3) return false;
                                VoiceListenGain gain = new VoiceListenGain {
                                    Percent = outputMusic ? Volume : VoiceVolume };
                                if (!output.Play(gain.Process(pcm))) return false;
                                Interlocked.Increment(ref played);
                                VoiceSignal meter = new VoiceSignal();
                                meter.Inspect(pcm);
                                lock (metrics) {
                                    outputDescription = meter.Describe();
                                    outputLevel = Measure(pcm);
                                    signalAt = outputAt = Stopwatch.GetTimestamp();
                                }
                                return true;
                            });
                            jitter.CheckUnderrun(output.BufferedFrames == 0);
                            // Outputs that report their own level replace the level measured from
                            // the frames played in this pass.
                            IAudioLevelOutput live = output as IAudioLevelOutput;
                            if (live != null) lock (metrics) {
                                outputLevel = live.PlaybackLevel; outputAt = Stopwatch.GetTimestamp();
                            }
                        }
                    } catch (Exception ex) { CloseCapture(); CloseOutput(); lock (metrics) error = ex.Message; }
                    // Any command, frame or policy change wakes the worker early. Otherwise it
                    // polls about every 5 ms.
                    wake.WaitOne(5);
                }
            } finally { CloseCapture(); CloseOutput(); }
        }
        public void Dispose() {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // If Invoke already timed out, the worker is ending by itself, so this only waits for
            // it. The thread check avoids joining the worker from its own thread.
            if (!running) { if (Thread.CurrentThread != thread) thread.Join(3000); return; }
            StopCapture(); // wait until the clip is closed before tearing down the worker
            StopPlayback();
            running = false;
            wake.Set();
            if (Thread.CurrentThread != thread && !thread.Join(3000))
                throw new InvalidOperationException("Audio worker did not stop");
        }
        private sealed class Packet { public Guid Turn; public byte[] Pcm; public bool Music; }
    }
    public sealed class RoomMessage {
        /// <summary>
        /// 32 hex digits without dashes, so each new message gets a distinct id.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string AuthorId, Name, Text;
        public RoomTextFormat Format = new RoomTextFormat();
        public DateTime Utc = DateTime.UtcNow;
        public bool Rejected;
    }
    public sealed class RoomLog {
        public string RoomId;
        public string Draft = "";
        public List<RoomMember> People = new List<RoomMember>();
        public List<RoomMessage> Messages = new List<RoomMessage>();
    }
    public sealed class RoomStore {
        private readonly string root, self;
        public RoomStore(string directory, string selfId) {
            root = Path.GetFullPath(directory);
            self = selfId;
        }
        /// <summary>
        /// The first 32 hex characters, which are 16 bytes, of the SHA-256 of the lowercased self
        /// id. Each account gets its own folder without its id appearing in the path.
        /// </summary>
        private string AccountKey {
            get {
                using (SHA256 hash = SHA256.Create())
                    return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(self.ToLowerInvariant()))).Replace("-", "").Substring(0, 32);
            }
        }
        public string PathFor(string id) {
            PublicRooms.Find(id);
            return Path.Combine(root, AccountKey, id + ".room");
        }
        /// <summary>
        /// The entropy binds the protected bytes to this account and room, so a file moved to
        /// another room's path or account cannot be unprotected.
        /// </summary>
        private byte[] Entropy(string id) { return Encoding.UTF8.GetBytes("RalriVo.LocalRooms.V1|" + self.ToLowerInvariant() + "|" + id); }
        /// <summary>
        /// Decrypts a history file for the current Windows user and reads it without DTDs or
        /// external resources. Chat histories are kept the same way.
        /// </summary>
        internal static XDocument ReadProtected(string path, byte[] entropy) {
            // The XML limits below apply only after decryption. Load checks the file size before
            // calling this.
            byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
            using (MemoryStream memory = new MemoryStream(bytes))
            using (XmlReader reader = XmlReader.Create(memory, new XmlReaderSettings {
                    DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                    MaxCharactersInDocument = 10485760 }))
                return XDocument.Load(reader);
        }
        public RoomLog Load(string id) {
            string path = PathFor(id);
            if (!File.Exists(path)) return new RoomLog { RoomId = id };
            // The 12582912-byte (12 MiB) cap is enforced before any decryption or parsing.
            if (new FileInfo(path).Length > 12582912) throw new IOException("Room history is too large to open safely.");
            XDocument document = ReadProtected(path, Entropy(id));
            XElement source = document.Root;
            // The root must name this room, this account key and version 1. Any mismatch throws
            // rather than returning another room's data.
            if ((string)source.Attribute("room") != id || (string)source.Attribute("account") != AccountKey || (string)source.Attribute("version") != "1")
                throw new IOException("Room history identity mismatch.");
            RoomLog result = new RoomLog { RoomId = id, Draft = (string)source.Element("draft") ?? "" };
            foreach (XElement person in source.Elements("person"))
                result.People.Add(new RoomMember { Id = (string)person.Attribute("id"), Name = person.Value });
            foreach (XElement bubble in source.Elements("message"))
                result.Messages.Add(new RoomMessage { Id = (string)bubble.Attribute("id"),
                    AuthorId = (string)bubble.Attribute("author"), Name = (string)bubble.Attribute("name"),
                    Utc = DateTime.Parse((string)bubble.Attribute("utc"), null, DateTimeStyles.RoundtripKind),
                    Text = bubble.Value, Rejected = (bool?)bubble.Attribute("rejected") ?? false });
            Validate(result);
            // After validation, the message list is emptied, so the returned log holds only the
            // draft and the people.
            result.Messages.Clear();
            return result;
        }
        private void Validate(RoomLog log) {
            PublicRooms.Find(log.RoomId);
            // The draft may be at most 2000 characters, with at most 1000 messages and 2000
            // people. Person ids must be unique, and names must be non-blank and at most 80
            // characters.
            if (log.Draft == null || log.Draft.Length > 2000 || log.Messages.Count > 1000)
                throw new ArgumentException("Local room history limit reached. Existing messages are kept.");
            if (log.People.Count > 2000 || log.People.Any(p => string.IsNullOrWhiteSpace(p.Id) || string.IsNullOrWhiteSpace(p.Name) || p.Name.Length > 80)
                || log.People.Select(p => p.Id).Distinct().Count() != log.People.Count)
                throw new ArgumentException("Invalid remembered room people.");
            HashSet<string> ids = new HashSet<string>();
            // Message ids must be unique within the log, and text must be non-blank and at most
            // 2000 characters. A blank name is allowed, but a null name is not.
            foreach (RoomMessage bubble in log.Messages)
                if (string.IsNullOrWhiteSpace(bubble.Id) || !ids.Add(bubble.Id)
                    || string.IsNullOrWhiteSpace(bubble.AuthorId) || bubble.Name == null || bubble.Name.Length > 80
                    || string.IsNullOrWhiteSpace(bubble.Text) || bubble.Text.Length > 2000)
                    throw new ArgumentException("Invalid room message.");
        }
        public void Save(RoomLog log) {
            Validate(log);
            string path = PathFor(log.RoomId);
            if (File.Exists(path)) Load(log.RoomId); // fail closed against account/key mismatch
            // Only the draft and the people are written. Messages are not serialized here.
            XElement document = new XElement("roomLog", new XAttribute("version", 1),
                new XAttribute("room", log.RoomId), new XAttribute("account", AccountKey), new XElement("draft", log.Draft));
            foreach (RoomMember person in log.People)
                document.Add(new XElement("person", new XAttribute("id", person.Id), person.Name));
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(document.ToString()), Entropy(log.RoomId), DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique temporary name with CreateNew means two concurrent saves never write the
            // same temporary file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(protectedBytes, 0, protectedBytes.Length);
                    // Flush(true) forces the bytes to disk before the swap, so the replaced file
                    // is never left partly written.
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                // File.Replace is given no backup name, so any leftover .bak beside the file is
                // removed.
                if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public void Append(RoomLog log, RoomMessage message) {
            // If the save fails, the message and the cleared draft are rolled back, so the
            // in-memory log matches what is on disk.
            string oldDraft = log.Draft;
            log.Messages.Add(message);
            log.Draft = "";
            try { Save(log); }
            catch { log.Messages.Remove(message); log.Draft = oldDraft; throw; }
        }
    }
/// <summary>
    /// Maintenance notice shown in client-local time.
    /// </summary>
    internal static class ServerNotice {
        private static string last = "";
        /// <summary>
        /// The server clock minus the local UTC clock. It is shared by all calls and keeps the last
        /// value that parsed successfully.
        /// </summary>
        private static TimeSpan offset;
        internal static string Text(string notice, string at, bool maintenance, string serverTime) {
            DateTime serverNow;
            if (DateTime.TryParse(serverTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out serverNow))
                offset = serverNow - DateTime.UtcNow;
            bool vi = Locale.Current.Language == "vi";
            string text = notice ?? "";
            // During maintenance the scheduled time is ignored and only the fixed message plus any
            // notice text is shown.
            if (maintenance) return (vi ? "Máy chủ đang bảo dưỡng. Vui lòng quay lại sau."
                                        : "Server maintenance is in progress. Please return later.")
                + (text.Length > 0 ? "\n" + text : "");
            DateTime when;
            if (DateTime.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when)) {
                // Remaining minutes are counted against the server clock and rounded up, never
                // below 0. For example, a time 30 minutes ahead locally, with the server 2 minutes
                // ahead, gives 28. A result of 27.1 would show as 28.
                int minutes = Math.Max(0, (int)Math.Ceiling((when - DateTime.UtcNow - offset).TotalMinutes));
                text += (text.Length > 0 ? "\n" : "") + (vi ? "Bảo dưỡng lúc " : "Maintenance at ") +
                    when.ToLocalTime().ToString("HH:mm dd/MM") + (vi ? " · còn " : " · in ") +
                    minutes + (vi ? " phút. Mic và chat sẽ tạm ngừng." : " minutes. Voice and chat will pause.");
            }
            return text;
        }
        internal static void ShowOnce(Window owner, string notice, string at, bool maintenance, string serverTime) {
            // When there is no notice, the remembered key is cleared so the same notice can show
            // again if it returns.
            if (string.IsNullOrEmpty(notice) && string.IsNullOrEmpty(at)) { last = ""; return; }
            // The key leaves out serverTime, so clock updates alone do not reopen the window.
            string key = notice + "|" + at + "|" + maintenance;
            if (last == key) return;
            last = key;
            bool vi = Locale.Current.Language == "vi";
            // owner must be non-null, because its resources and font are copied into the window.
            Window window = new Window { Owner = owner, Title = vi ? "VelsaVo Beta — Thông báo máy chủ" : "VelsaVo Beta — Server notice",
                Width = 430, Height = 270, MinWidth = 340, MinHeight = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Resources = owner.Resources,
                FontFamily = owner.FontFamily };
            // Dynamic resource references keep the window's colours following the owner's theme
            // keys.
            window.SetResourceReference(Control.BackgroundProperty, "Panel");
            window.SetResourceReference(Control.ForegroundProperty, "Ink");
            DockPanel panel = new DockPanel { Margin = new Thickness(22) };
            Button ok = new Button { Content = vi ? "Đã hiểu" : "Got it", IsDefault = true, Margin = new Thickness(0, 14, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right };
            ok.Click += delegate(object s, RoutedEventArgs e){ window.Close(); };
            // The button is docked to the bottom before the scroll viewer is added, so the last
            // child fills the remaining space.
            DockPanel.SetDock(ok, Dock.Bottom); panel.Children.Add(ok);
            panel.Children.Add(new ScrollViewer { Content = new TextBlock { Text = Text(notice, at, maintenance, serverTime), TextWrapping = TextWrapping.Wrap, FontSize = 15 }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            window.Content = panel;
            // Show is not modal, so the caller continues while the notice stays open.
            window.Show();
        }
    }

    /// <summary>
    /// Persisted text formatting for one bubble.
    /// </summary>
    public sealed class RoomTextFormat {
        public static readonly string[] Fonts = new[] { "Segoe UI", "Arial", "Tahoma", "Verdana" };
        public static readonly int[] Sizes = new[] { 12, 14, 16, 18 };
        public static readonly string[] Colors = new[] { "Default", "Blue", "Purple", "Green", "Orange", "Red" };
        public string Font = "Segoe UI";
        public string Color = "Default";
        public int Size = 14;
        /// <summary>
        /// Returns a new object and accepts null. Any font, size or colour outside the allowed
        /// lists falls back to Segoe UI, 14 or Default.
        /// </summary>
        public static RoomTextFormat Normalize(RoomTextFormat value) {
            return new RoomTextFormat {
                Font = value != null && Fonts.Contains(value.Font) ? value.Font : "Segoe UI",
                Size = value != null && Sizes.Contains(value.Size) ? value.Size : 14,
                Color = value != null && Colors.Contains(value.Color) ? value.Color : "Default" };
        }
        public static RoomTextFormat Read(XElement x) {
            // A missing or non-numeric size parses to 0, which Normalize turns into 14.
            int size; int.TryParse((string)x.Attribute("size"), out size);
            return Normalize(new RoomTextFormat { Font = (string)x.Attribute("font"), Size = size,
                Color = (string)x.Attribute("color") });
        }
        /// <summary>
        /// Values are normalized before writing, so a stored element never holds an unsupported
        /// style.
        /// </summary>
        public void Write(XElement x) { RoomTextFormat f = Normalize(this);
            x.SetAttributeValue("font", f.Font); x.SetAttributeValue("size", f.Size); x.SetAttributeValue("color", f.Color); }
    }
}
