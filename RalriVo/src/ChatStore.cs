namespace RalriVo {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// One private conversation on this PC: its messages, the unsent draft with the nonce a retried
    /// send reuses, the unread count and the local mute and block choices.
    /// </summary>
    public sealed class ChatLog {
        public string OwnId, PeerId;
        public string Draft = "";
        public string DraftNonce = "";
        public int UnreadCount;
        public bool Muted, Blocked;
        public List<RoomMessage> Messages = new List<RoomMessage>();
    }
    /// <summary>
    /// Keeps each conversation in its own file, encrypted for the current Windows user the same way
    /// RoomStore keeps room drafts.
    /// </summary>
    public sealed class ChatStore {
        private readonly string root;
        public ChatStore(string directory) { root = Path.GetFullPath(directory); }
        /// <summary>
        /// Ids are compared ignoring case, and a hash of each id names the folder and the file, so
        /// no id text reaches the path.
        /// </summary>
        private static string Key(string id) {
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(id.ToLowerInvariant()))).Replace("-", "").Substring(0, 32);
        }
        public string PathFor(string own, string peer) { return Path.Combine(root, Key(own), Key(peer) + ".chat"); }
        public bool Exists(string own, string peer) { return File.Exists(PathFor(own, peer)); }
        /// <summary>
        /// The entropy ties a file to its account and peer, so a file copied to another
        /// conversation fails Unprotect.
        /// </summary>
        private static byte[] Entropy(string ownKey, string peerKey) { return Encoding.UTF8.GetBytes("RalriVo.Chats.V1|" + ownKey + "|" + peerKey); }
        /// <summary>
        /// A missing file is an empty conversation. A file that cannot be decrypted or read, or
        /// that belongs to another conversation, throws instead of returning an empty one.
        /// </summary>
        public ChatLog Load(string own, string peer) {
            string path = PathFor(own, peer);
            if (!File.Exists(path)) return new ChatLog { OwnId = own, PeerId = peer };
            ChatLog result = Read(path, Key(own), Key(peer));
            result.OwnId = own; result.PeerId = peer;
            return result;
        }
        private static ChatLog Read(string path, string ownKey, string peerKey) {
            if (new FileInfo(path).Length > 12582912) throw new IOException("Chat history is too large to open safely.");
            XElement source = RoomStore.ReadProtected(path, Entropy(ownKey, peerKey)).Root;
            if ((string)source.Attribute("account") != ownKey || (string)source.Attribute("peerKey") != peerKey || (string)source.Attribute("version") != "1")
                throw new IOException("Chat history identity mismatch.");
            ChatLog result = new ChatLog { OwnId = (string)source.Attribute("own"), PeerId = (string)source.Attribute("peer"),
                Draft = (string)source.Element("draft") ?? "", DraftNonce = (string)source.Attribute("nonce") ?? "",
                UnreadCount = (int)source.Attribute("unread"), Muted = (bool)source.Attribute("muted"), Blocked = (bool)source.Attribute("blocked") };
            foreach (XElement bubble in source.Elements("message"))
                result.Messages.Add(new RoomMessage { Id = (string)bubble.Attribute("id"),
                    AuthorId = (string)bubble.Attribute("author"), Name = (string)bubble.Attribute("name"),
                    Utc = DateTime.Parse((string)bubble.Attribute("utc"), null, DateTimeStyles.RoundtripKind),
                    Text = bubble.Value, Format = RoomTextFormat.Read(bubble) });
            Validate(result);
            return result;
        }
        private static void Validate(ChatLog log) {
            if (string.IsNullOrWhiteSpace(log.OwnId) || string.IsNullOrWhiteSpace(log.PeerId) || log.Draft == null || log.Draft.Length > 2000
                || log.DraftNonce == null || log.UnreadCount < 0)
                throw new ArgumentException("Invalid private chat.");
            HashSet<string> ids = new HashSet<string>();
            foreach (RoomMessage bubble in log.Messages)
                if (string.IsNullOrWhiteSpace(bubble.Id) || !ids.Add(bubble.Id) || string.IsNullOrWhiteSpace(bubble.AuthorId)
                    || string.IsNullOrWhiteSpace(bubble.Text) || bubble.Text.Length > 2000)
                    throw new ArgumentException("Invalid private message.");
        }
        public void Save(ChatLog log) {
            Validate(log);
            string path = PathFor(log.OwnId, log.PeerId);
            // Loading the existing file first makes Save throw on a file it cannot decrypt, instead
            // of overwriting it.
            if (File.Exists(path)) Load(log.OwnId, log.PeerId);
            string ownKey = Key(log.OwnId), peerKey = Key(log.PeerId);
            XElement document = new XElement("chat", new XAttribute("version", 1), new XAttribute("account", ownKey),
                new XAttribute("peerKey", peerKey), new XAttribute("own", log.OwnId), new XAttribute("peer", log.PeerId),
                new XAttribute("nonce", log.DraftNonce), new XAttribute("unread", log.UnreadCount),
                new XAttribute("muted", log.Muted), new XAttribute("blocked", log.Blocked), new XElement("draft", log.Draft));
            foreach (RoomMessage bubble in log.Messages) {
                XElement message = new XElement("message", new XAttribute("id", bubble.Id), new XAttribute("author", bubble.AuthorId),
                    new XAttribute("name", bubble.Name ?? ""), new XAttribute("utc", bubble.Utc.ToString("o")), bubble.Text);
                bubble.Format.Write(message);
                document.Add(message);
            }
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(document.ToString()), Entropy(ownKey, peerKey), DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique temp file is flushed and then swapped in, so a crash leaves either the old
            // file or the new one.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(temp, protectedBytes);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
