// Stands in for the product's online service, which cannot be had: the public rooms part (list,
// metadata, join, poll, send, leave, voice-ticket, reaction, rules-ack, moderate, moderator-log,
// camera/home-ticket), computed from the in-memory state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stubs
{
    public sealed partial class ChatServer
    {
        // The ids RalriVo's PublicRooms knows; "unfiltered" is the 18+ room.
        static readonly string[] RoomIds={"general","friends","night","music","movies","gaming","life","vietnamese","english","unfiltered","noithang"};
        sealed class Room
        {
            internal string Id,Topic="",Rules="Be kind. No spam.",RulesVersion="1";
            internal int SlowSeconds; internal bool Paused;
            internal readonly List<RoomMessage> Messages=new List<RoomMessage>();
            internal readonly HashSet<string> Banned=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string,DateTime> MutedUntil=new Dictionary<string,DateTime>(StringComparer.OrdinalIgnoreCase);
            internal int Removed; // messages dropped from the front, so cursors stay valid
        }
        sealed class Session
        {
            internal string Id,Room,Account,LastNonce,Ticket; internal int Cursor; internal DateTime Seen,LastSend;
        }
        readonly Dictionary<string,Room> rooms=RoomIds.ToDictionary(id=>id,id=>new Room{Id=id});
        readonly Dictionary<string,Session> sessions=new Dictionary<string,Session>();
        readonly List<ModeratorLogItem> moderatorLog=new List<ModeratorLogItem>();
        readonly Dictionary<string,string> acceptedRules=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // Sessions a moderator removed: their next call is refused once, so the client does not rejoin.
        readonly HashSet<string> removed=new HashSet<string>();

        string Rooms(Account me,string action,RoomPayload p)
        {
            // A session not polled for a minute has left.
            foreach(var stale in sessions.Values.Where(s=>DateTime.UtcNow-s.Seen>TimeSpan.FromMinutes(1)).ToArray())End(stale,"left");
            switch(action)
            {
                case "list":
                    return Write(new RoomResult{Rooms=RoomIds.Select(id=>new RoomCount{Id=id,Count=sessions.Values.Count(s=>s.Room==id)}).ToArray(),ServerTime=Now(),
                        Notice=Notice,MaintenanceAt=MaintenanceAt,Maintenance=Maintenance});
                case "metadata":
                { Room room=Find(p.Room); return Write(new RoomResult{Room=room.Id,Role=me.Admin?"admin":"",Rules=room.Rules,RulesVersion=room.RulesVersion}); }
                case "join":
                {
                    Room room=Find(p.Room);
                    if(room.Id=="unfiltered"&&!p.AdultConfirmed)throw new Refusal(403,"Confirm that you are 18 or older.");
                    if(room.Banned.Contains(me.Id))throw new Refusal(403,"You cannot enter this room.");
                    if(sessions.Values.Count(s=>s.Room==room.Id)>=50)throw new Refusal(429,"The room is full.");
                    if(p.RulesVersion==room.RulesVersion)acceptedRules[me.Id+"|"+room.Id]=room.RulesVersion;
                    // One session per account: entering again replaces the earlier one.
                    foreach(var old in sessions.Values.Where(s=>s.Account==me.Id).ToArray())End(old,"left");
                    var session=new Session{Id=Guid.NewGuid().ToString(),Room=room.Id,Account=me.Id,Seen=DateTime.UtcNow};
                    Post(room,me,"","joined",false,null);
                    sessions[session.Id]=session;
                    // The newest 50 messages, then only what comes later.
                    session.Cursor=Math.Max(room.Removed,room.Removed+room.Messages.Count-50);
                    return Write(State(me,session));
                }
                case "moderator-log":
                    if(!me.Admin)throw new Refusal(403,"Moderators only.");
                    return Write(new RoomResult{Logs=moderatorLog.Skip(Math.Max(0,moderatorLog.Count-100)).ToArray()});
            }
            Session current;
            if(p.Session!=null&&removed.Remove(p.Session))throw new Refusal(403,"A moderator removed you from the room.");
            if(p.Session==null||!sessions.TryGetValue(p.Session,out current)||current.Account!=me.Id)throw new Refusal(409,"Room session ended. Enter again.");
            current.Seen=DateTime.UtcNow;
            Room at=rooms[current.Room];
            switch(action)
            {
                case "poll": return Write(State(me,current));
                case "leave": End(current,"left"); return Write(new RoomResult());
                case "send": case "reaction":
                {
                    DateTime until;
                    if(at.Paused&&!me.Admin)throw new Refusal(403,"The room is paused.");
                    if(at.MutedUntil.TryGetValue(me.Id,out until)&&until>DateTime.UtcNow)throw new Refusal(403,"A moderator muted you for now.");
                    if(string.IsNullOrWhiteSpace(p.Text)||p.Text.Length>500)throw new Refusal(400,"Messages are 1 to 500 characters.");
                    // A retry carries the nonce of the first attempt and is posted once.
                    if(p.Nonce!=null&&p.Nonce==current.LastNonce)return Write(new RoomResult{Sent=true});
                    if(action=="send"&&at.SlowSeconds>0&&DateTime.UtcNow-current.LastSend<TimeSpan.FromSeconds(at.SlowSeconds))throw new Refusal(429,"Slow mode: wait "+at.SlowSeconds+" s between messages.");
                    Post(at,me,p.Text,"",action=="reaction",p.Style);
                    if(action=="send"){current.LastSend=DateTime.UtcNow;current.LastNonce=p.Nonce;}
                    return Write(new RoomResult{Sent=true});
                }
                case "rules-ack":
                    if(p.RulesVersion!=at.RulesVersion)throw new Refusal(409,"The rules changed. Read them again.");
                    acceptedRules[me.Id+"|"+at.Id]=at.RulesVersion; return Write(new RoomResult{RulesVersion=at.RulesVersion});
                case "voice-ticket":
                    current.Ticket=Token(32); return Write(new RoomResult{Ticket=current.Ticket});
                case "camera/home-ticket":
                    return Write(new HomeTicket{Id=me.Id,Room=at.Id,Session=current.Id,Expires=DateTime.UtcNow.AddMinutes(1).ToString("o"),Ticket=Token(32)});
                case "moderate": Moderate(me,current,at,p); return Write(new RoomResult());
            }
            throw new Refusal(404,"Unknown action.");
        }

        void Moderate(Account me,Session current,Room room,RoomPayload p)
        {
            if(!me.Admin)throw new Refusal(403,"Moderators only.");
            Account target=null;
            switch(p.Operation)
            {
                case "mute": case "unmute": case "kick": case "ban":
                    if(p.Target==null||!accounts.TryGetValue(p.Target,out target))throw new Refusal(404,"No such person.");
                    if(p.Operation=="mute")room.MutedUntil[target.Id]=DateTime.UtcNow.AddMinutes(Math.Max(1,p.Minutes??5));
                    else if(p.Operation=="unmute")room.MutedUntil.Remove(target.Id);
                    else
                    {
                        if(p.Operation=="ban")room.Banned.Add(target.Id);
                        foreach(var s in sessions.Values.Where(s=>s.Room==room.Id&&s.Account==target.Id).ToArray()){removed.Add(s.Id);End(s,"left");}
                    }
                    break;
                case "topic": room.Topic=(p.Text??"").Trim(); break;
                case "slow": room.SlowSeconds=Math.Max(0,Math.Min(300,p.Seconds??0)); break;
                case "pause": room.Paused=true; break;
                case "resume": room.Paused=false; break;
                case "rules":
                    if(string.IsNullOrWhiteSpace(p.Text))throw new Refusal(400,"Enter the rules.");
                    room.Rules=p.Text.Trim();room.RulesVersion=(int.Parse(room.RulesVersion)+1).ToString(); break;
                default: throw new Refusal(400,"Unknown operation.");
            }
            moderatorLog.Add(new ModeratorLogItem{Moderator=me.Id,Target=target==null?"":target.Id,Action=p.Operation,Room=room.Id,Utc=Now(),Reason=p.Reason??""});
        }

        Room Find(string id){Room room;if(id==null||!rooms.TryGetValue(id,out room))throw new Refusal(404,"No such room.");return room;}
        void Post(Room room,Account author,string text,string happening,bool reaction,TextStyle style)
        {
            room.Messages.Add(new RoomMessage{Id=Guid.NewGuid().ToString("N"),Author=author.Id,Name=author.Nickname,Text=text,Reaction=reaction,Event=happening,Utc=Now(),Style=style});
            if(room.Messages.Count>500){room.Messages.RemoveAt(0);room.Removed++;}
        }
        void End(Session session,string happening)
        {
            sessions.Remove(session.Id);
            EndVoice(session.Id);
            Post(rooms[session.Room],accounts[session.Account],"",happening,false,null);
        }
        /// <summary>The full roster and the messages since this session last asked.</summary>
        RoomResult State(Account me,Session session)
        {
            Room room=rooms[session.Room];DateTime until;
            int from=Math.Max(0,session.Cursor-room.Removed);
            var fresh=room.Messages.Skip(from).Take(100).ToArray();session.Cursor=room.Removed+from+fresh.Length;
            return new RoomResult{Session=session.Id,Room=room.Id,Topic=room.Topic,SlowSeconds=room.SlowSeconds,Paused=room.Paused,
                ModeratorMuted=room.MutedUntil.TryGetValue(me.Id,out until)&&until>DateTime.UtcNow,Rules=room.Rules,RulesVersion=room.RulesVersion,ServerTime=Now(),Notice=Notice,MaintenanceAt=MaintenanceAt,Maintenance=Maintenance,
                People=sessions.Values.Where(s=>s.Room==room.Id).Select(s=>accounts[s.Account]).Select(a=>new RoomPerson{Id=a.Id,Name=a.Nickname,Avatar=a.Avatar,Status=a.Status,Role=a.Admin?"admin":""}).ToArray(),
                Messages=fresh};
        }
    }
}
