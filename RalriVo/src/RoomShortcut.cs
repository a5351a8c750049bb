/*
 * Returns true only when enabled, active, not editing, not repeating, with exact keys.
 */
namespace RalriVo
{
    public static class RoomShortcut
    {
        public static bool ShouldToggle(bool enabled, bool active, bool editing, bool repeat,
            bool exactKeys)
        {
            return enabled && active && !editing && !repeat && exactKeys;
        }
    }
}
