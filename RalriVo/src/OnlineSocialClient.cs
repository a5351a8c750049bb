/*
 * Defines the JSON shapes for online room and private-chat traffic, plus the two clients that
 * exchange them through OnlineAuthService. Each client serializes a payload with
 * DataContractJsonSerializer, hands the JSON string to the auth service, checks the response size,
 * and deserializes the reply into a result type. The room client reports failed statuses as
 * OnlineRoomRequestException, which carries the status and a maintenance flag. The social client
 * reports every failure as an ArgumentException with user-facing text, and it also checks contact
 * and message lists before returning them.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace RalriVo {
    [DataContract] internal sealed class OnlineRoomPerson{[DataMember(Name="id")]public string Id;[DataMember(Name="role")]public string Role;[DataMember(Name="name")]public string Name;[DataMember(Name="avatar")]public string Avatar;[DataMember(Name="status")]public string Status;}
    /// <summary>
    /// The Style member is optional. When the key is absent it stays null, so readers must
    /// null-check it before calling Normalize.
    /// </summary>
    [DataContract] internal sealed class OnlineRoomMessage{[DataMember(Name="id")]public string Id;[DataMember(Name="author")]public string Author;[DataMember(Name="name")]public string Name;[DataMember(Name="text")]public string Text;[DataMember(Name="reaction")]public bool Reaction;[DataMember(Name="event")]public string Event;[DataMember(Name="utc")]public string Utc;[DataMember(Name="style")]public OnlineTextStyle Style;}
    /// <summary>
    /// One shape serves every room action, and error bodies too. On a non-2xx status, Call reads
    /// only Maintenance and Error from it. Any member missing from the JSON keeps its default:
    /// null, false or 0.
    /// </summary>
    [DataContract] internal sealed class OnlineRoomResult{
        [DataMember(Name="rooms")]public OnlineRoomCount[] Rooms;
        [DataMember(Name="session")]public string Session;
        [DataMember(Name="room")]public string Room;[DataMember(Name="people")]public OnlineRoomPerson[] People;[DataMember(Name="messages")]public OnlineRoomMessage[] Messages;[DataMember(Name="sent")]public bool Sent;[DataMember(Name="ticket")]public string Ticket;
        [DataMember(Name="notice")]public string Notice;
        [DataMember(Name="maintenanceAt")]public string MaintenanceAt;
        [DataMember(Name="maintenance")]public bool Maintenance;[DataMember(Name="serverTime")]public string ServerTime;[DataMember(Name="role")]public string Role;
        [DataMember(Name="topic")]public string Topic;
        [DataMember(Name="rules")]public string Rules;
        [DataMember(Name="rulesVersion")]public string RulesVersion;
        /// <summary>
        /// If the key is absent this stays 0, just as it would if the server sent 0.
        /// </summary>
        [DataMember(Name="slowSeconds")]public int SlowSeconds;
        [DataMember(Name="paused")]public bool Paused;
        [DataMember(Name="moderatorMuted")]public bool ModeratorMuted;
        [DataMember(Name="logs")]public ModeratorLogItem[] Logs;
        [DataMember(Name="error")]public string Error;
    }
    [DataContract] internal sealed class OnlineRoomCount { [DataMember(Name="id")] public string Id; [DataMember(Name="count")] public int Count; }
    /// <summary>
    /// Derives from IOException, so code that catches IOException also catches room failures.
    /// Status holds the HTTP status code and Maintenance the server's maintenance flag from the
    /// error body.
    /// </summary>
    internal sealed class OnlineRoomRequestException:IOException {
        internal readonly int Status;
        internal readonly bool Maintenance;
        internal OnlineRoomRequestException(int status,string text,bool maintenance=false):base(text){Status=status;Maintenance=maintenance;}
    }
    internal sealed class OnlineRoomClient {
        readonly OnlineAuthService auth;
        public OnlineRoomClient(OnlineAuthService service){ auth=service; }
        /// <summary>
        /// Sends one room action and returns the parsed success body. A missing or oversized
        /// response, or a non-2xx status, ends in an exception instead of a result.
        /// </summary>
        public OnlineRoomResult Call(string action, OnlineRoomPayload body) {
            string json;using(MemoryStream s=new MemoryStream()){new DataContractJsonSerializer(typeof(OnlineRoomPayload)).WriteObject(s,body);json=Encoding.UTF8.GetString(s.ToArray());}
            OnlineAuthResponse response=auth.RoomRequest(action,json);
            // The 1048576-byte (1 MiB) limit is checked against the UTF-8 byte count, not the
            // character count. A null response, or null Json, fails the same way as an oversized
            // one.
            if(response==null||response.Json==null||Encoding.UTF8.GetByteCount(response.Json)>1048576)throw new IOException("Invalid room response.");
            if(response.Status<200||response.Status>=300){
                bool maintenance=false;string message=null;
                // The error body is parsed best-effort. A malformed body is swallowed, leaving
                // maintenance false and message null, so the status-based fallback text is used.
                try{using(MemoryStream s=new MemoryStream(Encoding.UTF8.GetBytes(response.Json))){OnlineRoomResult e=(OnlineRoomResult)new DataContractJsonSerializer(typeof(OnlineRoomResult)).ReadObject(s);maintenance=e.Maintenance;message=e.Error;}}catch{}
                // The server's Error text is used only if it is non-empty and at most 200
                // characters. For example, a 250-character error with status 429 yields "Please
                // wait before trying again.", while status 500 with no error yields the generic
                // text.
                throw new OnlineRoomRequestException(response.Status,!string.IsNullOrEmpty(message)&&message.Length<=200?message:response.Status==401?"Please sign in again.":response.Status==409?"Room session ended. Enter again.":response.Status==429?"Please wait before trying again.":"Online room request could not finish.",maintenance);
            }
            using(MemoryStream input=new MemoryStream(Encoding.UTF8.GetBytes(response.Json))){
                // Unlike the social client, deserializer exceptions here propagate as they are
                // rather than being wrapped.
                OnlineRoomResult result=(OnlineRoomResult)new DataContractJsonSerializer(typeof(OnlineRoomResult)).ReadObject(input);
                // A JSON null body deserializes to null and is rejected, so callers never receive
                // a null result.
                if(result==null)throw new IOException();return result;
            }
        }
    }
    [DataContract] internal sealed class ModeratorLogItem { [DataMember(Name="moderator")] public string Moderator { get; set; } [DataMember(Name="target")] public string Target { get; set; } [DataMember(Name="action")] public string Action { get; set; } [DataMember(Name="room")] public string Room { get; set; } [DataMember(Name="utc")] public string Utc { get; set; } [DataMember(Name="reason")] public string Reason { get; set; } }
    /// <summary>
    /// Both directions pass through RoomTextFormat.Normalize, so styles read from the wire and
    /// styles sent to it are held to the same rules.
    /// </summary>
    [DataContract] internal sealed class OnlineTextStyle { [DataMember(Name="font")] public string Font; [DataMember(Name="size")] public int Size; [DataMember(Name="color")] public string Color; internal RoomTextFormat Normalize() { return RoomTextFormat.Normalize(new RoomTextFormat { Font = Font, Size = Size, Color = Color }); } internal static OnlineTextStyle From(RoomTextFormat value) { RoomTextFormat f = RoomTextFormat.Normalize(value); return new OnlineTextStyle { Font = f.Font, Size = f.Size, Color = f.Color }; } }
    /// <summary>
    /// If Enum.TryParse fails, for example on an unknown or null presence, p keeps the enum's
    /// default value. A blank name falls back to the Id, and null Status or Avatar become empty
    /// strings.
    /// </summary>
    [DataContract] internal sealed class SocialContact { [DataMember(Name="id")] public string Id; [DataMember(Name="name")] public string Name; [DataMember(Name="avatar")] public string Avatar; [DataMember(Name="status")] public string Status; [DataMember(Name="presence")] public string Presence; [DataMember(Name="relation")] public string Relation; [DataMember(Name="unread")] public int Unread; [DataMember(Name="last")] public string Last; [DataMember(Name="favorite")] public bool Favorite; [DataMember(Name="muted")] public bool Muted; [DataMember(Name="hasHistory")] public bool HasHistory; internal Buddy Buddy(){Presence p;Enum.TryParse(Presence,out p);return new Buddy(Id,string.IsNullOrWhiteSpace(Name)?Id:Name,p,Status??""){Avatar=Avatar??""};}}
    [DataContract] internal sealed class SocialMessage { [DataMember(Name="seq")] public long Seq; [DataMember(Name="sender")] public string Sender; [DataMember(Name="text")] public string Text; [DataMember(Name="utc")] public string Utc; [DataMember(Name="style")] public OnlineTextStyle Style; }
    /// <summary>
    /// Shared by every social and support action. Collections the server leaves out stay null, and
    /// only Contacts and Messages are checked by Call.
    /// </summary>
    [DataContract] internal sealed class SocialResult { [DataMember(Name="contacts")] public SocialContact[] Contacts; [DataMember(Name="messages")] public SocialMessage[] Messages; [DataMember(Name="id")] public string Id; [DataMember(Name="canMessage")] public bool CanMessage; [DataMember(Name="friendsOnly")] public bool FriendsOnly; [DataMember(Name="deliveredByPeer")] public long DeliveredByPeer; [DataMember(Name="readByPeer")] public long ReadByPeer; [DataMember(Name="error")] public string Error; [DataMember(Name="notice")] public string Notice; [DataMember(Name="maintenanceAt")] public string MaintenanceAt; [DataMember(Name="maintenance")] public bool Maintenance; [DataMember(Name="serverTime")] public string ServerTime; [DataMember(Name="role")] public string Role; [DataMember(Name="receipt")] public string Receipt; [DataMember(Name="groups")] public SupportGroup[] Groups; [DataMember(Name="reports")] public SupportReport[] Reports; [DataMember(Name="total")] public int Total; [DataMember(Name="attachment")] public SupportAttachment Attachment; }
    /// <summary>
    /// With EmitDefaultValue=false, null members are left out of the JSON. The bool?, long? and
    /// int? members default to null, so an explicit false or 0 is still sent while an unset value
    /// is omitted.
    /// </summary>
    [DataContract] internal sealed class SocialPayload { [DataMember(Name="id",EmitDefaultValue=false)] public string Id; [DataMember(Name="presence",EmitDefaultValue=false)] public string Presence; [DataMember(Name="favorite",EmitDefaultValue=false)] public bool? Favorite; [DataMember(Name="muted",EmitDefaultValue=false)] public bool? Muted; [DataMember(Name="friendsOnly",EmitDefaultValue=false)] public bool? FriendsOnly; [DataMember(Name="text",EmitDefaultValue=false)] public string Text; [DataMember(Name="nonce",EmitDefaultValue=false)] public string Nonce; [DataMember(Name="seq",EmitDefaultValue=false)] public long? Seq; [DataMember(Name="style",EmitDefaultValue=false)] public OnlineTextStyle Style; [DataMember(Name="kind",EmitDefaultValue=false)] public string Kind; [DataMember(Name="category",EmitDefaultValue=false)] public string Category; [DataMember(Name="title",EmitDefaultValue=false)] public string Title; [DataMember(Name="version",EmitDefaultValue=false)] public string Version; [DataMember(Name="room",EmitDefaultValue=false)] public string Room; [DataMember(Name="target",EmitDefaultValue=false)] public string Target; [DataMember(Name="context",EmitDefaultValue=false)] public string Context; [DataMember(Name="attachment",EmitDefaultValue=false)] public SupportAttachment Attachment; [DataMember(Name="group",EmitDefaultValue=false)] public string Group; [DataMember(Name="mergeInto",EmitDefaultValue=false)] public string MergeInto; [DataMember(Name="sort",EmitDefaultValue=false)] public string Sort; [DataMember(Name="offset",EmitDefaultValue=false)] public int? Offset; [DataMember(Name="status",EmitDefaultValue=false)] public string Status; [DataMember(Name="severity",EmitDefaultValue=false)] public int? Severity; [DataMember(Name="receipt",EmitDefaultValue=false)] public string Receipt; }
    internal sealed class OnlineSocialClient {
        readonly OnlineAuthService auth;
        internal OnlineSocialClient(OnlineAuthService account){ auth=account; }
        /// <summary>
        /// Sends one private-chat or support action. Every failure becomes an ArgumentException
        /// whose message can be shown directly.
        /// </summary>
        internal SocialResult Call(string action,SocialPayload data) {
            string json;using(MemoryStream s=new MemoryStream()){new DataContractJsonSerializer(typeof(SocialPayload)).WriteObject(s,data);json=Encoding.UTF8.GetString(s.ToArray());}
            OnlineAuthResponse response=auth.SocialRequest(action,json);
            // The limit here is 2097152 bytes (2 MiB), twice the room client's limit.
            if(response==null||response.Json==null||Encoding.UTF8.GetByteCount(response.Json)>2097152)throw new ArgumentException("Could not connect to private chat. Please retry.");
            SocialResult result;
            // The body is parsed before the status check so that an error body's Error text can be
            // shown. Any parse failure is rethrown as the same retry message.
            try{using(MemoryStream s=new MemoryStream(Encoding.UTF8.GetBytes(response.Json)))result=(SocialResult)new DataContractJsonSerializer(typeof(SocialResult)).ReadObject(s);}catch{throw new ArgumentException("Could not connect to private chat. Please retry.");}
            // The same 200-character rule as the room client applies, but with a single generic
            // fallback instead of per-status text.
            if(response.Status<200||response.Status>=300)throw new ArgumentException(!string.IsNullOrEmpty(result.Error)&&result.Error.Length<=200?result.Error:"Could not finish. Please retry.");
            // At most 100 contacts are allowed. Each must be non-null with a valid Id, a name of
            // at most 20 characters and an avatar of at most 8192 characters. One bad entry
            // rejects the whole response, but a null Contacts array passes.
            if(result.Contacts!=null&&(result.Contacts.Length>100||result.Contacts.Any(c=>c==null||!ValidId(c.Id)||(c.Name!=null&&c.Name.Length>20)||(c.Avatar!=null&&c.Avatar.Length>8192))))throw new ArgumentException("Invalid friend list.");
            // At most 200 messages are allowed, each with Seq of at least 1, a valid sender Id and
            // non-null text of at most 2000 characters. A null Messages array passes.
            if(result.Messages!=null&&(result.Messages.Length>200||result.Messages.Any(m=>m==null||m.Seq<1||!ValidId(m.Sender)||m.Text==null||m.Text.Length>2000)))throw new ArgumentException("Invalid conversation.");
            return result;
        }
        /// <summary>
        /// A valid Id is one letter followed by 5 to 19 letters, digits or underscores, so 6 to 20
        /// characters in all. For example, "a_1234" passes, while "abc12" (too short) and "1abcdef"
        /// (leading digit) fail. Null is treated as empty and fails.
        /// </summary>
        static bool ValidId(string value){return Regex.IsMatch(value??"","^[A-Za-z][A-Za-z0-9_]{5,19}$");}
    }
    /// <summary>
    /// Data is carried as a plain string, and this type applies no size or format checks to it.
    /// </summary>
    [DataContract] internal sealed class SupportAttachment { [DataMember(Name="name")] public string Name; [DataMember(Name="type")] public string Type; [DataMember(Name="data")] public string Data; }
    [DataContract] internal sealed class SupportGroup { [DataMember(Name="id")] public string Id { get; set; } [DataMember(Name="title")] public string Title { get; set; } [DataMember(Name="category")] public string Category { get; set; } [DataMember(Name="status")] public string Status { get; set; } [DataMember(Name="severity")] public int Severity { get; set; } [DataMember(Name="uniqueUsers")] public int UniqueUsers { get; set; } [DataMember(Name="updated")] public string Updated { get; set; } }
    /// <summary>
    /// Attachment contents are not part of a report, only AttachmentName.
    /// </summary>
    [DataContract] internal sealed class SupportReport { [DataMember(Name="id")] public string Id; [DataMember(Name="author")] public string Author; [DataMember(Name="text")] public string Text; [DataMember(Name="utc")] public string Utc; [DataMember(Name="version")] public string Version; [DataMember(Name="room")] public string Room; [DataMember(Name="target")] public string Target; [DataMember(Name="context")] public string Context; [DataMember(Name="attachmentName")] public string AttachmentName; }
}
