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
        // An account that has registered but not yet verified its code cannot sign in.
        Assert.False(auth.Login("Ann_2024", "correct horse"));
        // The wrong code is chosen so it always differs from the issued one: 000001 when the
        // issued code is 000000, else 000000.
        Assert.False(auth.Verify("Ann_2024", code == "000000" ? "000001" : "000000"));
        Assert.True(auth.Verify("Ann_2024", code));
        // A code works only once.
        Assert.False(auth.Verify("Ann_2024", code));
        // The id matches whatever its case, while SignedInId keeps the casing given at
        // registration.
        Assert.True(auth.Login("ann_2024", "correct horse"));
        Assert.Equal("Ann_2024", auth.SignedInId);
        // The recovery email also signs in, compared without regard to case.
        Assert.True(auth.Login("ANN@example.org", "correct horse"));
        Assert.False(auth.Login("Ann_2024", "wrong horse"));
        // A failed sign-in leaves no account signed in.
        Assert.Null(auth.SignedInId);
    }

    [Fact]
    public void RegistrationRefusesBadReservedAndRepeatedAccounts()
    {
        var auth = new DemoAuthService();
        auth.Register(Person("Ann_2024", "ann@example.org"));
        // An id or email that differs from an existing one only in case counts as taken.
        Assert.Throws<ArgumentException>(() => auth.Register(Person("ann_2024", "other@example.org")));
        Assert.Throws<ArgumentException>(() => auth.Register(Person("Bob_2024", "ANN@example.org")));
        Assert.Equal("This VelsaVo ID is reserved for official system identities.", Person("Ve1sa_Vo_fan", "v@example.org").Validate());
        Assert.Equal("This VelsaVo ID is reserved for official system identities.", Person("Admin_2024", "a@example.org").Validate());
        // Myadmin_2024 passes, so the reserved check does not refuse every id that merely contains
        // admin.
        Assert.Null(Person("Myadmin_2024", "m@example.org").Validate());
        Assert.Equal("VelsaVo ID: 6–20 letters, numbers or underscores; start with a letter.", Person("1Ann_2024", "n@example.org").Validate());
        var mismatch = Person("Cat_2024", "c@example.org"); mismatch.Confirm = "other horse";
        Assert.Equal("Passwords do not match.", mismatch.Validate());
        Assert.Equal("Enter a valid recovery email.", Person("Dan_2024", "dan@localhost").Validate());
    }
}
