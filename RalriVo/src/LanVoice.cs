using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace RalriVo
{
 // The private two-PC call link. The host listens on an ephemeral port of the chosen address; the
 // invitation carries that address and port plus a random 32-byte secret. Both sides prove the
 // secret with an HMAC over each other's random challenge, so a connection without the invitation
 // is refused. It does not verify account identity, and the audio itself is not encrypted.
 // Frames are [kind][length, 2 bytes big-endian][payload of at most 1280 bytes]: 0 keep-alive,
 // 1 host accepts, 2 audio (16 kHz mono PCM), 3 mute flag, 4 peer ended.
 public sealed class LanVoice : IDisposable
 {
  const string Prefix = "VELSAVO-LAN1";
  const int MaxPayload = 1280;
  public event Action<bool> Ready;
  public event Action Lost;
  public event Action<string> Error;
  public event Action<byte, byte[]> Received;
  public string Invitation { get; private set; }
  public bool Host { get; private set; }
  readonly IPEndPoint peer;
  readonly byte[] key;
  readonly object writing = new object();
  TcpListener listener;
  volatile TcpClient client;
  volatile NetworkStream stream;
  Timer keepAlive;
  // accepted remembers that kind 1 was sent (host) or received (joiner), so a reconnect of an
  // answered call raises Ready(true).
  volatile bool stopped, accepted;
  LanVoice(bool host, IPEndPoint endpoint, byte[] secret, string text) { Host = host; peer = endpoint; key = secret; Invitation = text; }
  /// <summary>
  /// Private IPv4 ranges (10/8, 172.16/12, 192.168/16) and link-local 169.254/16. Loopback is not
  /// private.
  /// </summary>
  public static bool Private(IPAddress ip)
  {
   if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return false;
   byte[] b = ip.GetAddressBytes();
   return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
  }
  public static LanVoice Listen(IPAddress local)
  {
   var listener = new TcpListener(local, 0); listener.Start();
   byte[] secret = new byte[32]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(secret);
   var endpoint = (IPEndPoint)listener.LocalEndpoint;
   string text = Prefix + " " + endpoint.Address + ":" + endpoint.Port + " " + Convert.ToBase64String(secret).TrimEnd('=').Replace('+', '-').Replace('/', '_');
   return new LanVoice(true, endpoint, secret, text) { listener = listener };
  }
  /// <summary>
  /// Reads "VELSAVO-LAN1 address:port secret". The address must be private (or loopback on this
  /// PC); anything else throws ArgumentException with a message for the user.
  /// </summary>
  public static LanVoice Join(string invitation)
  {
   string[] parts = (invitation ?? "").Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
   IPAddress ip = null; int port = 0, colon = parts.Length == 3 ? parts[1].LastIndexOf(':') : -1; byte[] secret = null;
   if (colon > 0 && parts[0] == Prefix && IPAddress.TryParse(parts[1].Substring(0, colon), out ip) && int.TryParse(parts[1].Substring(colon + 1), out port))
   {
    string text = parts[2].Replace('-', '+').Replace('_', '/');
    try { secret = Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4)); } catch (FormatException) {}
   }
   if (secret == null || secret.Length != 32 || port < 1 || port > 65535 || !(Private(ip) || IPAddress.IsLoopback(ip)))
    throw new ArgumentException("This is not a valid LAN invitation. Copy the whole invitation from the other PC.");
   return new LanVoice(false, new IPEndPoint(ip, port), secret, invitation.Trim());
  }
  public void Start()
  {
   if (stopped || keepAlive != null) return;
   // A keep-alive every second lets a silent call still notice a loss through the 5-second read
   // timeout.
   keepAlive = new Timer(s => Send(0, new byte[0]), null, 1000, 1000);
   new Thread(Run) { IsBackground = true, Name = "RalriVo LAN voice" }.Start();
  }
  void Run()
  {
   // The host keeps listening after a loss and the joiner redials every second, until End or
   // Dispose.
   while (!stopped)
   {
    TcpClient connection = null;
    try
    {
     if (Host) connection = listener.AcceptTcpClient();
     else { connection = new TcpClient(AddressFamily.InterNetwork); if (!connection.ConnectAsync(peer.Address, peer.Port).Wait(5000)) throw new SocketException((int)SocketError.TimedOut); }
    }
    catch (Exception)
    {
     if (connection != null) connection.Close();
     if (stopped) return;
     if (!Host) { Raise("Could not reach the other PC."); Thread.Sleep(1000); }
     continue;
    }
    client = connection;
    if (stopped) { connection.Close(); return; }
    bool paired = false, ended = false;
    try
    {
     connection.NoDelay = true; connection.ReceiveTimeout = connection.SendTimeout = 5000;
     NetworkStream channel = connection.GetStream();
     if (!Prove(channel)) { Raise(Host ? "A connection without this invitation was refused." : "The other PC did not accept this invitation."); }
     else
     {
      stream = channel; paired = true;
      Action<bool> ready = Ready; if (ready != null) ready(accepted);
      byte[] head = new byte[3];
      while (Read(channel, head))
      {
       int length = head[1] << 8 | head[2];
       if (length > MaxPayload) break;
       byte[] data = new byte[length];
       if (!Read(channel, data)) break;
       if (head[0] == 0) continue;
       if (head[0] == 1) accepted = true;
       Action<byte, byte[]> received = Received; if (received != null) received(head[0], data);
       // The peer ended the call: the link stops here without Lost or a redial.
       if (head[0] == 4) { ended = true; break; }
      }
     }
    }
    catch (Exception) {}
    stream = null; connection.Close();
    if (stopped || ended) return;
    if (paired) { Action lost = Lost; if (lost != null) lost(); }
    if (!Host) Thread.Sleep(1000);
   }
  }
  bool Prove(NetworkStream channel)
  {
   byte[] mine = new byte[16], theirs = new byte[16], proof = new byte[32];
   using (var random = RandomNumberGenerator.Create()) random.GetBytes(mine);
   channel.Write(mine, 0, mine.Length);
   if (!Read(channel, theirs)) return false;
   byte[] own = Proof(Host, theirs, mine);
   channel.Write(own, 0, own.Length);
   if (!Read(channel, proof)) return false;
   // Each side signs the challenge it received under its own role, so a proof cannot be sent back.
   byte[] expected = Proof(!Host, mine, theirs); int diff = 0;
   for (int i = 0; i < expected.Length; i++) diff |= expected[i] ^ proof[i];
   return diff == 0;
  }
  byte[] Proof(bool host, byte[] challenge, byte[] nonce)
  {
   byte[] message = new byte[1 + challenge.Length + nonce.Length];
   message[0] = (byte)(host ? 1 : 2); challenge.CopyTo(message, 1); nonce.CopyTo(message, 1 + challenge.Length);
   using (var hmac = new HMACSHA256(key)) return hmac.ComputeHash(message);
  }
  static bool Read(NetworkStream channel, byte[] buffer)
  {
   for (int read = 0, n; read < buffer.Length; read += n) { n = channel.Read(buffer, read, buffer.Length - read); if (n <= 0) return false; }
   return true;
  }
  void Raise(string message) { Action<string> error = Error; if (error != null) error(message); }
  /// <summary>
  /// False when no paired link is live or the write fails.
  /// </summary>
  public bool Send(byte kind, byte[] data)
  {
   NetworkStream channel = stream;
   if (channel == null || data == null || data.Length > MaxPayload) return false;
   byte[] frame = new byte[3 + data.Length];
   frame[0] = kind; frame[1] = (byte)(data.Length >> 8); frame[2] = (byte)data.Length; data.CopyTo(frame, 3);
   try { lock (writing) channel.Write(frame, 0, frame.Length); }
   catch (Exception) { return false; }
   if (kind == 1) accepted = true;
   return true;
  }
  /// <summary>
  /// Tells the peer (kind 4), then closes. The socket is only half-closed here; the receiving
  /// thread closes it once the peer has read the end and hung up, or after the read timeout.
  /// </summary>
  public void End()
  {
   if (stopped) return;
   bool told = Send(4, new byte[0]);
   Stop();
   TcpClient connection = client;
   if (connection == null) return;
   try { if (told) connection.Client.Shutdown(SocketShutdown.Send); else connection.Close(); } catch (Exception) {}
  }
  void Stop()
  {
   stopped = true;
   if (keepAlive != null) keepAlive.Dispose();
   if (listener != null) listener.Stop();
  }
  public void Dispose()
  {
   if (stopped) return;
   Stop();
   TcpClient connection = client; if (connection != null) connection.Close();
  }
  /// <summary>
  /// Drops the current connection as a network fault would, so the reconnect path can be tested.
  /// </summary>
  public void BreakForTest()
  {
   TcpClient connection = client; if (connection != null) connection.Close();
  }
 }
}
