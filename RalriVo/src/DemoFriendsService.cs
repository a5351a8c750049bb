using System;
using System.Collections.Generic;
using System.Linq;

namespace RalriVo
{
    /// <summary>
    /// The friends list of the Messenger. A local session gets the same six demo people that
    /// DemoRoomService seeds into the rooms; an online session starts empty and is filled from each
    /// sync through ReplaceOnline.
    /// </summary>
    public sealed class DemoFriendsService : IFriendsService
    {
        List<Buddy> friends = new List<Buddy>();
        readonly HashSet<string> requested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public event EventHandler<PresenceChangedEventArgs> PresenceChanged;
        public DemoFriendsService(bool demo)
        {
            if (!demo) return;
            friends.Add(new Buddy("Alex_42", "Alex", Presence.Online, "Demo friend · local"));
            friends.Add(new Buddy("Linh_07", "Linh", Presence.Online, "Demo friend · local"));
            friends.Add(new Buddy("David_01", "David", Presence.Offline, "Demo friend · local"));
            friends.Add(new Buddy("Mai_88", "Mai", Presence.Away, "Demo friend · local"));
            friends.Add(new Buddy("Sofia_22", "Sofia", Presence.Busy, "Demo friend · local"));
            friends.Add(new Buddy("Chris_16", "Chris", Presence.Offline, "Demo friend · local"));
        }
        public IEnumerable<Buddy> Friends { get { return friends; } }
        /// <summary>
        /// A demo request contacts nobody. It is remembered for this session so a second request
        /// says it is already pending.
        /// </summary>
        public string RequestFriend(string id)
        {
            if (friends.Any(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase))) return Locale.T("You are already friends.");
            if (!requested.Add(id)) return Locale.T("Friend request already sent.");
            return Locale.T("Friend request sent · local demo. No account was contacted.");
        }
        /// <summary>
        /// The list becomes exactly the given friends. PresenceChanged is raised for each friend who
        /// was already listed, ids compared ignoring case, and whose presence differs.
        /// </summary>
        public void ReplaceOnline(IEnumerable<Buddy> online)
        {
            var previous = friends;
            friends = online.ToList();
            foreach (var buddy in friends)
            {
                var before = previous.FirstOrDefault(b => string.Equals(b.Id, buddy.Id, StringComparison.OrdinalIgnoreCase));
                if (before != null && before.Presence != buddy.Presence && PresenceChanged != null) PresenceChanged(this, new PresenceChangedEventArgs(buddy));
            }
        }
    }

    public static class FriendQuery
    {
        /// <summary>
        /// The friends in one group (online or not), whose nickname or id contains the query,
        /// ignoring case and surrounding spaces, ordered by nickname. An empty query keeps the
        /// whole group.
        /// </summary>
        public static IEnumerable<Buddy> Filter(IEnumerable<Buddy> friends, string query, bool online)
        {
            query = (query ?? "").Trim();
            return friends.Where(b => b.IsOnline == online && (query.Length == 0
                || b.Nickname.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || b.Id.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(b => b.Nickname, StringComparer.CurrentCultureIgnoreCase);
        }
    }
}
