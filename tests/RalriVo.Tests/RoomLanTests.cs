using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using RalriVo;
using Xunit;

// The LAN room over loopback: a real TLS host and joiners in this process.
public class RoomLanTests
{
    /// <summary>
    /// Polls every 20 ms for up to 15 s, then asserts once more. A condition that turns true right
    /// at the deadline still passes, and a failure names the awaited step.
    /// </summary>
    static void Wait(Func<bool> condition, string what)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(20);
        Assert.True(condition(), what);
    }

    static RoomLan Host(Func<double> clock = null, string room = "general") =>
        RoomLan.Create(IPAddress.Loopback, room, "Host", true, clock, false);

    static RoomLan Paired(RoomLan host, string name = "Guest")
    {
        var peer = RoomLan.Join(host.Invitation, name, false);
        // Waits until both sides report the same roster size and the guest sees the host, so later
        // asserts do not race the join.
        Wait(() => peer.Joined && host.Members.Length == peer.Members.Length && peer.Members.Any(m => m.Id == host.ParticipantId), "pairing");
        return peer;
    }

    [Fact]
    public void JoinedMembersShareTheRosterAndTexts()
    {
        var host = Host();
        try
        {
            // The invitation must stay within 300 characters.
            Assert.True(host.Invitation.Length <= 300);
            using (var peer = Paired(host))
            {
                Assert.Equal("general", peer.RoomId);
                Assert.Equal(new[] { "Guest", "Host" }, host.Members.Select(m => m.Name).OrderBy(n => n));
                Assert.Equal(host.ParticipantId, peer.HostId);
                var atHost = new ConcurrentQueue<RoomMessage>(); var atPeer = new ConcurrentQueue<RoomMessage>();
                host.Message += atHost.Enqueue; peer.Message += atPeer.Enqueue;
                Assert.True(peer.SendText("m1", "hello host", new RoomTextFormat { Color = "Blue" }));
                Wait(() => atHost.Any(m => m.Id == "m1" && m.Text == "hello host" && m.AuthorId == peer.ParticipantId && m.Format.Color == "Blue"), "text to host");
                Assert.True(host.SendText("m2", "hello guest"));
                Wait(() => atPeer.Any(m => m.Id == "m2" && m.Name == "Host"), "text to guest");
                // The /rules reply comes back privately through Error and must never be broadcast
                // to the host.
                string reply = null; peer.Error += text => reply = text;
                Assert.True(peer.SendText("m3", "/rules"));
                Wait(() => reply != null && reply.StartsWith("Alratra Bot"), "private /rules reply");
                Assert.DoesNotContain(atHost, m => m.Id == "m3");
                Assert.True(peer.SendTyping(true));
                Wait(() => host.Typing.Contains(peer.ParticipantId), "typing signal");
                peer.SendText("m4", "done typing");
                // Sending a text clears the sender's typing flag without an explicit
                // SendTyping(false).
                Wait(() => host.Typing.Length == 0, "a sent text ends typing");
                host.UpdateProfile("Moderator", Presence.Away);
                Wait(() => peer.Members.Any(m => m.Id == host.ParticipantId && m.Name == "Moderator" && m.Presence == Presence.Away), "profile update");
            }
            // Disposing the guest must remove it from the host's roster.
            Wait(() => host.Members.Length == 1, "leave");
        }
        finally { host.Dispose(); host.Dispose(); }
    }

    [Fact]
    public void QuickTextsPastTheFloodLimitAreRefusedWithANotice()
    {
        // The clock stays at 0, so every text falls in one flood window.
        double clock = 0; var host = Host(() => clock);
        try
        {
            using (var peer = Paired(host))
            {
                string hostRefused = null, peerRefused = null;
                host.TextRejected += (id, reason) => hostRefused = id + " " + reason;
                peer.TextRejected += (id, reason) => peerRefused = id + " " + reason;
                // As in the room window's check: the host had sent one text, then seven more pass
                // and the eighth of them is refused; its own texts count too.
                host.SendText("h", "welcome");
                for (int i = 0; i < 7; i++) host.SendText("h" + i, "line " + i);
                Assert.Null(hostRefused);
                host.SendText("h7", "line 7");
                Assert.StartsWith("h7 Please slow down", hostRefused);
                // The guest has no earlier text, so its ninth text, p8, is the first one refused.
                for (int i = 0; i < 9; i++) peer.SendText("p" + i, "guest line " + i);
                Wait(() => peerRefused != null, "refusal reaches the guest");
                Assert.StartsWith("p8 Please slow down", peerRefused);
            }
        }
        finally { host.Dispose(); }
    }

    [Fact]
    public void MicTurnsAreTakenReleasedAndExpireOnTheHostClock()
    {
        double clock = 0; var host = Host(() => clock);
        try
        {
            using (var peer = Paired(host))
            {
                Assert.True(peer.TakeMic());
                Wait(() => host.Mic.Owner == peer.ParticipantId && peer.Mic.Owner == peer.ParticipantId, "remote take");
                Assert.False(host.TakeMic());
                Assert.True(peer.ReleaseMic());
                Wait(() => host.Mic.Owner == null && peer.Mic.Owner == null, "remote release");
                Assert.True(host.TakeMic());
                // Turns last 90 s, so at 80 s 10 s remain and the warning is due. Tick is what
                // pushes the new state to the guest.
                clock = 80; host.Tick();
                Wait(() => peer.Mic.Owner == host.ParticipantId && peer.Mic.Warning, "warning in the last 10 seconds");
                // The turn expires at 90 s on the host clock, and Tick is needed for the expiry to
                // reach the guest.
                clock = 90; host.Tick();
                Wait(() => peer.Mic.Owner == null, "expiry reaches the guest");
                Assert.Null(host.Mic.Owner);
            }
        }
        finally { host.Dispose(); }
    }

    [Fact]
    public void AudioIsRelayedOnlyFromTheMicOwner()
    {
        var host = Host();
        try
        {
            using (var peer = Paired(host))
            {
                var atHost = new ConcurrentQueue<byte[]>(); var atPeer = new ConcurrentQueue<byte[]>(); var musicAtHost = new ConcurrentQueue<byte[]>();
                host.Audio += atHost.Enqueue; host.MusicAudio += musicAtHost.Enqueue; peer.Audio += atPeer.Enqueue;
                // Frame sizes are 1280 bytes for mono and 7680 for stereo, the same sizes the
                // jitter buffer accepts.
                byte[] mono = Enumerable.Range(0, 1280).Select(i => (byte)i).ToArray(), stereo = Enumerable.Range(0, 7680).Select(i => (byte)(i * 7)).ToArray();
                Assert.True(host.TakeMic());
                Assert.True(host.SendAudio(mono));
                Wait(() => atPeer.Count == 1, "owner audio reaches the guest");
                Assert.Equal(mono, atPeer.Single());
                // Sent while the host owns the mic, so both must be dropped. The later single
                // stereo frame and the empty host queue check this.
                peer.SendAudio(mono); peer.SendMusicAudio(stereo);
                Assert.True(host.ReleaseMic());
                Assert.True(peer.TakeMic());
                Wait(() => host.Mic.Owner == peer.ParticipantId, "guest turn");
                // The host has given up the turn, so its own audio is refused.
                Assert.False(host.SendAudio(mono));
                Assert.True(peer.SendMusicAudio(stereo));
                Wait(() => musicAtHost.Count == 1, "guest stereo reaches the host");
                Assert.Equal(stereo, musicAtHost.Single());
                Assert.Empty(atHost);
            }
        }
        finally { host.Dispose(); }
    }

    [Fact]
    public void ReportsReachTheHostAndModerationReachesTheMember()
    {
        var host = Host();
        try
        {
            var peer = Paired(host);
            using (peer)
            {
                RoomReport received = null; host.ReportReceived += report => received = report;
                string notice = null; peer.Error += text => notice = text;
                Assert.True(peer.ReportUser(host.ParticipantId, "Spam / flooding"));
                Wait(() => received != null && notice != null, "report and acknowledgement");
                Assert.Equal("Guest", received.ReporterName);
                Assert.Equal("Host", received.TargetName);
                Assert.True(peer.ReportMessage("msg-1", host.ParticipantId, "Harassment"));
                Wait(() => host.ModerationEvents.Any(e => e.Action == "Report" && e.MessageId == "msg-1"), "message report");
                // Both the user report and the message report are kept.
                Assert.Equal(2, host.Reports.Length);

                Assert.True(host.Moderate(peer.ParticipantId, "Restrict"));
                // A restriction lasts 300 s; the 290 s bound leaves room for time spent in
                // transit.
                Wait(() => !peer.CanSend && peer.RestrictedSeconds > 290, "pause reaches the member");
                Assert.True(host.Moderate(peer.ParticipantId, "Lift restriction"));
                Wait(() => peer.CanSend, "lift");

                bool lost = false; peer.Lost += () => lost = true;
                string id = peer.ParticipantId;
                Assert.True(host.Moderate(id, "Ban"));
                Wait(() => lost && peer.TerminalReason != null && !peer.Joined, "ban ends the member's session");
                Assert.Contains("Banned", peer.TerminalReason);
                Assert.Single(host.Members);
                // Moderating a member who is banned and gone returns false.
                Assert.False(host.Moderate(id, "Warn"));
                using (var again = RoomLan.Join(host.Invitation, "Guest", false))
                {
                    Wait(() => again.TerminalReason != null && !again.Joined, "a rejoin after the ban refused");
                    // The ban outlives the session: a fresh join is refused with the ban notice.
                    Assert.Equal("You are banned from this LAN session.", again.TerminalReason);
                }
            }
        }
        finally { host.Dispose(); }
    }

    [Fact]
    public void BadInvitationsAndUnconfirmedAdultsAreRefused()
    {
        // An invitation that cannot be parsed throws at Join instead of failing on the network.
        Assert.Throws<ArgumentException>(() => RoomLan.Join("VELSAVO-ROOM1 general 127.0.0.1:1 nonsense", "Guest", false));
        var host = Host(room: "unfiltered");
        try
        {
            string[] parts = host.Invitation.Split(' ');
            string pin = parts[3], secret = parts[4];
            // Putting the pin in the secret slot keeps the invitation well formed but gives a
            // wrong secret.
            parts[4] = pin;
            using (var forged = RoomLan.Join(string.Join(" ", parts), "Guest", true))
                Wait(() => forged.TerminalReason != null && !forged.Joined, "wrong secret refused");
            // Now the pin is wrong, so the host's certificate must fail the pin check.
            parts[3] = secret; parts[4] = secret;
            using (var otherHost = RoomLan.Join(string.Join(" ", parts), "Guest", true))
                Wait(() => otherHost.TerminalReason != null && otherHost.TerminalReason.Contains("does not match"), "certificate pin checked");
            // The unfiltered room refuses a join without adult confirmation.
            using (var minor = RoomLan.Join(host.Invitation, "Guest", false))
                Wait(() => minor.TerminalReason != null && minor.TerminalReason.Contains("18"), "18+ needs confirmation");
            // None of the refused joins may appear in the roster.
            Assert.Single(host.Members);
        }
        finally { host.Dispose(); }
    }

    [Fact]
    public void ReconnectKeepsTheParticipantIdAndFreesTheMic()
    {
        var host = Host();
        try
        {
            using (var peer = Paired(host))
            {
                string id = peer.ParticipantId; bool lost = false; peer.Lost += () => lost = true;
                peer.TakeMic();
                Wait(() => host.Mic.Owner == id, "mic before the break");
                // After the break the guest reconnects on its own, keeps its participant id and
                // loses the mic turn.
                peer.BreakForTest();
                Wait(() => lost, "loss noticed");
                Wait(() => peer.Joined && host.Members.Length == 2, "reconnect");
                Assert.Equal(id, peer.ParticipantId);
                Assert.Null(host.Mic.Owner);
                Assert.Null(peer.TerminalReason);
            }
        }
        finally { host.Dispose(); }
    }
}
