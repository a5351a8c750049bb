/*
 * Simulates one voice call locally as a state machine whose timeouts come from the injected clock.
 * Ring moves Calling to Ringing, Accept moves Ringing to Connected, and Disconnect drops to
 * Reconnecting. Reconnecting returns to Connected only after RestoreLink sets the link flag and a
 * later Tick sees it. Tick also fails calling, ringing or reconnecting sessions once the shared
 * deadline passes. Every state change raises Changed synchronously, and accepted audio goes out
 * through Frame.
 */
using System;
using System.Windows.Threading;

namespace RalriVo
{
    public sealed class LocalVoiceSession
    {
        readonly Func<DateTime> now;
        /// <summary>
        /// Set 30 seconds after construction and reset only by Disconnect; Ring does not extend it,
        /// so a ringing call fails 30 seconds after it started, not after it began ringing.
        /// </summary>
        DateTime deadline;
        public VoiceState State { get; private set; }
        public bool CallerMuted { get; private set; }
        public bool ReceiverMuted { get; private set; }
        public bool LinkAvailable { get; private set; }
        public string Reason { get; private set; }
        public readonly Guid Id = Guid.NewGuid();
        public event Action Changed;
        public event Action<bool, byte[]> Frame;

        public LocalVoiceSession(Func<DateTime> clock)
        {
            now = clock; State = VoiceState.Calling; LinkAvailable = true;
            deadline = now().AddSeconds(30); Reason = "Local demo: calling";
        }
        void Update(VoiceState state, string reason)
        {
            State = state; Reason = reason; if (Changed != null) Changed();
        }
        public bool Ring()
        {
            if (State != VoiceState.Calling) return false;
            Update(VoiceState.Ringing, "Local demo: ringing"); return true;
        }
        public bool Accept()
        {
            if (State != VoiceState.Ringing || !LinkAvailable) return false;
            Update(VoiceState.Connected, "Connected to local demo endpoint · audio off"); return true;
        }
        public void Mute(bool caller, bool value)
        {
            if (State != VoiceState.Connected && State != VoiceState.Reconnecting) return;
            if (caller) CallerMuted = value; else ReceiverMuted = value;
            if (Changed != null) Changed();
        }
        public bool Send(Guid session, bool caller, byte[] pcm)
        {
            // The session id must match this instance, and each side's mute flag blocks only that
            // side's frames.
            if (session != Id || State != VoiceState.Connected || !LinkAvailable || (caller ? CallerMuted : ReceiverMuted)) return false;
            // 40 ms mono 16 kHz signed-16 PCM is 1280 bytes; keep a small bound.
            if (pcm == null || pcm.Length == 0 || pcm.Length > 1280 || pcm.Length % 2 != 0) return false;
            // Subscribers receive a copy, so the sender may reuse its buffer; true is returned
            // even when nobody is subscribed.
            if (Frame != null) Frame(caller, (byte[])pcm.Clone()); return true;
        }
        public void Disconnect()
        {
            if (State != VoiceState.Connected) return;
            LinkAvailable = false; deadline = now().AddSeconds(30);
            Update(VoiceState.Reconnecting, "Demo link lost · reconnecting · audio stopped");
        }
        public void RestoreLink() { if (State == VoiceState.Reconnecting) LinkAvailable = true; }
        /// <summary>
        /// A restored link is checked before the deadline. The Failed reason is evaluated before
        /// Update assigns State, so it names the state that timed out.
        /// </summary>
        public void Tick()
        {
            if (State == VoiceState.Reconnecting && LinkAvailable)
                Update(VoiceState.Connected, "Demo link restored · restart audio when ready");
            else if ((State == VoiceState.Calling || State == VoiceState.Ringing || State == VoiceState.Reconnecting) && now() >= deadline)
                Update(VoiceState.Failed, State == VoiceState.Reconnecting ? "Reconnect timed out" : "No answer");
        }
        public void End(string reason)
        {
            if (State == VoiceState.Ended || State == VoiceState.Failed) return;
            Update(VoiceState.Ended, reason);
        }
    }
}
