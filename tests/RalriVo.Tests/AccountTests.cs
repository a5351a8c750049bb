using System;
using RalriVo;
using Xunit;

public class AccountTests
{
    static Registration Person(string id, string email) =>
        new Registration { Id = id, Nickname = "Ann", Password = "correct horse", Confirm = "correct horse", Email = email };

    [Fact]
    public void RegisteredAccountSignsInByIdAndEmailAfterTheShownCode()
    {
        var auth = new DemoAuthService();
        string code = auth.Register(Person("Ann_2024", "ann@example.org"));
        Assert.Matches("^[0-9]{6}$", code);
        Assert.False(auth.Login("Ann_2024", "correct horse"));
        Assert.False(auth.Verify("Ann_2024", code == "000000" ? "000001" : "000000"));
        Assert.True(auth.Verify("Ann_2024", code));
        Assert.False(auth.Verify("Ann_2024", code));
        Assert.True(auth.Login("ann_2024", "correct horse"));
        Assert.Equal("Ann_2024", auth.SignedInId);
        Assert.True(auth.Login("ANN@example.org", "correct horse"));
        Assert.False(auth.Login("Ann_2024", "wrong horse"));
        Assert.Null(auth.SignedInId);
    }
}
