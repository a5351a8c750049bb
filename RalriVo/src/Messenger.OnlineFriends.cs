/*
 * Builds the social parts of the messenger: private chat windows, the friend context menu,
 * friend-request and blocked-account dialogs, the self-presence menu, the recent-conversations
 * list, and the about, help and support-triage dialogs. Lists and labels are read from
 * socialContacts, a snapshot filled by the last sync. Actions that change state call SyncSocial,
 * which starts a sync without waiting for it. Open PM windows are tracked in onlineChats by buddy
 * id. The add-friend dialog is kept to one instance through requestsDialog, requestsPanel and
 * requestIdentity, which are cleared when it closes. Visible text passes an English and a
 * Vietnamese string to OnlineLabel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RalriVo
{
  public sealed partial class Messenger
  {
    /// <summary>
    /// Wraps SyncSocialAsync as async void so it can be handed out as a callback and fired from
    /// event handlers. Callers continue at once. An exception escaping the sync is raised on the
    /// dispatcher, not at the caller.
    /// </summary>
    private async void SyncSocial()
    {
      await SyncSocialAsync();
    }

    /// <summary>
    /// Reuses the open window for this buddy id, restoring it if minimized, so a buddy never gets
    /// two PM windows. Otherwise it opens a new one if fewer than five are open.
    /// </summary>
    private void OpenOnlineChat(Buddy buddy)
    {
      OnlinePrivateChat existing;
      if (onlineChats.TryGetValue(buddy.Id, out existing))
      {
        if (existing.Window.WindowState == WindowState.Minimized) existing.Window.WindowState = WindowState.Normal;
        existing.Window.Activate();
        return;
      }
      // The limit counts only entries in onlineChats. Each entry is removed by the window's Closed
      // handler, so closing any PM window frees a slot.
      if (onlineChats.Count >= 5) { Notice(OnlineLabel("Close a PM window before opening another (maximum 5).", "Đóng bớt PM trước khi mở thêm (tối đa 5 cửa sổ).")); return; }
      try
      {
        // The window shares the social client, the draft store and the main window's resources,
        // and receives SyncSocial and SetOnlineBlock as callbacks. If the constructor throws,
        // nothing has been added yet and the catch below shows the draft notice.
        existing = new OnlinePrivateChat(buddy.Id, ownId, social, onlineDrafts, window.Resources, SyncSocial, SetOnlineBlock);
        existing.Window.Owner = window;
        onlineChats.Add(buddy.Id, existing);
        // Removing the entry on close lets the next open build a fresh window. The sync is skipped
        // once the messenger itself is closing.
        existing.Window.Closed += delegate { onlineChats.Remove(buddy.Id); if (!messengerClosed) SyncSocial(); };
        existing.Window.Show();
        // Pushes the contact's presence from the last sync into the new window. FirstOrDefault
        // gives null when no synced contact has this id, and that null is passed on as is.
        existing.Presence(socialContacts.FirstOrDefault(c => string.Equals(c.Id, buddy.Id, StringComparison.OrdinalIgnoreCase)));
      }
      catch
      {
        Notice(OnlineLabel("Could not open your encrypted draft. Existing files were kept.", "Chưa mở được bản nháp. Tệp cũ vẫn được giữ."));
      }
    }

    /// <summary>
    /// Built anew each time it is shown, so every label matches socialContacts as it stood when the
    /// menu was built.
    /// </summary>
    private ContextMenu OnlineBuddyMenu(Buddy buddy)
    {
      var menu = new ContextMenu { Resources = window.Resources };
      menu.Items.Add(Item("Message", delegate { OpenOnlineChat(buddy); }));
      // The contact is null for a buddy absent from the synced list. In that case the labels fall
      // back to Pin and Mute, and SetFavorite and SetMuted receive null.
      SocialContact contact = socialContacts.FirstOrDefault(c => string.Equals(c.Id, buddy.Id, StringComparison.OrdinalIgnoreCase));
      // Both labels and the flags sent reflect the state from the last sync.
      menu.Items.Add(Item(contact != null && contact.Favorite ? OnlineLabel("Unpin contact", "Bỏ ghim bạn") : OnlineLabel("Pin contact", "Ghim bạn"), delegate { SetFavorite(buddy, contact); }));
      menu.Items.Add(Item(contact != null && contact.Muted ? OnlineLabel("Unmute notifications", "Bật thông báo") : OnlineLabel("Mute notifications", "Tắt thông báo"), delegate { SetMuted(buddy, contact); }));
      menu.Items.Add(Item("View profile", delegate { ShowProfile(buddy); }));
      menu.Items.Add(new Separator());
      menu.Items.Add(Item(OnlineLabel("Remove friend", "Xóa bạn"), delegate { RemoveContact(buddy); }));
      // The confirmation dialog is modal. ok turns true only through the Block button, so Cancel,
      // Escape or closing the window leaves the account unblocked. SetOnlineBlock runs only after
      // ShowDialog returns.
      menu.Items.Add(Item(OnlineLabel("Block account", "Chặn tài khoản"), delegate { bool ok = false; var dialog = SmallDialog(OnlineLabel("Block account?", "Chặn tài khoản này?")); var text = Label(OnlineLabel("Blocking @" + buddy.Id + " prevents private messages and friend requests.", "Chặn @" + buddy.Id + " sẽ ngăn PM và lời mời kết bạn.")); var stack = new StackPanel { Margin = new Thickness(20) }; stack.Children.Add(text); var confirm = new Button { Content = OnlineLabel("Block", "Chặn"), IsDefault = true, Margin = new Thickness(0, 8, 0, 0) }; confirm.Click += delegate { ok = true; dialog.Close(); }; stack.Children.Add(confirm); var cancel = new Button { Content = OnlineLabel("Do not block", "Không chặn"), IsCancel = true, Margin = new Thickness(0, 8, 0, 0) }; cancel.Click += delegate { dialog.Close(); }; stack.Children.Add(cancel); dialog.Content = stack; dialog.ShowDialog(); if (ok) SetOnlineBlock(buddy.Id, true); }));
      return menu;
    }

    private void AddOnlineFriend() { AddOnlineFriend(null); }

    /// <summary>
    /// If the dialog is already open, it is activated and only the ID box is updated, and only when
    /// an id was supplied. Otherwise a new dialog is built and stored so later calls find it.
    /// </summary>
    private void AddOnlineFriend(string initialId)
    {
      if (requestsDialog != null)
      {
        if (initialId != null && requestIdentity != null) requestIdentity.Text = initialId;
        requestsDialog.Activate();
        return;
      }
      Window dialog = SmallDialog(OnlineLabel("Add friends", "Thêm bạn"));
      requestsDialog = dialog;
      dialog.Height = 520;
      var stack = new StackPanel { Margin = new Thickness(20) };
      stack.Children.Add(Label(OnlineLabel("Enter their fixed account ID", "Nhập ID tài khoản của bạn")));
      // The text box is kept in requestIdentity so a second call can prefill it while the dialog
      // stays open. Input is capped at 20 characters.
      TextBox input = requestIdentity = new TextBox { MaxLength = 20, ToolTip = "VelsaVo ID", Text = initialId ?? "" };
      stack.Children.Add(input);
      TextBlock feedback = Label(OnlineLabel("You can invite an offline friend. They will see it when they sign in and must accept.", "Bạn đang offline vẫn nhận được lời mời khi đăng nhập. Người nhận cần đồng ý."));
      stack.Children.Add(feedback);
      var send = new Button { ContentTemplate = null, Content = SocialButton("add", OnlineLabel("Send friend request", "Gửi lời mời kết bạn")), IsDefault = true };
      stack.Children.Add(send);
      var lookup = new Button { Content = OnlineLabel("Find account", "Tìm tài khoản"), Margin = new Thickness(0, 8, 0, 0) };
      stack.Children.Add(lookup);
      var message = new Button { Content = OnlineLabel("Message", "Nhắn tin"), Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
      stack.Children.Add(message);
      // The scope object carries the dialog's controls to the send and lookup handlers. foundId on
      // it is what the Message button acts on.
      var scope = new AddFriendScope { owner = this, input = input, feedback = feedback, send = send, lookup = lookup, message = message };
      send.Click += scope.SendRequestClick;
      lookup.Click += scope.LookupClick;
      // Any edit clears foundId and hides Message, so the button can never open a chat for an id
      // other than the one currently typed.
      input.TextChanged += delegate { scope.foundId = null; message.Visibility = Visibility.Collapsed; };
      // The buddy is built from the id alone, used as both of its first two values, with presence
      // set to Offline and an empty last value.
      message.Click += delegate { if (scope.foundId != null) OpenOnlineChat(new Buddy(scope.foundId, scope.foundId, Presence.Offline, "")); };
      requestsPanel = new StackPanel();
      stack.Children.Add(requestsPanel);
      dialog.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
      // Fills the request list from the current snapshot before the sync below has run.
      RefreshRequests();
      // Clearing both fields turns RefreshRequests into a no-op after close and lets the next
      // AddOnlineFriend build a new dialog.
      dialog.Closed += delegate { requestsDialog = null; requestsPanel = null; };
      dialog.Show();
      SyncSocial();
    }

    /// <summary>
    /// Rebuilds the request list from scratch on each call. It does nothing while the add-friend
    /// dialog is closed. For example, one incoming and one outgoing request produce the heading, an
    /// Accept and Decline row, and a "· Pending" row with a Cancel request button.
    /// </summary>
    private void RefreshRequests()
    {
      if (requestsPanel == null) return;
      requestsPanel.Children.Clear();
      requestsPanel.Children.Add(Label(OnlineLabel("Friend requests", "Lời mời kết bạn")));
      foreach (var contact in socialContacts.Where(c => c.Relation == "incoming" || c.Relation == "outgoing"))
      {
        string id = contact.Id;
        requestsPanel.Children.Add(Label("@" + id + (contact.Relation == "outgoing" ? OnlineLabel(" · Pending", " · Đang chờ") : "")));
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        requestsPanel.Children.Add(actions);
        // Each row gets its own scope holding the id, so its buttons act on that row's account and
        // not on the loop's last one.
        var request = new IncomingRequestScope { id = id, owner = this };
        // Accept is offered only for incoming requests. An outgoing request can only be cancelled.
        if (contact.Relation == "incoming") { var accept = new Button { Content = OnlineLabel("Accept", "Đồng ý"), Margin = new Thickness(0, 0, 8, 0) }; accept.Click += new AcceptRequestScope { request = request, accept = accept }.AcceptClick; actions.Children.Add(accept); }
        var decline = request.decline = new Button { Content = contact.Relation == "incoming" ? OnlineLabel("Decline", "Từ chối") : OnlineLabel("Cancel request", "Hủy lời mời") };
        // "decline" serves both declining an incoming request and cancelling an outgoing one.
        decline.Click += request.DeclineClick;
        actions.Children.Add(decline);
      }
      // Checked over the whole snapshot, so the empty notice appears only when no row was added
      // above.
      if (!socialContacts.Any(c => c.Relation == "incoming" || c.Relation == "outgoing")) requestsPanel.Children.Add(Label(OnlineLabel("No pending requests.", "Chưa có lời mời đang chờ.")));
    }

    /// <summary>
    /// Each call opens a separate window; unlike the add-friend dialog, it is not kept to one
    /// instance.
    /// </summary>
    private void OnlineBlockedDialog()
    {
      var dialog = SmallDialog(OnlineLabel("Blocked accounts", "Tài khoản đã chặn"));
      var panel = new StackPanel { Margin = new Thickness(20) };
      // The list is a snapshot from the last sync. An unblocked account's button is removed.
      var blocked = new BlockedListScope { panel = panel, owner = this };
      foreach (var contact in socialContacts.Where(x => x.Relation == "blocked"))
      {
        string id = contact.Id;
        var button = new Button { Content = OnlineLabel("Unblock @", "Bỏ chặn @") + id, Margin = new Thickness(0, 6, 0, 0) };
        // Each button gets its own scope holding the id, the button and the shared panel scope.
        button.Click += new UnblockScope { blocked = blocked, id = id, button = button }.UnblockClick;
        panel.Children.Add(button);
      }
      // A count of zero here means no contact had the blocked relation.
      if (panel.Children.Count == 0) panel.Children.Add(Label(OnlineLabel("No blocked accounts.", "Chưa chặn tài khoản nào.")));
      dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
      dialog.Show();
    }

    /// <summary>
    /// Offers four states; Offline is not among them. The menu opens anchored on the SelfPresence
    /// button.
    /// </summary>
    private void OnlinePresenceMenu()
    {
      var menu = new ContextMenu { Resources = window.Resources };
      foreach (Presence choice in new[] { Presence.Online, Presence.Away, Presence.Busy, Presence.Invisible })
      {
        // Each iteration captures its own choice, so every item sets its own state. It updates the
        // local display first, then syncs.
        menu.Items.Add(PresenceItem(choice, delegate { selfPresence = choice; RefreshSelfPresence(); SyncSocial(); }));
      }
      OpenMenu(Get<Button>("SelfPresence"), menu);
    }

    private void RefreshOnlineRecent()
    {
      var panel = Get<StackPanel>("RecentPanel");
      panel.Children.Clear();
      panel.Children.Add(Label(Locale.T("Recent conversations")));
      foreach (var contact in socialContacts.Where(x => x.HasHistory && x.Relation != "blocked").OrderByDescending(x => x.Last))
      {
        var button = new Button { Content = "@" + contact.Id + (contact.Unread > 0 ? " · " + contact.Unread + OnlineLabel(" new", " mới") : ""), HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        // contact.Buddy() converts the synced contact into the Buddy that OpenOnlineChat keys its
        // windows by.
        button.Click += delegate { OpenOnlineChat(contact.Buddy()); };
        panel.Children.Add(button);
      }
      // A count of one means only the heading was added, so no contact qualified.
      if (panel.Children.Count == 1) panel.Children.Add(Label(Locale.T("No conversations yet.")));
    }

    private void SupportCompose(bool report)
    {
      // Opens the compose dialog with three empty strings for its last arguments; the report flag
      // selects the kind of message.
      OnlineSupport.Compose(window, social, report, "", "", "");
    }

    private void AboutVelsaVo()
    {
      var dialog = OnlineSupport.Dialog(window, OnlineLabel("About VelsaVo", "Về VelsaVo"), 400, 400);
      var panel = new StackPanel { Margin = new Thickness(24) };
      var mark = new TextBlock { Text = "V", FontSize = 30, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center };
      mark.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryInk");
      Border logo = new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(14), HorizontalAlignment = HorizontalAlignment.Left, Child = mark };
      logo.SetResourceReference(Border.BackgroundProperty, "Primary"); panel.Children.Add(logo);
      panel.Children.Add(new TextBlock { Text = "VelsaVo", FontSize = 30, FontWeight = FontWeights.Bold });
      panel.Children.Add(OnlineSupport.Label("Talk. Meet. Be You."));
      // The version shown is the assembly version of the Messenger type's assembly.
      panel.Children.Add(OnlineSupport.Label("Beta · " + typeof(Messenger).Assembly.GetName().Version));
      TextBlock note = OnlineSupport.Label("");
      panel.Children.Add(note);
      var updates = new Button { Margin = new Thickness(0, 12, 0, 0), MinHeight = 36 };
      updates.Click += delegate { CheckVelsaVoUpdates(); };
      panel.Children.Add(updates);
      // Sets every text that depends on the language. LanguageUi.Watch re-runs it on a language
      // change, and the direct call below sets the first texts before the dialog shows.
      Action translate = delegate
      {
        dialog.Title = "VelsaVo Beta — " + OnlineLabel("About VelsaVo", "Về VelsaVo");
        note.Text = OnlineLabel("Automatic updates are checked when the application starts.", "Ứng dụng kiểm tra bản cập nhật khi khởi động.");
        updates.Content = OnlineLabel("Check for Updates", "Kiểm tra cập nhật");
      };
      dialog.Content = panel;
      LanguageUi.Watch(dialog, translate);
      translate();
      dialog.Show();
    }

    private void VelsaVoHelp()
    {
      var dialog = OnlineSupport.Dialog(window, OnlineLabel("Help", "Trợ giúp"), 560, 620);
      var panel = new DockPanel { Margin = new Thickness(20) };
      var search = new TextBox { ToolTip = OnlineLabel("Search help", "Tìm hướng dẫn"), Margin = new Thickness(0, 0, 0, 12) };
      DockPanel.SetDock(search, Dock.Top); panel.Children.Add(search);
      var items = new StackPanel();
      panel.Children.Add(new ScrollViewer { Content = items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
      // A function, not a fixed array, so each refresh rebuilds the articles through OnlineLabel
      // in the language that is current.
      Func<string[][]> articles = () => new[] {
        new[]{OnlineLabel("Getting started", "Bắt đầu"), OnlineLabel("Sign in to open Messenger. Enter the Room opens the room list after a short transition; choose a room to join.", "Đăng nhập để mở Messenger. Vào phòng mở danh sách sau chuyển cảnh ngắn; chọn phòng bạn muốn tham gia.")},
        new[]{OnlineLabel("Friends and private messages", "Bạn bè và tin nhắn riêng"), OnlineLabel("Add friends by account ID even while offline. They must accept. Right-click a friend to pin them or mute notifications. Search PM with the search box; the latest 200 messages are available. Attachments and private calls are not available in this Beta.", "Kết bạn bằng ID kể cả khi bạn offline; người nhận cần đồng ý. Bấm phải để ghim hoặc tắt thông báo. Tìm PM trong ô tìm kiếm; có 200 tin gần nhất. Beta chưa gửi file hay gọi riêng.")},
        new[]{OnlineLabel("Voice and microphone", "Voice và microphone"), OnlineLabel("Request mic to join the queue. When offered, accept within ten seconds. Release mic ends capture. Reconnecting reserves the speaker turn for up to 25 seconds; press Resume mic to speak again. Nói Thẳng turns last at most two minutes.", "Xin mic để xếp hàng. Đến lượt, nhận trong 10 giây. Nhả mic ngừng thu âm. Mất kết nối giữ lượt tối đa 25 giây; bấm Tiếp tục mic để nói lại. Nói Thẳng giới hạn mỗi lượt 2 phút.")},
        new[]{OnlineLabel("Public rooms", "Phòng công cộng"), OnlineLabel("Rooms allow 50 people and one speaker. Read the rules, respect the queue and any slow mode. Text is limited to 500 characters; links are blocked. Room chat clears when you leave.", "Phòng tối đa 50 người và một người nói. Đọc nội quy, tôn trọng hàng chờ và chế độ chat chậm. Tin nhắn tối đa 500 ký tự, không gửi link. Rời phòng sẽ xóa chat trên cửa sổ.")},
        new[]{OnlineLabel("Block, mute and reporting", "Chặn, tắt tiếng và báo cáo"), OnlineLabel("Block prevents private messages and requests. Local audio/text mute affects only your view or listening. Contact notification mute still receives PM. Report a user through their room menu; review any context before including it. Reports are private to administrators.", "Chặn ngăn PM và lời mời. Tắt âm/chữ cục bộ chỉ ảnh hưởng máy bạn. Tắt thông báo vẫn nhận PM. Báo cáo qua menu người trong phòng; xem nội dung trước khi gửi kèm. Báo cáo gửi riêng quản trị.")},
        new[]{OnlineLabel("Account and connection problems", "Tài khoản và kết nối"), OnlineLabel("Remember Me restores your session without storing your password. Use Forgot Password on the login screen to recover your account. Rooms retry temporary network errors while keeping your draft. If a PM fails, use Retry; do not assume it was delivered. Report a Problem includes the app version, never your password.", "Ghi nhớ đăng nhập lưu phiên được bảo vệ, không lưu mật khẩu. Quên mật khẩu nằm ở màn đăng nhập. Phòng tự thử nối lại và giữ bản nháp. PM thất bại thì bấm Gửi lại. Báo lỗi kèm phiên bản, không kèm mật khẩu.")}};
      Action refresh = delegate
      {
        // An article matches when the search text appears anywhere in its title plus body,
        // ignoring case. An empty search matches every article, because IndexOf of an empty string
        // returns 0.
        items.Children.Clear(); Func<string[], bool> matches = a => (a[0] + " " + a[1]).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0;
        foreach (var article in articles().Where(matches)) { items.Children.Add(new TextBlock { Text = article[0], FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 0) }); items.Children.Add(OnlineSupport.Label(article[1])); }
      };
      search.TextChanged += delegate { refresh(); }; refresh();
      // A language change updates the title and tooltip and reruns the filter, so the shown
      // articles switch language while the search text is kept.
      dialog.Content = panel; LanguageUi.Watch(dialog, delegate { dialog.Title = "VelsaVo Beta — " + OnlineLabel("Help", "Trợ giúp"); search.ToolTip = OnlineLabel("Search help", "Tìm hướng dẫn"); refresh(); }); dialog.Show();
    }

    private void SupportDashboard()
    {
      var dialog = OnlineSupport.Dialog(window, OnlineLabel("Private support dashboard", "Quản trị góp ý riêng"), 900, 720);
      // A dialog built in code has no name scope of its own, and RegisterName below needs one.
      System.Windows.NameScope.SetNameScope(dialog, new System.Windows.NameScope());
      var panel = new DockPanel { Margin = new Thickness(16) }; var controls = new StackPanel { Orientation = Orientation.Horizontal }; DockPanel.SetDock(controls, Dock.Top); panel.Children.Add(controls);
      // Choosing another sort goes through FirstPage, so results restart at page one.
      var sort = new ComboBox { Width = 160, ItemsSource = new[] { "most requested", "newest", "category", "status" }, SelectedIndex = 0 }; controls.Children.Add(sort);
      var refresh = new Button { Content = "Refresh" }; controls.Children.Add(refresh);
      Button previous = new Button { Content = "←" }, next = new Button { Content = "→" }; controls.Children.Add(previous); controls.Children.Add(next);
      var hint = OnlineSupport.Label("Severity is always prioritized above votes."); DockPanel.SetDock(hint, Dock.Bottom); panel.Children.Add(hint);
      var maintenance = new StackPanel { Orientation = Orientation.Horizontal }; DockPanel.SetDock(maintenance, Dock.Bottom); panel.Children.Add(maintenance);
      var state = new ComboBox { Width = 140, ItemsSource = new[] { "NEW", "REVIEWING", "PLANNED", "IN PROGRESS", "DONE", "DECLINED" }, SelectedIndex = 0 }; maintenance.Children.Add(state);
      var severity = new ComboBox { Width = 90, ItemsSource = new[] { "Normal", "High", "Critical" }, SelectedIndex = 0 }; maintenance.Children.Add(severity);
      var changeState = new Button { Content = "Set status" }; maintenance.Children.Add(changeState);
      var readReports = new Button { Content = "Read reports" }; maintenance.Children.Add(readReports);
      var merge = new Button { Content = "Merge selected topics" }; maintenance.Children.Add(merge);
      // Extended selection lets several rows be selected at once, which the merge button acts on.
      var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Extended };
      // Each column binds to a property with the same name as its header, for example
      // "UniqueUsers". Title takes the spare width and the others size to content.
      foreach (string header in new[] { "Title", "Category", "Status", "Severity", "UniqueUsers", "Updated" }) grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(header), Width = header == "Title" ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto });
      // Registers the grid, status box, save button and hint under names in the dialog's own
      // scope, so they can be found by name.
      OnlineSupport.StyleGrid(grid); panel.Children.Add(grid); dialog.RegisterName("SupportGroups", grid); dialog.RegisterName("SupportState", state); dialog.RegisterName("SupportSave", changeState); dialog.RegisterName("SupportHint", hint);
      // All triage handlers share this one scope object, which holds every control they read or
      // update.
      var triage = new FeedbackTriageScope { dialog = dialog, sort = sort, refresh = refresh, previous = previous, next = next, hint = hint, state = state, severity = severity, grid = grid, owner = this };
      // load is set to the scope's own LoadAsync.
      triage.load = triage.LoadAsync;
      // Previous and next step one page of 100; a new sort starts again at the first page.
      refresh.Click += triage.RefreshClick; previous.Click += triage.PreviousPage; next.Click += triage.NextPage; sort.SelectionChanged += triage.FirstPage;
      changeState.Click += triage.ChangeStatus;
      merge.Click += triage.MergeTopics;
      readReports.Click += triage.OpenReports;
      dialog.Content = panel;
      // The first load runs when the dialog has loaded, not before Show.
      dialog.Loaded += triage.Reload;
      dialog.Show();
    }
  }
}
