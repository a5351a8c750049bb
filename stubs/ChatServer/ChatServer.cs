// Stands in for the product's online service, which cannot be had. A small working replacement:
// an HttpListener on 127.0.0.1, accounts from the command line, all state in memory, and only the
// routes RalriVo calls (/auth/login, /social/<action>, /rooms/<action>, and a GET of the update catalog
// page). Every answer is computed from that state. Voice.cs holds the voice relay; the camera roster is
// not part of it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Stubs
{
    static class Program
    {
        // mono ChatServer.exe <port> [--notice TEXT] [--maintenance-at TIME] [--maintenance] [--release FILE] <id:password:nickname[:admin]>...
        static int Main(string[] args)
        {
            int port;
            if(args.Length<2||!int.TryParse(args[0],out port)){Console.Error.WriteLine("usage: ChatServer <port> [--notice TEXT] [--maintenance-at TIME] [--maintenance] [--release FILE] <id:password:nickname[:admin]>...");return 2;}
            var stop=new ManualResetEvent(false);
            Console.CancelKeyPress+=(sender,e)=>{e.Cancel=true;stop.Set();};
            var specs=new List<string>();string notice=null,maintenanceAt=null,release=null;bool maintenance=false;
            for(int i=1;i<args.Length;i++)
            {
                if(args[i]=="--notice"&&i+1<args.Length)notice=args[++i];
                else if(args[i]=="--maintenance-at"&&i+1<args.Length)maintenanceAt=args[++i];
                else if(args[i]=="--maintenance")maintenance=true;
                else if(args[i]=="--release"&&i+1<args.Length)release=args[++i];
                else specs.Add(args[i]);
            }
            using(var server=new ChatServer(specs.ToArray()){Notice=notice,MaintenanceAt=maintenanceAt,Maintenance=maintenance,Release=release})
            {
                server.Start(port);
                Console.WriteLine("Listening on "+server.Address+", voice relay "+server.VoiceAddress+" · Ctrl+C stops");
                stop.WaitOne();
            }
            return 0;
        }
    }

    public sealed partial class ChatServer:IDisposable
    {
        sealed class Account
        {
            internal string Id,Password,Nickname,Status="",Avatar="",Presence="Offline";
            internal bool Admin,FriendsOnly;
        }
        sealed class Link { internal string Relation; internal bool Favorite,Muted; }

        readonly object gate=new object();
        readonly Dictionary<string,Account> accounts=new Dictionary<string,Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string,string> accessTokens=new Dictionary<string,string>(),refreshTokens=new Dictionary<string,string>();
        // links[owner][peer] is the relation as the owner sees it: outgoing, incoming, accepted or blocked.
        readonly Dictionary<string,Dictionary<string,Link>> links=new Dictionary<string,Dictionary<string,Link>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string,List<SocialMessage>> conversations=new Dictionary<string,List<SocialMessage>>();
        // marks["reader|peer"]: the highest seq the reader has read or been delivered.
        readonly Dictionary<string,long> readMarks=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase),deliveredMarks=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
        // "reader|peer": conversations the reader opened through history.
        readonly HashSet<string> opened=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly List<SupportGroup> groups=new List<SupportGroup>();
        readonly List<SupportReport> reports=new List<SupportReport>();
        HttpListener listener; Thread loop;

        public ChatServer(params string[] accountSpecs)
        {
            foreach(string spec in accountSpecs)
            {
                string[] part=spec.Split(':');
                if(part.Length<3)throw new ArgumentException("Account needs id:password:nickname: "+spec);
                accounts[part[0]]=new Account{Id=part[0],Password=part[1],Nickname=part[2],Admin=part.Length>3&&part[3]=="admin"};
                links[part[0]]=new Dictionary<string,Link>(StringComparer.OrdinalIgnoreCase);
            }
        }
        public string Address { get; private set; }
        /// <summary>The server notice and maintenance that every sync answer carries.</summary>
        public string Notice,MaintenanceAt; public bool Maintenance;
        /// <summary>The release file (VelsaVo-Beta-&lt;version&gt;.zip) that the update catalog page describes.</summary>
        public string Release;

        /// <summary>Listens on 127.0.0.1; port 0 takes a free one.</summary>
        public void Start(int port=0)
        {
            // The voice relay listens on the next port (on a free one when port is 0).
            StartVoice(port==0?0:port+1);
            if(port==0){var probe=new TcpListener(IPAddress.Loopback,0);probe.Start();port=((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();}
            Address="http://127.0.0.1:"+port+"/";
            listener=new HttpListener();listener.Prefixes.Add(Address);listener.Start();
            loop=new Thread(Serve){IsBackground=true,Name="ChatServer"};loop.Start();
        }
        public void Dispose()
        {
            if(listener==null)return;
            StopVoice();listener.Close();loop.Join(5000);listener=null;
        }

        void Serve()
        {
            while(true)
            {
                HttpListenerContext context;
                try{context=listener.GetContext();}catch{return;}
                int status;string reply;
                try
                {
                    string body;using(var reader=new StreamReader(context.Request.InputStream,Encoding.UTF8))body=reader.ReadToEnd();
                    string bearer=context.Request.Headers["Authorization"]??"";
                    lock(gate)reply=Route(context.Request.HttpMethod,context.Request.Url.AbsolutePath,body,bearer.StartsWith("Bearer ")?bearer.Substring(7):null,out status);
                }
                catch(Refusal refusal){status=refusal.Status;reply=Write(new ErrorReply{Error=refusal.Message});}
                catch(Exception){status=400;reply=Write(new ErrorReply{Error="Bad request."});}
                try
                {
                    byte[] bytes=Encoding.UTF8.GetBytes(reply);
                    context.Response.StatusCode=status;context.Response.ContentType=reply.StartsWith("<")?"text/html; charset=utf-8":"application/json";
                    context.Response.ContentLength64=bytes.Length;context.Response.OutputStream.Write(bytes,0,bytes.Length);context.Response.Close();
                }
                catch{}
            }
        }

        sealed class Refusal:Exception { internal readonly int Status; internal Refusal(int status,string text):base(text){Status=status;} }

        string Route(string method,string path,string body,string token,out int status)
        {
            status=200;
            if(method=="GET"&&path=="/updates/windows-release.html")return CatalogPage();
            if(method!="POST")throw new Refusal(405,"POST only.");
            if(path=="/auth/login")return Login(Read<LoginRequest>(body));
            string id;
            if(token==null||!accessTokens.TryGetValue(token,out id))throw new Refusal(401,"Please sign in again.");
            Account me=accounts[id];
            if(path.StartsWith("/social/"))return Write(Social(me,path.Substring(8),Read<SocialPayload>(body)));
            if(path.StartsWith("/rooms/"))return Rooms(me,path.Substring(7),Read<RoomPayload>(body));
            throw new Refusal(404,"Unknown route.");
        }

        string Login(LoginRequest request)
        {
            Account account=null;string id;
            if(request.RefreshToken!=null){if(refreshTokens.TryGetValue(request.RefreshToken,out id)){refreshTokens.Remove(request.RefreshToken);account=accounts[id];}}
            else if(request.Login!=null&&accounts.TryGetValue(request.Login.Trim(),out account)&&account.Password!=request.Password)account=null;
            if(account==null)throw new Refusal(401,"Wrong VelsaVo ID or password.");
            string access=Token(32),refresh=Token(32);
            accessTokens[access]=account.Id;refreshTokens[refresh]=account.Id;
            return Write(new LoginReply{AccessToken=access,RefreshToken=refresh,ExpiresIn=3600,Id=account.Id,Nickname=account.Nickname,Avatar=account.Avatar,Status=account.Status});
        }

        /// <summary>The update catalog: version, name, size and SHA-256 of the release file, read at each request.</summary>
        string CatalogPage()
        {
            if(Release==null||!File.Exists(Release))throw new Refusal(404,"No release.");
            byte[] bytes=File.ReadAllBytes(Release);string file=Path.GetFileName(Release),hash;
            using(var sha=SHA256.Create())hash=Hex(sha.ComputeHash(bytes));
            string version=file.StartsWith("VelsaVo-Beta-")&&file.EndsWith(".zip")?file.Substring(13,file.Length-17):"";
            return "<!DOCTYPE html><title>VelsaVo Beta for Windows</title><script type=\"application/json\" id=\"windows-release\">"+
                Write(new ReleaseCatalog{Version=version,File=file,Size=bytes.Length,Sha256=hash})+"</script>";
        }

        SocialResult Social(Account me,string action,SocialPayload p)
        {
            var mine=links[me.Id];
            switch(action)
            {
                case "sync":
                    if(!string.IsNullOrEmpty(p.Presence))me.Presence=p.Presence;
                    // Accounts this user has a conversation with, but no link to, come as relation "none".
                    var partners=accounts.Values.Where(a=>a!=me&&!mine.ContainsKey(a.Id)&&!Blocked(me,a)&&(opened.Contains(me.Id+"|"+a.Id)||conversations.TryGetValue(Pair(me,a),out var list)&&list.Count>0));
                    return new SocialResult{Contacts=mine.Select(l=>Contact(me,accounts[l.Key],l.Value)).Concat(partners.Select(a=>Contact(me,a,new Link{Relation="none"}))).ToArray(),FriendsOnly=me.FriendsOnly,Role=me.Admin?"admin":"",ServerTime=Now(),
                        Notice=Notice,MaintenanceAt=MaintenanceAt,Maintenance=Maintenance};
                case "offline": me.Presence="Offline"; return new SocialResult();
                case "privacy": me.FriendsOnly=p.FriendsOnly==true; return new SocialResult{FriendsOnly=me.FriendsOnly};
                case "profile":
                    string name=(p.Name??"").Trim();
                    if(name.Length<1||name.Length>20||(p.Status??"").Length>120||(p.Avatar??"").Length>8192)throw new Refusal(400,"Check the name, status and photo.");
                    me.Nickname=name;me.Status=p.Status??"";me.Avatar=p.Avatar??"";
                    return new SocialResult{Id=me.Id};
                case "lookup": { Account other=Other(me,p.Id); return new SocialResult{Id=other.Id,CanMessage=CanMessage(me,other)}; }
                case "request":
                {
                    Account other=Other(me,p.Id);Link link=Get(me,other),back=Get(other,me);
                    if(link?.Relation=="blocked"||back?.Relation=="blocked")throw new Refusal(403,"This account cannot be added.");
                    if(link?.Relation=="accepted")throw new Refusal(409,"Already friends.");
                    // A request to someone who already asked is their request accepted.
                    if(link?.Relation=="incoming"){link.Relation=back.Relation="accepted";}
                    else{Set(me,other,"outgoing");Set(other,me,"incoming");}
                    return new SocialResult{Id=other.Id};
                }
                case "accept":
                {
                    Account other=Other(me,p.Id);Link link=Get(me,other);
                    if(link?.Relation!="incoming")throw new Refusal(409,"No request from that account.");
                    link.Relation="accepted";Set(other,me,"accepted");
                    return new SocialResult{Id=other.Id};
                }
                case "decline": case "remove":
                {
                    Account other=Other(me,p.Id);Link link=Get(me,other);
                    // Decline also cancels a request this user sent.
                    if(link==null||link.Relation=="blocked"||action=="decline"&&link.Relation!="incoming"&&link.Relation!="outgoing")throw new Refusal(409,"Nothing to "+action+".");
                    mine.Remove(other.Id);if(Get(other,me)?.Relation!="blocked")links[other.Id].Remove(me.Id);
                    return new SocialResult{Id=other.Id};
                }
                case "block":
                {
                    Account other=Other(me,p.Id);
                    Set(me,other,"blocked");if(Get(other,me)?.Relation!="blocked")links[other.Id].Remove(me.Id);
                    return new SocialResult{Id=other.Id};
                }
                case "unblock":
                {
                    Account other=Other(me,p.Id);
                    if(Get(me,other)?.Relation!="blocked")throw new Refusal(409,"That account is not blocked.");
                    mine.Remove(other.Id);return new SocialResult{Id=other.Id};
                }
                case "contact-settings":
                {
                    Link link=Get(me,Other(me,p.Id));
                    if(link==null)throw new Refusal(404,"Not in your contacts.");
                    if(p.Favorite.HasValue)link.Favorite=p.Favorite.Value;
                    if(p.Muted.HasValue)link.Muted=p.Muted.Value;
                    return new SocialResult();
                }
                case "history":
                {
                    Account other=Other(me,p.Id);
                    if(Blocked(me,other))throw new Refusal(403,"This conversation is unavailable.");
                    var list=Conversation(me,other);opened.Add(me.Id+"|"+other.Id);
                    if(list.Count>0)deliveredMarks[me.Id+"|"+other.Id]=list[list.Count-1].Seq;
                    long read,delivered;readMarks.TryGetValue(other.Id+"|"+me.Id,out read);deliveredMarks.TryGetValue(other.Id+"|"+me.Id,out delivered);
                    return new SocialResult{Id=other.Id,Messages=list.Skip(Math.Max(0,list.Count-200)).ToArray(),CanMessage=CanMessage(me,other),ReadByPeer=read,DeliveredByPeer=Math.Max(read,delivered)};
                }
                case "read":
                {
                    Account other=Other(me,p.Id);var list=Conversation(me,other);
                    long last=list.Count==0?0:list[list.Count-1].Seq,old;readMarks.TryGetValue(me.Id+"|"+other.Id,out old);
                    readMarks[me.Id+"|"+other.Id]=Math.Max(old,Math.Min(last,p.Seq??0));
                    return new SocialResult();
                }
                case "send":
                {
                    Account other=Other(me,p.Id);
                    if(!CanMessage(me,other))throw new Refusal(403,"This account accepts messages from friends only.");
                    if(string.IsNullOrWhiteSpace(p.Text)||p.Text.Length>2000)throw new Refusal(400,"Messages are 1 to 2000 characters.");
                    var list=Conversation(me,other);
                    // A retry carries the nonce of the first attempt and is stored once.
                    var message=list.FirstOrDefault(m=>m.Sender==me.Id&&p.Nonce!=null&&m.Nonce==p.Nonce);
                    if(message==null)list.Add(message=new SocialMessage{Seq=list.Count+1,Sender=me.Id,Text=p.Text,Utc=Now(),Style=p.Style,Nonce=p.Nonce});
                    return new SocialResult{Messages=new[]{message}};
                }
            }
            if(action.StartsWith("feedback-"))return Support(me,action.Substring(9),p);
            throw new Refusal(404,"Unknown action.");
        }

        SupportGroup Group(string id){return groups.FirstOrDefault(g=>g.Id==id)??throw new Refusal(404,"No such topic.");}
        SocialResult Support(Account me,string action,SocialPayload p)
        {
            if(action=="submit")
            {
                if(string.IsNullOrWhiteSpace(p.Title)||string.IsNullOrWhiteSpace(p.Text))throw new Refusal(400,"Enter a title and description.");
                // A repeated submit (same nonce) gets the first receipt back.
                var same=reports.FirstOrDefault(r=>r.Author==me.Id&&p.Nonce!=null&&r.Nonce==p.Nonce);
                if(same!=null)return new SocialResult{Receipt=same.Id};
                string kind=p.Kind=="report"?"report":"feedback",category=p.Category??"";
                var group=groups.FirstOrDefault(g=>g.Kind==kind&&g.Category==category&&string.Equals(g.Title,p.Title.Trim(),StringComparison.OrdinalIgnoreCase));
                if(group==null)groups.Add(group=new SupportGroup{Id=Token(8),Kind=kind,Title=p.Title.Trim(),Category=category,Status="NEW",Severity=1});
                var report=new SupportReport{Id=Token(8),Group=group.Id,Nonce=p.Nonce,Author=me.Id,Text=p.Text.Trim(),Utc=Now(),Version=p.Version,Room=p.Room,Target=p.Target,Context=p.Context,Attachment=p.Attachment,AttachmentName=p.Attachment?.Name};
                reports.Add(report);Count(group);
                return new SocialResult{Receipt=report.Id};
            }
            if(!me.Admin)throw new Refusal(403,"Support staff only.");
            switch(action)
            {
                case "list":
                    IOrderedEnumerable<SupportGroup> sorted=groups.OrderByDescending(g=>g.Severity);
                    sorted=p.Sort=="newest"?sorted.ThenByDescending(g=>g.Updated):p.Sort=="category"?sorted.ThenBy(g=>g.Category):p.Sort=="status"?sorted.ThenBy(g=>g.Status):sorted.ThenByDescending(g=>g.UniqueUsers);
                    return new SocialResult{Groups=sorted.Skip(Math.Max(0,p.Offset??0)).Take(100).ToArray(),Total=groups.Count,Role="admin"};
                case "update":
                {
                    var group=Group(p.Group);
                    if(!string.IsNullOrEmpty(p.Status))group.Status=p.Status;
                    if(p.Severity.HasValue)group.Severity=Math.Max(1,Math.Min(3,p.Severity.Value));
                    group.Updated=Now();return new SocialResult{Groups=new[]{group}};
                }
                case "merge":
                {
                    SupportGroup from=Group(p.Group),into=Group(p.MergeInto);
                    if(from==into)throw new Refusal(400,"Choose two different topics.");
                    foreach(var r in reports.Where(r=>r.Group==from.Id))r.Group=into.Id;
                    groups.Remove(from);Count(into);
                    return new SocialResult{Groups=new[]{into}};
                }
                case "detail": { var group=Group(p.Group); return new SocialResult{Reports=reports.Where(r=>r.Group==group.Id).ToArray()}; }
                case "attachment":
                {
                    var report=reports.FirstOrDefault(r=>r.Group==p.Group&&r.Id==p.Receipt)??throw new Refusal(404,"No such report.");
                    return new SocialResult{Attachment=report.Attachment};
                }
            }
            throw new Refusal(404,"Unknown action.");
        }
        void Count(SupportGroup group){group.UniqueUsers=reports.Where(r=>r.Group==group.Id).Select(r=>r.Author).Distinct().Count();group.Updated=Now();}

        Account Other(Account me,string id)
        {
            Account other;
            if(id==null||!accounts.TryGetValue(id.Trim(),out other))throw new Refusal(404,"No account with that VelsaVo ID.");
            if(other==me)throw new Refusal(400,"That is your own VelsaVo ID.");
            return other;
        }
        Link Get(Account owner,Account peer){Link link;return links[owner.Id].TryGetValue(peer.Id,out link)?link:null;}
        void Set(Account owner,Account peer,string relation){Link link=Get(owner,peer);if(link==null)links[owner.Id][peer.Id]=link=new Link();link.Relation=relation;}
        bool Blocked(Account a,Account b){return Get(a,b)?.Relation=="blocked"||Get(b,a)?.Relation=="blocked";}
        bool CanMessage(Account me,Account other){return !Blocked(me,other)&&(Get(me,other)?.Relation=="accepted"||!other.FriendsOnly);}
        static string Pair(Account a,Account b){return string.CompareOrdinal(a.Id.ToLowerInvariant(),b.Id.ToLowerInvariant())<0?a.Id.ToLowerInvariant()+"|"+b.Id.ToLowerInvariant():b.Id.ToLowerInvariant()+"|"+a.Id.ToLowerInvariant();}
        List<SocialMessage> Conversation(Account a,Account b)
        {
            string key=Pair(a,b);
            List<SocialMessage> list;if(!conversations.TryGetValue(key,out list))conversations[key]=list=new List<SocialMessage>();
            return list;
        }
        SocialContact Contact(Account me,Account other,Link link)
        {
            var list=Conversation(me,other);long read;readMarks.TryGetValue(me.Id+"|"+other.Id,out read);
            // Presence is shared with friends only, and Invisible shows as Offline.
            string presence=link.Relation=="accepted"&&other.Presence!="Invisible"?other.Presence:"Offline";
            return new SocialContact{Id=other.Id,Name=other.Nickname,Avatar=other.Avatar,Status=other.Status,Presence=presence,Relation=link.Relation,
                Unread=list.Count(m=>m.Seq>read&&m.Sender!=me.Id),Last=list.Count==0?null:list[list.Count-1].Utc,Favorite=link.Favorite,Muted=link.Muted,HasHistory=list.Count>0};
        }

        static string Now(){return DateTime.UtcNow.ToString("o");}
        static string Token(int bytes){var data=new byte[bytes];using(var random=RandomNumberGenerator.Create())random.GetBytes(data);return Hex(data);}
        static string Hex(byte[] data){return string.Concat(data.Select(b=>b.ToString("x2")));}
        static T Read<T>(string json){using(var i=new MemoryStream(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(json)?"{}":json)))return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(i);}
        static string Write<T>(T value){using(var o=new MemoryStream()){new DataContractJsonSerializer(typeof(T)).WriteObject(o,value);return Encoding.UTF8.GetString(o.ToArray());}}
    }
}
