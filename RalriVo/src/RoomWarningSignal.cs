/*
 * Signals once per state token, when self owns the state with 1 to 10 remaining.
 */
using System;

namespace RalriVo
{
    public sealed class RoomWarningSignal
    {
        private Guid warned;

        public bool ShouldPlay(RoomMicState state, string self, bool enabled)
        {
            if (!enabled || state.Owner != self || state.Owner == null || state.Remaining <= 0 ||
                state.Remaining > 10 || state.Token == Guid.Empty ||
                state.Token == warned) return false;
            // A repeated token now returns false; a new token can signal again.
            warned = state.Token;
            return true;
        }
    }
}
