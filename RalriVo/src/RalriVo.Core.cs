/*
 * Holds the core room logic of a chat client: matching @-mentions in text, a single timed
 * microphone, per-user flood moderation, a fixed catalog of public rooms, an in-memory demo room
 * service and a jitter buffer for incoming PCM frames. RoomMic and RoomModeration take an optional
 * clock that returns seconds, so tests can drive time; without one they use a Stopwatch started at
 * construction. Both lock a private gate and apply expiry lazily when called, with no timers.
 * DemoRoomService checks room ids through PublicRooms.Find, changes its dictionaries under its own
 * lock and raises Changed only after releasing it.
 */
using System; using System.Collections.Generic; using System.Linq;
using System.Drawing; using System.Runtime.Serialization; using System.IO; using System.IO.Compression; using System.Threading; using System.Net.Security; using System.Threading.Tasks; using System.Runtime.CompilerServices;
using Microsoft.Win32; using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.Wpf; using RalriVo;
namespace RalriVo {
/// <summary>
/// A match counts only where the neighbouring characters are not letters, digits, underscore or
/// '@', or where the match touches the edge of the text.
/// </summary>
public static class RoomMentions { static bool Boundary(char c){return !char.IsLetterOrDigit(c)&&c!='_'&&c!='@';}
 public static string Token(string name){return name.IndexOf(' ')<0?"@"+name:"@\""+name+"\"";}
 public static bool Contains(string text,string name){if(string.IsNullOrEmpty(text)||string.IsNullOrWhiteSpace(name))return false;
 // The quoted token is tried first; names with a space also match unquoted, as "@Mai Anh".
 return Match(text,Token(name))||(name.IndexOf(' ')>=0&&Match(text,"@"+name));}
 static bool Match(string text,string token){for(int i=0;i<text.Length;){int at=text.IndexOf(token,i,StringComparison.OrdinalIgnoreCase);if(at<0)return false;int end=at+token.Length;if((at==0||Boundary(text[at-1]))&&(end==text.Length||Boundary(text[end])))return true;i=at+1;}return false;}}
 /// <summary>
 /// Warning is true while a limited turn has 10 seconds or less left.
 /// </summary>
 public sealed class RoomMicState {public string Owner; public Guid Token; public double Remaining; public bool Unlimited; public bool Warning{get{return Owner!=null&&!Unlimited&&Remaining<=10;}}}
// One room microphone. Timing is injectable; state is atomic; stale turns cannot release a successor.
public sealed class RoomMic { readonly Func<double> now; readonly bool unlimited; readonly object gate=new object(); string owner; Guid token; double deadline;
 /// <summary>
 /// A null clock falls back to a Stopwatch; testUnlimited turns off expiry entirely.
 /// </summary>
 public RoomMic(Func<double> clock=null,bool testUnlimited=false){unlimited=testUnlimited;var watch=System.Diagnostics.Stopwatch.StartNew();now=clock??(()=>watch.Elapsed.TotalSeconds);}
 /// <summary>
 /// Clears the owner once the deadline has passed; most members call this under the lock before
 /// reading state.
 /// </summary>
 void Expire(){if(owner!=null&&!unlimited&&now()>=deadline){owner=null;token=Guid.Empty;}}
 public RoomMicState State{get{lock(gate){Expire();return new RoomMicState{Owner=owner,Token=token,Unlimited=unlimited,Remaining=owner==null||unlimited?0:Math.Max(0,deadline-now())};}}}
 /// <summary>
 /// Fails for a blank id or while the mic is held. Each turn gets a fresh Guid and a 90-second
 /// deadline; Release and Allows demand that Guid, so an older turn's token cannot end a newer turn
 /// by the same id.
 /// </summary>
 public bool Take(string id){lock(gate){Expire();if(string.IsNullOrWhiteSpace(id)||owner!=null)return false;owner=id;token=Guid.NewGuid();deadline=now()+90;return true;}}
 /// <summary>
 /// Expiry runs first, so a release after the deadline returns false.
 /// </summary>
 public bool Release(string id,Guid turn){lock(gate){Expire();if(owner!=id||token!=turn)return false;owner=null;token=Guid.Empty;return true;}}
 public bool Allows(string id,Guid turn){lock(gate){Expire();return owner!=null&&owner==id&&token==turn;}}
 /// <summary>
 /// Ignores the turn token and frees the mic from this id whatever turn it holds.
 /// </summary>
 public void Remove(string id){lock(gate)if(owner==id){owner=null;token=Guid.Empty;}}
 public void Reset(){lock(gate){owner=null;token=Guid.Empty;}}}
public sealed class ModerationResult { public bool Allowed; public string Notice; public bool Restricted;}
/// <summary>
/// One Entry per id, created on first lookup and never removed here.
/// </summary>
public sealed class RoomModeration { readonly Func<double> clock; readonly object gate=new object(); readonly Dictionary<string,Entry> entries=new Dictionary<string,Entry>();
 /// <summary>
 /// WarningUntil ends the 60-second warning window, Until ends a pause; Times and Texts hold
 /// accepted messages, Texts in normalized form.
 /// </summary>
 sealed class Entry {public double WarningUntil,Until;public bool Banned;public readonly Queue<double> Times=new Queue<double>();public readonly Queue<Tuple<double,string>> Texts=new Queue<Tuple<double,string>>();}
 public RoomModeration(Func<double> time=null){var watch=System.Diagnostics.Stopwatch.StartNew();clock=time??(()=>watch.Elapsed.TotalSeconds);}
 /// <summary>
 /// Even the read-only Remaining and Banned create an entry for an unknown id.
 /// </summary>
 Entry Get(string id){Entry e;if(!entries.TryGetValue(id,out e))entries.Add(id,e=new Entry());return e;}
 public double Remaining(string id){lock(gate)return Math.Max(0,Get(id).Until-clock());}
 public bool Banned(string id){lock(gate)return Get(id).Banned;}
 /// <summary>
 /// Checks run in order: ban, active pause, then flooding. A banned result has both Allowed and
 /// Restricted false.
 /// </summary>
 public ModerationResult CheckText(string id,string text){lock(gate){var e=Get(id);var now=clock();if(e.Banned)return new ModerationResult{Notice="You are banned from this LAN session."};
 // Seconds are rounded up, so 12.3 left shows as 13.
 if(e.Until>now)return new ModerationResult{Restricted=true,Notice="Text and microphone are paused for "+Math.Ceiling(e.Until-now)+" seconds."};
 while(e.Times.Count>0&&now-e.Times.Peek()>=10)e.Times.Dequeue();
 while(e.Texts.Count>0&&now-e.Texts.Peek().Item1>=20)e.Texts.Dequeue();
 // Trimming and lowercasing make "Hi " and "hi" count as repeats; a null text throws here.
 var normalized=text.Trim().ToLowerInvariant();
 // Flooding means eight accepted messages in the last 10 seconds, or the same normalized text
 // accepted three times in the last 20, so the 9th or 4th message trips it.
 bool flood=e.Times.Count>=8||e.Texts.Count(t=>t.Item2==normalized)>=3;
 // A flood inside the warning window pauses for 300 seconds and wipes warning and history, so the
 // user starts clean after the pause. A first flood only opens a 60-second warning. In both cases
 // the message is rejected and not recorded.
 if(flood){if(e.WarningUntil>now){e.Until=now+300;e.WarningUntil=0;e.Times.Clear();e.Texts.Clear();return new ModerationResult{Restricted=true,Notice="Repeated flooding: text and microphone paused for 5 minutes."};}
 e.WarningUntil=now+60;return new ModerationResult{Notice="Please slow down and avoid repeating messages. Continued flooding pauses text and microphone for 5 minutes."};}
 // Only accepted messages are recorded, so rejected attempts never lengthen the windows.
 e.Times.Enqueue(now);e.Texts.Enqueue(Tuple.Create(now,normalized));return new ModerationResult{Allowed=true};}}
 public void Warn(string id){lock(gate)Get(id).WarningUntil=clock()+60;}
 public void Restrict(string id){lock(gate)Get(id).Until=clock()+300;}
 public void Ban(string id){lock(gate)Get(id).Banned=true;}
 /// <summary>
 /// Lift clears pause, warning and history but leaves Banned set.
 /// </summary>
 public void Lift(string id){lock(gate){var e=Get(id);e.Until=0;e.WarningUntil=0;e.Times.Clear();e.Texts.Clear();}}}
public sealed class RoomReport { public string ReporterId,ReporterName,TargetId,TargetName,Reason; public DateTime Utc=DateTime.UtcNow; }
#region RalriVo.Core.Models.cs
public sealed class RoomDefinition {
    public readonly string Id;
    public readonly string Name;
    public readonly string Description;
    public readonly bool AdultsOnly;
    public RoomDefinition(string id, string name, string description,
        bool adults = false) {
        Id = id; Name = name; Description = description;
        AdultsOnly = adults;
    }
}
#endregion
#region RalriVo.Core.PublicRooms.cs
public static class PublicRooms {
    /// <summary>
    /// Ids are the lookup keys for Find and for DemoRoomService's dictionaries; only "unfiltered"
    /// is AdultsOnly.
    /// </summary>
    public static readonly RoomDefinition[] All = new RoomDefinition[] {
        new RoomDefinition("general","General Chat",
            "Everyday conversation, shared stories and friendly company."),
        new RoomDefinition("friends","Make Friends",
            "Meet people and find common interests."),
        new RoomDefinition("night","Late Night",
            "A relaxed place for late-night conversation."),
        new RoomDefinition("music","Music Talk",
            "Talk about artists and songs. Please do not broadcast music."),
        new RoomDefinition("movies","Movies & TV",
            "Discuss films and shows. Please do not stream media."),
        new RoomDefinition("gaming","Gaming",
            "Talk games, share tips and meet other players."),
        new RoomDefinition("life","Life & Relationships",
            "Share experiences and listen respectfully."),
        new RoomDefinition("vietnamese","Vietnamese",
            "Trò chuyện bằng tiếng Việt, làm quen và chia sẻ."),
        new RoomDefinition("english","English Lounge",
            "Friendly conversation in English."),
        new RoomDefinition("unfiltered","Unfiltered Lounge — 18+",
            "Adult conversation. Respect and room rules still apply.",
            true),
        new RoomDefinition("noithang","Straight Talk",
            "Speak freely. Respect people. Two-minute turns; follow the mic queue.")
    };    
    public const int Capacity = 50;
    /// <summary>
    /// Lookup is exact and case-sensitive; an unknown id throws ArgumentException.
    /// </summary>
    public static RoomDefinition Find(string id) {
        var room = All.FirstOrDefault(r => r.Id == id);
        if (room == null) throw new ArgumentException(
            "Unknown public room.");
        return room;
    }
}
#endregion
#region RalriVo.Core.DemoRoomService.cs
public sealed class RoomMember {
    public string Id;
    public string Name;
    public Presence Presence;
    /// <summary>
    /// Snapshots hand out copies, so callers cannot change the service's own lists.
    /// </summary>
    public RoomMember Copy() { return new RoomMember {
        Id = Id, Name = Name, Presence = Presence }; }
}
public sealed class RoomSnapshot {
    public RoomDefinition Room;
    public RoomMember[] Members;
    public string SpeakerId;
    public string[] Activity;
}
public sealed class DemoRoomService : IPublicRoomService {
    readonly object gate = new object();
    readonly Dictionary<string, List<RoomMember>> members = new Dictionary<string, List<RoomMember>>();
    readonly Dictionary<string, List<string>> activity = new Dictionary<string, List<string>>();
    /// <summary>
    /// Maps room id to speaking member id; a missing key or a null value both mean no speaker.
    /// </summary>
    readonly Dictionary<string, string> speakers = new Dictionary<string, string>();
    readonly string selfId;
    string selfName;
    Presence selfPresence;
    public string CurrentRoomId { get; private set; }
    public event Action Changed;
    public DemoRoomService(string id, string name, Presence presence) {
        selfId = id; selfName = name; selfPresence = presence;
        int slot = 0;
        string[] names = { "Alex", "Linh", "David", "Mai", "Sofia", "Chris" };
        string[] ids = { "Alex_42", "Linh_07", "David_01", "Mai_88", "Sofia_22", "Chris_16" };
        foreach (var room in PublicRooms.All) {
            var list = new List<RoomMember>();
            // Seeded sizes cycle 2 to 6, so the eleven rooms get 2,3,4,5,6,2,3,4,5,6,2 members;
            // the fourth member is Away, and the same ids repeat across rooms.
            int count = 2 + (slot++ % 5);
            for (int i = 0; i < count; i++) list.Add(new RoomMember {
                Id = ids[i % ids.Length], Name = names[i % names.Length] + " · demo",
                Presence = i == 3 ? Presence.Away : Presence.Online
            });
            members.Add(room.Id, list); activity.Add(room.Id, new List<string>());
        }
    }
    /// <summary>
    /// Copying the handler to a local means an unsubscribe between the check and the call cannot
    /// null it.
    /// </summary>
    void Notify() { var handler = Changed; if (handler != null) handler(); }
    void Activity(string id, string text) {
        // Keeps only the three newest entries.
        var log = activity[id]; log.Add(text);
        while (log.Count > 3) log.RemoveAt(0);
    }
    public RoomSnapshot Snapshot(string id) {
        lock (gate) {
            var room = PublicRooms.Find(id);
            string speaker; speakers.TryGetValue(id, out speaker);
            return new RoomSnapshot { Room = room, Members = members[id].Select(m => m.Copy()).ToArray(), SpeakerId = speaker, Activity = activity[id].ToArray() };
        }
    }
    /// <summary>
    /// Returns null on success or when already in the room; otherwise a message and unchanged
    /// state.
    /// </summary>
    public string Join(string id, bool adultConfirmed) {
        lock (gate) {
            var room = PublicRooms.Find(id);
            if (room.AdultsOnly && !adultConfirmed) return "Confirm that you are 18 or older before entering this room.";
            if (CurrentRoomId == id) return null;
            // Capacity is checked before leaving, so a failed join keeps the current room.
            if (members[id].Count >= PublicRooms.Capacity) return "This room is full (50/50). Your current room was kept.";
            // LeaveLocked removes self and clears the old room's speaker if it was self.
            LeaveLocked(); members[id].Add(new RoomMember { Id = selfId, Name = selfName, Presence = selfPresence });
            CurrentRoomId = id; Activity(id, selfName + " joined · local demo");
        }
        // Changed fires after the lock is released, so handlers run without holding gate.
        Notify(); return null;
    }
    void LeaveLocked() {
        if (CurrentRoomId == null) return;
        var old = CurrentRoomId; members[old].RemoveAll(m => m.Id == selfId);
        string speaker; if (speakers.TryGetValue(old, out speaker) && speaker == selfId) speakers.Remove(old);
        Activity(old, selfName + " left · local demo"); CurrentRoomId = null;
    }
    /// <summary>
    /// Notifies even when the caller was in no room.
    /// </summary>
    public void Leave() { lock (gate) LeaveLocked(); Notify(); }
    public void UpdateSelf(string name, Presence presence) {
        lock (gate) {
            selfName = name; selfPresence = presence;
            // First throws if self is absent; Join adds self and SetDemoCount refuses the current
            // room, which keeps self present.
            if (CurrentRoomId != null) { var mine = members[CurrentRoomId].First(m => m.Id == selfId); mine.Name = name; mine.Presence = presence; }
        }
        Notify();
    }
    public void SetDemoCount(string id, int count) {
        lock (gate) {
            PublicRooms.Find(id);
            // Refusing the current room stops the rebuild from wiping the caller's own entry.
            if (count < 0 || count > PublicRooms.Capacity || CurrentRoomId == id) throw new ArgumentException("Preview count must be 0–50 in a room you have not entered.");
            members[id].Clear();
            for (int i = 0; i < count; i++) members[id].Add(new RoomMember { Id = "preview-" + i, Name = "Member " + (i + 1) + " · demo", Presence = Presence.Online });
            // The speaker is dropped because the member list was replaced.
            speakers.Remove(id);
        }
        Notify();
    }
    public void SpeakerPreview(string id, string memberId) {
        lock (gate) {
            PublicRooms.Find(id);
            // A null memberId is accepted and clears the speaker.
            if (memberId != null && !members[id].Any(m => m.Id == memberId)) throw new ArgumentException("Preview speaker must be a room member.");
            speakers[id] = memberId;
        }
        Notify();
    }
}
#endregion
#region RalriVo.Core.StereoJitterBuffer.cs
public sealed class StereoJitterBuffer {
    readonly Queue<byte[]> frames = new Queue<byte[]>();
    readonly int frameBytes, alignment;
    bool primed;
    double oldest;
    public int Drops, Underruns;
    public StereoJitterBuffer(bool stereo48 = true) {
        // frameBytes caps one frame's size; alignment is the byte multiple every frame length must
        // meet.
        frameBytes = stereo48 ? 7680 : 1280; alignment = stereo48 ? 4 : 2;
    }
    public int Count { get { return frames.Count; } }
    /// <summary>
    /// Rejects null, empty, oversized or misaligned frames (7681 bytes fails both ways). A full
    /// queue of 8 counts a drop. The frame is cloned, so the caller may reuse its buffer.
    /// </summary>
    public bool Add(byte[] pcm, double now) {
        if (pcm == null || pcm.Length == 0 || pcm.Length > frameBytes ||
            pcm.Length % alignment != 0) return false;
        if (frames.Count >= 8) { Drops++; return false; }
        // oldest stamps the first frame after the queue empties, timing the priming wait.
        if (frames.Count == 0) oldest = now;
        frames.Enqueue((byte[])pcm.Clone()); return true;
    }
    /// <summary>
    /// Until primed, waits for two frames or for the first to wait 0.08 seconds. Then writes until
    /// write returns false, leaving that frame at the head for the next pump.
    /// </summary>
    public void Pump(double now, Func<byte[], bool> write) {
        if (!primed && !(frames.Count >= 2 ||
            (frames.Count > 0 && now - oldest >= .08))) return;
        primed = true;
        while (frames.Count > 0 && write(frames.Peek())) frames.Dequeue();
    }
    public void CheckUnderrun(bool outputEmpty) {
        // Unprimes only when both the queue and the output are empty, so the next Pump buffers
        // again; each such case counts one underrun.
        if (primed && frames.Count == 0) { if (outputEmpty) { primed = false; Underruns++; } }
    }
    /// <summary>
    /// Clear resets buffering but keeps the Drops and Underruns counters.
    /// </summary>
    public void Clear() { frames.Clear(); primed = false; }
}
#endregion
}
