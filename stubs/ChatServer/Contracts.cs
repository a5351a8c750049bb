// Stands in for the product's online service, which cannot be had: the request and reply shapes
// below mirror the DataContract classes of RalriVo/src/OnlineRooms.cs and OnlineAuthService.cs,
// the update catalog of ManualWindowsRelease.cs, and the voice frames of OnlineVoice.cs and OnlineVoiceState.cs.
using System.Runtime.Serialization;

namespace Stubs
{
    [DataContract] sealed class LoginRequest
    {
        [DataMember(Name="login")] public string Login;
        [DataMember(Name="password")] public string Password;
        [DataMember(Name="refreshToken")] public string RefreshToken;
    }
    [DataContract] sealed class LoginReply
    {
        [DataMember(Name="accessToken")] public string AccessToken;
        [DataMember(Name="refreshToken")] public string RefreshToken;
        [DataMember(Name="expiresIn")] public int ExpiresIn;
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="nickname")] public string Nickname;
        [DataMember(Name="avatar")] public string Avatar;
        [DataMember(Name="status")] public string Status;
    }
    [DataContract] sealed class ReleaseCatalog
    {
        [DataMember(Name="version")] public string Version;
        [DataMember(Name="file")] public string File;
        [DataMember(Name="size")] public long Size;
        [DataMember(Name="sha256")] public string Sha256;
    }
    [DataContract] sealed class ErrorReply
    {
        [DataMember(Name="error")] public string Error;
        [DataMember(Name="maintenance")] public bool Maintenance;
    }
    [DataContract] sealed class TextStyle
    {
        [DataMember(Name="font")] public string Font;
        [DataMember(Name="size")] public int Size;
        [DataMember(Name="color")] public string Color;
    }

    [DataContract] sealed class RoomPayload
    {
        [DataMember(Name="room")] public string Room;
        [DataMember(Name="session")] public string Session;
        [DataMember(Name="adultConfirmed")] public bool AdultConfirmed;
        [DataMember(Name="text")] public string Text;
        [DataMember(Name="nonce")] public string Nonce;
        [DataMember(Name="style")] public TextStyle Style;
        [DataMember(Name="rulesVersion")] public string RulesVersion;
        [DataMember(Name="operation")] public string Operation;
        [DataMember(Name="target")] public string Target;
        [DataMember(Name="reason")] public string Reason;
        [DataMember(Name="minutes")] public int? Minutes;
        [DataMember(Name="seconds")] public int? Seconds;
    }
    [DataContract] sealed class RoomPerson
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="role")] public string Role;
        [DataMember(Name="name")] public string Name;
        [DataMember(Name="avatar")] public string Avatar;
        [DataMember(Name="status")] public string Status;
    }
    [DataContract] sealed class RoomMessage
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="author")] public string Author;
        [DataMember(Name="name")] public string Name;
        [DataMember(Name="text")] public string Text;
        [DataMember(Name="reaction")] public bool Reaction;
        [DataMember(Name="event")] public string Event;
        [DataMember(Name="utc")] public string Utc;
        [DataMember(Name="style",EmitDefaultValue=false)] public TextStyle Style;
    }
    [DataContract] sealed class RoomCount
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="count")] public int Count;
    }
    [DataContract] sealed class ModeratorLogItem
    {
        [DataMember(Name="moderator")] public string Moderator;
        [DataMember(Name="target")] public string Target;
        [DataMember(Name="action")] public string Action;
        [DataMember(Name="room")] public string Room;
        [DataMember(Name="utc")] public string Utc;
        [DataMember(Name="reason")] public string Reason;
    }
    [DataContract] sealed class RoomResult
    {
        [DataMember(Name="rooms",EmitDefaultValue=false)] public RoomCount[] Rooms;
        [DataMember(Name="session",EmitDefaultValue=false)] public string Session;
        [DataMember(Name="room",EmitDefaultValue=false)] public string Room;
        [DataMember(Name="people",EmitDefaultValue=false)] public RoomPerson[] People;
        [DataMember(Name="messages",EmitDefaultValue=false)] public RoomMessage[] Messages;
        [DataMember(Name="sent",EmitDefaultValue=false)] public bool Sent;
        [DataMember(Name="ticket",EmitDefaultValue=false)] public string Ticket;
        [DataMember(Name="serverTime",EmitDefaultValue=false)] public string ServerTime;
        [DataMember(Name="notice",EmitDefaultValue=false)] public string Notice;
        [DataMember(Name="maintenanceAt",EmitDefaultValue=false)] public string MaintenanceAt;
        [DataMember(Name="maintenance",EmitDefaultValue=false)] public bool Maintenance;
        [DataMember(Name="role",EmitDefaultValue=false)] public string Role;
        [DataMember(Name="topic",EmitDefaultValue=false)] public string Topic;
        [DataMember(Name="rules",EmitDefaultValue=false)] public string Rules;
        [DataMember(Name="rulesVersion",EmitDefaultValue=false)] public string RulesVersion;
        [DataMember(Name="slowSeconds",EmitDefaultValue=false)] public int SlowSeconds;
        [DataMember(Name="paused",EmitDefaultValue=false)] public bool Paused;
        [DataMember(Name="moderatorMuted",EmitDefaultValue=false)] public bool ModeratorMuted;
        [DataMember(Name="logs",EmitDefaultValue=false)] public ModeratorLogItem[] Logs;
    }
    [DataContract] sealed class HomeTicket
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="room")] public string Room;
        [DataMember(Name="session")] public string Session;
        [DataMember(Name="expires")] public string Expires;
        [DataMember(Name="ticket")] public string Ticket;
    }

    [DataContract] sealed class SupportAttachment
    {
        [DataMember(Name="name")] public string Name;
        [DataMember(Name="type")] public string Type;
        [DataMember(Name="data")] public string Data;
    }
    [DataContract] sealed class SocialPayload
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="presence")] public string Presence;
        [DataMember(Name="favorite")] public bool? Favorite;
        [DataMember(Name="muted")] public bool? Muted;
        [DataMember(Name="friendsOnly")] public bool? FriendsOnly;
        [DataMember(Name="text")] public string Text;
        [DataMember(Name="nonce")] public string Nonce;
        [DataMember(Name="seq")] public long? Seq;
        [DataMember(Name="style")] public TextStyle Style;
        [DataMember(Name="kind")] public string Kind;
        [DataMember(Name="category")] public string Category;
        [DataMember(Name="title")] public string Title;
        [DataMember(Name="version")] public string Version;
        [DataMember(Name="room")] public string Room;
        [DataMember(Name="target")] public string Target;
        [DataMember(Name="context")] public string Context;
        [DataMember(Name="attachment")] public SupportAttachment Attachment;
        [DataMember(Name="group")] public string Group;
        [DataMember(Name="mergeInto")] public string MergeInto;
        [DataMember(Name="sort")] public string Sort;
        [DataMember(Name="offset")] public int? Offset;
        [DataMember(Name="status")] public string Status;
        [DataMember(Name="severity")] public int? Severity;
        [DataMember(Name="receipt")] public string Receipt;
        // The profile update of OnlineAuthService.UpdateProfile.
        [DataMember(Name="name")] public string Name;
        [DataMember(Name="avatar")] public string Avatar;
    }
    [DataContract] sealed class SocialContact
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="name")] public string Name;
        [DataMember(Name="avatar")] public string Avatar;
        [DataMember(Name="status")] public string Status;
        [DataMember(Name="presence")] public string Presence;
        [DataMember(Name="relation")] public string Relation;
        [DataMember(Name="unread")] public int Unread;
        [DataMember(Name="last",EmitDefaultValue=false)] public string Last;
        [DataMember(Name="favorite")] public bool Favorite;
        [DataMember(Name="muted")] public bool Muted;
        [DataMember(Name="hasHistory")] public bool HasHistory;
    }
    [DataContract] sealed class SocialMessage
    {
        [DataMember(Name="seq")] public long Seq;
        [DataMember(Name="sender")] public string Sender;
        [DataMember(Name="text")] public string Text;
        [DataMember(Name="utc")] public string Utc;
        [DataMember(Name="style",EmitDefaultValue=false)] public TextStyle Style;
        internal string Nonce;
    }
    [DataContract] sealed class SupportGroup
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="title")] public string Title;
        [DataMember(Name="category")] public string Category;
        [DataMember(Name="status")] public string Status;
        [DataMember(Name="severity")] public int Severity;
        [DataMember(Name="uniqueUsers")] public int UniqueUsers;
        [DataMember(Name="updated")] public string Updated;
        internal string Kind;
    }
    [DataContract] sealed class SupportReport
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="author")] public string Author;
        [DataMember(Name="text")] public string Text;
        [DataMember(Name="utc")] public string Utc;
        [DataMember(Name="version")] public string Version;
        [DataMember(Name="room")] public string Room;
        [DataMember(Name="target")] public string Target;
        [DataMember(Name="context")] public string Context;
        [DataMember(Name="attachmentName",EmitDefaultValue=false)] public string AttachmentName;
        internal string Group, Nonce; internal SupportAttachment Attachment;
    }
    [DataContract] sealed class SocialResult
    {
        [DataMember(Name="contacts",EmitDefaultValue=false)] public SocialContact[] Contacts;
        [DataMember(Name="messages",EmitDefaultValue=false)] public SocialMessage[] Messages;
        [DataMember(Name="id",EmitDefaultValue=false)] public string Id;
        [DataMember(Name="canMessage",EmitDefaultValue=false)] public bool CanMessage;
        [DataMember(Name="friendsOnly",EmitDefaultValue=false)] public bool FriendsOnly;
        [DataMember(Name="deliveredByPeer",EmitDefaultValue=false)] public long DeliveredByPeer;
        [DataMember(Name="readByPeer",EmitDefaultValue=false)] public long ReadByPeer;
        [DataMember(Name="serverTime",EmitDefaultValue=false)] public string ServerTime;
        [DataMember(Name="notice",EmitDefaultValue=false)] public string Notice;
        [DataMember(Name="maintenanceAt",EmitDefaultValue=false)] public string MaintenanceAt;
        [DataMember(Name="maintenance",EmitDefaultValue=false)] public bool Maintenance;
        [DataMember(Name="role",EmitDefaultValue=false)] public string Role;
        [DataMember(Name="receipt",EmitDefaultValue=false)] public string Receipt;
        [DataMember(Name="groups",EmitDefaultValue=false)] public SupportGroup[] Groups;
        [DataMember(Name="reports",EmitDefaultValue=false)] public SupportReport[] Reports;
        [DataMember(Name="total",EmitDefaultValue=false)] public int Total;
        [DataMember(Name="attachment",EmitDefaultValue=false)] public SupportAttachment Attachment;
    }
    [DataContract] sealed class VoiceAction
    {
        [DataMember(Name="action")] public string Action;
        [DataMember(Name="music")] public bool Music;
    }
    [DataContract] sealed class VoiceState
    {
        [DataMember(Name="type")] public string Type;
        [DataMember(Name="owner")] public string Owner;
        [DataMember(Name="name")] public string Name;
        [DataMember(Name="turn")] public string Turn;
        [DataMember(Name="music")] public bool Music;
        [DataMember(Name="queue")] public string[] Queue;
        [DataMember(Name="position")] public int Position;
        [DataMember(Name="upNext")] public bool UpNext;
        [DataMember(Name="acceptSeconds")] public int AcceptSeconds;
        [DataMember(Name="remaining")] public int Remaining;
        [DataMember(Name="reconnecting")] public bool Reconnecting;
        [DataMember(Name="graceSeconds")] public int GraceSeconds;
    }
}
