/*
 * Holds per-device settings as public fields with defaults, and can produce a copy that is edited
 * without changing the original.
 */
namespace RalriVo;

public sealed class DevicePreferences
{
    /// <summary>
    /// MemberwiseClone copies each field, and every field is a value type or an immutable string,
    /// so the copy and original stay independent.
    /// </summary>
    public DevicePreferences Copy() => (DevicePreferences)MemberwiseClone();
    public string Language = "en";
    public int Theme;
    public bool FriendNotices = true;
    public bool PresenceAnimations = true;
    public bool RoomWarningSound = true;
    public bool RoomMicShortcut;
    public bool FriendsOnlyPm;
    public bool FriendsOnlyCalls = true;
    public bool PurpleRoomSkin = true;
}
