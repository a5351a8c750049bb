using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace RalriVo {
/// <summary>
/// One entry of the LAN host's moderation log. Reports add Action "Report".
/// </summary>
public sealed class RoomModerationEvent { public string Action, TargetId, MessageId; }
// A private LAN room over TCP with TLS. The host listens on an ephemeral port of the chosen address;
// the invitation "VELSAVO-ROOM1 room address:port pin secret" carries the room id, the SHA-256 pin of
// the certificate made at run time and a random 32-byte secret the joiner must present. The host is
// itself a member and is the only authority: roster, mic turns (RoomMic), flood limits and moderation
// (RoomModeration), capacity, the 18+ confirmation, bans and reports. Frames are [kind][length, 2 bytes
// big-endian][payload]: 1 control (XML), 2 mono 16-bit PCM (1280 bytes), 3 48 kHz stereo PCM (7680
// bytes). Audio is relayed raw and only from the current mic owner. Events are raised on network threads.
public sealed class RoomLan : IDisposable {
    const string Prefix = "VELSAVO-ROOM1";
    const byte Control = 1, Mono = 2, Stereo = 3;
    const string InvalidInvitation = "This is not a valid LAN room invitation. Copy the whole invitation from the host.";
    const string BotRules = "Alratra Bot · Be kind and respect other people. No video. Stereo Mix shares your computer sound while you hold the mic. Use voice and text responsibly. Obvious flooding gets a warning, then a 5-minute text/mic pause.";
    // Making an RSA key takes seconds under Mono, so one certificate serves every room of this run.
    static readonly Lazy<X509Certificate2> certificate = new Lazy<X509Certificate2>(MakeCertificate);
    sealed class Link { public TcpClient Tcp; public SslStream Ssl; public readonly object Writing = new object(); public string Id, Name; public Presence Presence; }

    public event Action<string, string> TextRejected;
    public event Action<RoomReport> ReportReceived;
    public event Action Changed, Lost;
    public event Action<string> Error;
    public event Action<RoomMessage> Message;
    public event Action<byte[]> Audio, MusicAudio;
    public bool Host { get; private set; }
    public string Invitation { get; private set; }
    public string RoomId { get; private set; }
    public string ParticipantId { get; private set; }
    public string HostId { get; private set; }
    public bool Joined { get; private set; }
    public bool SupportsStereo48 { get; private set; }
    public string TerminalReason { get; private set; }
    public bool ReconnectExhausted { get; private set; }

    readonly object gate = new object();
    string name, secret, pin; Presence presence = Presence.Online;
    Timer keepAlive; volatile bool disposed;
    // Host side.
    RoomMic mic; RoomModeration moderation; TcpListener listener; string lastState;
    readonly List<Link> links = new List<Link>();
    readonly HashSet<string> issued = new HashSet<string>(), typing = new HashSet<string>();
    readonly List<RoomReport> reports = new List<RoomReport>();
    readonly List<RoomModerationEvent> events = new List<RoomModerationEvent>();
    // A banned member's address: a new joiner from it is refused before it gets an id.
    readonly HashSet<IPAddress> bannedAddresses = new HashSet<IPAddress>();
    // Joiner side: the last host state, aged locally so countdowns keep running between broadcasts.
    IPEndPoint endpoint; bool adult; volatile Link server;
    RoomMicState micState = new RoomMicState(); double restricted; RoomMember[] members = new RoomMember[0]; string[] typingIds = new string[0];
    readonly System.Diagnostics.Stopwatch stateAge = System.Diagnostics.Stopwatch.StartNew();

    RoomLan() { }
    /// <summary>
    /// Starts hosting at once. clock (null = real time) drives the mic turns and moderation.
    /// </summary>
    public static RoomLan Create(IPAddress bind, string roomId, string nickname, bool adultConfirmed, Func<double> clock, bool testUnlimitedMic) {
        RoomDefinition room = PublicRooms.Find(roomId);
        if (room.AdultsOnly && !adultConfirmed) throw new ArgumentException("Confirm that you are 18 or older before entering this room.");
        var lan = new RoomLan { Host = true, RoomId = room.Id, name = nickname, ParticipantId = NewId(), secret = Key(), pin = Pin(certificate.Value.GetRawCertData()),
            mic = new RoomMic(clock, testUnlimitedMic), moderation = new RoomModeration(clock), SupportsStereo48 = true, Joined = true };
        lan.HostId = lan.ParticipantId;
        lan.listener = new TcpListener(bind, 0); lan.listener.Start();
        var local = (IPEndPoint)lan.listener.LocalEndpoint;
        lan.Invitation = Prefix + " " + room.Id + " " + local.Address + ":" + local.Port + " " + lan.pin + " " + lan.secret;
        new Thread(lan.Accept) { IsBackground = true, Name = "RalriVo LAN room host" }.Start();
        lan.keepAlive = new Timer(delegate { lan.KeepAlive(); }, null, 2000, 2000);
        return lan;
    }
    /// <summary>
    /// Connects in the background; Joined turns true when the host lists this member. An invitation
    /// that cannot be read throws ArgumentException with a message for the user.
    /// </summary>
    public static RoomLan Join(string invitation, string nickname, bool adultConfirmed) {
        string[] parts = (invitation ?? "").Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        IPAddress address = null; int port = 0, colon = parts.Length == 5 ? parts[2].LastIndexOf(':') : -1;
        if (colon <= 0 || parts[0] != Prefix || !PublicRooms.All.Any(r => r.Id == parts[1]) || !IPAddress.TryParse(parts[2].Substring(0, colon).Trim('[', ']'), out address)
            || !int.TryParse(parts[2].Substring(colon + 1), out port) || port < 1 || port > 65535 || !Valid(parts[3]) || !Valid(parts[4])) throw new ArgumentException(InvalidInvitation);
        var lan = new RoomLan { RoomId = parts[1], name = nickname, adult = adultConfirmed, endpoint = new IPEndPoint(address, port), pin = parts[3], secret = parts[4] };
        new Thread(lan.Run) { IsBackground = true, Name = "RalriVo LAN room" }.Start();
        lan.keepAlive = new Timer(delegate { lan.KeepAlive(); }, null, 2000, 2000);
        return lan;
    }

    /// <summary>
    /// A thread-safe snapshot that includes this member.
    /// </summary>
    public RoomMember[] Members { get {
        lock (gate) return Host ? new[] { new RoomMember { Id = ParticipantId, Name = name, Presence = presence } }.Concat(links.Select(l => new RoomMember { Id = l.Id, Name = l.Name, Presence = l.Presence })).ToArray()
            : members.Select(m => m.Copy()).ToArray(); } }
    public RoomMicState Mic { get {
        if (Host) return mic.State;
        lock (gate) return new RoomMicState { Owner = micState.Owner, Token = micState.Token, Unlimited = micState.Unlimited, Remaining = Math.Max(0, micState.Remaining - stateAge.Elapsed.TotalSeconds) }; } }
    public double RestrictedSeconds { get { if (Host) return moderation.Remaining(ParticipantId); lock (gate) return Math.Max(0, restricted - stateAge.Elapsed.TotalSeconds); } }
    public bool CanSend { get { return TerminalReason == null && RestrictedSeconds <= 0; } }
    /// <summary>
    /// Ids of the other members who are typing.
    /// </summary>
    public string[] Typing { get { lock (gate) return (Host ? typing.ToArray() : typingIds).Where(id => id != ParticipantId).ToArray(); } }
    public RoomReport[] Reports { get { lock (gate) return reports.ToArray(); } }
    public RoomModerationEvent[] ModerationEvents { get { lock (gate) return events.ToArray(); } }

    public bool SendText(string id, string text, RoomTextFormat format = null) {
        if (Host) return Text(ParticipantId, name, id, text, format);
        var x = new XElement("text", new XAttribute("id", id), text); RoomTextFormat.Normalize(format).Write(x);
        return Joined && Write(server, x);
    }
    public bool TakeMic() {
        if (!Host) return Joined && Write(server, new XElement("take"));
        bool taken = moderation.Remaining(ParticipantId) <= 0 && mic.Take(ParticipantId); if (taken) Broadcast(); return taken;
    }
    public bool ReleaseMic() {
        RoomMicState state = Mic;
        if (!Host) return Joined && Write(server, new XElement("release", new XAttribute("token", state.Token)));
        bool released = mic.Release(ParticipantId, state.Token); if (released) Broadcast(); return released;
    }
    public bool SendAudio(byte[] pcm) { return Host ? Relay(ParticipantId, Mono, pcm) : Joined && Write(server, Mono, pcm); }
    public bool SendMusicAudio(byte[] pcm) { return Host ? Relay(ParticipantId, Stereo, pcm) : Joined && Write(server, Stereo, pcm); }
    public bool SendTyping(bool on) {
        if (!Host) return Joined && Write(server, new XElement("typing", new XAttribute("on", on)));
        SetTyping(ParticipantId, on); return true;
    }
    /// <summary>
    /// The host always broadcasts its state again, which also delivers expired pauses.
    /// </summary>
    public void UpdateProfile(string nickname, Presence state) {
        lock (gate) { name = nickname; presence = state; }
        if (Host) Broadcast(); else if (Joined) Write(server, new XElement("profile", new XAttribute("name", nickname), new XAttribute("presence", state)));
    }
    public bool ReportUser(string participantId, string reason) { return Report(participantId, null, reason); }
    public bool ReportMessage(string messageId, string authorId, string reason) { return Report(authorId, messageId, reason); }
    bool Report(string target, string messageId, string reason) {
        if (Host) { Reported(ParticipantId, target, messageId, reason); return true; }
        var x = new XElement("report", new XAttribute("target", target), new XAttribute("reason", reason)); if (messageId != null) x.SetAttributeValue("message", messageId);
        return Joined && Write(server, x);
    }
    /// <summary>
    /// Host only. Returns false when the participant is no longer in the room.
    /// </summary>
    public bool Moderate(string participantId, string action) {
        Link link; lock (gate) link = Host ? links.FirstOrDefault(l => l.Id == participantId) : null;
        if (link == null) return false;
        switch (action) {
            case "Warn": moderation.Warn(link.Id); Write(link, Notice("The LAN host warned you. Please follow the room rules.")); break;
            case "Restrict": moderation.Restrict(link.Id); mic.Remove(link.Id); Write(link, Notice("The LAN host paused your text and microphone for 5 minutes.")); break;
            case "Lift restriction": moderation.Lift(link.Id); Write(link, Notice("The LAN host lifted your pause.")); break;
            case "Remove": End(link, "Removed from this LAN room by the host."); break;
            case "Ban": moderation.Ban(link.Id); lock (gate) bannedAddresses.Add(((IPEndPoint)link.Tcp.Client.RemoteEndPoint).Address); End(link, "Banned from this LAN room by the host."); break;
            default: return false;
        }
        lock (gate) events.Add(new RoomModerationEvent { Action = action, TargetId = link.Id });
        Broadcast(); return true;
    }
    /// <summary>
    /// The host frees turns that ended, and tells members when the mic, its warning or a pause changed.
    /// </summary>
    public void Tick() {
        if (!Host || disposed) return;
        string state; lock (gate) state = Signature();
        if (state != lastState) Broadcast();
    }
    /// <summary>
    /// Drops the connection as a network fault would; the joiner reconnects with the same id.
    /// </summary>
    public void BreakForTest() { Link link = server; if (link != null) link.Tcp.Close(); }
    public void Dispose() {
        if (disposed) return; disposed = true; Joined = false;
        if (keepAlive != null) keepAlive.Dispose();
        if (Host) { Link[] all; lock (gate) all = links.ToArray(); foreach (Link link in all) End(link, "The LAN host ended this room."); listener.Stop(); }
        else { Link link = server; if (link != null) { Write(link, new XElement("leave")); link.Tcp.Close(); } }
    }

    // Host side.
    void Accept() {
        while (!disposed) {
            TcpClient tcp; try { tcp = listener.AcceptTcpClient(); } catch { return; }
            new Thread(delegate() { Serve(tcp); }) { IsBackground = true, Name = "RalriVo LAN room member" }.Start();
        }
    }
    void Serve(TcpClient tcp) {
        var link = new Link { Tcp = tcp };
        try {
            tcp.NoDelay = true; tcp.ReceiveTimeout = 10000; tcp.SendTimeout = 5000;
            link.Ssl = new SslStream(tcp.GetStream());
            link.Ssl.AuthenticateAsServer(certificate.Value, false, SslProtocols.Tls12, false);
            byte kind; XElement hello = Parse(Read(link.Ssl, out kind));
            string refusal = kind == Control && hello.Name == "hello" ? Admit(link, hello) : InvalidInvitation;
            if (refusal != null) { End(link, refusal); Read(link.Ssl, out kind); return; }
            Broadcast();
            while (!disposed) {
                byte[] data = Read(link.Ssl, out kind);
                // A removed member's frames still in flight are dropped; empty frames keep the link alive.
                if (Find(link.Id) != link) break;
                if (kind != Control) Relay(link.Id, kind, data); else if (data.Length > 0) Handle(link, Parse(data));
            }
        }
        catch { }
        finally { Drop(link); }
    }
    string Admit(Link link, XElement hello) {
        lock (gate) {
            if ((string)hello.Attribute("secret") != secret) return InvalidInvitation;
            string id = (string)hello.Attribute("id");
            // Only ids this host issued are taken back, so a reconnect keeps its id and nobody takes the host's.
            if (id == null || !issued.Contains(id)) {
                if (bannedAddresses.Contains(((IPEndPoint)link.Tcp.Client.RemoteEndPoint).Address)) return "You are banned from this LAN session.";
                id = NewId();
            }
            if (moderation.Banned(id)) return "You are banned from this LAN session.";
            if (PublicRooms.Find(RoomId).AdultsOnly && (string)hello.Attribute("adult") != "true") return "Confirm that you are 18 or older before entering this room.";
            Link old = links.FirstOrDefault(l => l.Id == id);
            if (old == null && links.Count + 1 >= PublicRooms.Capacity) return "This room is full (50/50).";
            // A member who comes back before its loss was noticed replaces the old link and loses the mic.
            if (old != null) { links.Remove(old); mic.Remove(id); old.Tcp.Close(); }
            Presence state; Enum.TryParse((string)hello.Attribute("presence"), out state);
            link.Id = id; link.Name = (string)hello.Attribute("name"); link.Presence = state; issued.Add(id);
            Write(link, new XElement("welcome", new XAttribute("id", id), new XAttribute("host", ParticipantId), new XAttribute("stereo", SupportsStereo48)));
            links.Add(link);
            return null;
        }
    }
    void Handle(Link link, XElement x) {
        switch (x.Name.LocalName) {
            case "text": Text(link.Id, link.Name, (string)x.Attribute("id"), x.Value, RoomTextFormat.Read(x)); break;
            case "take": if (moderation.Remaining(link.Id) <= 0 && mic.Take(link.Id)) Broadcast(); break;
            case "release": Guid token; if (Guid.TryParse((string)x.Attribute("token"), out token) && mic.Release(link.Id, token)) Broadcast(); break;
            case "profile": Presence state; Enum.TryParse((string)x.Attribute("presence"), out state); lock (gate) { link.Name = (string)x.Attribute("name"); link.Presence = state; } Broadcast(); break;
            case "typing": SetTyping(link.Id, (string)x.Attribute("on") == "true"); break;
            case "report": Reported(link.Id, (string)x.Attribute("target"), (string)x.Attribute("message"), (string)x.Attribute("reason")); break;
            case "leave": link.Tcp.Close(); break;
        }
    }
    /// <summary>
    /// Every text, the host's own too, passes the flood limits. /rules and /help get a private reply.
    /// </summary>
    bool Text(string authorId, string authorName, string id, string text, RoomTextFormat format) {
        if (text == "/rules" || text == "/help") { Tell(authorId, BotRules); return true; }
        ModerationResult result = moderation.CheckText(authorId, text);
        if (!result.Allowed) {
            // A pause also ends the member's mic turn.
            if (result.Restricted) { mic.Remove(authorId); Broadcast(); }
            if (authorId == ParticipantId) { var rejected = TextRejected; if (rejected != null) rejected(id, result.Notice); }
            else Write(Find(authorId), new XElement("rejected", new XAttribute("id", id), new XAttribute("reason", result.Notice)));
            return true;
        }
        var message = new RoomMessage { Id = id, AuthorId = authorId, Name = authorName, Text = text, Format = RoomTextFormat.Normalize(format) };
        var x = new XElement("message", new XAttribute("id", id), new XAttribute("author", authorId), new XAttribute("name", authorName ?? ""), text); message.Format.Write(x);
        bool wasTyping; Link[] all; lock (gate) { wasTyping = typing.Remove(authorId); all = links.ToArray(); }
        foreach (Link link in all) Write(link, x);
        if (wasTyping) Broadcast();
        var handler = Message; if (handler != null) handler(message);
        return true;
    }
    bool Relay(string authorId, byte kind, byte[] pcm) {
        if (pcm == null || pcm.Length == 0 || pcm.Length > (kind == Mono ? 1280 : 7680) || (kind != Mono && kind != Stereo) || mic.State.Owner != authorId) return false;
        Link[] others; lock (gate) others = links.Where(l => l.Id != authorId).ToArray();
        foreach (Link link in others) Write(link, kind, pcm);
        if (authorId != ParticipantId) { var handler = kind == Mono ? Audio : MusicAudio; if (handler != null) handler(pcm); }
        return true;
    }
    void SetTyping(string id, bool on) { bool changed; lock (gate) changed = on ? typing.Add(id) : typing.Remove(id); if (changed) Broadcast(); }
    void Reported(string reporterId, string targetId, string messageId, string reason) {
        RoomReport report;
        lock (gate) {
            Func<string, string> nameOf = id => id == ParticipantId ? name : links.Where(l => l.Id == id).Select(l => l.Name).FirstOrDefault() ?? id;
            report = new RoomReport { ReporterId = reporterId, ReporterName = nameOf(reporterId), TargetId = targetId, TargetName = nameOf(targetId), Reason = reason };
            reports.Add(report); if (reports.Count > 100) reports.RemoveAt(0);
            events.Add(new RoomModerationEvent { Action = "Report", TargetId = targetId, MessageId = messageId });
        }
        var handler = ReportReceived; if (handler != null) handler(report);
        if (reporterId != ParticipantId) Tell(reporterId, "Alratra Bot · Your report reached the LAN host.");
    }
    /// <summary>
    /// A private notice: raised as Error on the host, sent to a joiner.
    /// </summary>
    void Tell(string id, string text) {
        if (id != ParticipantId) { Write(Find(id), Notice(text)); return; }
        var handler = Error; if (handler != null) handler(text);
    }
    static XElement Notice(string text) { return new XElement("notice", text); }
    Link Find(string id) { lock (gate) return links.FirstOrDefault(l => l.Id == id); }
    /// <summary>
    /// Caller holds gate. What a broadcast carries that can change without a request.
    /// </summary>
    string Signature() {
        RoomMicState state = mic.State;
        return state.Owner + "|" + state.Token + "|" + state.Warning + "|" + string.Join(",", links.Where(l => moderation.Remaining(l.Id) > 0).Select(l => l.Id));
    }
    /// <summary>
    /// Sends every member the roster, the mic and its own pause, then raises Changed.
    /// </summary>
    void Broadcast() {
        var sends = new List<Tuple<Link, XElement>>();
        lock (gate) {
            lastState = Signature(); RoomMicState state = mic.State;
            var roster = Members.Select(m => new XElement("m", new XAttribute("id", m.Id), new XAttribute("name", m.Name ?? ""), new XAttribute("presence", m.Presence))).ToArray();
            var typers = typing.Select(id => new XElement("typing", new XAttribute("id", id))).ToArray();
            foreach (Link link in links) sends.Add(Tuple.Create(link, new XElement("state", new XAttribute("owner", state.Owner ?? ""), new XAttribute("token", state.Token), new XAttribute("remaining", state.Remaining),
                new XAttribute("unlimited", state.Unlimited), new XAttribute("restricted", moderation.Remaining(link.Id)), roster, typers)));
        }
        foreach (var send in sends) Write(send.Item1, send.Item2);
        var handler = Changed; if (handler != null) handler();
    }
    /// <summary>
    /// Sends the reason and stops sending; the member leaves the roster at once and closes its end.
    /// </summary>
    void End(Link link, string reason) {
        Write(link, new XElement("end", new XAttribute("reason", reason)));
        lock (gate) if (links.Remove(link)) { mic.Remove(link.Id); typing.Remove(link.Id); }
        try { link.Tcp.Client.Shutdown(SocketShutdown.Send); } catch { }
    }
    /// <summary>
    /// A lost member leaves the roster and frees the mic it held.
    /// </summary>
    void Drop(Link link) {
        bool was; lock (gate) { was = links.Remove(link); if (was) { mic.Remove(link.Id); typing.Remove(link.Id); } }
        link.Tcp.Close();
        if (was && !disposed) Broadcast();
    }
    void KeepAlive() {
        if (disposed) return;
        if (!Host) { if (Joined) Write(server, Control, new byte[0]); return; }
        Link[] all; lock (gate) all = links.ToArray();
        foreach (Link link in all) Write(link, Control, new byte[0]);
        Tick();
    }

    // Joiner side: connect, say hello, then read until the link drops; redial with the same id.
    void Run() {
        for (int failures = 0; !disposed && TerminalReason == null; ) {
            try {
                var tcp = new TcpClient(endpoint.AddressFamily);
                if (!tcp.ConnectAsync(endpoint.Address, endpoint.Port).Wait(5000)) { tcp.Close(); throw new IOException("timeout"); }
                tcp.NoDelay = true; tcp.ReceiveTimeout = 10000; tcp.SendTimeout = 5000;
                var link = new Link { Tcp = tcp, Ssl = new SslStream(tcp.GetStream(), false, (sender, cert, chain, errors) => cert != null && Pin(cert.GetRawCertData()) == pin) };
                server = link;
                if (disposed) { tcp.Close(); return; }
                link.Ssl.AuthenticateAsClient("velsavo-room", null, SslProtocols.Tls12, false);
                Write(link, new XElement("hello", new XAttribute("secret", secret), new XAttribute("id", ParticipantId ?? ""), new XAttribute("name", name ?? ""), new XAttribute("presence", presence), new XAttribute("adult", adult)));
                while (true) { byte kind; byte[] data = Read(link.Ssl, out kind); if (Receive(kind, data)) failures = 0; }
            }
            catch (AuthenticationException) { if (!disposed && TerminalReason == null) TerminalReason = "The LAN room host does not match this invitation."; }
            catch { }
            Link lost = server; if (lost != null) lost.Tcp.Close();
            bool was = Joined;
            lock (gate) { Joined = false; micState = new RoomMicState(); restricted = 0; members = new RoomMember[0]; typingIds = new string[0]; }
            if (disposed) return;
            if (was || TerminalReason != null) { var handler = Lost; if (handler != null) handler(); }
            if (TerminalReason != null) return;
            // Redials every 2 seconds, about half a minute in all, so the loss shows before the member is back.
            if (++failures > 15) { ReconnectExhausted = true; var changed = Changed; if (changed != null) changed(); return; }
            Thread.Sleep(2000);
        }
    }
    /// <summary>
    /// Returns true once this member is listed in the roster.
    /// </summary>
    bool Receive(byte kind, byte[] data) {
        if (kind != Control) { var audio = kind == Mono ? Audio : kind == Stereo ? MusicAudio : null; if (audio != null) audio(data); return false; }
        if (data.Length == 0) return false;
        XElement x = Parse(data);
        switch (x.Name.LocalName) {
            case "welcome": ParticipantId = (string)x.Attribute("id"); HostId = (string)x.Attribute("host"); SupportsStereo48 = (string)x.Attribute("stereo") == "true"; return false;
            case "state":
                lock (gate) {
                    string owner = (string)x.Attribute("owner");
                    micState = new RoomMicState { Owner = owner == "" ? null : owner, Token = Guid.Parse((string)x.Attribute("token")), Remaining = (double)x.Attribute("remaining"), Unlimited = (bool)x.Attribute("unlimited") };
                    restricted = (double)x.Attribute("restricted"); stateAge.Restart();
                    members = x.Elements("m").Select(m => { Presence state; Enum.TryParse((string)m.Attribute("presence"), out state); return new RoomMember { Id = (string)m.Attribute("id"), Name = (string)m.Attribute("name"), Presence = state }; }).ToArray();
                    typingIds = x.Elements("typing").Select(t => (string)t.Attribute("id")).ToArray();
                    Joined = members.Any(m => m.Id == ParticipantId);
                }
                var changed = Changed; if (changed != null) changed();
                return Joined;
            case "message": var message = Message; if (message != null) message(new RoomMessage { Id = (string)x.Attribute("id"), AuthorId = (string)x.Attribute("author"), Name = (string)x.Attribute("name"), Text = x.Value, Format = RoomTextFormat.Read(x) }); return false;
            case "rejected": var rejected = TextRejected; if (rejected != null) rejected((string)x.Attribute("id"), (string)x.Attribute("reason")); return false;
            case "notice": var error = Error; if (error != null) error(x.Value); return false;
            case "end": TerminalReason = (string)x.Attribute("reason"); throw new IOException(TerminalReason);
        }
        return false;
    }

    // Framing and keys.
    static byte[] Read(Stream stream, out byte kind) { byte[] head = Fill(stream, 3); kind = head[0]; return Fill(stream, head[1] << 8 | head[2]); }
    static byte[] Fill(Stream stream, int count) {
        var data = new byte[count];
        for (int at = 0; at < count; ) { int read = stream.Read(data, at, count - at); if (read <= 0) throw new EndOfStreamException(); at += read; }
        return data;
    }
    static XElement Parse(byte[] data) { return XElement.Parse(Encoding.UTF8.GetString(data)); }
    static bool Write(Link link, XElement x) { return Write(link, Control, Encoding.UTF8.GetBytes(x.ToString(SaveOptions.DisableFormatting))); }
    /// <summary>
    /// A failed write closes the link, so its reader notices the loss.
    /// </summary>
    static bool Write(Link link, byte kind, byte[] data) {
        if (link == null || link.Ssl == null || data.Length > 65535) return false;
        var frame = new byte[3 + data.Length]; frame[0] = kind; frame[1] = (byte)(data.Length >> 8); frame[2] = (byte)data.Length; Buffer.BlockCopy(data, 0, frame, 3, data.Length);
        lock (link.Writing) { try { link.Ssl.Write(frame); link.Ssl.Flush(); return true; } catch { link.Tcp.Close(); return false; } }
    }
    static string NewId() { return "lan-" + Guid.NewGuid().ToString("N").Substring(0, 12); }
    static string Base64Url(byte[] data) { return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    static string Key() { var data = new byte[32]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(data); return Base64Url(data); }
    static string Pin(byte[] certificate) { using (var hash = SHA256.Create()) return Base64Url(hash.ComputeHash(certificate)); }
    static bool Valid(string key) {
        try { return Convert.FromBase64String(key.Replace('-', '+').Replace('_', '/') + "=").Length == 32; } catch (FormatException) { return false; }
    }
    /// <summary>
    /// A self-signed RSA certificate written as DER by hand: CertificateRequest is not supported on
    /// Mono. The PKCS#12 round trip gives SslStream a key it can use on Windows as well. Mono writes a
    /// private parameter that begins with a zero byte with that zero, which its TLS then cannot load, so
    /// on Mono such a key is made again.
    /// </summary>
    static X509Certificate2 MakeCertificate() {
        var rsa = new RSACryptoServiceProvider(2048);
        for (RSAParameters p; Type.GetType("Mono.Runtime") != null && new[] { (p = rsa.ExportParameters(true)).D, p.DP, p.DQ, p.InverseQ }.Any(b => b[0] == 0); ) { rsa.Dispose(); rsa = new RSACryptoServiceProvider(2048); }
        using (rsa) {
            RSAParameters key = rsa.ExportParameters(false);
            byte[] algorithm = Der(0x30, new byte[] { 6, 9, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 1, 1, 11 }, new byte[] { 5, 0 });
            byte[] subject = Der(0x30, Der(0x31, Der(0x30, new byte[] { 6, 3, 0x55, 4, 3 }, Der(0x0c, Encoding.UTF8.GetBytes("VelsaVo LAN room")))));
            Func<DateTime, byte[]> time = t => Der(0x17, Encoding.ASCII.GetBytes(t.ToString("yyMMddHHmmss") + "Z"));
            byte[] publicKey = Der(0x30, Der(0x30, new byte[] { 6, 9, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 1, 1, 1 }, new byte[] { 5, 0 }), Der(3, new byte[] { 0 }, Der(0x30, Integer(key.Modulus), Integer(key.Exponent))));
            var serial = new byte[8]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(serial); serial[0] &= 0x7f;
            byte[] body = Der(0x30, Der(0xa0, Integer(new byte[] { 2 })), Integer(serial), algorithm, subject, Der(0x30, time(DateTime.UtcNow.AddDays(-1)), time(DateTime.UtcNow.AddYears(1))), subject, publicKey);
            byte[] der = Der(0x30, body, algorithm, Der(3, new byte[] { 0 }, rsa.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
            string password = Key();
            using (var plain = new X509Certificate2(der)) using (X509Certificate2 withKey = plain.CopyWithPrivateKey(rsa))
                return new X509Certificate2(withKey.Export(X509ContentType.Pfx, password), password);
        }
    }
    static byte[] Der(byte tag, params byte[][] parts) {
        byte[] body = parts.SelectMany(p => p).ToArray();
        byte[] length = body.Length < 128 ? new[] { (byte)body.Length } : body.Length < 256 ? new byte[] { 0x81, (byte)body.Length } : new byte[] { 0x82, (byte)(body.Length >> 8), (byte)body.Length };
        return new[] { tag }.Concat(length).Concat(body).ToArray();
    }
    static byte[] Integer(byte[] value) { return Der(2, value[0] >= 0x80 ? new byte[] { 0 }.Concat(value).ToArray() : value); }
}
}
