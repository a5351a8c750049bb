using System;
using RalriVo;
using Xunit;

// Locale is one shared instance: tests that set or read its language belong to this collection.
[Collection("Locale")]
public class UiHelperTests
{
    [Fact]
    public void LanguageSwitchTranslatesExactKeysAndNotifiesOnlyOnChange()
    {
        Locale.Set("en");
        int changes = 0;
        Action counted = () => changes++;
        Locale.Changed += counted;
        try
        {
            Assert.Equal("Send", Locale.T("Send"));
            Assert.Throws<ArgumentException>(() => Locale.Set("VI"));
            Assert.Equal("en", Locale.Current.Language);
            Locale.Set("vi");
            Locale.Set("vi");
            Assert.Equal(1, changes);
            Assert.Equal("Gửi", Locale.T("Send"));
            Assert.Equal(" (Bạn)", Locale.T(" (You)"));
            Assert.Equal("send", Locale.T("send"));
            Assert.Null(Locale.T(null));
            Assert.True(Locale.Known("Send"));
            Assert.False(Locale.Known("Gửi"));
        }
        finally
        {
            Locale.Set("en");
            Locale.Changed -= counted;
        }
        Assert.Equal(2, changes);
    }
}
