using System;
using RalriVo;
using Xunit;

public class RoomWindowRulesTests
{
    static RoomMicState Turn(string owner, Guid token, double remaining) =>
        new RoomMicState { Owner = owner, Token = token, Remaining = remaining };

    [Fact]
    public void WarningSoundPlaysOncePerOwnTurnInTheLastTenSeconds()
    {
        var signal = new RoomWarningSignal();
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        Assert.False(signal.ShouldPlay(Turn("me", first, 10.5), "me", true));
        // Exactly 10 seconds is inside the window; 10.5 was not.
        Assert.True(signal.ShouldPlay(Turn("me", first, 10), "me", true));
        // This token already warned, so later ticks stay silent.
        Assert.False(signal.ShouldPlay(Turn("me", first, 4), "me", true));
        // A new token is a new turn and warns again.
        Assert.True(signal.ShouldPlay(Turn("me", second, 9), "me", true));
    }

    [Fact]
    public void WarningSoundStaysSilentForOthersEndedTurnsAndWhenOff()
    {
        var signal = new RoomWarningSignal();
        Guid turn = Guid.NewGuid();
        Assert.False(signal.ShouldPlay(Turn("other", turn, 5), "me", true));
        Assert.False(signal.ShouldPlay(Turn("me", turn, 0), "me", true));
        // An empty token, or a default state with no user, is never a turn.
        Assert.False(signal.ShouldPlay(Turn("me", Guid.Empty, 5), "me", true));
        Assert.False(signal.ShouldPlay(new RoomMicState(), null, true));
        // Switched off it does not use up the turn: switched on again it still warns once.
        Assert.False(signal.ShouldPlay(Turn("me", turn, 5), "me", false));
        Assert.True(signal.ShouldPlay(Turn("me", turn, 5), "me", true));
    }

    [Theory]
    [InlineData(true, true, false, false, true, true)]
    [InlineData(false, true, false, false, true, false)]
    [InlineData(true, false, false, false, true, false)]
    [InlineData(true, true, true, false, true, false)]
    [InlineData(true, true, false, true, true, false)]
    [InlineData(true, true, false, false, false, false)]
    public void MicShortcutTogglesOnlyEnabledInActiveWindowOutsideTextOnce(bool enabled, bool active, bool editing, bool repeat, bool keys, bool toggles)
    {
        Assert.Equal(toggles, RoomShortcut.ShouldToggle(enabled, active, editing, repeat, keys));
    }
}
