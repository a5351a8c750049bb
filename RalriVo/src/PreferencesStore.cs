/*
 * Loads and saves this device's preferences as one XML element whose attributes hold the choices.
 * Load parses with DTDs and external resolution off, checks the root name and version, fills
 * defaults for four optional attributes and requires the other five, then validates. Save
 * validates, re-reads any existing file so an unreadable one makes it throw before writing, then
 * writes a temporary file and swaps it in, keeping the old file as a backup.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace RalriVo
{
    /// <summary>
    /// Stores only this device's safe startup choices. It never writes credentials,
    /// session identifiers, notifications, chats, or notification-position data.
    /// </summary>
    public sealed class PreferencesStore
    {
        private readonly string path;

        public PreferencesStore(string file)
        {
            path = Path.GetFullPath(file);
        }

        public DevicePreferences Load(DevicePreferences fallback)
        {
            if (!File.Exists(path)) return fallback.Copy();
            // Files over 65,536 bytes are rejected before parsing; the reader below also caps the
            // document at that many characters.
            if (new FileInfo(path).Length > 64 * 1024)
                throw new IOException("Settings file is too large.");
            XElement root;
            using (var reader = XmlReader.Create(path, new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 64 * 1024
            })) root = XElement.Load(reader);
            // A missing version casts to null, which is not 1, so it fails here too.
            if (root.Name != "preferences" || (int?)root.Attribute("version") != 1)
                throw new IOException("Settings format could not be read.");
            // The last five casts are non-nullable, so a missing attribute throws instead of
            // defaulting, and unparsable text such as theme="x" throws a FormatException.
            var value = new DevicePreferences {
                Language = (string)root.Attribute("language") ?? "en",
                FriendsOnlyPm = (bool?)root.Attribute("friendsOnlyPm") ?? false,
                FriendsOnlyCalls = (bool?)root.Attribute("friendsOnlyCalls") ?? true,
                PurpleRoomSkin = (bool?)root.Attribute("purpleRoomSkin") ?? true,
                Theme = (int)root.Attribute("theme"),
                FriendNotices = (bool)root.Attribute("friendNotices"),
                PresenceAnimations = (bool)root.Attribute("animations"),
                RoomWarningSound = (bool)root.Attribute("roomSound"),
                RoomMicShortcut = (bool)root.Attribute("roomShortcut")
            };
            // Values that parse but break the rules, such as theme="4" or language="fr", fail
            // here.
            Validate(value);
            return value;
        }

        private static void Validate(DevicePreferences value)
        {
            if (value == null || (value.Language != "en" && value.Language != "vi") ||
                value.Theme < 0 || value.Theme > 3)
                throw new ArgumentException("Choose System, Light, Dark or Gold.");
        }

        public void Save(DevicePreferences value)
        {
            Validate(value);
            // The loaded result is discarded; this only makes a bad existing file stop the save.
            if (File.Exists(path)) Load(value);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var root = new XElement("preferences",
                new XAttribute("version", 1),
                new XAttribute("language", value.Language),
                new XAttribute("friendsOnlyPm", value.FriendsOnlyPm),
                new XAttribute("friendsOnlyCalls", value.FriendsOnlyCalls),
                new XAttribute("purpleRoomSkin", value.PurpleRoomSkin),
                new XAttribute("theme", value.Theme),
                new XAttribute("friendNotices", value.FriendNotices),
                new XAttribute("animations", value.PresenceAnimations),
                new XAttribute("roomSound", value.RoomWarningSound),
                new XAttribute("roomShortcut", value.RoomMicShortcut));
            // The random suffix keeps the temporary file unique and in the target's directory.
            string temporary = path + "." +
                Guid.NewGuid().ToString("N") + ".tmp";
            // Any failure leaves the temporary file deleted by the finally block, and the target
            // untouched until the swap.
            try {
                using (var stream = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None)) {
                    root.Save(stream);
                    // Flush(true) writes the data to disk before the swap.
                    stream.Flush(true);
                }
                // Replace keeps the previous file as path plus ".bak".
                if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
                else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
