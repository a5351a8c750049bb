/*
 * Provides the room-level controls for a LAN chat: mention detection in message text, a
 * single-holder microphone with timed turns, per-user flood moderation, a fixed catalogue of
 * public rooms, and a jitter buffer for incoming PCM audio. RoomMic and RoomModeration each guard
 * their state with their own lock. Both read time from an injectable clock in seconds that
 * defaults to a Stopwatch, so tests can drive expiry. Nothing runs in the background: timeouts are
 * only noticed when a public method is next called. StereoJitterBuffer has no lock of its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RalriVo {
    public static class RoomMentions {
        public static string Token(string name) => name.IndexOf(' ') >= 0 ? "@\"" + name + "\"" : "@" + name;
        static bool Boundary(char c) => !char.IsLetterOrDigit(c) && c != '_' && c != '@';
        public static bool Contains(string text, string name) {
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(name)) return false;
            // For spaced names, both the quoted token and the bare form "@Ann Lee" are accepted.
            return Match(text, Token(name)) || (name.IndexOf(' ') >= 0 && Match(text, "@" + name));
        }
        static bool Match(string text, string token) {
            for (int i = 0; i < text.Length;) {
                // Each case-insensitive occurrence is tried in turn. A hit counts only when it is
                // flanked by boundary characters or the ends of the text. Otherwise the scan
                // resumes one character later, so in "@Annie, @Ann" the first hit fails on 'i' and
                // the second succeeds.
                int p = text.IndexOf(token, i, StringComparison.OrdinalIgnoreCase); if (p < 0) return false;
                int e = p + token.Length; if ((p == 0 || Boundary(text[p - 1])) && (e == text.Length || Boundary(text[e]))) return true;
                i = p + 1;
            }
            return false;
        }
    }
    /// <summary>
    /// Warning is true when a timed turn has 10 seconds or less left.
    /// </summary>
    public sealed class RoomMicState { public string Owner; public Guid Token; public double Remaining; public bool Unlimited; public bool Warning => Owner != null && !Unlimited && Remaining <= 10; }
    public sealed class RoomMic {
        readonly Func<double> now; readonly bool unlimited; string owner; Guid token; double deadline; readonly object gate = new object();
        public RoomMic(Func<double> clock = null, bool testUnlimited = false) { unlimited = testUnlimited; var watch = Stopwatch.StartNew(); now = clock ?? (() => watch.Elapsed.TotalSeconds); }
        /// <summary>
        /// Clears the holder once the deadline passes. It runs first in every locked method except
        /// Remove and Reset.
        /// </summary>
        void Expire() { if (owner != null && !unlimited && now() >= deadline) { owner = null; token = Guid.Empty; } }
        public RoomMicState State { get { lock (gate) { Expire(); return new RoomMicState { Owner = owner, Token = token, Unlimited = unlimited, Remaining = owner == null || unlimited ? 0 : Math.Max(0, deadline - now()) }; } } }
        /// <summary>
        /// Fails if the id is blank or anyone, including this same id, already holds the mic. Each
        /// success issues a fresh token and a deadline 90 seconds out.
        /// </summary>
        public bool Take(string id) { lock (gate) { Expire(); if (string.IsNullOrWhiteSpace(id) || owner != null) return false; owner = id; token = Guid.NewGuid(); deadline = now() + 90; return true; } }
        public bool Release(string id, Guid turn) { lock (gate) { Expire(); if (owner != id || token != turn) return false; owner = null; token = Guid.Empty; return true; } }
        // Token is the release authority. A connection may reuse its public id, but an older producer from the same connection must not unlock the mic.
        public bool Allows(string id, Guid turn) { lock (gate) { Expire(); return owner != null && owner == id && token == turn; } }
        /// <summary>
        /// Drops the holder by id alone, with no token check, unlike Release.
        /// </summary>
        public void Remove(string id) { lock (gate) { if (owner == id) { owner = null; token = Guid.Empty; } } }
        public void Reset() { lock (gate) { owner = null; token = Guid.Empty; } }
    }

    public sealed class ModerationResult { public bool Allowed; public string Notice; public bool Restricted; }
    public sealed class RoomModeration {
        /// <summary>
        /// Times keeps the arrival times of accepted messages for a 10-second window. Texts pairs
        /// times with normalized text for a 20-second window. WarningUntil ends the warning period,
        /// and Until ends a restriction.
        /// </summary>
        sealed class Entry { public double WarningUntil, Until; public bool Banned; public readonly Queue<double> Times = new Queue<double>(); public readonly Queue<Tuple<double, string>> Texts = new Queue<Tuple<double, string>>(); }
        readonly Func<double> clock; readonly object gate = new object(); readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        public RoomModeration(Func<double> time = null) { var watch = Stopwatch.StartNew(); clock = time ?? (() => watch.Elapsed.TotalSeconds); }
        /// <summary>
        /// Creates an entry on first lookup, so even read-only calls such as Banned or Remaining
        /// add the id to the dictionary.
        /// </summary>
        Entry Get(string id) { Entry e; if (!entries.TryGetValue(id, out e)) entries.Add(id, e = new Entry()); return e; }
        public double Remaining(string id) { lock (gate) return Math.Max(0, Get(id).Until - clock()); }
        public bool Banned(string id) { lock (gate) return Get(id).Banned; }
        public ModerationResult CheckText(string id, string text) {
            lock (gate) {
                var e = Get(id); double now = clock();
                if (e.Banned) return new ModerationResult { Notice = "You are banned from this LAN session." };
                // The remaining time is rounded up, so 12.3 seconds left reads as 13 seconds.
                if (e.Until > now) return new ModerationResult { Restricted = true, Notice = "Text and microphone are paused for " + Math.Ceiling(e.Until - now) + " seconds." };
                while (e.Times.Count > 0 && now - e.Times.Peek() >= 10) e.Times.Dequeue();
                while (e.Texts.Count > 0 && now - e.Texts.Peek().Item1 >= 20) e.Texts.Dequeue();
                var normalized = text.Trim().ToLowerInvariant();
                // Only accepted messages are queued, so a ninth message within 10 seconds, or a
                // third identical one within 20 seconds after trimming and lowercasing, is treated
                // as flooding.
                bool flood = e.Times.Count >= 8 || e.Texts.Count(t => t.Item2 == normalized) >= 3;
                if (flood) {
                    // A flood inside the warning window restricts the user for 300 seconds and
                    // wipes the history. A first flood only opens a 60-second warning, and that
                    // message is rejected.
                    if (e.WarningUntil > now) { e.Until = now + 300; e.WarningUntil = 0; e.Times.Clear(); e.Texts.Clear(); return new ModerationResult { Restricted = true, Notice = "Repeated flooding: text and microphone paused for 5 minutes." }; }
                    e.WarningUntil = now + 60;
                    return new ModerationResult { Notice = "Please slow down and avoid repeating messages. Continued flooding pauses text and microphone for 5 minutes." };
                }
                e.Times.Enqueue(now); e.Texts.Enqueue(Tuple.Create(now, normalized));
                return new ModerationResult { Allowed = true };
            }
        }
        public void Warn(string id) { lock (gate) Get(id).WarningUntil = clock() + 60; }
        public void Restrict(string id) { lock (gate) Get(id).Until = clock() + 300; }
        public void Ban(string id) { lock (gate) Get(id).Banned = true; }
        /// <summary>
        /// Leaves Banned untouched, so a ban is not lifted here.
        /// </summary>
        public void Lift(string id) { lock (gate) { var e = Get(id); e.Until = 0; e.WarningUntil = 0; e.Times.Clear(); e.Texts.Clear(); } }
    }
    public sealed class RoomReport {
        public string ReporterId, ReporterName, TargetId, TargetName, Reason;
        public DateTime Utc = DateTime.UtcNow;
    }
    public sealed class RoomDefinition {
        public readonly string Id,Name,Description;
        public readonly bool AdultsOnly;
        public RoomDefinition(string id,string name,string description,bool adults=false){Id=id;Name=name;Description=description;AdultsOnly=adults;}
    }
    public static class PublicRooms {
        public const int Capacity = 50;
        public static readonly RoomDefinition[] All={
            new RoomDefinition("general","General Chat","Everyday conversation, shared stories and friendly company."),
            new RoomDefinition("friends","Make Friends","Meet people and find common interests."),
            new RoomDefinition("night","Late Night","A relaxed place for late-night conversation."),
            new RoomDefinition("music","Music Talk","Talk about artists and songs. Please do not broadcast music."),
            new RoomDefinition("movies","Movies & TV","Discuss films and shows. Please do not stream media."),
            new RoomDefinition("gaming","Gaming","Talk games, share tips and meet other players."),
            new RoomDefinition("life","Life & Relationships","Share experiences and listen respectfully."),
            new RoomDefinition("vietnamese","Vietnamese","Trò chuyện bằng tiếng Việt, làm quen và chia sẻ."),
            new RoomDefinition("english","English Lounge","Friendly conversation in English."),
            new RoomDefinition("unfiltered","Unfiltered Lounge — 18+","Adult conversation. Respect and room rules still apply.", true),
            new RoomDefinition("noithang","NÓI THẲNG","Speak freely. Respect people. Two-minute turns; follow the mic queue.")};
        /// <summary>
        /// Ids are compared ordinally and case-sensitively, and an unknown id throws
        /// ArgumentException.
        /// </summary>
        public static RoomDefinition Find(string id)=>All.FirstOrDefault(r=>r.Id==id) ?? throw new ArgumentException("Unknown public room.");
    }
    public sealed class RoomMember { public string Id,Name; public Presence Presence; public RoomMember Copy()=>new RoomMember{Id=Id,Name=Name,Presence=Presence}; }
    public sealed class RoomSnapshot { public RoomDefinition Room; public RoomMember[] Members; public string SpeakerId; public string[] Activity; }

    public sealed class StereoJitterBuffer {
        readonly Queue<byte[]> frames = new Queue<byte[]>();
        readonly int frameBytes, alignment; bool primed; double oldest; public int Drops, Underruns;
        /// <summary>
        /// 40 ms of 48 kHz stereo 16-bit audio is 40 × 48 × 2 channels × 2 bytes = 7680 bytes, the
        /// largest frame accepted. The other mode caps frames at 1280 bytes with 2-byte alignment.
        /// </summary>
        public StereoJitterBuffer(bool stereo48 = true) { frameBytes = stereo48 ? 40 * 48 * 2 * 2 : 640 * 2; alignment = stereo48 ? 4 : 2; }
        public int Count => frames.Count;
        public bool Add(byte[] pcm, double now) {
            // Shorter frames are allowed, but their length must be a whole multiple of one sample
            // across all channels.
            if (pcm == null || pcm.Length == 0 || pcm.Length > frameBytes || pcm.Length % alignment != 0) return false;
            // At most 8 frames wait. When the queue is full, the newest frame is rejected and
            // counted in Drops.
            if (frames.Count >= 8) { Drops++; return false; }
            // Records when the first frame entered an empty queue, which sets the start of the
            // priming delay.
            if (frames.Count == 0) oldest = now;
            // Stores a copy, so the caller can reuse its buffer.
            frames.Enqueue((byte[])pcm.Clone());
            return true;
        }
        public void Pump(double now, Func<byte[], bool> write) {
            // Until primed, playback waits for 2 queued frames or for the oldest frame to wait
            // 0.08 seconds. With one frame arriving at 1.00, a pump at 1.05 returns and a pump at
            // 1.09 plays it.
            if (!primed && frames.Count < 2 && (frames.Count == 0 || now - oldest < .08)) return;
            primed = true;
            // When write returns false, draining stops and that frame stays at the head for the
            // next pump.
            while (frames.Count > 0) { if (!write(frames.Peek())) return; frames.Dequeue(); }
        }
        /// <summary>
        /// Priming is re-armed only when both the queue and the output are empty.
        /// </summary>
        public void CheckUnderrun(bool outputEmpty) { if (primed && frames.Count == 0 && outputEmpty) { primed = false; Underruns++; } }
        /// <summary>
        /// Drops and Underruns keep their counts across Clear.
        /// </summary>
        public void Clear() { frames.Clear(); primed = false; }
    }
}
