using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using RalriVo;
using Xunit;

public class LanVoiceTests
{
    // Collects a link's events from its receiving thread; Next waits at most 8 s, as the window's QA does.
    sealed class Probe
    {
        public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
        public readonly BlockingCollection<Tuple<byte, byte[]>> Frames = new BlockingCollection<Tuple<byte, byte[]>>();
        public Probe(LanVoice link)
        {
            link.Ready += resume => Events.Add(resume ? "resumed" : "ready");
            link.Lost += () => Events.Add("lost");
            // Only the fact of an error is recorded, not its message.
            link.Error += message => Events.Add("error");
            link.Received += (kind, data) => Frames.Add(Tuple.Create(kind, data));
        }
        public string Next(int milliseconds = 8000)
        {
            string item;
            return Events.TryTake(out item, milliseconds) ? item : "timeout";
        }
        public Tuple<byte, byte[]> Frame()
        {
            Tuple<byte, byte[]> item;
            Assert.True(Frames.TryTake(out item, 8000), "no frame");
            return item;
        }
    }

    [Fact]
    public void CallPairsAcceptsCarriesAudioAndMuteReconnectsAndEnds()
    {
        using (LanVoice host = LanVoice.Listen(IPAddress.Loopback))
        using (LanVoice joiner = LanVoice.Join(host.Invitation))
        {
            Assert.True(host.Host);
            Assert.False(joiner.Host);
            Assert.True(host.Invitation.Length <= 220);
            // Before Start and pairing, Send refuses even an empty frame.
            Assert.False(host.Send(1, new byte[0]));
            var hostSide = new Probe(host);
            var joinerSide = new Probe(joiner);
            host.Start(); joiner.Start();
            Assert.Equal("ready", hostSide.Next());
            Assert.Equal("ready", joinerSide.Next());

            Assert.True(host.Send(1, new byte[0]));
            Assert.Equal(1, joinerSide.Frame().Item1);
            // 1280 bytes is the largest payload accepted; 1281 is refused below.
            byte[] pcm = Enumerable.Range(0, 1280).Select(i => (byte)(i * 7)).ToArray();
            Assert.True(joiner.Send(2, pcm));
            var audio = hostSide.Frame();
            Assert.Equal(2, audio.Item1);
            Assert.Equal(pcm, audio.Item2);
            Assert.False(joiner.Send(2, new byte[1281]));
            Assert.True(joiner.Send(3, new byte[] { 1 }));
            Assert.Equal(new byte[] { 1 }, hostSide.Frame().Item2);

            // A drop is seen on both sides; the joiner redials and both resume the answered call.
            host.BreakForTest();
            Assert.Equal("lost", hostSide.Next());
            Assert.Equal("lost", joinerSide.Next());
            Assert.Equal("resumed", hostSide.Next());
            Assert.Equal("resumed", joinerSide.Next());
            Assert.True(host.Send(2, pcm));
            Assert.Equal(pcm, joinerSide.Frame().Item2);

            joiner.End();
            // Ending one side delivers a kind 4 frame to the other.
            Assert.Equal(4, hostSide.Frame().Item1);
            Assert.False(joiner.Send(2, pcm));
            joiner.Dispose();
            host.End();
            // Once both sides have ended, nothing redials: no event comes within 1.5 s.
            Assert.Equal("timeout", hostSide.Next(1500));
        }
    }

    [Fact]
    public void WrongSecretIsRefusedByBothSides()
    {
        using (LanVoice host = LanVoice.Listen(IPAddress.Loopback))
        {
            string[] parts = host.Invitation.Split(' ');
            // The first character carries six whole bits of the secret, so a change always alters it.
            parts[2] = (parts[2][0] == 'A' ? "B" : "A") + parts[2].Substring(1);
            using (LanVoice joiner = LanVoice.Join(string.Join(" ", parts)))
            {
                var hostSide = new Probe(host);
                var joinerSide = new Probe(joiner);
                host.Start(); joiner.Start();
                Assert.Equal("error", hostSide.Next());
                Assert.Equal("error", joinerSide.Next());
                // After a refused pairing, Send stays refused.
                Assert.False(joiner.Send(2, new byte[2]));
            }
        }
    }

    [Fact]
    public void MalformedInvitationThrowsArgumentExceptionForTheUser()
    {
        using (LanVoice host = LanVoice.Listen(IPAddress.Loopback))
        {
            string[] parts = host.Invitation.Split(' ');
            // Cases: empty, one field, an extra field, a wrong first field, a shortened secret, a
            // character outside the secret's alphabet, a host name instead of an address, and a
            // port above 65535.
            foreach (string bad in new[] {
                "", "hello", host.Invitation + " extra",
                "OTHER " + parts[1] + " " + parts[2],
                parts[0] + " " + parts[1] + " " + parts[2].Substring(4),
                parts[0] + " " + parts[1] + " " + parts[2].Replace(parts[2][5], '*'),
                parts[0] + " localhost:" + parts[1].Split(':')[1] + " " + parts[2],
                parts[0] + " " + parts[1].Split(':')[0] + ":70000 " + parts[2] })
            {
                var error = Assert.Throws<ArgumentException>(() => LanVoice.Join(bad));
                // The message must name the invitation so that the user knows what to fix.
                Assert.Contains("invitation", error.Message);
            }
        }
    }

    [Fact]
    public void LoopbackIsNotPrivateAndEndingAnUnpairedLinkIsSafe()
    {
        // Loopback counts as not private for both IPv4 and IPv6.
        Assert.False(LanVoice.Private(IPAddress.Loopback));
        Assert.False(LanVoice.Private(IPAddress.IPv6Loopback));
        LanVoice host = LanVoice.Listen(IPAddress.Loopback);
        host.Start();
        // End may be called twice and followed by Dispose, and an idle link may be disposed twice,
        // without throwing.
        host.End(); host.End(); host.Dispose();
        LanVoice idle = LanVoice.Listen(IPAddress.Loopback);
        idle.Dispose(); idle.Dispose();
    }

    [Fact]
    public void PlaybackQueueTakesWholeSamplesUpToFourFramesInOrder()
    {
        var queue = new VoicePlaybackQueue();
        // Empty, over 1280 bytes, and an odd length (not whole 16-bit samples) are each refused.
        Assert.False(queue.Add(new byte[0]));
        Assert.False(queue.Add(new byte[1281]));
        Assert.False(queue.Add(new byte[3]));
        byte[] first = new byte[1280]; first[0] = 1;
        Assert.True(queue.Add(first));
        // Changing the array after Add must not reach the queue: head reads 1, not 9.
        first[0] = 9;
        for (int i = 0; i < 3; i++) Assert.True(queue.Add(new byte[1280]));
        // Four 1280-byte frames fill the queue (5120 bytes), so even 2 more bytes are refused.
        Assert.False(queue.Add(new byte[2]));
        Assert.Equal(5120, queue.PendingBytes);
        int writes = 0; byte head = 0;
        // Pump stops at the first false, and the refused frame stays queued: 5120 - 1280 = 3840.
        queue.Pump(frame => { if (writes++ == 0) { head = frame[0]; return true; } return false; });
        Assert.Equal(1, head);
        Assert.Equal(3840, queue.PendingBytes);
        Assert.False(new VoicePlaybackQueue(true).Add(new byte[6]));
    }

    [Fact]
    public void ListenGainPassesUnityAndSoftLimitsBoost()
    {
        var gain = new VoiceListenGain();
        // Little-endian 16-bit samples: 0x4000 is +16384 and 0xC000 is -16384, half of full scale
        // each way.
        byte[] half = { 0x00, 0x40, 0x00, 0xC0 };
        byte[] same = gain.Process(half);
        Assert.Equal(half, same);
        // Process returns a new array even at 100 percent.
        Assert.NotSame(half, same);
        gain.Percent = 50;
        // At 50 percent: 0x2000 is +8192 and 0xE000 is -8192.
        Assert.Equal(new byte[] { 0x00, 0x20, 0x00, 0xE0 }, gain.Process(half));
        gain.Percent = 200;
        // Full-scale samples (0x7FFF and 0x8000) at 200 percent come out at about 0.94 to 0.95 of
        // full scale, not clipped at the limit.
        byte[] loud = gain.Process(new byte[] { 0xFF, 0x7F, 0x00, 0x80 });
        short up = (short)(loud[0] | loud[1] << 8), down = (short)(loud[2] | loud[3] << 8);
        Assert.InRange(up / 32768.0, 0.94, 0.951);
        Assert.InRange(down / 32768.0, -0.951, -0.94);
        // 200 is the highest accepted percent.
        Assert.Throws<ArgumentOutOfRangeException>(() => gain.Percent = 201);
        Assert.Throws<ArgumentException>(() => gain.Process(new byte[3]));
    }

    [Fact]
    public void CaptureOrderRetriesTheSlotThatRefused()
    {
        var order = new VoiceCaptureOrder(3);
        var seen = new System.Collections.Generic.List<int>();
        // The first drain takes slot 0 and stops at slot 1, which refuses. The second drain starts
        // again at 1, then goes on through 2 and wraps to 0.
        order.Drain(slot => { seen.Add(slot); return slot != 1; });
        order.Drain(slot => { seen.Add(slot); return true; });
        Assert.Equal(new[] { 0, 1, 1, 2, 0 }, seen);
    }
}
