/*
 * Runs a one-to-one voice call between two PCs on a private LAN in its own small WPF window, plus
 * a read-only message viewer and a shortcut to the Windows Sound panel. LanVoiceWindow pairs
 * through a LanVoice link made by Create (listen and show an invitation) or Join (use a pasted
 * one). Link events are posted to the window's dispatcher and dropped once that link has been
 * replaced. Incoming audio frames go into a small queue, and a 20 ms DispatcherTimer plays them,
 * sends captured microphone frames and enforces timeouts. Refresh recomputes button state, and
 * Publish raises StatusChanged only when the visible status actually changes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RalriVo
{
 /// <summary>
 /// Only one call window exists at a time: the constructor refuses to run beside an unfinished call
 /// or a room LAN session, and Dispose clears Active. Audio frames are queued straight from the
 /// Received handler without the dispatcher, so the flag it reads is volatile and the queue
 /// concurrent.
 /// </summary>
 public sealed class LanVoiceWindow : IDisposable
 {
  public static LanVoiceWindow Active { get; private set; }
  public bool Finished { get { return closed; } }
  public event Action StatusChanged;
  public bool CanMute { get { return !closed && connected && accepted; } }
  public bool IsMuted { get { return muted; } }
  public string Summary
  {
   get
   {
    // Before the call is accepted, or after closing, the summary just mirrors the status text.
    if (closed || !connected || !accepted) return state.Text;
    // connectedAt is set on the first acceptance and kept across reconnects, so 75 s formats as
    // "01:15" and 3700 s as "01:01:40"; only Fail clears it.
    TimeSpan elapsed = DateTime.UtcNow - (connectedAt ?? DateTime.UtcNow);
    return "LAN · Connected · " + elapsed.ToString(elapsed.TotalHours >= 1 ? "hh\\:mm\\:ss" : "mm\\:ss") +
     (muted ? " · Muted" : capture == null ? " · mic off" : "") + (remoteMuted ? " · peer muted" : "");
   }
  }
  void Publish()
  {
   // Summary carries mm:ss, so while connected the key changes about once a second and the 20 ms
   // ticks publish at most that often.
   string key = Summary + "|" + CanMute + "|" + closed + "|" + muted;
   if (key == lastStatusKey) return;
   lastStatusKey = key;
   // Copying the delegate first keeps an unsubscribe between the null check and the call from
   // leaving it null.
   Action handler = StatusChanged;
   if (handler != null) handler();
  }
  /// <summary>
  /// Muting stops microphone capture but leaves playback running; unmuting does not reopen the
  /// microphone, so Start audio is needed again. The one-byte message becomes remoteMuted in the
  /// peer's Received handler.
  /// </summary>
  public void ToggleMute()
  {
   if (!CanMute) return;
   muted = !muted;
   if (muted) StopCapture();
   if (link != null) link.Send(3, new byte[] { (byte)(muted ? 1 : 0) });
   Refresh();
  }
  /// <summary>
  /// Returns the button so callers that must later toggle its visibility, enabled state or label
  /// can keep it.
  /// </summary>
  Button Add(StackPanel panel, string label, Action action)
  {
   var button = new Button { Content = label, Margin = new Thickness(0, 6, 0, 0) };
   button.Click += (s, e) => action();
   panel.Children.Add(button); return button;
  }
  readonly Window window;
  readonly StackPanel setup;
  readonly TextBlock state, notice;
  readonly TextBox invitation;
  readonly ComboBox addresses;
  readonly Button accept, start, mute;
  /// <summary>
  /// Drives Tick; it is started only in Show and stopped in Dispose.
  /// </summary>
  readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
  /// <summary>
  /// Frames received while audio is on, capped at four in the Received handler so a slow UI drops
  /// audio instead of building delay.
  /// </summary>
  readonly ConcurrentQueue<byte[]> incoming = new ConcurrentQueue<byte[]>();
  LanVoice link;
  VoiceAudio playback;
  VoiceDsp capture;
  /// <summary>
  /// connected follows the link (set by Ready, cleared by Disconnect); accepted marks an answered
  /// or resumed call; pairedOnce records that Ready fired, which changes the host's timeout rule.
  /// </summary>
  bool connected, accepted, muted, remoteMuted, closed, pairedOnce;
  volatile bool audioEnabled;
  /// <summary>
  /// changed times the pairing and reconnect timeouts, lastFrame the microphone silence check,
  /// lastPlayback the playback keep-alive.
  /// </summary>
  DateTime changed = DateTime.UtcNow, lastFrame, lastPlayback;
  DateTime? connectedAt;
  string lastStatusKey;
  public LanVoiceWindow(Window parent, string name)
  {
   if (RoomWindow.ActiveLanRoom != null) throw new InvalidOperationException("End the room LAN session before starting a private voice call.");
   if (Active != null && !Active.Finished) throw new InvalidOperationException("End your current LAN call first.");
   Active = this;
   // Shares the owner's resource dictionary, so the "Bg" and "Ink" brushes come from the parent
   // window.
   window = new Window { Owner = parent, Title = "VelsaVo Beta — Voice · LAN test", Width = 360, Height = 560, MinWidth = 340, MinHeight = 280, WindowStartupLocation = WindowStartupLocation.CenterOwner, Resources = parent.Resources, Background = (Brush)parent.Resources["Bg"], Foreground = (Brush)parent.Resources["Ink"], FontFamily = parent.FontFamily, FontSize = 14 };
   var panel = new StackPanel { Margin = new Thickness(18) };
   panel.Children.Add(new TextBlock { Text = Locale.T("Voice call"), FontSize = 21, FontWeight = FontWeights.SemiBold });
   panel.Children.Add(new TextBlock { Text = "LAN test · paired device", FontSize = 12 });
   state = new TextBlock { Text = "Ready to pair", Margin = new Thickness(0, 10, 0, 8), TextWrapping = TextWrapping.Wrap };
   panel.Children.Add(state);
   setup = new StackPanel(); panel.Children.Add(setup);
   addresses = new ComboBox { Margin = new Thickness(0, 4, 0, 4) };
   // Offers only IPv4 addresses on interfaces that are up, accepted by LanVoice.Private, not
   // loopback and deduplicated; with none, nothing is selected and Create reports that a network
   // is needed.
   foreach (IPAddress ip in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
    .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
    .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork && LanVoice.Private(ip) && !IPAddress.IsLoopback(ip)).Distinct())
     addresses.Items.Add(ip.ToString());
   if (addresses.Items.Count > 0) addresses.SelectedIndex = 0;
   setup.Children.Add(addresses); Add(setup, "Create invitation", () => Create());
   invitation = new TextBox { MaxLength = 220, Height = 48, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), ToolTip = Locale.T("Paste the invitation from the other PC") };
   // Only the hosting side has an invitation to copy; if the clipboard cannot be set, the user is
   // told to copy manually.
   setup.Children.Add(invitation); Add(setup, "Copy invitation", () => { if (link != null && link.Host) { try { Clipboard.SetText(link.Invitation); notice.Text = "Copied. Share only with the person you want to call."; } catch { notice.Text = "Clipboard unavailable. Select and copy the invitation manually."; } } });
   Add(setup, "Join invitation", () => Join());
   // Only the host can answer, and only once sending message type 1 succeeds; the joining side
   // reaches Connected through its own type 1 handler.
   accept = Add(panel, "Accept call", () => { if (link != null && connected && link.Host && link.Send(1, new byte[0])) Connected(); });
   start = Add(panel, "Start audio", () => StartAudio());
   mute = Add(panel, "Mute", () => ToggleMute());
   Add(panel, "End call", () => End("Call ended"));
   notice = new TextBlock { Text = "Two PCs on the same Wi-Fi/LAN. No recording. Microphone stays off until Start audio.", FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
   panel.Children.Add(notice);
   window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
   // Closing the window any way runs Dispose; the initial Refresh sets button states before Show.
   window.Closed += (s, e) => Dispose(); timer.Tick += (s, e) => Tick(); Refresh();
  }
  /// <summary>
  /// Ignored while a link exists; any failure, including having no address, disposes the partial
  /// link and shows the message.
  /// </summary>
  void Create()
  {
   if (link != null) return;
   try
   {
    if (addresses.SelectedItem == null) throw new InvalidOperationException("Connect to Wi-Fi/LAN first.");
    link = LanVoice.Listen(IPAddress.Parse((string)addresses.SelectedItem)); invitation.Text = link.Invitation; Attach();
    state.Text = Locale.T("Waiting for paired PC");
    notice.Text = "Copy the invitation to the other PC. If Windows asks, allow access on Private networks only.";
   }
   catch (Exception ex) { Reset(ex.Message); }
  }
  /// <summary>
  /// ArgumentException messages are shown as they are; any other failure gets a generic message.
  /// </summary>
  void Join()
  {
   if (link != null) return;
   try { link = LanVoice.Join(invitation.Text); Attach(); state.Text = Locale.T("Calling paired PC…"); }
   catch (Exception ex) { Reset(ex is ArgumentException ? ex.Message : "Unable to start LAN call."); }
  }
  /// <summary>
  /// Forgets the link but leaves the call flags alone; it is used only before a link has connected.
  /// </summary>
  void Reset(string message) { if (link != null) link.Dispose(); link = null; notice.Text = message; }
  void Ui(Action action)
  {
   // An action that runs after the window closed is skipped.
   window.Dispatcher.BeginInvoke(new Action(() => { if (!closed) action(); }));
  }
  /// <summary>
  /// Ends the call but keeps the window open with the setup panel shown for a new invitation. link
  /// is cleared before End so events from the old link fail Attach's check, and the invitation text
  /// is left as it was.
  /// </summary>
  void Fail(string reason)
  {
   StopAudio(); LanVoice old = link; link = null; connected = accepted = pairedOnce = remoteMuted = false; connectedAt = null;
   if (old != null) old.End();
   setup.Visibility = Visibility.Visible; window.Height = 560;
   state.Text = reason;
   notice.Text = "The previous invitation is no longer active. Create a new invitation, or paste a new one from the other PC.";
   Refresh();
  }
  /// <summary>
  /// Each posted handler compares link with the link captured here when it runs, so late events
  /// from an ended or replaced link do nothing. Handlers are wired before Start so no early event
  /// is missed.
  /// </summary>
  void Attach()
  {
   LanVoice attached = link;
   Action<Action> post = (Action action) => Ui(delegate { if (link == attached) action(); });
   // With resume true the call counts as already accepted and audio stays off until Start audio;
   // otherwise the host sees an incoming call and the joiner sees ringing. Setup collapses and the
   // window shrinks to 330.
   link.Ready += (resume) => post(delegate { connected = true; pairedOnce = true; changed = DateTime.UtcNow; accepted = resume; setup.Visibility = Visibility.Collapsed; window.Height = 330; if (resume) { state.Text = "Connected · audio paused"; notice.Text = "Connection restored. Choose Start audio to resume."; } else state.Text = link.Host ? "Incoming LAN call" : "Ringing…"; Refresh(); });
   link.Lost += () => post(delegate { Disconnect(); });
   link.Error += (message) => post(delegate { if (!connected) notice.Text = message + " Check both PCs, Wi-Fi and Private-network firewall access."; });
   link.Received += (type, data) =>
   {
    // Type 2 frames skip the dispatcher: they are queued only for the current link, while audio is
    // on and fewer than four are waiting; all other types are posted to the UI.
    if (type == 2) { if (link == attached && audioEnabled && incoming.Count < 4) incoming.Enqueue(data); return; }
    post(delegate
    {
     if (type == 1) Connected();
     else if (type == 3) { remoteMuted = data.Length == 1 && data[0] == 1; Refresh(); }
     else if (type == 4) End("Other PC ended the call");
    });
   };
   // Resetting changed makes the pairing timeout count from the link's start.
   changed = DateTime.UtcNow; link.Start();
  }
  void Connected()
  {
   // connectedAt is kept if already set, so a reconnect keeps the call duration.
   accepted = true; changed = DateTime.UtcNow; if (connectedAt == null) connectedAt = changed; state.Text = "Connected · audio off";
   notice.Text = "Choose Start audio to use your microphone and speakers. Noise reduction and echo cancellation enabled.";
   Refresh();
  }
  void StartAudio()
  {
   // Does nothing unless the call is live, unmuted and the microphone closed. Playback is reused
   // if open; capture is always new.
   if (!connected || !accepted || muted || capture != null) return;
   try
   {
    if (playback == null) playback = new VoiceAudio(false);
    // Starting lastFrame now gives the microphone three seconds to deliver its first frame.
    playback.KeepAlive(); capture = new VoiceDsp(true); audioEnabled = true; lastFrame = lastPlayback = DateTime.UtcNow;
    notice.Text = "Audio on · noise reduction + echo cancellation · no recording";
   }
   catch (Exception ex) { StopAudio(); notice.Text = "Audio unavailable (" + ex.GetType().Name + "). Check Windows microphone access and default input/output devices; then retry."; }
   Refresh();
  }
  void StopCapture()
  {
   if (capture != null) { capture.Dispose(); capture = null; }
  }
  void StopAudio()
  {
   // audioEnabled is cleared first so the Received handler stops queueing while the queue is
   // emptied.
   audioEnabled = false; StopCapture();
   if (playback != null) { playback.Dispose(); playback = null; }
   byte[] old; while (incoming.TryDequeue(out old)) {}
  }
  void Tick()
  {
   if (closed) return;
   // The joiner fails after 60 s unanswered; the host only once a peer has connected, so a host
   // still waiting (pairedOnce false) keeps its invitation indefinitely, while 61 s unanswered
   // after Ready fails.
   if (link != null && !accepted && (!link.Host || pairedOnce) && (DateTime.UtcNow - changed).TotalSeconds > 60) { Fail("Pairing / answer timed out"); return; }
   // After acceptance, losing the link for over 30 s fails the call; shorter gaps stay in the
   // reconnecting state.
   if (link != null && accepted && !connected && (DateTime.UtcNow - changed).TotalSeconds > 30) { Fail("Connection lost"); return; }
   try
   {
    if (playback != null)
    {
     playback.Pump(); byte[] pcm;
     // Frames left from before a disconnect are dropped rather than played late.
     while (incoming.TryDequeue(out pcm)) { if (connected && accepted) { playback.Play(pcm); lastPlayback = DateTime.UtcNow; } }
     // After 40 ms with no frame played, KeepAlive is called and the clock restarts.
     if ((DateTime.UtcNow - lastPlayback).TotalMilliseconds >= 40) { playback.KeepAlive(); lastPlayback = DateTime.UtcNow; }
    }
    if (capture != null)
    {
     // Every polled frame resets the silence clock, even when muted or disconnected and nothing is
     // sent.
     capture.Poll(pcm => { lastFrame = DateTime.UtcNow; if (connected && accepted && !muted) link.Send(2, pcm); });
     // More than three seconds without a microphone frame shuts audio down and asks for a retry.
     if ((DateTime.UtcNow - lastFrame).TotalSeconds > 3) { StopAudio(); notice.Text = "No microphone audio received. Check the default devices and choose Start audio to retry."; }
    }
    Refresh();
   }
   catch { StopAudio(); notice.Text = "Audio device stopped. Check the default devices and choose Start audio to retry."; Refresh(); }
  }
  void Refresh()
  {
   // Accept shows only on the host while connected and not yet accepted.
   accept.Visibility = link != null && link.Host && connected && !accepted ? Visibility.Visible : Visibility.Collapsed;
   start.IsEnabled = connected && accepted && !muted && capture == null; start.Content = muted ? "Unmute first" : (capture == null ? "Start audio" : "Audio active");
   mute.IsEnabled = connected && accepted; mute.Content = muted ? "Unmute" : "Mute";
   // Sets connectedAt if still missing, so the call duration is always defined while connected.
   if (connected && accepted) { if (connectedAt == null) connectedAt = DateTime.UtcNow; state.Text = "Connected" + (muted ? " · Muted" : (capture == null ? " · microphone off" : " · audio on")) + (remoteMuted ? " · peer muted" : ""); }
   Publish();
  }
  /// <summary>
  /// The timer runs only while shown; Publish announces the starting status.
  /// </summary>
  public void Show() { window.Show(); timer.Start(); Publish(); }
  public void Activate()
  {
   if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
   window.Activate();
  }
  public void Disconnect()
  {
   // Repeat calls do nothing; accepted and muted survive so a reconnect restores the call, but
   // audio must be restarted by hand.
   if (!connected) return;
   connected = false; changed = DateTime.UtcNow;
   StopAudio(); state.Text = "Reconnecting · audio off"; Refresh();
  }
  public void Restore() {}
  /// <summary>
  /// The reason stays in the status text, which Summary returns once closed, so it becomes the last
  /// published status.
  /// </summary>
  public void End(string reason) { if (closed) return; state.Text = reason; Dispose(); }
  public void Dispose()
  {
   // closed is set first, so repeat calls, the Closed event raised by window.Close and pending Ui
   // actions all do nothing. Publish runs last so listeners see Finished as true.
   if (closed) return; closed = true; timer.Stop(); StopAudio(); if (link != null) link.End(); window.Close(); if (Active == this) Active = null;
   Publish();
  }
  /// <summary>
  /// Drives the window through scripted states on loopback links, saves PNG snapshots to folder,
  /// throws on the first wrong state, calls check with stage names, then writes a PASS file.
  /// </summary>
  public void Qa(string folder, Action<string> check = null)
  {
   Show();
   if (start.IsEnabled || accept.IsVisible || capture != null || playback != null) throw new Exception("LAN audio consent UI failed");
   Render(folder, "voice-lan-setup.png");
   link = LanVoice.Listen(IPAddress.Loopback); invitation.Text = link.Invitation; Attach();
   string waiting = invitation.Text;
   // Three minutes old with pairedOnce false: a waiting host must not time out.
   changed = DateTime.UtcNow.AddMinutes(-3);
   Tick();
   if (closed || !window.IsVisible || link == null || invitation.Text != waiting) throw new Exception("Waiting invitation expired before the other PC joined");
   Render(folder, "voice-lan-waiting-preserved.png");
   // Paired but unanswered for 61 s must fail and show the timeout while keeping the invitation
   // text.
   pairedOnce = true; connected = true; changed = DateTime.UtcNow.AddSeconds(-61); Tick();
   if (closed || !window.IsVisible || link != null || invitation.Text != waiting || !state.Text.Contains("timed out")) throw new Exception("Answer timeout vanished instead of displaying retry state");
   Render(folder, "voice-lan-timeout-visible.png");
   // Accepted but disconnected for 31 s must fail as a lost connection.
   link = LanVoice.Listen(IPAddress.Loopback); Attach(); accepted = true; connected = false;
   changed = DateTime.UtcNow.AddSeconds(-31); Tick();
   if (closed || !window.IsVisible || link != null || !state.Text.Contains("Connection lost")) throw new Exception("Reconnect timeout vanished instead of displaying retry state");
   accepted = connected = pairedOnce = false;
   link = LanVoice.Listen(IPAddress.Loopback); Attach();
   // A second link joins over loopback, so pairing uses real sockets.
   LanVoice remote = LanVoice.Join(link.Invitation);
   try
   {
    remote.Start(); Wait(() => connected, "LAN UI pairing");
    if (start.IsEnabled || capture != null) throw new Exception("Audio started before acceptance");
    Render(folder, "voice-lan-ringing.png");
    accept.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    if (!accepted || !start.IsEnabled || capture != null || playback != null) throw new Exception("LAN accept/consent failed");
    if (check != null) check("connected"); Render(folder, "voice-lan-connected.png");
    mute.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    if (!muted || start.IsEnabled) throw new Exception("LAN mute failed");
    if (check != null) check("muted");
    remote.Send(3, new byte[] { 1 }); Wait(() => remoteMuted, "Remote mute UI");
    // After the break the link must reconnect by itself, and mute and consent must survive it.
    link.BreakForTest(); Wait(() => !connected, "Disconnect UI");
    if (start.IsEnabled) throw new Exception("Audio enabled while disconnected");
    if (check != null) check("reconnecting"); Render(folder, "voice-lan-reconnecting.png");
    Wait(() => connected, "Reconnect UI");
    if (!muted || start.IsEnabled || capture != null) throw new Exception("Reconnect mute/consent failed");
    remote.End(); Wait(() => closed, "Remote end UI");
    if (check != null) check("ended");
   }
   finally { if (remote != null) remote.Dispose(); }
   if (Active != null || window.IsVisible) throw new Exception("LAN window cleanup failed");
   File.WriteAllText(Path.Combine(folder, "voice-lan-ui-checks.txt"), "PASS waiting invitation stays active beyond 60 seconds, answer/reconnect timeout remains visible with retry guidance and preserved invitation text, one compact window, actual socket pairing, ringing, accept, audio remains off until explicit Start, local/remote mute, disconnect/reconnect preserves mute and audio consent, remote end and close cleanup. No microphone or playback opened.\n");
  }
  /// <summary>
  /// Pumps the dispatcher through a nested frame every 20 ms so posted link events run while
  /// waiting, for up to 8 s.
  /// </summary>
  void Wait(Func<bool> condition, string label)
  {
   DateTime deadline = DateTime.UtcNow.AddSeconds(8);
   while (!condition() && DateTime.UtcNow < deadline)
   {
    DispatcherFrame frame = new DispatcherFrame();
    window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
    Dispatcher.PushFrame(frame); Thread.Sleep(20);
   }
   if (!condition()) throw new Exception(label + " timed out");
  }
  void Render(string folder, string name)
  {
   // Window height less 40, so a 330 window gives a 290-pixel image.
   double height = window.Height - 40;
   FrameworkElement content = (FrameworkElement)window.Content;
   window.Content = null;
   // Content is moved into a fixed 344-wide border, and the window's text settings are reapplied
   // because they no longer inherit from the window; it renders at 96 DPI and is moved back
   // afterwards.
   Border snapshot = new Border { Child = content, Resources = window.Resources, Background = (Brush)window.Resources["Bg"], Width = 344, Height = height };
   TextElement.SetForeground(snapshot, (Brush)window.Resources["Ink"]);
   TextElement.SetFontFamily(snapshot, window.FontFamily);
   TextElement.SetFontSize(snapshot, window.FontSize);
   snapshot.Measure(new Size(344, height));
   snapshot.Arrange(new Rect(0, 0, 344, height));
   snapshot.UpdateLayout();
   RenderTargetBitmap bitmap = new RenderTargetBitmap(344, (int)height, 96, 96, PixelFormats.Pbgra32);
   bitmap.Render(snapshot);
   PngBitmapEncoder png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(bitmap));
   using (FileStream file = File.Create(Path.Combine(folder, name))) png.Save(file);
   snapshot.Child = null;
   window.Content = content;
  }
 }
 internal static class MessageView
 {
  internal static RichTextBox Create(string text, RoomTextFormat style, Brush foreground)
  {
   TextBlock source = EmojiPicker.Message(text);
   Paragraph paragraph = new Paragraph { Margin = new Thickness(0) };
   // An inline can have only one parent, so each is removed from the TextBlock before being added
   // to the paragraph.
   while (source.Inlines.FirstInline != null) { var inline = source.Inlines.FirstInline; source.Inlines.Remove(inline); paragraph.Inlines.Add(inline); }
   FlowDocument document = new FlowDocument(paragraph) { PagePadding = new Thickness(0) };
   RichTextBox block = new RichTextBox {
    Document = document, IsReadOnly = true, IsReadOnlyCaretVisible = false, BorderThickness = new Thickness(0),
    Padding = new Thickness(0), Margin = new Thickness(0), Background = Brushes.Transparent, FontFamily = new FontFamily(style.Font),
    FontSize = style.Size, Foreground = foreground, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, IsTabStop = false
   };
   // Copying uses SelectedText; if setting the clipboard succeeds the default copy is cancelled,
   // otherwise the text goes into the copy's data object. An empty selection keeps the default
   // copy.
   DataObject.AddCopyingHandler(block, (s, e) => { string selected = SelectedText(block); if (selected.Length > 0) { try { Clipboard.SetText(selected); e.CancelCommand(); } catch { e.DataObject.SetData(DataFormats.UnicodeText, selected); } } });
   return block;
  }
//  If a custom hyperlink spans multiple formatted runs, the TextPointer API can
  // enumerate those run boundaries separately. Reconstruct the exact text that Chromium
  // would copy: preserve emoji labels, but do not synthesize a break inside one word.
  internal static string SelectedText(RichTextBox block)
  {
   System.Text.StringBuilder text = new System.Text.StringBuilder();
   TextPointer position = block.Selection.Start, end = block.Selection.End;
   // Walks from selection start to end, gathering text runs and the tags of embedded elements.
   while (position != null && position.CompareTo(end) < 0)
   {
    TextPointerContext context = position.GetPointerContext(LogicalDirection.Forward);
    if (context == TextPointerContext.Text)
    {
     string run = position.GetTextInRun(LogicalDirection.Forward);
     // Clips the run at the selection end: "hello" with the end three positions ahead gives "hel".
     int count = Math.Min(run.Length, position.GetOffsetToPosition(end));
     if (count > 0) text.Append(run.Substring(0, count));
     // Moving at least one position keeps the loop advancing when nothing was taken.
     position = position.GetPositionAtOffset(Math.Max(1, count));
    }
    else
    {
     // Embedded elements add their string Tag; element starts and ends add nothing, so no breaks
     // appear between runs.
     if (context == TextPointerContext.EmbeddedElement)
     {
      FrameworkElement element = position.GetAdjacentElement(LogicalDirection.Forward) as FrameworkElement;
      if (element != null && element.Tag is string) text.Append((string)element.Tag);
     }
     position = position.GetNextContextPosition(LogicalDirection.Forward);
    }
   }
   return text.ToString();
  }
 }
 // Windows owns device selection by default. No privileged command is involved: it opens the
 // standard Sound control panel for microphone/speaker privacy, level or adapter diagnosis.
 public static class WindowsAudioSettings
 {
  public static void Open()
  {
   // Builds control.exe's path from the system folder instead of relying on a PATH search.
   Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "control.exe"), "mmsys.cpl") { UseShellExecute = true });
  }
 }
}
