using System;

namespace RalriVo
{
    /// <summary>
    /// A friend as the list shows it. Id and Nickname are fixed; presence, status, avatar and mute
    /// change in place.
    /// </summary>
    public sealed class Buddy
    {
        public Buddy(string id, string nickname, Presence presence, string status)
        {
            Id = id; Nickname = nickname; Presence = presence; Status = status;
        }
        public string Id { get; }
        public string Nickname { get; }
        public string Status { get; set; }
        public Presence Presence { get; set; }
        // Invisible friends show as offline to everyone else.
        public bool IsOnline => Presence != Presence.Offline && Presence != Presence.Invisible;
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public string Avatar { get; set; } = "";
        public bool Muted { get; set; }
    }

    public sealed class PresenceChangedEventArgs : EventArgs
    {
        public PresenceChangedEventArgs(Buddy buddy) { Buddy = buddy; }
        public Buddy Buddy { get; }
    }
}
