/*
 * Cycles through a fixed ring of slot indices, resuming each drain where the previous one stopped.
 */
using System;

namespace RalriVo
{
    public sealed class VoiceCaptureOrder
    {
        int next;
        readonly int count;
        public VoiceCaptureOrder(int count)
        {
            if (count < 1) throw new ArgumentOutOfRangeException("count");
            this.count = count;
        }
        public void Drain(Func<int, bool> consume)
        {
            for (int i = 0; i < count; i++)
            {
                // A false return leaves next unchanged, so that slot is offered first next time.
                if (!consume(next)) return;
                next = (next + 1) % count;
            }
        }
    }
}
