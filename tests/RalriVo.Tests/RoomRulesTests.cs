using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RalriVo;
using Xunit;

// The room rules the demo and LAN rooms rest on, without network.
public class RoomRulesTests
{
    [Fact]
    public void MicTurnsHaveOneOwnerWarnAtTenSecondsAndExpireAtNinety()
    {
        double now = 0; var mic = new RoomMic(() => now);
        Assert.True(mic.Take("a"));
        Assert.False(mic.Take("b"));
        // The token names this particular turn; after a release and a retake, the old token can no
        // longer release.
        Guid first = mic.State.Token;
        Assert.True(mic.Allows("a", first));
        Assert.False(mic.Release("b", first));
        Assert.True(mic.Release("a", first));
        Assert.True(mic.Take("a"));
        Assert.False(mic.Release("a", first));
        // Turns last 90 s: the warning starts at 80 s with 10 s remaining, and the owner is
        // cleared at 90 s.
        now = 79; Assert.False(mic.State.Warning);
        now = 80; Assert.True(mic.State.Warning); Assert.Equal(10, mic.State.Remaining);
        now = 90; Assert.Null(mic.State.Owner);
        Assert.True(mic.Take("b"));
        mic.Remove("b");
        Assert.Null(mic.State.Owner);
        // True removes the time limit: the owner is kept at 10000 s with no warning.
        var unlimited = new RoomMic(() => now, true);
        unlimited.Take("a"); now = 10000;
        Assert.Equal("a", unlimited.State.Owner);
        Assert.False(unlimited.State.Warning);
    }

    [Fact]
    public void FloodingIsWarnedThenPausedForFiveMinutes()
    {
        double now = 0; var rules = new RoomModeration(() => now);
        // Eight texts in the window pass. The ninth only warns, and the tenth starts the 300 s
        // pause.
        for (int i = 0; i < 8; i++) Assert.True(rules.CheckText("a", "line " + i).Allowed);
        ModerationResult warned = rules.CheckText("a", "line 8");
        Assert.False(warned.Allowed); Assert.False(warned.Restricted);
        Assert.False(rules.CheckText("a", "line 9").Allowed);
        Assert.Equal(300, rules.Remaining("a"));
        // The pause runs from 0 to 300, so 299 is still restricted and 300 is allowed again.
        now = 299; Assert.True(rules.CheckText("a", "still").Restricted);
        now = 300; Assert.True(rules.CheckText("a", "back").Allowed);
        // Repeats: "Hi " and "hi" are the same text; the fourth copy within 20 seconds trips it.
        for (int i = 0; i < 3; i++) Assert.True(rules.CheckText("b", i == 0 ? "Hi " : "hi").Allowed);
        Assert.False(rules.CheckText("b", "HI").Allowed);
        // The copies were sent at 300, so 321 is more than 20 s later and the count starts over.
        now = 321; Assert.True(rules.CheckText("b", "hi").Allowed);
    }

    [Fact]
    public void HostWarnPauseLiftAndBanKeepTheirRules()
    {
        double now = 0; var rules = new RoomModeration(() => now);
        // After a host warning, the first flood goes straight to a pause instead of another
        // warning.
        rules.Warn("a");
        for (int i = 0; i < 8; i++) rules.CheckText("a", "line " + i);
        Assert.True(rules.CheckText("a", "line 8").Restricted);
        rules.Lift("a");
        Assert.Equal(0, rules.Remaining("a"));
        Assert.True(rules.CheckText("a", "after lift").Allowed);
        rules.Restrict("b"); Assert.Equal(300, rules.Remaining("b"));
        // Lift ends pauses only; a ban stays.
        rules.Ban("c"); rules.Lift("c");
        Assert.True(rules.Banned("c"));
        Assert.Equal("You are banned from this LAN session.", rules.CheckText("c", "hello").Notice);
    }

    [Fact]
    public void DemoRoomsNeedAdultConfirmationRespectCapacityAndMoveTheUser()
    {
        var rooms = new DemoRoomService("Ann_1", "Ann", Presence.Online);
        // Join returns a notice on refusal and null on success. Here it is refused without
        // confirmation, and no room is entered.
        Assert.NotNull(rooms.Join("unfiltered", false));
        Assert.Null(rooms.CurrentRoomId);
        Assert.Null(rooms.Join("unfiltered", true));
        int before = rooms.Snapshot("general").Members.Length;
        Assert.Null(rooms.Join("general", false));
        Assert.Equal(before + 1, rooms.Snapshot("general").Members.Length);
        Assert.DoesNotContain(rooms.Snapshot("unfiltered").Members, m => m.Id == "Ann_1");
        rooms.UpdateSelf("Annie", Presence.Away);
        Assert.Contains(rooms.Snapshot("general").Members, m => m.Id == "Ann_1" && m.Name == "Annie" && m.Presence == Presence.Away);
        // Fifty members fill the music room. The failed join leaves the user in general.
        rooms.SetDemoCount("music", 50);
        Assert.Contains("full", rooms.Join("music", false));
        Assert.Equal("general", rooms.CurrentRoomId);
        Assert.Throws<ArgumentException>(() => rooms.SetDemoCount("general", 3));
        rooms.Leave();
        Assert.Null(rooms.CurrentRoomId);
        Assert.Equal(before, rooms.Snapshot("general").Members.Length);
        Assert.Throws<ArgumentException>(() => PublicRooms.Find("nowhere"));
    }

    /// <summary>
    /// Each test gets its own temporary folder, so runs never share files.
    /// </summary>
    static string Folder() => Path.Combine(Path.GetTempPath(), "ralrivo-rooms-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void RoomStoreKeepsDraftAndPeopleButNoMessages()
    {
        string folder = Folder();
        try
        {
            var store = new RoomStore(folder, "Ann_1");
            var log = new RoomLog { RoomId = "general", Draft = "half a thought", People = { new RoomMember { Id = "Linh_07", Name = "Linh" } } };
            store.Save(log);
            store.Append(log, new RoomMessage { AuthorId = "Ann_1", Name = "Ann", Text = "sent" });
            // Appending a sent message clears the draft.
            Assert.Equal("", log.Draft);
            log.Draft = "next draft"; store.Save(log);
            RoomLog loaded = store.Load("general");
            Assert.Equal("next draft", loaded.Draft);
            Assert.Equal("Linh", loaded.People.Single().Name);
            // Messages are never written; only the draft and people are reloaded.
            Assert.Empty(loaded.Messages);
            // Storage is per user, so another user sees an empty draft for the same room.
            Assert.Equal("", new RoomStore(folder, "Bob_2").Load("general").Draft);
            // Drafts are capped at 2000 characters.
            Assert.Throws<ArgumentException>(() => store.Save(new RoomLog { RoomId = "general", Draft = new string('x', 2001) }));
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Fact]
    public void CorruptRoomFileIsRefusedAndNotOverwritten()
    {
        string folder = Folder();
        try
        {
            var store = new RoomStore(folder, "Ann_1");
            string path = store.PathFor("general");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4, 5 });
            Assert.ThrowsAny<Exception>(() => store.Load("general"));
            // A corrupt file also blocks Save, so it is kept rather than replaced.
            Assert.ThrowsAny<Exception>(() => store.Save(new RoomLog { RoomId = "general", Draft = "new" }));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(path));
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Fact]
    public void StereoJitterBufferPrimesCapsAndReprimesAfterUnderrun()
    {
        var buffer = new StereoJitterBuffer();
        var played = new List<byte[]>();
        Func<byte[], bool> write = pcm => { played.Add(pcm); return true; };
        // Stereo frames must be exactly 7680 bytes; 7681 is rejected.
        Assert.False(buffer.Add(new byte[7681], 0));
        Assert.False(buffer.Add(new byte[6], 0));
        Assert.True(buffer.Add(new byte[7680], 1.00));
        // The first frame is held for priming: not played 50 ms after arrival, played by 80 ms.
        buffer.Pump(1.05, write); Assert.Empty(played);
        buffer.Pump(1.08, write); Assert.Single(played);
        buffer.CheckUnderrun(false); Assert.Equal(0, buffer.Underruns);
        buffer.CheckUnderrun(true); Assert.Equal(1, buffer.Underruns);
        for (int i = 0; i < 9; i++) buffer.Add(new byte[4], 2);
        // Nine frames against a cap of eight: one is dropped.
        Assert.Equal(8, buffer.Count); Assert.Equal(1, buffer.Drops);
        // A failed write keeps the frames queued for the next pump.
        buffer.Pump(2, pcm => false); Assert.Equal(8, buffer.Count);
        buffer.Pump(2, write); Assert.Equal(9, played.Count);
        // Mono mode accepts only 1280-byte frames.
        Assert.True(new StereoJitterBuffer(false).Add(new byte[1280], 0));
        Assert.False(new StereoJitterBuffer(false).Add(new byte[1282], 0));
    }

    [Fact]
    public void ServerNoticeCountsMinutesOnTheServerClock()
    {
        Func<string, string, bool, string, string> Text = ServerNotice.Text;
        DateTime server = DateTime.UtcNow.AddMinutes(10);
        string Iso(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ssZ");
        // 90 s ahead on the server clock shows 2 minutes, so partial minutes count up. The local
        // clock is ten minutes behind and must be ignored.
        Assert.Matches(@"· \w+ 2 ", Text("Update", Iso(server.AddSeconds(90)), false, Iso(server)));
        // A time already past shows 0 rather than a negative count.
        Assert.Matches(@"· \w+ 0 ", Text(null, Iso(server.AddMinutes(-5)), false, Iso(server)));
        // An empty time returns the text unchanged.
        Assert.Equal("Update", Text("Update", "", false, Iso(server)));
        Assert.EndsWith("\nBack at six", Text("Back at six", Iso(server), true, Iso(server)));
    }

    [Fact]
    public void MentionsMatchWholeNamesAndQuotedNamesWithSpaces()
    {
        Assert.Equal("@Ann", RoomMentions.Token("Ann"));
        Assert.Equal("@\"Mai Linh\"", RoomMentions.Token("Mai Linh"));
        Assert.True(RoomMentions.Contains("hi @ann!", "Ann"));
        // Mentions match whole names only: @Anna is not @Ann, and x@Ann inside a word does not
        // count.
        Assert.False(RoomMentions.Contains("hi @Anna", "Ann"));
        Assert.False(RoomMentions.Contains("mail x@Ann", "Ann"));
        Assert.True(RoomMentions.Contains("ping @\"Mai Linh\" please", "Mai Linh"));
        // A name with a space matches both quoted and unquoted.
        Assert.True(RoomMentions.Contains("ping @Mai Linh", "Mai Linh"));
        Assert.False(RoomMentions.Contains("@Ann", " "));
    }
}
