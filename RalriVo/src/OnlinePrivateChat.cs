using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace RalriVo
{
    /// <summary>
    /// The private message window for one online contact. History, read marks and sends go through
    /// the social client; the draft and the nonce of a failed send are kept in the ChatStore, so a
    /// retry carries the same nonce and the server can drop a duplicate.
    /// </summary>
    internal sealed class OnlinePrivateChat
    {
        readonly string peerId;
        readonly string ownId;
        readonly OnlineSocialClient social;
        readonly ChatStore drafts;
        readonly Action sync;
        readonly Action<string, bool> setBlock;
        readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        internal readonly Window Window;
        readonly TextBlock contactName, presence, summary, footer;
        readonly TextBox find, composer;
        readonly Button clear, call, attach, block, send, retry;
        readonly StackPanel history;
        readonly ScrollViewer scroll;
        SocialContact contact;
        SocialMessage[] messages = new SocialMessage[0];
        long readByPeer, lastRead;
        bool connected, canMessage, disabled;
        /// <summary>
        /// The nonce stays with the text it was made for until the server acknowledges that text.
        /// </summary>
        string nonce, nonceText;
        /// <summary>
        /// The nonce of the send in flight; null when idle.
        /// </summary>
        internal string sending;
        internal bool Muted;

        internal OnlinePrivateChat(string buddyId, string ownId, OnlineSocialClient social, ChatStore drafts, ResourceDictionary resources, Action sync, Action<string, bool> setBlock)
        {
            peerId = buddyId; this.ownId = ownId; this.social = social; this.drafts = drafts; this.sync = sync; this.setBlock = setBlock;
            // The stored draft is read before any window exists, so an unreadable store throws to the
            // caller and no half-built window is left.
            var stored = drafts.Load(ownId, peerId);
            Window = new Window { Title = "VelsaVo Beta — @" + peerId, Width = 420, Height = 540, MinWidth = 360, MinHeight = 420, Resources = resources, FontFamily = new FontFamily("Segoe UI"), FontSize = 14 };
            Window.SetResourceReference(Control.BackgroundProperty, "Panel");
            Window.SetResourceReference(Control.ForegroundProperty, "Ink");
            // A window built in code has no name scope, and RegisterName below needs one.
            NameScope.SetNameScope(Window, new NameScope());
            var root = new DockPanel { Margin = new Thickness(14) };
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            call = new Button { Name = "Call", Visibility = Visibility.Collapsed };
            attach = new Button { Name = "Attach", Visibility = Visibility.Collapsed };
            block = new Button { Margin = new Thickness(6, 0, 0, 0) };
            foreach (var button in new[] { block, attach, call }) { DockPanel.SetDock(button, Dock.Right); header.Children.Add(button); }
            var identity = new StackPanel();
            contactName = new TextBlock { Name = "Contact", Text = "@" + peerId, FontWeight = FontWeights.Bold, FontSize = 16 };
            presence = new TextBlock { Name = "PresenceLabel", FontSize = 12 };
            identity.Children.Add(contactName); identity.Children.Add(presence); header.Children.Add(identity);
            DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
            var search = new DockPanel();
            clear = new Button { Name = "PmSearchClear", Content = "×", Margin = new Thickness(6, 0, 0, 0) };
            DockPanel.SetDock(clear, Dock.Right); search.Children.Add(clear);
            find = new TextBox { Name = "Find", MaxLength = 100 };
            search.Children.Add(find);
            DockPanel.SetDock(search, Dock.Top); root.Children.Add(search);
            summary = new TextBlock { Name = "PmSearchSummary", FontSize = 12, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            DockPanel.SetDock(summary, Dock.Top); root.Children.Add(summary);
            var compose = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            send = new Button { Name = "Send", IsEnabled = false, Margin = new Thickness(6, 0, 0, 0) };
            retry = new Button { Name = "RetrySend", Visibility = Visibility.Collapsed, Margin = new Thickness(6, 0, 0, 0) };
            foreach (var button in new[] { send, retry }) { DockPanel.SetDock(button, Dock.Right); compose.Children.Add(button); }
            composer = new TextBox { Name = "Composer", MaxLength = 2000, TextWrapping = TextWrapping.Wrap, MaxHeight = 120, Text = stored.Draft ?? "" };
            compose.Children.Add(composer);
            DockPanel.SetDock(compose, Dock.Bottom); root.Children.Add(compose);
            footer = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            footer.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
            history = new StackPanel { Name = "History", Margin = new Thickness(0, 8, 0, 0) };
            scroll = new ScrollViewer { Content = history, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            root.Children.Add(scroll);
            foreach (FrameworkElement element in new FrameworkElement[] { contactName, presence, find, summary, clear, call, attach, send, retry, composer, history }) Window.RegisterName(element.Name, element);
            Window.Content = root;
            // A stored nonce belongs to the stored draft, which was never acknowledged.
            if (!string.IsNullOrEmpty(stored.DraftNonce)) { nonce = stored.DraftNonce; nonceText = composer.Text; }
            find.TextChanged += delegate { Render(); };
            clear.Click += delegate { find.Clear(); };
            send.Click += delegate { Send(); };
            retry.Click += delegate { Send(); };
            composer.KeyDown += (s, e) => { if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None) { e.Handled = true; Send(); } };
            block.Click += delegate { if (MessageBox.Show(Window, T("Block @" + peerId + "? This prevents private messages and friend requests.", "Chặn @" + peerId + "? Việc này ngăn PM và lời mời kết bạn."), T("Block account", "Chặn tài khoản"), MessageBoxButton.YesNo) == MessageBoxResult.Yes) setBlock(peerId, true); };
            // A send in flight, or a draft that could not be saved, keeps the window open; the
            // messenger counts such chats before it closes.
            Window.Closing += (s, e) => { if (sending != null || !SaveDraft()) { e.Cancel = true; footer.Text = T("A private message is finishing or the draft could not be saved.", "PM đang gửi hoặc chưa lưu được bản nháp."); } };
            Window.Closed += delegate { timer.Stop(); };
            LanguageUi.Watch(Window, RefreshAppearance);
            RefreshAppearance();
            timer.Tick += delegate { Poll(); };
            timer.Start();
            Poll();
        }

        static string T(string en, string vi) { return Locale.Current.Language == "vi" ? vi : en; }

        internal void RefreshAppearance()
        {
            find.ToolTip = T("Search this conversation", "Tìm trong cuộc trò chuyện");
            clear.ToolTip = T("Clear search", "Xóa tìm kiếm");
            call.Content = T("Call", "Gọi");
            attach.Content = T("Attach", "Đính kèm");
            block.Content = T("Block", "Chặn");
            send.Content = T("Send", "Gửi");
            retry.Content = T("Retry", "Gửi lại");
            Presence(contact);
            Render();
        }

        /// <summary>
        /// Shows the contact's presence from the last sync. A null contact, or a presence that is
        /// not known, shows as offline.
        /// </summary>
        internal void Presence(SocialContact contact)
        {
            this.contact = contact;
            Muted = contact != null && contact.Muted;
            Presence state;
            if (contact == null || !Enum.TryParse(contact.Presence, out state)) state = RalriVo.Presence.Offline;
            if (state == RalriVo.Presence.Invisible) state = RalriVo.Presence.Offline;
            presence.Inlines.Clear();
            presence.Inlines.Add(new Run("● ") { Foreground = Messenger.PresenceBrush(state) });
            presence.Inlines.Add(new Run(Locale.T(state.ToString()) + (contact != null && !string.IsNullOrWhiteSpace(contact.Status) ? " · " + contact.Status : "")));
            if (contact != null && !string.IsNullOrWhiteSpace(contact.Name)) Window.Title = "VelsaVo Beta — " + contact.Name + " (@" + peerId + ")";
        }

        /// <summary>
        /// Used for a block and for maintenance. The window stays open with its history and draft,
        /// but nothing can be sent from it again.
        /// </summary>
        internal void Disable()
        {
            disabled = true;
            footer.Text = T("Private messages with @" + peerId + " are not available. Existing messages remain shown.", "Không thể nhắn riêng với @" + peerId + ". Tin cũ vẫn được giữ.");
            RefreshSend();
        }

        internal async void Poll()
        {
            await Load();
        }

        /// <summary>
        /// Reads the history. A failed read only disables Send: the draft and the messages already
        /// shown stay.
        /// </summary>
        async Task Load()
        {
            try
            {
                var result = await Task.Run(() => social.Call("history", new SocialPayload { Id = peerId }));
                var loaded = result.Messages ?? new SocialMessage[0];
                bool changed = loaded.Length != messages.Length || result.ReadByPeer != readByPeer || loaded.Length > 0 && loaded[loaded.Length - 1].Seq != messages[messages.Length - 1].Seq;
                messages = loaded; readByPeer = result.ReadByPeer; canMessage = result.CanMessage; connected = true;
                if (!disabled) footer.Text = canMessage ? "" : T("@" + peerId + " accepts private messages from friends only.", "@" + peerId + " chỉ nhận PM từ bạn bè.");
                // Rows are rebuilt only when something changed, so a poll does not drop a selection.
                if (changed) { Render(); scroll.ScrollToEnd(); }
            }
            catch (Exception failure)
            {
                connected = false;
                footer.Text = failure.Message;
            }
            RefreshSend();
            long last = messages.Length == 0 ? 0 : messages.Max(m => m.Seq);
            if (!connected || last <= lastRead) return;
            // Only a newer message is marked read; the sync that follows updates the unread counts.
            lastRead = last;
            try { await Task.Run(() => social.Call("read", new SocialPayload { Id = peerId, Seq = last })); sync(); }
            catch { lastRead = 0; }
        }

        void RefreshSend()
        {
            send.IsEnabled = retry.IsEnabled = connected && canMessage && !disabled && sending == null;
            retry.Visibility = nonce == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The search ignores case and accents, so "xin chao" finds "Xin chào".
        /// </summary>
        void Render()
        {
            string query = find.Text.Trim();
            var shown = query.Length == 0 ? messages : messages.Where(m => CultureInfo.InvariantCulture.CompareInfo.IndexOf(m.Text, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0).ToArray();
            history.Children.Clear();
            foreach (var message in shown) history.Children.Add(Row(message));
            if (shown.Length == 0) history.Children.Add(new TextBlock { Text = query.Length == 0 ? T("No messages yet.", "Chưa có tin nhắn.") : T("No messages match this search. Clear it to see the whole conversation.", "Không có tin phù hợp. Xóa tìm kiếm để xem cả cuộc trò chuyện."), TextWrapping = TextWrapping.Wrap });
            summary.Text = shown.Length + T(" matching messages", " tin phù hợp");
            summary.Visibility = query.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// One compact row: sender in column 0, the selectable body in column 1 and the time in
        /// column 2. Colours are taken from the current skin and kept readable on the row.
        /// </summary>
        Border Row(SocialMessage message)
        {
            bool own = string.Equals(message.Sender, ownId, StringComparison.OrdinalIgnoreCase);
            var background = (Brush)Window.Resources[own ? "Outgoing" : "Field"];
            var ink = UiPalette.ReadableText((Brush)Window.Resources["Ink"], background);
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var sender = new TextBlock { Text = message.Sender, FontWeight = FontWeights.SemiBold, Foreground = ink, Margin = new Thickness(0, 0, 8, 0) };
            OwnerStyle.Name(sender, message.Sender, false, background);
            row.Children.Add(sender);
            var format = message.Style == null ? new RoomTextFormat() : message.Style.Normalize();
            var body = MessageView.Create(message.Text, format, format.Color == "Default" ? ink : UiPalette.ReadableText((Brush)new BrushConverter().ConvertFromString(format.Color), background));
            Grid.SetColumn(body, 1); row.Children.Add(body);
            DateTime utc;
            var time = new TextBlock { Text = (DateTime.TryParse(message.Utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out utc) ? utc.ToLocalTime().ToString("HH:mm") : "") + (own && message.Seq <= readByPeer ? " · " + T("Seen", "Đã xem") : ""), FontSize = 11, Foreground = UiPalette.ReadableText((Brush)Window.Resources["Muted"], background), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumn(time, 2); row.Children.Add(time);
            return new Border { Background = background, CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 6), Child = row };
        }

        async void Send()
        {
            string text = composer.Text;
            if (text.Trim().Length == 0 || !send.IsEnabled) return;
            // Changed text is a new message and gets a new nonce; the same text is a retry.
            if (nonce == null || text != nonceText) { nonce = Guid.NewGuid().ToString("N"); nonceText = text; }
            sending = nonce;
            RefreshSend();
            // The draft and its nonce reach the disk first, so a retry after a restart is still
            // recognised by the server.
            SaveDraft();
            var payload = new SocialPayload { Id = peerId, Text = text, Nonce = nonce, Style = OnlineTextStyle.From(new RoomTextFormat()) };
            try
            {
                await Task.Run(() => social.Call("send", payload));
                nonce = nonceText = null;
                // The composer is cleared only if it still holds the text that was sent.
                if (composer.Text == text) composer.Clear();
                SaveDraft();
                footer.Text = "";
                // The acknowledged message is shown from the server's history before the send
                // counts as finished.
                await Load();
            }
            catch (Exception failure)
            {
                footer.Text = failure.Message + " " + T("Use Retry; it may not have been delivered.", "Bấm Gửi lại; tin có thể chưa được gửi.");
            }
            sending = null;
            RefreshSend();
        }

        /// <summary>
        /// Keeps the draft protected on disk, with the nonce only while it still belongs to the
        /// composer text. An empty chat that has nothing stored writes no file.
        /// </summary>
        bool SaveDraft()
        {
            try
            {
                if (composer.Text.Length == 0 && nonce == null && !drafts.Exists(ownId, peerId)) return true;
                var conversation = drafts.Load(ownId, peerId);
                conversation.Draft = composer.Text;
                conversation.DraftNonce = nonce != null && composer.Text == nonceText ? nonce : "";
                drafts.Save(conversation);
                return true;
            }
            catch { return false; }
        }
    }
}
