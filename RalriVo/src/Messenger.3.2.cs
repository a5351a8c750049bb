/*
 * Builds and drives the Messenger's online social features: the contact list, private chat
 * windows, friend requests, blocked accounts, presence, help and about dialogs, and a support
 * dashboard for staff. SyncSocialAsync is the central refresh. It reloads socialContacts from the
 * social service, then redraws every view built from that list, so most actions call SocialAction
 * and then resync only if the action succeeded. Open private chats live in onlineChats, keyed by
 * buddy ID, and are capped at five. The add-friends dialog is a single instance tracked through
 * requestsDialog, requestIdentity and requestsPanel, which are cleared when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Threading;
using Concentus;
using AlratraCall;
using Microsoft.Win32;

namespace RalriVo;

public sealed partial class Messenger
{
    /// <summary>
    /// Reloads contacts and pushes the new state into every open view. Each open chat gets the
    /// contact whose ID matches case-insensitively, or null from FirstOrDefault if there is none.
    /// Then the request list, room profile and recent list are rebuilt. Any exception ends the
    /// refresh silently; if ContactsAsync itself throws, socialContacts keeps its previous list.
    /// </summary>
    async Task SyncSocialAsync()
    {
        try { socialContacts = await social.ContactsAsync(); foreach (var open in onlineChats.Values) open.Presence(socialContacts.FirstOrDefault(c => string.Equals(c.Id, open.BuddyId, StringComparison.OrdinalIgnoreCase))); if (rooms?.Profile?.Id is string roomAccount && onlineChats.TryGetValue(roomAccount, out var roomChat)) roomChat.Presence(socialContacts.FirstOrDefault(c => string.Equals(c.Id, roomAccount, StringComparison.OrdinalIgnoreCase))); RefreshRequests(); RefreshRoomProfile(); RefreshOnlineRecent(); }
        catch { }
    }

    /// <summary>
    /// Sends one contact action and reports success as a bool, so callers resync only after it
    /// worked. An ApplicationException shows its own message after the friend-request prefix. Any
    /// other failure shows a generic notice. Either way the caller gets false.
    /// </summary>
    async Task<bool> SocialAction(string action, string id, bool? privacy = null)
    {
        try { await social.ContactActionAsync(action, id, privacy); return true; }
        catch (ApplicationException ex) { Notice(OnlineLabel("Friend request: ", "Kết bạn: ") + ex.Message); return false; }
        catch { Notice(OnlineLabel("Could not update the contact", "Không cập nhật được danh bạ")); return false; }
    }

    /// <summary>
    /// Keeps at most one window per buddy ID. A second request for the same buddy restores a
    /// minimized window and brings it forward instead of opening another.
    /// </summary>
    void OpenOnlineChat(Buddy buddy)
    {
        if (onlineChats.TryGetValue(buddy.Id, out var existing))
        {
            if (existing.Window.WindowState == WindowState.Minimized) existing.Window.WindowState = WindowState.Normal;
            existing.Window.Activate();
            return;
        }
        // With five chats open, a sixth is refused. A slot frees only when a window's Closed
        // handler removes its entry.
        if (onlineChats.Count >= 5)
        {
            Notice(OnlineLabel("Close a PM window before opening another (maximum 5).", "Đóng bớt PM trước khi mở thêm (tối đa 5 cửa sổ)."));
            return;
        }
        try
        {
            // The constructor receives SyncSocial and SetOnlineBlock as callbacks. If it throws,
            // nothing has been added to onlineChats yet, and the catch below shows the draft
            // notice.
            var chat = new OnlinePrivateChat(buddy.Id, ownId, social, onlineDrafts, window.Resources, SyncSocial, SetOnlineBlock);
            chat.Window.Owner = window;
            onlineChats.Add(buddy.Id, chat);
            // Removing the entry on close frees a slot under the cap. The resync is skipped while
            // the messenger itself is closing.
            chat.Window.Closed += (_, _) => { onlineChats.Remove(buddy.Id); if (!messengerClosed) SyncSocial(); };
            chat.Window.Show();
            // Presence is pushed after Show from the cached list. It is null when the buddy is not
            // among socialContacts.
            chat.Presence(socialContacts.FirstOrDefault(c => string.Equals(c.Id, buddy.Id, StringComparison.OrdinalIgnoreCase)));
        }
        catch { Notice(OnlineLabel("Could not open your encrypted draft. Existing files were kept.", "Chưa mở được bản nháp. Tệp cũ vẫn được giữ.")); }
    }

    /// <summary>
    /// Runs as async void because it is handed to OnlinePrivateChat as a callback. On failure
    /// SocialAction has already shown a notice, so nothing more happens here.
    /// </summary>
    async void SetOnlineBlock(string id, bool blocked)
    {
        if (await SocialAction(blocked ? "block" : "unblock", id))
        {
            Notice(OnlineLabel(blocked ? "Account blocked. Blocked sends and requests are discarded." : "Account unblocked and removed from your contacts.", blocked ? "Đã chặn. Các gửi thông và lời mời bị chặn sẽ bị bỏ qua." : "Đã bỏ chặn và xóa khỏi danh sách."));
            await SyncSocialAsync();
        }
    }

    /// <summary>
    /// The menu is built fresh on each call from the current socialContacts snapshot. The pin and
    /// mute labels reflect state at build time, but the same "favorite" or "mute" action string is
    /// sent whichever label is shown.
    /// </summary>
    ContextMenu OnlineBuddyMenu(Buddy buddy)
    {
        var menu = new ContextMenu { Resources = window.Resources };
        menu.Items.Add(Item("Message", () => OpenOnlineChat(buddy)));
        var contact = socialContacts.FirstOrDefault(c => string.Equals(c.Id, buddy.Id, StringComparison.OrdinalIgnoreCase));
        menu.Items.Add(Item((contact?.Favorite == true) ? OnlineLabel("Unpin contact", "Bỏ ghim bạn") : OnlineLabel("Pin contact", "Ghim bạn"), async () => { if (await SocialAction("favorite", buddy.Id)) await SyncSocialAsync(); }));
        menu.Items.Add(Item((contact?.Muted == true) ? OnlineLabel("Unmute notifications", "Bật thông báo") : OnlineLabel("Mute notifications", "Tắt thông báo"), async () => { if (await SocialAction("mute", buddy.Id)) await SyncSocialAsync(); }));
        // Uses the profile nickname when it is not blank, otherwise the buddy's Name. Any failure
        // to fetch the profile becomes a notice.
        menu.Items.Add(Item("View profile", async () => { try { var profile = await social.ProfileAsync(buddy.Id); MessageBox.Show($"{(string.IsNullOrWhiteSpace(profile.Nickname) ? buddy.Name : profile.Nickname)}\n@{buddy.Id}", OnlineLabel("Profile", "Hồ sơ")); } catch { Notice(OnlineLabel("Could not open this profile", "Chưa mở được hồ sơ")); } }));
        menu.Items.Add(new Separator());
        // Any answer other than Yes cancels, including closing the box. Only a successful removal
        // triggers a resync.
        menu.Items.Add(Item(OnlineLabel("Remove friend", "Xóa bạn"), async () => { if (MessageBox.Show(OnlineLabel("Remove this friend? Existing private messages remain available below.", "Xóa người này khỏi danh bạ? Tin nhắn riêng hiện có vẫn còn bên dưới."), OnlineLabel("Remove friend", "Xóa bạn"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; if (await SocialAction("remove", buddy.Id)) await SyncSocialAsync(); }));
        menu.Items.Add(Item(OnlineLabel("Block account", "Chặn tài khoản"), async () => { if (MessageBox.Show(OnlineLabel("Block and remove this account? You will not receive messages, friend requests or call requests from it.", "Chặn và xóa tài khoản này? Bạn sẽ không nhận tin nhắn, lời mời kết bạn hoặc yêu cầu gọi từ tài khoản đó."), OnlineLabel("Block Account", "Chặn Tài Khoản"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; if (await SocialAction("block", buddy.Id)) await SyncSocialAsync(); }));
        return menu;
    }

    void AddOnlineFriend() => AddOnlineFriend(null);
    /// <summary>
    /// Only one add-friends dialog exists at a time. A later call activates it and, when an ID is
    /// given, overwrites the ID box with it.
    /// </summary>
    void AddOnlineFriend(string? initialId)
    {
        if (requestsDialog is not null)
        {
            if (initialId is not null && requestIdentity is not null) requestIdentity.Text = initialId;
            requestsDialog.Activate();
            return;
        }
        // The dialog is recorded in requestsDialog before it is shown, so a re-entrant call reuses
        // it.
        var dialog = SmallDialog(OnlineLabel("Add friends", "Thêm bạn")); requestsDialog = dialog; dialog.Height = 520;
        var panel = new StackPanel { Margin=new Thickness(20) };
        panel.Children.Add(Label(OnlineLabel("Enter their fixed account ID", "Nhập ID tài khoản của bạn")));
        // Because the TextChanged handler is attached later, a prefilled initialId leaves both
        // Send and Find enabled.
        var input = new TextBox { MaxLength=20, ToolTip="VelsaVo ID", Text=initialId ?? "" }; requestIdentity = input; panel.Children.Add(input);
        var feedback = Label(OnlineLabel("You can invite an offline friend. They will see it when they sign in and must accept.", "Bạn đang offline vẫn nhận được lời mời khi đăng nhập. Người nhận cần đồng ý."));
        panel.Children.Add(feedback);
        var send = new Button { ContentTemplate=null, Content=SocialButton("add", OnlineLabel("Send friend request", "Gửi lời mời kết bạn")), IsDefault=true };
        panel.Children.Add(send);
        // Send is disabled while the request runs. On success the dialog closes before the resync,
        // and its Closed handler clears requestsPanel, so RefreshRequests then does nothing. An
        // ApplicationException shows the server message and re-enables Send only if VuiIds.Account
        // accepts the input. Other errors turn the feedback to the Error colour and re-enable
        // Send.
        send.Click += async (_, _) =>
        {
            send.IsEnabled = false;
            try { await social.FriendRequestAsync(input.Text); dialog.Close(); await SyncSocialAsync(); }
            catch (ApplicationException ex) { feedback.Text = OnlineLabel("Unable to request this account: ", "Không gửi được yêu cầu này: ") + ex.Message; send.IsEnabled = VuiIds.Account(input.Text) is not null; }
            catch { feedback.Text = OnlineLabel("Unable to send the request ", "Không gửi được yêu cầu "); feedback.SetResourceReference(TextBlock.ForegroundProperty, "Error"); send.IsEnabled=true; }
        };
        var lookup = new Button { Content=OnlineLabel("Find account", "Tìm tài khoản"), Margin=new Thickness(0,8,0,0) }; panel.Children.Add(lookup);
        var message = new Button { Content=OnlineLabel("Message", "Nhắn tin"), Visibility=Visibility.Collapsed, Margin=new Thickness(0,8,0,0) };
        panel.Children.Add(message);
        // Any edit invalidates the previous lookup. It hides Message, clears foundId and disables
        // Send, and Find is enabled only while VuiIds.Account returns non-null for the text.
        string? foundId = null; input.TextChanged += (_, _) => { message.Visibility=Visibility.Collapsed; lookup.IsEnabled=VuiIds.Account(input.Text) is not null; foundId=null; send.IsEnabled=false; };
        lookup.Click += async (_, _) =>
        {
            lookup.IsEnabled=false;
            // Lookup trims the input, and foundId takes the ID returned by the profile, not the
            // typed text. The finally block re-enables Find whatever the outcome, and a failed
            // lookup leaves Send as it was.
            try { var profile = await social.ProfileAsync(input.Text.Trim()); foundId = profile.Id; feedback.Text = $"{(string.IsNullOrWhiteSpace(profile.Nickname) ? profile.Id : profile.Nickname)} · " + OnlineLabel("found. Send an invitation.", "đã tìm thấy. Gửi lời mời kết bạn."); message.Visibility=Visibility.Visible; send.IsEnabled=true; }
            catch { feedback.Text = OnlineLabel("This account could not be found.", "Không tìm thấy tài khoản."); feedback.SetResourceReference(TextBlock.ForegroundProperty, "Error"); }
            finally { lookup.IsEnabled=true; }
        };
        // Opens a chat with a Buddy carrying only the found ID. The dialog closes first.
        message.Click += (_, _) => { if (foundId is null) return; var buddy = new Buddy(foundId, "", "", "", false, true); dialog.Close(); OpenOnlineChat(buddy); };
        // Assigning requestsPanel lets RefreshRequests fill it now and on later syncs until the
        // dialog closes.
        requestsPanel = new StackPanel(); panel.Children.Add(requestsPanel);
        dialog.Content = new ScrollViewer { Content=panel, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
        RefreshRequests();
        dialog.Closed += (_, _) => { requestsDialog = null; requestsPanel = null; };
        // RefreshRequests above has already drawn from the cached list. SyncSocial then fetches
        // fresh contacts after the dialog is visible.
        dialog.Show(); SyncSocial();
    }

    /// <summary>
    /// Rebuilds the list from scratch each time. An incoming request gets Accept and Decline. An
    /// outgoing one is marked Pending, and its Cancel button sends the same "decline" action. The
    /// id is copied to a local so each button's handler keeps its own account.
    /// </summary>
    void RefreshRequests()
    {
        if (requestsPanel is null) return;
        requestsPanel.Children.Clear();
        requestsPanel.Children.Add(Label(OnlineLabel("Friend requests", "Lời mời kết bạn")));
        foreach (var request in socialContacts.Where(c => c.Relation == "incoming" || c.Relation == "outgoing"))
        {
            var id = request.Id; requestsPanel.Children.Add(Label($"@{id}" + (request.Relation == "outgoing" ? OnlineLabel(" · Pending", " · Đang chờ") : "")));
            var actions = new StackPanel { Orientation=Orientation.Horizontal }; requestsPanel.Children.Add(actions);
            if (request.Relation == "incoming")
            {
                var accept = new Button { Content=OnlineLabel("Accept", "Đồng ý"), Margin=new Thickness(0,0,8,0) }; accept.Click += async (_, _) => { if (await SocialAction("accept", id)) await SyncSocialAsync(); };
                actions.Children.Add(accept);
            }
            var decline = new Button { Content=request.Relation == "incoming" ? OnlineLabel("Decline", "Từ chối") : OnlineLabel("Cancel request", "Hủy lời mời") }; decline.Click += async (_, _) => { if (await SocialAction("decline", id)) await SyncSocialAsync(); };
            actions.Children.Add(decline);
        }
        // When no contact has an incoming or outgoing relation, only the header and this
        // placeholder remain.
        if (!socialContacts.Any(c => c.Relation == "incoming" || c.Relation == "outgoing")) requestsPanel.Children.Add(Label(OnlineLabel("No pending requests.", "Chưa có lời mời đang chờ.")));
    }

    /// <summary>
    /// Lists blocked contacts from the cached socialContacts. Each unblock button sends "unblock"
    /// and resyncs on success.
    /// </summary>
    void OnlineBlockedDialog()
    {
        var dialog = SmallDialog(OnlineLabel("Blocked accounts", "Tài khoản đã chặn"));
        var panel = new StackPanel { Margin=new Thickness(20) };
        foreach (var blocked in socialContacts.Where(x => x.Relation == "blocked"))
        {
            var id = blocked.Id;
            var button = new Button { Content = OnlineLabel("Unblock @", "Bỏ chặn @") + id, Margin=new Thickness(0,6,0,0) };
            button.Click += async (_, _) => { if (await SocialAction("unblock", id)) await SyncSocialAsync(); };
            panel.Children.Add(button);
        }
        // A count of zero means the loop found no blocked contacts.
        if (panel.Children.Count==0) panel.Children.Add(Label(OnlineLabel("No blocked accounts.", "Chưa chặn tài khoản nào.")));
        dialog.Content=new ScrollViewer { Content=panel, VerticalScrollBarVisibility=ScrollBarVisibility.Auto }; dialog.Show();
    }

    /// <summary>
    /// Offers four presence states. Each item's lambda captures its own choice, stores it in
    /// selfPresence, redraws the self indicator and syncs.
    /// </summary>
    void OnlinePresenceMenu()
    {
        var menu = new ContextMenu { Resources = window.Resources };
        foreach (var choice in new[] { Presence.Active, Presence.Away, Presence.Busy, Presence.Invisible })
            menu.Items.Add(PresenceItem(choice, () => { selfPresence = choice; RefreshSelfPresence(); SyncSocial(); }));
        OpenMenu(Get<Button>("SelfPresence"), menu);
    }

    void RefreshOnlineRecent()
    {
        var panel = Get<StackPanel>("RecentPanel"); panel.Children.Clear();
        panel.Children.Add(Label(Locale.T("Recent conversations")));
        foreach (var contact in socialContacts.Where(x => x.HasHistory && x.Relation != "blocked").OrderByDescending(x => x.Last))
        {
            var item = new Button { Content="@"+contact.Id+(contact.Unread>0 ? " · "+contact.Unread+OnlineLabel(" new", " mới") : ""), HorizontalContentAlignment=System.Windows.HorizontalAlignment.Left, Margin=new Thickness(0,6,0,0) };
            item.Click += (_, _) => OpenOnlineChat(contact.Buddy()); panel.Children.Add(item);
        }
        // A count of one means only the header label was added.
        if (panel.Children.Count==1) panel.Children.Add(Label(Locale.T("No conversations yet.")));
    }

    /// <summary>
    /// Opens the support composer with its three text fields empty.
    /// </summary>
    void SupportCompose(bool report) => OnlineSupport.Compose(window, social, report, "", "", "");
    /// <summary>
    /// Builds the About dialog. Language-dependent text is set in apply, which LanguageUi.Watch
    /// receives and which also runs once before Show, so the first view is already filled. The
    /// version shown comes from the Messenger assembly.
    /// </summary>
    void AboutVelsaVo()
    {
        var dialog = OnlineSupport.Dialog(window, OnlineLabel("About VelsaVo", "Về VelsaVo"), 400, 400);
        var panel = new StackPanel { Margin = new Thickness(24) };
        var icon = new TextBlock { Text = "V", FontSize = 30, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryInk");
        var tile = new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(14), HorizontalAlignment = HorizontalAlignment.Left, Child = icon }; tile.SetResourceReference(Border.BackgroundProperty, "Primary");
        panel.Children.Add(tile);
        panel.Children.Add(new TextBlock { Text = "VelsaVo", FontSize = 30, FontWeight = FontWeights.Bold });
        panel.Children.Add(OnlineSupport.Label("Talk. Meet. Be You."));
        panel.Children.Add(OnlineSupport.Label("Beta · " + typeof(Messenger).Assembly.GetName().Version));
        var note = OnlineSupport.Label("");
        panel.Children.Add(note);
        var updates = new Button { Margin = new Thickness(0, 12, 0, 0), MinHeight = 36 };
        updates.Click += (_, _) => CheckVelsaVoUpdates();
        panel.Children.Add(updates);
        // Holds every string that depends on the chosen language, so a language change only needs
        // this one action.
        Action apply = () =>
        {
            dialog.Title = "VelsaVo Beta — " + OnlineLabel("About VelsaVo", "Về VelsaVo");
            note.Text = OnlineLabel("Automatic updates are checked when the application starts.", "Ứng dụng kiểm tra bản cập nhật khi khởi động.");
            updates.Content = OnlineLabel("Check for Updates", "Kiểm tra cập nhật");
        };
        dialog.Content = panel; LanguageUi.Watch(dialog, apply); apply(); dialog.Show();
    }

    /// <summary>
    /// Builds a searchable help list. The articles are produced by a function so each refresh
    /// rebuilds their text in the current language.
    /// </summary>
    void VelsaVoHelp()
    {
        var dialog = OnlineSupport.Dialog(window, OnlineLabel("Help", "Trợ giúp"), 560, 620);
        var root = new DockPanel { Margin = new Thickness(20) };
        var search = new TextBox { ToolTip = OnlineLabel("Search help", "Tìm hướng dẫn"), Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(search, Dock.Top); root.Children.Add(search);
        var items = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Func<string[][]> articles = () => new[]
        {
            new[] { OnlineLabel("Getting started", "Bắt đầu"), OnlineLabel("Sign in to open Messenger. Enter the Room opens the room list after a short transition; choose a room to join.", "Đăng nhập để mở Messenger. Vào phòng mở danh sách sau chuyển cảnh ngắn; chọn phòng bạn muốn tham gia.") },
            new[] { OnlineLabel("Friends and private messages", "Bạn bè và tin nhắn riêng"), OnlineLabel("Add friends by account ID even while offline. They must accept. Right-click a friend to pin them or mute notifications. Search PM with the search box; the latest 200 messages are available. Attachments and private calls are not available in this Beta.", "Kết bạn bằng ID kể cả khi bạn offline; người nhận cần đồng ý. Bấm phải để ghim hoặc tắt thông báo. Tìm PM trong ô tìm kiếm; có 200 tin gần nhất. Beta chưa gửi file hay gọi riêng.") },
            new[] { OnlineLabel("Voice and microphone", "Voice và microphone"), OnlineLabel("Request mic to join the queue. When offered, accept within ten seconds. Release mic ends capture. Reconnecting reserves the speaker turn for up to 25 seconds; press Resume mic to speak again. Nói Thẳng turns last at most two minutes.", "Xin mic để xếp hàng. Đến lượt, nhận trong 10 giây. Nhả mic ngừng thu âm. Mất kết nối giữ lượt tối đa 25 giây; bấm Tiếp tục mic để nói lại. Nói Thẳng giới hạn mỗi lượt 2 phút.") },
            new[] { OnlineLabel("Public rooms", "Phòng công cộng"), OnlineLabel("Rooms allow 50 people and one speaker. Read the rules, respect the queue and any slow mode. Text is limited to 500 characters; links are blocked. Room chat clears when you leave.", "Phòng tối đa 50 người và một người nói. Đọc nội quy, tôn trọng hàng chờ và chế độ chat chậm. Tin nhắn tối đa 500 ký tự, không gửi link. Rời phòng sẽ xóa chat trên cửa sổ.") },
            new[] { OnlineLabel("Block, mute and reporting", "Chặn, tắt tiếng và báo cáo"), OnlineLabel("Block prevents private messages and requests. Local audio/text mute affects only your view or listening. Contact notification mute still receives PM. Report a user through their room menu; review any context before including it. Reports are private to administrators.", "Chặn ngăn PM và lời mời. Tắt âm/chữ cục bộ chỉ ảnh hưởng máy bạn. Tắt thông báo vẫn nhận PM. Báo cáo qua menu người trong phòng; xem nội dung trước khi gửi kèm. Báo cáo gửi riêng quản trị.") },
            new[] { OnlineLabel("Account and connection problems", "Tài khoản và kết nối"), OnlineLabel("Remember Me restores your session without storing your password. Use Forgot Password on the login screen to recover your account. Rooms retry temporary network errors while keeping your draft. If a PM fails, use Retry; do not assume it was delivered. Report a Problem includes the app version, never your password.", "Ghi nhớ đăng nhập lưu phiên được bảo vệ, không lưu mật khẩu. Quên mật khẩu nằm ở màn đăng nhập. Phòng tự thử nối lại và giữ bản nháp. PM thất bại thì bấm Gửi lại. Báo lỗi kèm phiên bản, không kèm mật khẩu.") }
        };
        Action refresh = () =>
        {
            items.Children.Clear();
            // Matches the search text, untrimmed and ignoring case, anywhere in the title, a space
            // and the body. An empty search matches every article because IndexOf of an empty
            // string returns 0.
            bool visible(string[] a) => (a[0] + " " + a[1]).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0;
            foreach (var a in articles().Where(visible))
            {
                items.Children.Add(new TextBlock { Text = a[0], FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 0) });
                items.Children.Add(OnlineSupport.Label(a[1]));
            }
        };
        search.TextChanged += (_, _) => refresh();
        refresh();
        dialog.Content = root;
        // On a language change the title and tooltip are reset and the list is redrawn with the
        // current search text.
        LanguageUi.Watch(dialog, () => { dialog.Title = "VelsaVo Beta — " + OnlineLabel("Help", "Trợ giúp"); search.ToolTip = OnlineLabel("Search help", "Tìm hướng dẫn"); refresh(); });
        dialog.Show();
    }

    /// <summary>
    /// Builds the staff dashboard for support topics. It pages through topics 12 at a time, sets
    /// status and severity, merges topics and reads private reports. Loading begins only after the
    /// Loaded handler confirms the account holds the Support Staff role.
    /// </summary>
    void SupportDashboard()
    {
        var dialog = OnlineSupport.Dialog(window, OnlineLabel("Private support dashboard", "Quản trị góp ý riêng"), 900, 720);
        // RegisterName below needs a name scope on the dialog or an ancestor. A window built in
        // code has none, so one is attached here.
        NameScope.SetNameScope(dialog, new NameScope());
        var root = new DockPanel { Margin = new Thickness(16) };
        var header = new StackPanel { Orientation = Orientation.Horizontal }; DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var sort = new ComboBox { Width = 160, ItemsSource = new[] { "most requested", "newest", "category", "status" }, SelectedIndex = 0 }; header.Children.Add(sort);
        var refresh = new Button { Content = "Refresh" }; header.Children.Add(refresh);
        var previous = new Button { Content = "←" }; var next = new Button { Content = "→" }; header.Children.Add(previous); header.Children.Add(next);
        // Shared by all paging handlers. Each step moves by 12, the page size assumed by load.
        int offset = 0;
        var hint = OnlineSupport.Label("Severity is always prioritized above votes."); DockPanel.SetDock(hint, Dock.Bottom); root.Children.Add(hint);
        var moderation = new StackPanel { Orientation=Orientation.Horizontal }; DockPanel.SetDock(moderation, Dock.Bottom); root.Children.Add(moderation);
        var state = new ComboBox { Width = 140, ItemsSource = new[] { "NEW", "REVIEWING", "PLANNED", "IN PROGRESS", "DONE", "DECLINED" }, SelectedIndex = 0 }; moderation.Children.Add(state);
        var severity = new ComboBox { Width = 90, ItemsSource = new[] { "Normal", "High", "Critical" }, SelectedIndex = 0 }; moderation.Children.Add(severity);
        var save = new Button { Content = "Set status" }; moderation.Children.Add(save);
        var reportsButton = new Button { Content = "Read reports" }; moderation.Children.Add(reportsButton);
        var merge = new Button { Content = "Merge selected topics" }; moderation.Children.Add(merge);
        var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Extended };
        foreach (string c in new[] { "Title", "Category", "Status", "Severity", "UniqueUsers", "Updated" })
            grid.Columns.Add(new DataGridTextColumn { Header = c, Binding = new System.Windows.Data.Binding($"[{c}]"), Width = c == "Title" ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto });
        OnlineSupport.StyleGrid(grid); root.Children.Add(grid); dialog.RegisterName("SupportGroups", grid); dialog.RegisterName("SupportState", state); dialog.RegisterName("SupportSave", save); dialog.RegisterName("SupportHint", hint);
        // Fetches one page at the current offset and sort, and replaces the grid's rows. Any
        // failure, including a missing field cast with !, shows a message and closes the whole
        // dashboard.
        Func<Task> load = async () => {
            try {
                // Maps the sort box index to a key: 1 to "new", 2 to "category", 3 to "status",
                // and 0 or anything else to "most requested".
                var page = await social.SupportTopicsAsync(sort.SelectedIndex == 1 ? "new" : sort.SelectedIndex == 2 ? "category" : sort.SelectedIndex == 3 ? "status" : "most requested", offset);
                var rows = new JsonArray();
                foreach (var element in page.Values["topics"].AsArray())
                {
                    // Id is kept in the row for later actions but has no column. Updated converts
                    // Unix seconds to local time text.
                    var row = new JsonObject { ["Id"] = (long)element["id"]!, ["Title"] = (string)element["title"]!, ["Category"] = (string)element["category"]!,
                        ["Status"] = (string)element["status"]!, ["Severity"] = (string)element["severity"]!, ["UniqueUsers"] = (long)element["uniqueUsers"]!,
                        ["Updated"] = (DateTimeOffset.FromUnixTimeSeconds((long)element["updated"]!).LocalDateTime.ToString("dd MMM yyyy HH:mm")) };
                    rows.Add(row);
                }
                // Next is enabled only on a full page. At offset 24, 12 rows enable it and 7 rows
                // disable it. Previous is enabled whenever offset is above zero.
                grid.DataContext = rows; previous.IsEnabled = offset > 0; next.IsEnabled = rows.Count == 12;
            } catch { MessageBox.Show("Support privileges changed or the request failed.", "VelsaVo Groups"); dialog.Close(); }
        };
        refresh.Click += async (_, _) => { offset=0; await load(); };
        // Clamping keeps offset from going negative; at offset 0 it stays 0.
        previous.Click += async (_, _) => { offset = Math.Max(0, offset - 12); await load(); };
        next.Click += async (_, _) => { offset += 12; await load(); };
        sort.SelectionChanged += async (_, _) => { offset=0; await load(); };
        // Uses the grid's SelectedItem, so with several rows selected only one is updated. The
        // page reloads at the same offset, and Set status is re-enabled in finally even after a
        // failure.
        save.Click += async (_, _) => { if (grid.SelectedItem is not JsonObject row) return; save.IsEnabled=false; try { await social.SupportAdminAsync((long)row["Id"]!, (string)state.SelectedItem!, (string)severity.SelectedItem!); await load(); MessageBox.Show("Topic updated and all connected staff were notified.", "VelsaVo Groups"); } catch { MessageBox.Show("Unable to update this topic now.", "VelsaVo Groups"); } finally { save.IsEnabled=true; } };
        merge.Click += async (_, _) => {
            if (grid.SelectedItems.Count < 2) { MessageBox.Show("Select two or more topics to combine.", "VelsaVo Groups"); return; }
            // Collects the selected IDs in ascending order. Items that are not JsonObject sort as
            // 0 and are then skipped.
            var ids = new JsonArray(); foreach (var item in grid.SelectedItems.Cast<object>().OrderBy(x => x is JsonObject row ? (long)row["Id"]! : 0)) if (item is JsonObject row) ids.Add((long)row["Id"]!);
            if (MessageBox.Show($"Merge {ids.Count} topics? Every member keeps their original wording and notification preferences.", "VelsaVo Groups", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // The current status selection is sent with the merge, and the page reloads
            // afterwards.
            try { await social.SupportMergeAsync(ids, state.SelectedItem as string); await load(); MessageBox.Show("Topics combined successfully.", "VelsaVo Groups"); } catch { MessageBox.Show("Unable to combine these topics now.", "VelsaVo Groups"); }
        };
        // Shows only the first page of reports, at offset 0, for the selected topic. Inside this
        // handler, window names the new reports dialog, not the Messenger's window.
        reportsButton.Click += async (_, _) => {
            if (grid.SelectedItem is not JsonObject row) { MessageBox.Show("Select one topic first.", "VelsaVo Groups"); return; }
            try {
                var page = await social.SupportReportsAsync((long)row["Id"]!, 0);
                var window = OnlineSupport.Dialog(dialog, "Private Reports", 680, 520);
                var panel = new ScrollViewer { Margin=new Thickness(18), Content=new StackPanel() };
                var stack=(StackPanel)panel.Content;
                // Each entry shows id, reporter and reason, then the local time converted from
                // Unix seconds.
                foreach (var element in page.Values["reports"].AsArray()) stack.Children.Add(OnlineSupport.Label($"#{element?["id"]} · {element?["reporter"]} · {element?["reason"]}\n{DateTimeOffset.FromUnixTimeSeconds((long)element!["time"]!).LocalDateTime:dd MMM yyyy HH:mm}"));
                if (stack.Children.Count==0) stack.Children.Add(OnlineSupport.Label("No private reports on this topic."));
                window.Content=panel; window.Show();
            } catch { MessageBox.Show("Unable to open private reports for this topic.", "VelsaVo Groups"); }
        };
        dialog.Content = root;
        // On load, the logo is inserted at the front of the header. The signed-in account's own
        // profile is then fetched, and the dashboard closes unless its QualifiedRoles contain
        // "Support Staff". The first page loads only after that check.
        dialog.Loaded += async (_, _) => {
            var logo = new Image {
                Width=24,Height=24,Margin=new Thickness(0,0,12,0),
                Source=new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/VelsaVoBeta;component/Assets/Branding/velsavo-app-icon.png"))
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(logo, System.Windows.Media.BitmapScalingMode.HighQuality);
            header.Children.Insert(0, logo);
            try { var profile=await social.ProfileAsync(await social.IdentityAccountAsync()); if (!profile.QualifiedRoles.Contains("Support Staff")) { MessageBox.Show("The Support Staff qualification is not active on this account.", "VelsaVo Groups"); dialog.Close(); return; } await load(); }
            catch { MessageBox.Show("Support privileges could not be verified.", "VelsaVo Groups"); dialog.Close(); }
        };
        // Showing the dialog raises Loaded, which performs the role check and the first load.
        dialog.Show();
    }
}
