using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalriVo;
using Xunit;

// Mono makes the user key behind ProtectedData on first use; tests that run at once would each make their own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MessengerTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "velsavo-messenger-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    static ChatLog Conversation(string own, string peer)
    {
        var log = new ChatLog { OwnId = own, PeerId = peer, Draft = "half typed", DraftNonce = Guid.NewGuid().ToString("N"), UnreadCount = 2, Muted = true };
        log.Messages.Add(new RoomMessage { AuthorId = own, Name = "Me", Text = "Xin chào 😀", Format = new RoomTextFormat { Font = "Verdana", Size = 18, Color = "Purple" } });
        return log;
    }

    [Fact]
    public void ChatStoreKeepsMessagesFormatDraftAndFlagsPerContact()
    {
        var store = new ChatStore(folder);
        Assert.False(store.Exists("Guest_01", "Linh_07"));
        store.Save(Conversation("Guest_01", "Linh_07"));
        // Ids are matched without regard to case when loading.
        var loaded = new ChatStore(folder).Load("guest_01", "LINH_07");
        var message = loaded.Messages.Single();
        Assert.Equal("Xin chào 😀", message.Text);
        Assert.Equal("Verdana", message.Format.Font);
        Assert.Equal(18, message.Format.Size);
        Assert.Equal("Purple", message.Format.Color);
        Assert.Equal("half typed", loaded.Draft);
        // A nonce in the "N" format has 32 characters and comes back whole.
        Assert.Equal(32, loaded.DraftNonce.Length);
        Assert.Equal(2, loaded.UnreadCount);
        Assert.True(loaded.Muted);
        Assert.False(loaded.Blocked);
        // A conversation never saved loads as empty instead of throwing.
        Assert.Empty(store.Load("Guest_01", "David_01").Messages);
        // The draft text does not appear in plain form in the file.
        Assert.DoesNotContain("half typed", File.ReadAllText(store.PathFor("Guest_01", "Linh_07")));
    }

    [Fact]
    public void ChatStoreRefusesACorruptOrMovedFile()
    {
        var store = new ChatStore(folder);
        store.Save(Conversation("Guest_01", "Linh_07"));
        string file = store.PathFor("Guest_01", "Linh_07");
        string other = store.PathFor("Guest_01", "David_01");
        // A file copied to another contact's path refuses to load, so each file is bound to its
        // own pair of ids.
        File.Copy(file, other);
        Assert.ThrowsAny<Exception>(() => store.Load("Guest_01", "David_01"));
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        Assert.ThrowsAny<Exception>(() => store.Load("Guest_01", "Linh_07"));
        // Save refuses to replace a file it cannot read, and the corrupt bytes stay as they were.
        Assert.ThrowsAny<Exception>(() => store.Save(Conversation("Guest_01", "Linh_07")));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
    }

    [Fact]
    public void ChatStoreRejectsInvalidMessages()
    {
        var store = new ChatStore(folder);
        var log = Conversation("Guest_01", "Linh_07");
        // A second message reusing an existing Id is refused.
        log.Messages.Add(new RoomMessage { Id = log.Messages[0].Id, AuthorId = "Linh_07", Text = "again" });
        Assert.Throws<ArgumentException>(() => store.Save(log));
        log.Messages.RemoveAt(1); log.Draft = new string('x', 2001);
        Assert.Throws<ArgumentException>(() => store.Save(log));
        // Neither refused save wrote a file.
        Assert.False(store.Exists("Guest_01", "Linh_07"));
    }

    [Fact]
    public void DemoFriendsHoldTheRoomDemoPeopleAndAnsweringRequests()
    {
        var demo = new DemoFriendsService(true);
        Assert.Equal(new[] { "Alex_42", "Linh_07", "David_01", "Mai_88", "Sofia_22", "Chris_16" }, demo.Friends.Select(b => b.Id));
        Assert.True(demo.Friends.Single(b => b.Id == "Linh_07").IsOnline);
        Assert.Contains(demo.Friends, b => !b.IsOnline);
        // A friend is recognised whatever the case of the id.
        Assert.Contains("already friends", demo.RequestFriend("david_01"));
        string first = demo.RequestFriend("Stranger_9");
        // A repeat request that differs only in case gets a different answer than the first.
        Assert.NotEqual(first, demo.RequestFriend("STRANGER_9"));
        Assert.Empty(new DemoFriendsService(false).Friends);
    }

    [Fact]
    public void ReplaceOnlineSwapsTheListAndReportsChangedPresence()
    {
        var online = new DemoFriendsService(false);
        var changed = new List<string>();
        online.PresenceChanged += (s, e) => changed.Add(e.Buddy.Id);
        online.ReplaceOnline(new[] { new Buddy("Friend_02", "Friend", Presence.Online, ""), new Buddy("Friend_03", "Other", Presence.Online, "") });
        // Filling an empty list reports no presence changes.
        Assert.Empty(changed);
        online.ReplaceOnline(new[] { new Buddy("friend_02", "Friend", Presence.Away, ""), new Buddy("Friend_03", "Other", Presence.Online, "") });
        // Only the buddy whose presence changed is reported, under the id as given in the new
        // list.
        Assert.Equal(new[] { "friend_02" }, changed);
        online.ReplaceOnline(new Buddy[0]);
        Assert.Empty(online.Friends);
    }

    [Fact]
    public void FriendQuerySplitsGroupsAndMatchesNicknameOrId()
    {
        var friends = new DemoFriendsService(true).Friends;
        // Null or blank text means no filter. The second argument picks the online or the offline
        // group, each ordered by nickname (Chris before David).
        Assert.Equal(new[] { "Alex", "Linh", "Mai", "Sofia" }, FriendQuery.Filter(friends, null, true).Select(b => b.Nickname));
        Assert.Equal(new[] { "Chris", "David" }, FriendQuery.Filter(friends, "  ", false).Select(b => b.Nickname));
        // The query is trimmed, ignores case, and also matches part of an id.
        Assert.Equal(new[] { "Linh_07" }, FriendQuery.Filter(friends, " LINH", true).Select(b => b.Id));
        Assert.Equal(new[] { "David_01" }, FriendQuery.Filter(friends, "_01", false).Select(b => b.Id));
        Assert.Empty(FriendQuery.Filter(friends, "_01", true));
    }

    [Fact]
    public void PreferencesAreSavedLoadedAndACorruptFileIsKept()
    {
        var file = Path.Combine(folder, "preferences.xml");
        var store = new PreferencesStore(file);
        // A missing file gives the defaults.
        Assert.Equal(0, store.Load(new DevicePreferences()).Theme);
        store.Save(new DevicePreferences { Language = "vi", Theme = 3, FriendsOnlyPm = true, PurpleRoomSkin = false, RoomMicShortcut = true });
        var loaded = store.Load(new DevicePreferences());
        Assert.Equal("vi", loaded.Language);
        Assert.Equal(3, loaded.Theme);
        // FriendsOnlyCalls was not set, so the default that was saved reads back as true.
        Assert.True(loaded.FriendsOnlyPm && loaded.RoomMicShortcut && loaded.FriendsOnlyCalls);
        Assert.False(loaded.PurpleRoomSkin);
        // Theme 4 is out of range, and language codes must be lower case.
        Assert.Throws<ArgumentException>(() => store.Save(new DevicePreferences { Theme = 4 }));
        Assert.Throws<ArgumentException>(() => store.Save(new DevicePreferences { Language = "VI" }));
        // A file with version 1 is refused on load, and Save will not overwrite it.
        File.WriteAllText(file, "<preferences version='1' theme='1'/>");
        Assert.ThrowsAny<Exception>(() => store.Load(new DevicePreferences()));
        Assert.ThrowsAny<Exception>(() => store.Save(new DevicePreferences()));
        Assert.Equal("<preferences version='1' theme='1'/>", File.ReadAllText(file));
    }
}
