using System;
using RalriVo;
using Xunit;

// Locale is one shared instance: tests that set or read its language belong to this collection.
[Collection("Locale")]
public class UiHelperTests
{
    [Fact]
    public void UpdateVersionsWithThreePartsCompareAsFourParts()
    {
        // A plain three-part Version has revision -1 and would not equal this four-part value.
        Assert.Equal(new Version(999, 0, 0, 0), BetaUpdate.Parse("999.0.0"));
        Assert.True(BetaUpdate.Parse("999.0.0") > new Version(1, 0, 0, 0));
        Assert.Equal(new Version(1, 0, 0, 0), BetaUpdate.Parse("1.0.0"));
        Assert.Equal(new Version(6, 1, 0, 7), BetaUpdate.Parse("6.1.0.7"));
        Assert.ThrowsAny<Exception>(() => BetaUpdate.Parse("six"));
    }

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
            // Codes are case-sensitive; a rejected code keeps the current language.
            Assert.Throws<ArgumentException>(() => Locale.Set("VI"));
            Assert.Equal("en", Locale.Current.Language);
            Locale.Set("vi");
            // Setting the same language again raises no event.
            Locale.Set("vi");
            Assert.Equal(1, changes);
            Assert.Equal("Gửi", Locale.T("Send"));
            Assert.Equal(" (Bạn)", Locale.T(" (You)"));
            Assert.Equal("send", Locale.T("send"));
            Assert.Null(Locale.T(null));
            Assert.Equal("Send", Locale.UiKey("Gửi"));
            Assert.Equal("Save", Locale.UiKey("Save"));
            Assert.Contains(Locale.UiKey("Đăng xuất"), new[] { "Sign out", "Logout" });
            Assert.Equal("Unknown text", Locale.UiKey("Unknown text"));
        }
        finally
        {
            // Restored before unsubscribing, so this is the second counted change.
            Locale.Set("en");
            Locale.Changed -= counted;
        }
        Assert.Equal(2, changes);
        // UiKey maps only text of the current language.
        Assert.Equal("Gửi", Locale.UiKey("Gửi"));
    }
}
