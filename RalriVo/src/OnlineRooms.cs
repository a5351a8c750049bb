/*
 * Defines the JSON shapes for room chat, private chat and support requests and responses. It also
 * provides two clients that turn a payload into UTF-8 JSON, send it through the shared auth
 * service under an action name, size-check and status-check the reply, and return it as a typed
 * result. Room failures raise OnlineRoomRequestException, which carries the HTTP status and a
 * maintenance flag. Social failures raise ArgumentException with a short user-facing message. The
 * rooms window shows a timed loading overlay that watches its listing and closed flags before
 * revealing the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading.Tasks;

namespace RalriVo
{
    internal sealed partial class OnlineRoomsWindow : Window
    {
        /// <summary>
        /// Shows a loading overlay for at least three seconds, then until listing clears or the
        /// window closes. The method only reads those flags, so something else must clear listing
        /// or the overlay stays up.
        /// </summary>
        async void StartBrandedLoading()
        {
            // Content is cleared before the page goes into the grid, because a WPF element can
            // have only one logical parent; adding it while still the window's content would
            // throw.
            UIElement page=(UIElement)Content;Content=null;
            Grid wrapper=new Grid();wrapper.Children.Add(page);page.Visibility=Visibility.Collapsed;
            var panel=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Width=280};
            panel.Children.Add(new TextBlock{Text="VelsaVo Beta",FontSize=28,FontWeight=FontWeights.Bold,TextAlignment=TextAlignment.Center});
            var loading=new TextBlock{Text=T("Opening Rooms…","Đang mở danh sách phòng…"),Margin=new Thickness(0,16,0,16),TextAlignment=TextAlignment.Center};
            panel.Children.Add(loading);panel.Children.Add(new ProgressBar{IsIndeterminate=true,Height=4});wrapper.Children.Add(panel);Content=wrapper;
            // This fixed delay sets the overlay's minimum time even when listing has already
            // finished.
            await Task.Delay(3000);
            // The check runs every 100 ms, and the text switches to the connecting message only if
            // listing is still true after the first three seconds.
            while(listing && !closed){
                loading.Text=T("Connecting to rooms…","Đang kết nối danh sách phòng…");
                await Task.Delay(100);
            }
            // If the window closed, the overlay is left in place. Otherwise the panel is removed
            // and the page fades from opacity 0 to 1 over 220 ms.
            if(closed)return;wrapper.Children.Remove(panel);page.Visibility=Visibility.Visible;page.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(220)));
            // An empty roomCounts after loading is reported to the user as unavailable and
            // retrying.
            if(roomCounts.Count==0)status.Text=T("Room counts unavailable · retrying","Chưa tải được số người trong phòng · đang thử lại");
        }
    }

    /// <summary>
    /// EmitDefaultValue=false drops null strings and null nullable ints from the JSON, so only the
    /// fields a caller set are sent. AdultConfirmed lacks that flag and is always written, false
    /// included.
    /// </summary>
    [DataContract]
    internal sealed class OnlineRoomPayload
    {
        [DataMember(Name="room",EmitDefaultValue=false)] public string Room;
        [DataMember(Name="session",EmitDefaultValue=false)] public string Session;
        [DataMember(Name="adultConfirmed")] public bool AdultConfirmed;
        [DataMember(Name="text",EmitDefaultValue=false)] public string Text;
        [DataMember(Name="nonce",EmitDefaultValue=false)] public string Nonce;
        [DataMember(Name="style",EmitDefaultValue=false)] public OnlineTextStyle Style;
        [DataMember(Name="rulesVersion",EmitDefaultValue=false)] public string RulesVersion;
        [DataMember(Name="operation",EmitDefaultValue=false)] public string Operation;
        [DataMember(Name="target",EmitDefaultValue=false)] public string Target;
        [DataMember(Name="reason",EmitDefaultValue=false)] public string Reason;
        /// <summary>
        /// These are nullable so an explicit 0 is still sent; the default of int? is null, and only
        /// null is omitted.
        /// </summary>
        [DataMember(Name="minutes",EmitDefaultValue=false)] public Nullable<int> Minutes;
        [DataMember(Name="seconds",EmitDefaultValue=false)] public Nullable<int> Seconds;
    }
    [DataContract]
    internal sealed class OnlineRoomPerson
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="role")] public string Role;
        [DataMember(Name="name")] public string Name;
        [DataMember(Name="avatar")] public string Avatar;
        [DataMember(Name="status")] public string Status;
    }
    [DataContract]
    internal sealed class OnlineRoomMessage
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="author")] public string Author;
        [DataMember(Name="name")] public string Name;
        [DataMember(Name="text")] public string Text;
        [DataMember(Name="reaction")] public bool Reaction;
        [DataMember(Name="event")] public string Event;
        [DataMember(Name="utc")] public string Utc;
        [DataMember(Name="style")] public OnlineTextStyle Style;
    }
    /// <summary>
    /// One result shape serves every room action; keys missing from a reply leave members at null,
    /// false or 0.
    /// </summary>
    [DataContract]
    internal sealed class OnlineRoomResult
    {
        [DataMember(Name="rooms")] public OnlineRoomCount[] Rooms;
        [DataMember(Name="session")] public string Session;
        [DataMember(Name="room")] public string Room;
        [DataMember(Name="people")] public OnlineRoomPerson[] People;
        [DataMember(Name="messages")] public OnlineRoomMessage[] Messages;
        [DataMember(Name="sent")] public bool Sent;
        [DataMember(Name="ticket")] public string Ticket;
        [DataMember(Name="notice")] public string Notice;
        [DataMember(Name="maintenanceAt")] public string MaintenanceAt;
        [DataMember(Name="maintenance")] public bool Maintenance;
        [DataMember(Name="serverTime")] public string ServerTime;
        [DataMember(Name="role")] public string Role;
        [DataMember(Name="topic")] public string Topic;
        [DataMember(Name="rules")] public string Rules;
        [DataMember(Name="rulesVersion")] public string RulesVersion;
        [DataMember(Name="slowSeconds")] public int SlowSeconds;
        [DataMember(Name="paused")] public bool Paused;
        [DataMember(Name="moderatorMuted")] public bool ModeratorMuted;
        [DataMember(Name="logs")] public ModeratorLogItem[] Logs;
        [DataMember(Name="error")] public string Error;
    }
    [DataContract]
    internal sealed class OnlineRoomCount
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="count")] public int Count;
    }
    /// <summary>
    /// Subclasses IOException, so handlers that catch IOException also receive these; Status holds
    /// the HTTP code and Maintenance comes from the error body.
    /// </summary>
    internal sealed class OnlineRoomRequestException:IOException
    {
        internal readonly int Status; internal readonly bool Maintenance;
        internal OnlineRoomRequestException(int status,string text,bool maintenance=false):base(text){Status=status;Maintenance=maintenance;}
    }

    internal sealed class OnlineRoomClient
    {
        readonly OnlineAuthService auth;
        public OnlineRoomClient(OnlineAuthService service){auth=service;}
        /// <summary>
        /// Sends one room action and returns the parsed result only for a 2xx reply; any other
        /// status becomes an OnlineRoomRequestException.
        /// </summary>
        public OnlineRoomResult Call(string action,OnlineRoomPayload body)
        {
            string json;
            using(MemoryStream o=new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(OnlineRoomPayload)).WriteObject(o,body);
                json=Encoding.UTF8.GetString(o.ToArray());
            }
            OnlineAuthResponse response=auth.RoomRequest(action,json);
            // Limit is 1048576 UTF-8 bytes (1 MiB), checked before any parsing; multi-byte
            // characters count more than their string length.
            if(response==null||response.Json==null||Encoding.UTF8.GetByteCount(response.Json)>1048576)throw new IOException("Invalid room response.");
            if(response.Status<200||response.Status>=300)
            {
                bool maintenance=false;string error=null;
                // Error bodies are read on a best-effort basis; a malformed or null body is
                // swallowed, leaving maintenance false and error null.
                try{using(MemoryStream e=new MemoryStream(Encoding.UTF8.GetBytes(response.Json))){OnlineRoomResult r=(OnlineRoomResult)new DataContractJsonSerializer(typeof(OnlineRoomResult)).ReadObject(e);maintenance=r.Maintenance;error=r.Error;}}catch{}
                // A server error is shown only when it is non-empty and at most 200 characters;
                // otherwise 401, 409 and 429 get fixed texts and anything else a generic one.
                // Example: status 429 with a 250-character error gives "Please wait before trying
                // again."
                throw new OnlineRoomRequestException(response.Status,!string.IsNullOrEmpty(error)&&error.Length<=200?error:response.Status==401?"Please sign in again.":response.Status==409?"Room session ended. Enter again.":response.Status==429?"Please wait before trying again.":"Online room request could not finish.",maintenance);
            }
            using(MemoryStream i=new MemoryStream(Encoding.UTF8.GetBytes(response.Json)))
            {
                // Parse failures here are not caught, so the serializer's exception reaches the
                // caller unchanged.
                OnlineRoomResult result=(OnlineRoomResult)new DataContractJsonSerializer(typeof(OnlineRoomResult)).ReadObject(i);
                // A reply body of JSON null deserializes to null and is rejected here.
                if(result==null)throw new IOException();
                return result;
            }
        }
    }
    /// <summary>
    /// Uses auto-properties rather than fields; the DataMember attributes map them to JSON the same
    /// way.
    /// </summary>
    [DataContract]
    internal sealed class ModeratorLogItem
    {
        [DataMember(Name="moderator")] public string Moderator { get; set; }
        [DataMember(Name="target")] public string Target { get; set; }
        [DataMember(Name="action")] public string Action { get; set; }
        [DataMember(Name="room")] public string Room { get; set; }
        [DataMember(Name="utc")] public string Utc { get; set; }
        [DataMember(Name="reason")] public string Reason { get; set; }
    }
    [DataContract]
    internal sealed class OnlineTextStyle
    {
        [DataMember(Name="font")] public string Font;
        [DataMember(Name="size")] public int Size;
        [DataMember(Name="color")] public string Color;
        /// <summary>
        /// Copies the wire fields into a RoomTextFormat and returns what RoomTextFormat.Normalize
        /// makes of it.
        /// </summary>
        internal RoomTextFormat Normalize()
        {
            return RoomTextFormat.Normalize(new RoomTextFormat{Font=Font,Size=Size,Color=Color});
        }
        /// <summary>
        /// Normalizes before copying, so an outgoing style carries the normalized font, size and
        /// color rather than the raw input.
        /// </summary>
        internal static OnlineTextStyle From(RoomTextFormat value)
        {
            RoomTextFormat f=RoomTextFormat.Normalize(value);
            return new OnlineTextStyle{Font=f.Font,Size=f.Size,Color=f.Color};
        }
    }
    [DataContract]
    internal sealed class SocialContact
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="name")] public string Name;
        [DataMember(Name="avatar")] public string Avatar;
        [DataMember(Name="status")] public string Status;
        [DataMember(Name="presence")] public string Presence;
        [DataMember(Name="relation")] public string Relation;
        [DataMember(Name="unread")] public int Unread;
        [DataMember(Name="last")] public string Last;
        [DataMember(Name="favorite")] public bool Favorite;
        [DataMember(Name="muted")] public bool Muted;
        [DataMember(Name="hasHistory")] public bool HasHistory;
        /// <summary>
        /// Converts the contact to a Buddy. The TryParse result is ignored, so an unknown or null
        /// presence leaves p at default(Presence). This overload is case-sensitive and also accepts
        /// numeric strings.
        /// </summary>
        internal Buddy Buddy()
        {
            Presence p;
            Enum.TryParse(Presence, out p);
            // A blank name falls back to the id, and a null status or avatar becomes an empty
            // string.
            return new Buddy(Id,string.IsNullOrWhiteSpace(Name)?Id:Name,p,Status??""){Avatar=Avatar??""};

        }
    }
    [DataContract]
    internal sealed class SocialMessage
    {
        [DataMember(Name="seq")] public long Seq;
        [DataMember(Name="sender")] public string Sender;
        [DataMember(Name="text")] public string Text;
        [DataMember(Name="utc")] public string Utc;
        [DataMember(Name="style")] public OnlineTextStyle Style;
    }
    [DataContract]
    internal sealed class SocialResult
    {
        [DataMember(Name="contacts")] public SocialContact[] Contacts;
        [DataMember(Name="messages")] public SocialMessage[] Messages;
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="canMessage")] public bool CanMessage;
        [DataMember(Name="friendsOnly")] public bool FriendsOnly;
        [DataMember(Name="deliveredByPeer")] public long DeliveredByPeer;
        [DataMember(Name="readByPeer")] public long ReadByPeer;
        [DataMember(Name="error")] public string Error;
        [DataMember(Name="notice")] public string Notice;
        [DataMember(Name="maintenanceAt")] public string MaintenanceAt;
        [DataMember(Name="maintenance")] public bool Maintenance;
        [DataMember(Name="serverTime")] public string ServerTime;
        [DataMember(Name="role")] public string Role;
        [DataMember(Name="receipt")] public string Receipt;
        [DataMember(Name="groups")] public SupportGroup[] Groups;
        [DataMember(Name="reports")] public SupportReport[] Reports;
        [DataMember(Name="total")] public int Total;
        [DataMember(Name="attachment")] public SupportAttachment Attachment;
    }
    /// <summary>
    /// The nullable bools let false be sent explicitly while null omits the key; the other fields
    /// follow the same omit-when-null rule.
    /// </summary>
    [DataContract]
    internal sealed class SocialPayload
    {
        [DataMember(Name="id",EmitDefaultValue=false)]public string Id;
        [DataMember(Name="presence",EmitDefaultValue=false)]public string Presence;
        [DataMember(Name="favorite",EmitDefaultValue=false)]public Nullable<bool> Favorite;
        [DataMember(Name="muted",EmitDefaultValue=false)]public Nullable<bool> Muted;
        [DataMember(Name="friendsOnly",EmitDefaultValue=false)]public Nullable<bool> FriendsOnly;
        [DataMember(Name="text",EmitDefaultValue=false)]public string Text;
        [DataMember(Name="nonce",EmitDefaultValue=false)]public string Nonce;
        [DataMember(Name="seq",EmitDefaultValue=false)]public Nullable<long> Seq;
        [DataMember(Name="style",EmitDefaultValue=false)]public OnlineTextStyle Style;
        [DataMember(Name="kind",EmitDefaultValue=false)] public string Kind;
        [DataMember(Name="category",EmitDefaultValue=false)] public string Category;
        [DataMember(Name="title",EmitDefaultValue=false)] public string Title;
        [DataMember(Name="version",EmitDefaultValue=false)] public string Version;
        [DataMember(Name="room",EmitDefaultValue=false)] public string Room;
        [DataMember(Name="target",EmitDefaultValue=false)] public string Target;
        [DataMember(Name="context",EmitDefaultValue=false)] public string Context;
        [DataMember(Name="attachment",EmitDefaultValue=false)] public SupportAttachment Attachment;
        [DataMember(Name="group",EmitDefaultValue=false)] public string Group;
        [DataMember(Name="mergeInto",EmitDefaultValue=false)] public string MergeInto;
        [DataMember(Name="sort",EmitDefaultValue=false)] public string Sort;
        [DataMember(Name="offset",EmitDefaultValue=false)] public Nullable<int> Offset;
        [DataMember(Name="status",EmitDefaultValue=false)] public string Status;
        [DataMember(Name="severity",EmitDefaultValue=false)] public Nullable<int> Severity;
        [DataMember(Name="receipt",EmitDefaultValue=false)] public string Receipt;
    }
    internal sealed class OnlineSocialClient
    {
        readonly OnlineAuthService auth;
        internal OnlineSocialClient(OnlineAuthService account){auth=account;}
        /// <summary>
        /// Unlike the room client, this parses the body before checking the status, so an
        /// unreadable error body yields the connect message rather than a status-based one.
        /// </summary>
        internal SocialResult Call(string action,SocialPayload data)
        {
            string json;using(MemoryStream o=new MemoryStream()){new DataContractJsonSerializer(typeof(SocialPayload)).WriteObject(o,data);json=Encoding.UTF8.GetString(o.ToArray());}
            OnlineAuthResponse response=auth.SocialRequest(action,json);
            // Limit is 2097152 UTF-8 bytes (2 MiB), twice the room reply limit.
            if(response==null||response.Json==null||Encoding.UTF8.GetByteCount(response.Json)>2097152)throw new ArgumentException("Could not connect to private chat. Please retry.");
            SocialResult result;
            // Any deserialization error is replaced by the same user-facing ArgumentException used
            // for a missing or oversized reply.
            try{using(MemoryStream i=new MemoryStream(Encoding.UTF8.GetBytes(response.Json)))result=(SocialResult)new DataContractJsonSerializer(typeof(SocialResult)).ReadObject(i);}
            catch{throw new ArgumentException("Could not connect to private chat. Please retry.");}
            // On a non-2xx status, the server's error is used only if it is non-empty and at most
            // 200 characters; otherwise a generic retry message is used.
            if(response.Status<200||response.Status>=300)throw new ArgumentException(!string.IsNullOrEmpty(result.Error)&&result.Error.Length<=200?result.Error:"Could not finish. Please retry.");
            // Rejects the whole reply if there are more than 100 contacts, or if any contact is
            // null, has an invalid id, a name over 20 characters or an avatar over 8192
            // characters.
            if(result.Contacts!=null&&(result.Contacts.Length>100||Array.Exists(result.Contacts,c=>c==null||!ValidId(c.Id)||(c.Name!=null&&c.Name.Length>20)||(c.Avatar!=null&&c.Avatar.Length>8192))))throw new ArgumentException("Invalid friend list.");
            // Rejects the whole reply if there are more than 200 messages, or if any message is
            // null, has a seq below 1, an invalid sender, or text that is null or over 2000
            // characters.
            if(result.Messages!=null&&(result.Messages.Length>200||Array.Exists(result.Messages,m=>m==null||m.Seq<1||!ValidId(m.Sender)||m.Text==null||m.Text.Length>2000)))throw new ArgumentException("Invalid conversation.");
            return result;
        }
        /// <summary>
        /// Accepts a letter followed by 5 to 19 letters, digits or underscores, so 6 to 20
        /// characters in total. Example: "a12345" passes; "abcde" (5 characters) and "1abcde"
        /// (leading digit) fail; null is matched as "" and fails.
        /// </summary>
        static bool ValidId(string value){return System.Text.RegularExpressions.Regex.IsMatch(value??"","^[A-Za-z][A-Za-z0-9_]{5,19}$");}
    }
    /// <summary>
    /// Data is carried as a plain string; this class does no encoding or size check of its own.
    /// </summary>
    [DataContract]
    internal sealed class SupportAttachment
    {
        [DataMember(Name="name")] public string Name;
        [DataMember(Name="type")] public string Type;
        [DataMember(Name="data")] public string Data;
    }
    /// <summary>
    /// Uses auto-properties; Severity and UniqueUsers read as 0 when the keys are absent.
    /// </summary>
    [DataContract]
    internal sealed class SupportGroup
    {
        [DataMember(Name="id")] public string Id { get; set; }
        [DataMember(Name="title")] public string Title { get; set; }
        [DataMember(Name="category")] public string Category { get; set; }
        [DataMember(Name="status")] public string Status { get; set; }
        [DataMember(Name="severity")] public int Severity { get; set; }
        [DataMember(Name="uniqueUsers")] public int UniqueUsers { get; set; }
        [DataMember(Name="updated")] public string Updated { get; set; }
    }
    /// <summary>
    /// Names only the attachment, not its data, unlike SupportAttachment.
    /// </summary>
    [DataContract]
    internal sealed class SupportReport
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="author")] public string Author;
        [DataMember(Name="text")] public string Text;
        [DataMember(Name="utc")] public string Utc;
        [DataMember(Name="version")] public string Version;
        [DataMember(Name="room")] public string Room;
        [DataMember(Name="target")] public string Target;
        [DataMember(Name="context")] public string Context;
        [DataMember(Name="attachmentName")] public string AttachmentName;
    }
}
