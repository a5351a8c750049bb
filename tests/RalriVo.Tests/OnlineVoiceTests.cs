using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using RalriVo;
using Xunit;

public class OnlineVoiceTests
{
    /// <summary>
    /// Deserializes with the data contract alone, so each asserted field proves that the JSON key
    /// it is bound to matches the frame's spelling.
    /// </summary>
    static OnlineVoiceState Read(string json)
    {
        using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            return (OnlineVoiceState)new DataContractJsonSerializer(typeof(OnlineVoiceState)).ReadObject(stream);
    }

    [Fact]
    public void VoiceStateFrameFillsTheMicQueueFields()
    {
        var state = Read("{\"type\":\"state\",\"owner\":\"Friend_02\",\"name\":\"Friend\",\"turn\":\"0f8fad5b-d9cb-469f-a165-70867728950e\"," +
            "\"music\":true,\"queue\":[\"Review_01\",\"Friend_03\"],\"position\":1,\"upNext\":true,\"acceptSeconds\":15," +
            "\"remaining\":-1,\"reconnecting\":true,\"graceSeconds\":20}");
        Assert.Equal("state", state.Type);
        Assert.Equal("Friend_02", state.Owner);
        Assert.Equal("Friend", state.Name);
        Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", state.Turn);
        Assert.True(state.Music);
        Assert.Equal(new[] { "Review_01", "Friend_03" }, state.Queue);
        Assert.Equal(1, state.Position);
        Assert.True(state.UpNext);
        Assert.Equal(15, state.AcceptSeconds);
        // Remaining may be negative, and -1 must come through unchanged rather than being clamped.
        Assert.Equal(-1, state.Remaining);
        Assert.True(state.Reconnecting);
        Assert.Equal(20, state.GraceSeconds);
    }

    [Fact]
    public void VoicePacketsAre40msApartButNeverLessThan20msAhead()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // No previous packet (DateTime.MinValue) schedules the next one a full 40 ms from now.
        Assert.Equal(now.AddMilliseconds(40), OnlineVoice.NextAudioDeadline(DateTime.MinValue, now));
        // The last packet was 10 ms ago, so last + 40 gives now + 30.
        Assert.Equal(now.AddMilliseconds(30), OnlineVoice.NextAudioDeadline(now.AddMilliseconds(-10), now));
        // The last packet was 100 ms ago, so last + 40 would be now - 60; the deadline is raised
        // to the 20 ms floor.
        Assert.Equal(now.AddMilliseconds(20), OnlineVoice.NextAudioDeadline(now.AddMilliseconds(-100), now));
    }
}
