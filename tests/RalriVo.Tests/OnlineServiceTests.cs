using System;
using System.IO;
using System.Linq;
using System.Threading;
using RalriVo;
using Xunit;

// The online account, friends, private messages and rooms through RalriVo's own clients against
// stubs/ChatServer on a free loopback port.
public class OnlineServiceTests : IDisposable
{
    /// <summary>
    /// Each account is given as id:password:nickname.
    /// </summary>
    readonly Stubs.ChatServer server = new Stubs.ChatServer("Anna_01:anna password:Anna", "Binh_02:binh password:Binh");
    readonly string folder = Path.Combine(Path.GetTempPath(), "velsavo-online-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Each test gets its own server on a free port, stopped in Dispose.
    /// </summary>
    public OnlineServiceTests() { server.Start(); }
    public void Dispose() { server.Dispose(); if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    OnlineAuthService Account(string id, string password)
    {
        var account = new OnlineAuthService(server.Address, new RememberedSession(Path.Combine(folder, id + ".bin")));
        Assert.True(account.Login(id, password));
        return account;
    }

    [Fact]
    public void SignInTakesTheAccountAndRefusesAWrongPassword()
    {
        var online = new OnlineAuthService(server.Address, null);
        Assert.False(online.Login("Anna_01", "not her password"));
        Assert.False(online.SignedIn);
        // The id matches whatever its case; SignedInId keeps the stored casing.
        Assert.True(online.Login("anna_01", "anna password"));
        Assert.Equal("Anna_01", online.SignedInId);
        Assert.Equal("Anna", online.SignedInNickname);
        Assert.True(online.SignOut());
        // Social calls after sign-out throw ArgumentException.
        Assert.Throws<ArgumentException>(() => new OnlineSocialClient(online).Call("sync", new SocialPayload()));
    }

    [Fact]
    public void UnreachableServiceThrowsAndReadsAsAConnectionProblem()
    {
        // The address is read before Dispose, so the call below goes to a port that no longer
        // answers.
        string address = server.Address; server.Dispose();
        var error = Record.Exception(() => new OnlineAuthService(address, null).Login("Anna_01", "anna password"));
        Assert.Contains("Could not reach", OnlineAuthService.Friendly(error));
    }

    [Fact]
    public void RefusedProfileKeepsTheSignedInValues()
    {
        var online = Account("Anna_01", "anna password");
        // The refusal keeps the service's message, and the signed-in nickname does not change.
        var error = Assert.Throws<IOException>(() => online.UpdateProfile("a name longer than twenty", "", ""));
        Assert.Equal("Check the name, status and photo.", error.Message);
        Assert.Equal("Anna", online.SignedInNickname);
    }

    [Fact]
    public void RememberMeResumesUntilSignOut()
    {
        string file = Path.Combine(folder, "session.bin");
        var first = new OnlineAuthService(server.Address, new RememberedSession(file));
        // The third argument remembers the session in the file.
        Assert.True(first.Login("Binh_02", "binh password", true));
        var next = new OnlineAuthService(server.Address, new RememberedSession(file));
        Assert.True(next.Resume());
        Assert.Equal("Binh_02", next.SignedInId);
        string address = server.Address; server.Dispose();
        // An unreachable service keeps the session for the next start.
        Assert.False(new OnlineAuthService(address, new RememberedSession(file)).Resume());
        Assert.True(File.Exists(file));
        next.SignOut();
        // Signing out deletes the remembered session.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void FriendRequestAcceptedShowsBothAsFriends()
    {
        var anna = new OnlineSocialClient(Account("Anna_01", "anna password"));
        var binhAccount = Account("Binh_02", "binh password");
        var binh = new OnlineSocialClient(binhAccount);
        anna.Call("request", new SocialPayload { Id = "binh_02" });
        // The receiver sees the request as incoming before accepting it.
        Assert.Equal("incoming", binh.Call("sync", new SocialPayload { Presence = "Online" }).Contacts.Single().Relation);
        binh.Call("accept", new SocialPayload { Id = "Anna_01" });
        binhAccount.UpdateProfile("Binh B", "at work", "");
        var contact = anna.Call("sync", new SocialPayload { Presence = "Online" }).Contacts.Single();
        // The friend's profile change shows in the other's sync, with the presence the friend last
        // sent.
        Assert.Equal(new[] { "Binh_02", "accepted", "Online", "Binh B", "at work" }, new[] { contact.Id, contact.Relation, contact.Presence, contact.Name, contact.Status });
        Assert.Equal("Binh B", binhAccount.SignedInNickname);
        // A request can be accepted only once.
        var error = Assert.Throws<ArgumentException>(() => anna.Call("accept", new SocialPayload { Id = "Binh_02" }));
        Assert.Equal("No request from that account.", error.Message);
    }

    [Fact]
    public void CancellingASentRequestClearsItOnBothSides()
    {
        var anna = new OnlineSocialClient(Account("Anna_01", "anna password"));
        var binh = new OnlineSocialClient(Account("Binh_02", "binh password"));
        anna.Call("request", new SocialPayload { Id = "Binh_02" });
        // Declining one's own sent request cancels it for both accounts.
        anna.Call("decline", new SocialPayload { Id = "Binh_02" });
        Assert.Empty(anna.Call("sync", new SocialPayload()).Contacts);
        Assert.Empty(binh.Call("sync", new SocialPayload()).Contacts);
    }

    [Fact]
    public void AMessageFromANonFriendListsTheConversationOnBothSides()
    {
        var anna = new OnlineSocialClient(Account("Anna_01", "anna password"));
        var binh = new OnlineSocialClient(Account("Binh_02", "binh password"));
        anna.Call("history", new SocialPayload { Id = "Binh_02" });
        anna.Call("send", new SocialPayload { Id = "Binh_02", Text = "hello", Nonce = "n1" });
        var contact = binh.Call("sync", new SocialPayload()).Contacts.Single();
        Assert.Equal("Anna_01", contact.Id);
        Assert.True(contact.HasHistory);
        Assert.Equal(1, contact.Unread);
        Assert.Equal("Binh_02", anna.Call("sync", new SocialPayload()).Contacts.Single().Id);
        // A conversation without friendship lists the contact with none of the friend relations.
        Assert.DoesNotContain(new[] { "accepted", "incoming", "outgoing", "blocked" }, r => r == contact.Relation);
    }

    [Fact]
    public void AServerNoticeReachesTheSyncAndItsText()
    {
        server.Notice = "Planned update tonight";
        var result = new OnlineSocialClient(Account("Anna_01", "anna password")).Call("sync", new SocialPayload());
        Assert.Contains("Planned update tonight", ServerNotice.Text(result.Notice, result.MaintenanceAt, result.Maintenance, result.ServerTime));
    }

    [Fact]
    public void AServerNoticeReachesTheRoomList()
    {
        server.Notice = "Voice servers restart tonight";
        var result = new OnlineRoomClient(Account("Anna_01", "anna password")).Call("list", new OnlineRoomPayload());
        Assert.Contains("Voice servers restart tonight", ServerNotice.Text(result.Notice, result.MaintenanceAt, result.Maintenance, result.ServerTime));
    }

    [Fact]
    public void UpdateCheckReadsTheVersionOfTheServedRelease()
    {
        Directory.CreateDirectory(folder);
        // The version comes only from the file name; the content is a few bytes.
        server.Release = Path.Combine(folder, "VelsaVo-Beta-1.2.0.0.zip");
        File.WriteAllBytes(server.Release, new byte[] { 80, 75, 5, 6 });
        // This is a static setting, which is one reason the tests run one at a time.
        ManualWindowsRelease.CatalogAddress = server.Address + "updates/windows-release.html";
        Assert.Equal(new Version(1, 2, 0, 0), BetaUpdate.LatestVersionAsync().Result);
    }

    [Fact]
    public void PrivateMessageReachesTheOtherHistoryAndReadClearsUnread()
    {
        var anna = new OnlineSocialClient(Account("Anna_01", "anna password"));
        var binh = new OnlineSocialClient(Account("Binh_02", "binh password"));
        anna.Call("request", new SocialPayload { Id = "Binh_02" });
        binh.Call("accept", new SocialPayload { Id = "Anna_01" });
        var style = new OnlineTextStyle { Font = "Segoe UI", Size = 14, Color = "Default" };
        anna.Call("send", new SocialPayload { Id = "Binh_02", Text = "Xin chào", Nonce = "n1", Style = style });
        // A second send with the same nonce is not stored again: there is one unread and one
        // message in the history.
        anna.Call("send", new SocialPayload { Id = "Binh_02", Text = "Xin chào", Nonce = "n1", Style = style });
        Assert.Equal(1, binh.Call("sync", new SocialPayload()).Contacts.Single().Unread);
        var history = binh.Call("history", new SocialPayload { Id = "Anna_01" });
        Assert.Equal("Xin chào", history.Messages.Single().Text);
        // Reading up to a message's Seq clears the unread count, and the sender then sees
        // ReadByPeer 1.
        binh.Call("read", new SocialPayload { Id = "Anna_01", Seq = history.Messages[0].Seq });
        Assert.Equal(0, binh.Call("sync", new SocialPayload()).Contacts.Single().Unread);
        Assert.Equal(1, anna.Call("history", new SocialPayload { Id = "Binh_02" }).ReadByPeer);
        binh.Call("block", new SocialPayload { Id = "Anna_01" });
        // After a block, the blocked account can no longer open the conversation.
        Assert.Equal("This conversation is unavailable.", Assert.Throws<ArgumentException>(() => anna.Call("history", new SocialPayload { Id = "Binh_02" })).Message);
    }

    [Fact]
    public void RoomTextReachesTheOtherMemberAndLeaveEndsTheSession()
    {
        var anna = new OnlineRoomClient(Account("Anna_01", "anna password"));
        var binh = new OnlineRoomClient(Account("Binh_02", "binh password"));
        Assert.Equal("1", anna.Call("metadata", new OnlineRoomPayload { Room = "general" }).RulesVersion);
        string annaSession = anna.Call("join", new OnlineRoomPayload { Room = "general", RulesVersion = "1" }).Session;
        var joined = binh.Call("join", new OnlineRoomPayload { Room = "general", RulesVersion = "1" });
        Assert.Equal(new[] { "Anna_01", "Binh_02" }, joined.People.Select(p => p.Id).OrderBy(id => id).ToArray());
        Assert.Equal(2, anna.Call("list", new OnlineRoomPayload()).Rooms.Single(r => r.Id == "general").Count);
        Assert.True(anna.Call("send", new OnlineRoomPayload { Session = annaSession, Text = "hello room", Nonce = Guid.NewGuid().ToString("N") }).Sent);
        var poll = binh.Call("poll", new OnlineRoomPayload { Session = joined.Session });
        // Poll also returns events; a chat line has an empty Event.
        Assert.Equal("hello room", poll.Messages.Single(m => m.Event == "").Text);
        // Poll returns only what is new since the last poll.
        Assert.Empty(binh.Call("poll", new OnlineRoomPayload { Session = joined.Session }).Messages);
        anna.Call("leave", new OnlineRoomPayload { Session = annaSession });
        Assert.Equal("left", binh.Call("poll", new OnlineRoomPayload { Session = joined.Session }).Messages.Single().Event);
        var ended = Assert.Throws<OnlineRoomRequestException>(() => anna.Call("poll", new OnlineRoomPayload { Session = annaSession }));
        // A session that has left answers 409 with the text the user sees.
        Assert.Equal(409, ended.Status);
        Assert.Equal("Room session ended. Enter again.", ended.Message);
        Assert.Throws<OnlineRoomRequestException>(() => binh.Call("join", new OnlineRoomPayload { Room = "unfiltered" }));
    }

    [Fact]
    public void RoomVoiceQueuesASecondTakeAndOffersTheMicOnRelease()
    {
        // The relay address is static, so it points at this test's server.
        OnlineVoice.RelayAddress = server.VoiceAddress;
        var annaRooms = new OnlineRoomClient(Account("Anna_01", "anna password"));
        var binhRooms = new OnlineRoomClient(Account("Binh_02", "binh password"));
        string annaSession = annaRooms.Call("join", new OnlineRoomPayload { Room = "music", RulesVersion = "1" }).Session;
        string binhSession = binhRooms.Call("join", new OnlineRoomPayload { Room = "music", RulesVersion = "1" }).Session;
        OnlineVoiceState annaState = null, binhState = null;
        using (var anna = new OnlineVoice("Anna_01", state => annaState = state, () => { }))
        using (var binh = new OnlineVoice("Binh_02", state => binhState = state, () => { }))
        {
            anna.Connect(annaRooms.Call("voice-ticket", new OnlineRoomPayload { Session = annaSession }).Ticket).Wait();
            binh.Connect(binhRooms.Call("voice-ticket", new OnlineRoomPayload { Session = binhSession }).Ticket).Wait();
            anna.Take(uint.MaxValue, false);
            Assert.True(SpinWait.SpinUntil(() => anna.OwnsMic && binhState?.Owner == "Anna_01" && binhState.Name == "Anna", 10000), "Anna holds the mic");
            binh.Take(uint.MaxValue, false);
            // Queue positions start at 1, and the mic owner sees the same queue.
            Assert.True(SpinWait.SpinUntil(() => binhState.Position == 1 && annaState.Queue.SequenceEqual(new[] { "Binh_02" }), 10000), "Binh waits");
            Assert.False(binh.OwnsMic);
            anna.Release();
            // On release the mic is offered rather than given: there is no owner yet, and a
            // countdown runs for the next member.
            Assert.True(SpinWait.SpinUntil(() => binhState.UpNext && binhState.Owner == "" && binhState.AcceptSeconds > 0, 10000), "Binh is up next");
        }
    }
}
