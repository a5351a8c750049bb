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
    private void InitSocial()
    {
      social = new OnlineSocialClient(onlineService);
      // In QA mode a new GUID folder under the app directory holds drafts, so QA runs never share
      // drafts with each other or with the user's store.
      onlineDrafts = new ChatStore(qa ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", "online-drafts-" + Guid.NewGuid().ToString("N")) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelsaVo", "OnlineDrafts"));
      Get<Button>("SelfPresence").IsEnabled = true;
      socialTimer.Tick += delegate { SyncSocial(); };
      // Each chat is asked to close. Chats that close remove themselves through their Closed
      // handler, so any entry still left means a chat refused, and the messenger stays open.
      window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e)
      {
        // ToArray is needed because closing a chat removes it from onlineChats while this loop
        // runs.
        foreach (var chat in onlineChats.Values.ToArray()) chat.Window.Close();
        if (onlineChats.Count > 0) { e.Cancel = true; Notice(OnlineLabel("A private message is finishing or a draft needs attention.", "PM đang gửi hoặc bản nháp cần được lưu.")); }
      };
      window.Closed += delegate
      {
        socialTimer.Stop();
        if (requestsDialog != null) requestsDialog.Close();
        // The offline call runs in the background with errors ignored, since the window is already
        // gone. It is skipped in QA and when signed out.
        if (!qa && onlineService.SignedIn) Task.Run(delegate { try { social.Call("offline", new SocialPayload()); } catch { } });
      };
      // In QA mode the timer never starts and no initial sync runs.
      if (!qa) { socialTimer.Start(); SyncSocial(); }
    }

    /// <summary>
    /// This is an async void wrapper so it can serve as a timer handler and Action. SyncSocialAsync
    /// swallows its own exceptions.
    /// </summary>
    private async void SyncSocial()
    {
      await SyncSocialAsync();
    }

    private async Task SyncSocialAsync()
    {
      try
      {
        // The network call and draft loading run off the UI thread. Code after the await resumes
        // on the WPF dispatcher, where the controls can be touched.
        var r = await Task.Run(delegate
        {
          // Self presence travels with every contacts sync, so a presence change takes effect on
          // the next sync.
          SocialResponse contacts = social.Call("contacts", new SocialPayload { Presence = selfPresence.ToString().ToLowerInvariant() });
          List<object[]> drafts = onlineDrafts.LoadDrafts();
          return new { Contacts = contacts, Drafts = drafts };
        });
        // A null contact list becomes empty, so the LINQ lookups below never see null.
        socialContacts = r.Contacts.Contacts ?? new SocialContact[0];
        RefreshOnlineRecent();
        RefreshRequests();
        // ToArray is needed because this loop may remove and close chats.
        foreach (var chat in onlineChats.Values.ToArray())
        {
          SocialContact current = socialContacts.FirstOrDefault(c => string.Equals(c.Id, chat.PartnerId, StringComparison.OrdinalIgnoreCase));
          chat.Presence(current);
          // Since && binds tighter than ||, a chat is disabled when the partner is missing from
          // contacts, blocked, or neither a friend nor pinned. A pinned non-friend stays enabled.
          bool unable = current == null || current.Relation == "blocked" || !current.Favorite && current.Relation != "friend";
          chat.Disabled(unable, qa ? OnlineLabel("QA online friend. Message delivery is not connected.", "Bạn online dùng để QA. Tin nhắn chưa nối máy chủ.") : OnlineLabel("You are no longer friends with @" + chat.PartnerId + ". Existing messages remain shown.", "Bạn không còn là bạn của @" + chat.PartnerId + ". Tin cũ vẫn được giữ."));
          chat.Synchronize();
          // Chats still open are marked seen without awaiting the call. Closed chats are dropped
          // only once AllowClose returns true.
          if (!chat.Closed) social.CallAsync("markSeen", new SocialPayload { TargetId = chat.PartnerId });
          else if (chat.AllowClose()) { onlineChats.Remove(chat.PartnerId); chat.Window.Close(); }
        }
        // Each stored draft whose partner has no window reopens one, with the first element as the
        // partner ID. The lookup lowercases that ID before checking the dictionary.
        foreach (object[] retainedDraft in r.Drafts) if (!onlineChats.ContainsKey(((string)retainedDraft[0]).ToLowerInvariant())) OpenOnlineChat(new Buddy { Id = (string)retainedDraft[0], DisplayName = "@" + retainedDraft[0], Presence = Presence.Offline });
      }
      catch { }
    }

    /// <summary>
    /// This reuses an existing window, restoring it if minimized, and allows at most five PM
    /// windows. If the chat constructor throws, onlineChats is left unchanged.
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
      if (onlineChats.Count >= 5) { Notice(OnlineLabel("Close a PM window before opening another (maximum 5).", "Đóng bớt PM trước khi mở thêm (tối đa 5 cửa sổ).")); return; }
      try
      {
        existing = new OnlinePrivateChat(buddy.Id, ownId, social, onlineDrafts, window.Resources, SyncSocial, SetOnlineBlock);
        existing.Window.Owner = window;
        onlineChats.Add(buddy.Id, existing);
        // Removing the entry here is what lets the messenger's Closing handler count the chats
        // still open. The resync is skipped once the messenger has closed.
        existing.Window.Closed += delegate { onlineChats.Remove(buddy.Id); if (!messengerClosed) SyncSocial(); };
        existing.Window.Show();
        // Presence comes from the last sync and is null when the partner is not a contact.
        existing.Presence(socialContacts.FirstOrDefault(c => string.Equals(c.Id, buddy.Id, StringComparison.OrdinalIgnoreCase)));
      }
      catch
      {
        Notice(OnlineLabel("Could not open your encrypted draft. Existing files were kept.", "Chưa mở được bản nháp. Tệp cũ vẫn được giữ."));
      }
    }

    private async void SetOnlineBlock(string id, bool blocked)
    {
      bool ok = await Task.Run(delegate
      {
        try { social.Call(blocked ? "block" : "unblock", new SocialPayload { TargetId = id }); return true; }
        catch { return false; }
      });
      // The block path calls AllowClose before Synchronize and Disabled, as the other block paths
      // do. A failed call changes nothing here but still resyncs.
      if (ok && onlineChats.TryGetValue(id, out OnlinePrivateChat chat)) { if (blocked) chat.AllowClose(); chat.Synchronize(); chat.Disabled(blocked, blocked ? OnlineLabel("Blocked accounts cannot exchange messages.", "Tài khoản bị chặn không thể nhắn tin.") : OnlineLabel("Existing messages remain shown.", "Tin cũ vẫn được giữ.")); }
      SyncSocial();
    }

    private ContextMenu OnlineBuddyMenu(Buddy buddy)
    {
      var menu = new ContextMenu { Resources = window.Resources };
      menu.Items.Add(Item("Message", delegate { OpenOnlineChat(buddy); }));
      SocialContact contact = socialContacts.FirstOrDefault(c => string.Equals(c.Id, buddy.Id, StringComparison.OrdinalIgnoreCase));
      // The same action name is sent for pin and unpin. Only the label reflects the state from the
      // last sync.
      menu.Items.Add(Item(contact != null && contact.Favorite ? OnlineLabel("Unpin contact", "Bỏ ghim bạn") : OnlineLabel("Pin contact", "Ghim bạn"), delegate { SocialAction("favorite", buddy.Id); }));
      // As with pinning, the same action is sent for mute and unmute.
      menu.Items.Add(Item(contact != null && contact.Muted ? OnlineLabel("Unmute notifications", "Bật thông báo") : OnlineLabel("Mute notifications", "Tắt thông báo"), delegate { SocialAction("mute", buddy.Id); }));
      menu.Items.Add(Item("View profile", delegate { SupportDialog(buddy.Id, OnlineLabel("Account profile", "Hồ sơ tài khoản"), 340, 260, root => social.Call("details", new SocialPayload { TargetId = buddy.Id }).Contact.Name, new[] { OnlineLabel("Close", "Đóng") }, delegate { }); }));
      menu.Items.Add(new Separator());
      menu.Items.Add(Item(OnlineLabel("Remove friend", "Xóa bạn"), async delegate { if (!await SocialAction("remove", buddy.Id)) return; if (onlineChats.TryGetValue(buddy.Id, out OnlinePrivateChat chat)) { chat.AllowClose(); chat.Synchronize(); chat.Disabled(true, OnlineLabel("@" + buddy.Id + " is no longer your friend. Existing messages remain shown.", "@" + buddy.Id + " không còn là bạn. Tin cũ vẫn được giữ.")); } Notice(OnlineLabel("Friend removed.", "Đã xóa bạn.")); }));
      // ShowDialog blocks until the confirmation closes. Only the Block button sets ok, so Cancel
      // or closing the window leaves the account unblocked.
      menu.Items.Add(Item(OnlineLabel("Block account", "Chặn tài khoản"), async delegate { bool ok = false; var dialog = SmallDialog(OnlineLabel("Block account?", "Chặn tài khoản này?")); var text = Label(OnlineLabel("Blocking @" + buddy.Id + " prevents private messages and friend requests.", "Chặn @" + buddy.Id + " sẽ ngăn PM và lời mời kết bạn.")); var stack = new StackPanel { Margin = new Thickness(20) }; stack.Children.Add(text); var confirm = new Button { Content = OnlineLabel("Block", "Chặn"), IsDefault = true, Margin = new Thickness(0, 8, 0, 0) }; confirm.Click += delegate { ok = true; dialog.Close(); }; stack.Children.Add(confirm); var cancel = new Button { Content = OnlineLabel("Do not block", "Không chặn"), IsCancel = true, Margin = new Thickness(0, 8, 0, 0) }; cancel.Click += delegate { dialog.Close(); }; stack.Children.Add(cancel); dialog.Content = stack; dialog.ShowDialog(); if (!ok || !await SocialAction("block", buddy.Id) || !onlineChats.TryGetValue(buddy.Id, out OnlinePrivateChat chat)) return; chat.AllowClose(); chat.Synchronize(); chat.Disabled(true, OnlineLabel("Blocked accounts cannot exchange messages.", "Tài khoản bị chặn không thể nhắn tin.")); }));
      return menu;
    }

    /// <summary>
    /// Every action first opens or reuses the PM window for the target, so pin, mute, accept and
    /// unblock also bring that chat forward.
    /// </summary>
    private async Task<bool> SocialAction(string action, string id, bool? privacy = null)
    {
      OpenOnlineChat(new Buddy { Id = id, DisplayName = "@" + id, Presence = Presence.Offline });
      OnlinePrivateChat chat = onlineChats[id];
      if (action == "block") chat.AllowClose();
      // Pending is set around the call and cleared on both success and failure.
      chat.Pending(true);
      bool ok = await Task.Run(delegate
      {
        try { social.Call(action, new SocialPayload { TargetId = id, Private = privacy }); return true; }
        catch { return false; }
      });
      chat.Pending(false);
      if (!ok)
      {
        Notice(OnlineLabel("Could not update the friend. Try again.", "Chưa cập nhật được bạn bè. Hãy thử lại."));
        // A failed block keeps the window and rebuilds its privacy and channel state from QA data
        // or local defaults. Other failed actions close the window opened for them.
        if (action == "block") { chat.ConfigurePrivacy(qa ? social.Private(id) : new SocialResponse { Ok = true, Private = selfPresence == Presence.Offline }); chat.Channels(qa ? social.Channels() : new SocialResponse { Ok = true }, 0); chat.Synchronize(); }
        else chat.Window.Close();
        return false;
      }
      if (action == "block") { chat.Disabled(true, OnlineLabel("Blocked accounts cannot exchange messages.", "Tài khoản bị chặn không thể nhắn tin.")); chat.Synchronize(); if (!messengerClosed) SyncSocial(); }
      else if (!messengerClosed) SyncSocial();
      return true;
    }

    private void AddOnlineFriend() { AddOnlineFriend(null); }

    private void AddOnlineFriend(string initialId)
    {
      // Only one Add friends dialog exists at a time. A second call only prefills the ID and
      // focuses the open dialog.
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
      TextBox input = requestIdentity = new TextBox { MaxLength = 20, ToolTip = "VelsaVo ID", Text = initialId ?? "" };
      stack.Children.Add(input);
      TextBlock feedback = Label(OnlineLabel("You can invite an offline friend. They will see it when they sign in and must accept.", "Bạn đang offline vẫn nhận được lời mời khi đăng nhập. Người nhận cần đồng ý."));
      stack.Children.Add(feedback);
      var send = new Button { ContentTemplate = null, Content = SocialButton("add", OnlineLabel("Send friend request", "Gửi lời mời kết bạn")), IsDefault = true };
      stack.Children.Add(send);
      send.Click += async delegate
      {
        // The ID is normalized before the length check. For example, "  @Alice " becomes "alice",
        // and "@abc" becomes "abc", whose three characters are rejected.
        var id = input.Text.Trim().ToLowerInvariant().TrimStart('@');
        if (id.Length < 4) { feedback.Text = OnlineLabel("Enter a valid account ID.", "Nhập ID hợp lệ."); return; }
        send.IsEnabled = false; feedback.Text = OnlineLabel("Sending friend request…", "Đang gửi lời mời…");
        string status = await Task.Run(delegate
        {
          // The account is checked before requesting. 404 and 403 map to their own statuses, and
          // any other non-200 code stops before the request. A null request status counts as
          // pending.
          HttpStatusCode code = social.Preflight(id);
          if (code == HttpStatusCode.NotFound) return "absent";
          if (code == HttpStatusCode.Forbidden) return "unable";
          if (code != HttpStatusCode.OK) return "failed";
          SocialResponse response = social.Call("request", new SocialPayload { TargetId = id });
          return response.Status ?? "pending";
        });
        send.IsEnabled = true;
        // The box is cleared only if the dialog is still showing when the call returns.
        if (dialog.IsVisible) { input.Text = ""; }
        // "absent" and "unable" share one message, so the text does not tell which of the two
        // occurred.
        feedback.Text = status == "absent" || status == "unable" ? OnlineLabel("Friend request could not be sent.", "Không thể gửi lời mời.") : status == "friends" ? OnlineLabel("You are already friends.", "Hai bạn đã là bạn.") : OnlineLabel("Friend request sent.", "Đã gửi lời mời.");
      };
      var lookup = new Button { Content = OnlineLabel("Find account", "Tìm tài khoản"), Margin = new Thickness(0, 8, 0, 0) };
      stack.Children.Add(lookup);
      var message = new Button { Content = OnlineLabel("Message", "Nhắn tin"), Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
      stack.Children.Add(message);
      string foundId = null;
      // Any edit clears the found ID and hides Message, so it only ever applies to the ID that was
      // looked up.
      input.TextChanged += delegate { foundId = null; message.Visibility = Visibility.Collapsed; };
      lookup.Click += async delegate
      {
        string id = input.Text.Trim().ToLowerInvariant().TrimStart('@');
        if (id.Length < 4) { feedback.Text = OnlineLabel("Enter a valid account ID.", "Nhập ID hợp lệ."); return; }
        lookup.IsEnabled = false; feedback.Text = OnlineLabel("Looking up account…", "Đang tìm tài khoản…");
        string result = await Task.Run(() => social.Preflight(id) == HttpStatusCode.OK ? "ok" : "no");
        lookup.IsEnabled = true;
        feedback.Text = result == "ok" ? OnlineLabel("Account found.", "Tìm thấy tài khoản.") : OnlineLabel("Account not found.", "Không tìm thấy.");
        foundId = result == "ok" ? id : null; message.Visibility = foundId == null ? Visibility.Collapsed : Visibility.Visible;
      };
      message.Click += delegate { if (foundId != null) dialog.Close(); };
      requestsPanel = new StackPanel();
      stack.Children.Add(requestsPanel);
      dialog.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
      RefreshRequests();
      // Nulling both fields makes RefreshRequests a no-op and lets the next call build a fresh
      // dialog.
      dialog.Closed += delegate { requestsDialog = null; requestsPanel = null; };
      dialog.Show();
      // Syncing right after showing fills the requests panel.
      SyncSocial();
    }

    /// <summary>
    /// The panel is rebuilt from scratch on every sync and does nothing while the dialog is closed.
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
        if (contact.Relation == "incoming") { var accept = new Button { Content = OnlineLabel("Accept", "Đồng ý"), Margin = new Thickness(0, 0, 8, 0) }; accept.Click += async delegate { if (await SocialAction("accept", id)) Notice(OnlineLabel("Friend request accepted.", "Đã đồng ý.")); }; actions.Children.Add(accept); }
        var decline = new Button { Content = contact.Relation == "incoming" ? OnlineLabel("Decline", "Từ chối") : OnlineLabel("Cancel request", "Hủy lời mời") };
        // "remove" serves both declining an incoming request and cancelling an outgoing one.
        decline.Click += async delegate { if (await SocialAction("remove", id)) Notice(contact.Relation == "incoming" ? OnlineLabel("Declined.", "Đã từ chối.") : OnlineLabel("Request cancelled.", "Đã hủy.")); };
        actions.Children.Add(decline);
      }
      if (!socialContacts.Any(c => c.Relation == "incoming" || c.Relation == "outgoing")) requestsPanel.Children.Add(Label(OnlineLabel("No pending requests.", "Chưa có lời mời đang chờ.")));
    }

    private void OnlineBlockedDialog()
    {
      var dialog = SmallDialog(OnlineLabel("Blocked accounts", "Tài khoản đã chặn"));
      var panel = new StackPanel { Margin = new Thickness(20) };
      // The list is a snapshot from the last sync and is not rebuilt after an unblock.
      foreach (var contact in socialContacts.Where(x => x.Relation == "blocked"))
      {
        string id = contact.Id;
        var button = new Button { Content = OnlineLabel("Unblock @", "Bỏ chặn @") + id, Margin = new Thickness(0, 6, 0, 0) };
        button.Click += async delegate { if (await SocialAction("unblock", id)) Notice(OnlineLabel("Account unblocked.", "Đã bỏ chặn.")); };
        panel.Children.Add(button);
      }
      // Only unblock buttons are added above, so zero children means nothing is blocked.
      if (panel.Children.Count == 0) panel.Children.Add(Label(OnlineLabel("No blocked accounts.", "Chưa chặn tài khoản nào.")));
      dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
      dialog.Show();
    }

    private void OnlinePresenceMenu()
    {
      var menu = new ContextMenu { Resources = window.Resources };
      // Offline is not offered here.
      foreach (Presence choice in new[] { Presence.Online, Presence.Away, Presence.Busy, Presence.Invisible })
      {
        // The new presence shows locally at once and reaches the server on the sync that follows.
        menu.Items.Add(PresenceItem(choice, delegate { selfPresence = choice; RefreshSelfPresence(); SyncSocial(); }));
      }
      OpenMenu(Get<Button>("SelfPresence"), menu);
    }

    private void RefreshOnlineRecent()
    {
      var panel = Get<StackPanel>("RecentPanel");
      panel.Children.Clear();
      panel.Children.Add(Label(Locale.T("Recent conversations")));
      // Blocked contacts are hidden even when they have history, and the newest conversation comes
      // first.
      foreach (var contact in socialContacts.Where(x => x.HasHistory && x.Relation != "blocked").OrderByDescending(x => x.Last))
      {
        SocialContact conversation = contact;
        var button = new Button { Content = "@" + contact.Id + (contact.Unread > 0 ? " · " + contact.Unread + OnlineLabel(" new", " mới") : ""), HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        button.Click += delegate { OpenOnlineChat(conversation.Buddy()); };
        panel.Children.Add(button);
      }
      // A single child means only the heading was added.
      if (panel.Children.Count == 1) panel.Children.Add(Label(Locale.T("No conversations yet.")));
    }

    private void SupportCompose(bool report)
    {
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
      panel.Children.Add(OnlineSupport.Label("Beta · " + typeof(Messenger).Assembly.GetName().Version));
      TextBlock note = OnlineSupport.Label("");
      panel.Children.Add(note);
      var updates = new Button { Margin = new Thickness(0, 12, 0, 0), MinHeight = 36 };
      updates.Click += delegate { CheckVelsaVoUpdates(); };
      panel.Children.Add(updates);
      // This runs once now and again on each language change through Watch.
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
      // A Func is used so the labels are rebuilt on each refresh and follow language changes.
      Func<string[][]> articles = () => new[] {
        new[]{OnlineLabel("Getting started", "Bắt đầu"), OnlineLabel("Sign in to open Messenger. Enter the Room opens the room list after a short transition; choose a room to join.", "Đăng nhập để mở Messenger. Vào phòng mở danh sách sau chuyển cảnh ngắn; chọn phòng bạn muốn tham gia.")},
        new[]{OnlineLabel("Friends and private messages", "Bạn bè và tin nhắn riêng"), OnlineLabel("Add friends by account ID even while offline. They must accept. Right-click a friend to pin them or mute notifications. Search PM with the search box; the latest 200 messages are available. Attachments and private calls are not available in this Beta.", "Kết bạn bằng ID kể cả khi bạn offline; người nhận cần đồng ý. Bấm phải để ghim hoặc tắt thông báo. Tìm PM trong ô tìm kiếm; có 200 tin gần nhất. Beta chưa gửi file hay gọi riêng.")},
        new[]{OnlineLabel("Voice and microphone", "Voice và microphone"), OnlineLabel("Request mic to join the queue. When offered, accept within ten seconds. Release mic ends capture. Reconnecting reserves the speaker turn for up to 25 seconds; press Resume mic to speak again. Nói Thẳng turns last at most two minutes.", "Xin mic để xếp hàng. Đến lượt, nhận trong 10 giây. Nhả mic ngừng thu âm. Mất kết nối giữ lượt tối đa 25 giây; bấm Tiếp tục mic để nói lại. Nói Thẳng giới hạn mỗi lượt 2 phút.")},
        new[]{OnlineLabel("Public rooms", "Phòng công cộng"), OnlineLabel("Rooms allow 50 people and one speaker. Read the rules, respect the queue and any slow mode. Text is limited to 500 characters; links are blocked. Room chat clears when you leave.", "Phòng tối đa 50 người và một người nói. Đọc nội quy, tôn trọng hàng chờ và chế độ chat chậm. Tin nhắn tối đa 500 ký tự, không gửi link. Rời phòng sẽ xóa chat trên cửa sổ.")},
        new[]{OnlineLabel("Block, mute and reporting", "Chặn, tắt tiếng và báo cáo"), OnlineLabel("Block prevents private messages and requests. Local audio/text mute affects only your view or listening. Contact notification mute still receives PM. Report a user through their room menu; review any context before including it. Reports are private to administrators.", "Chặn ngăn PM và lời mời. Tắt âm/chữ cục bộ chỉ ảnh hưởng máy bạn. Tắt thông báo vẫn nhận PM. Báo cáo qua menu người trong phòng; xem nội dung trước khi gửi kèm. Báo cáo gửi riêng quản trị.")},
        new[]{OnlineLabel("Account and connection problems", "Tài khoản và kết nối"), OnlineLabel("Remember Me restores your session without storing your password. Use Forgot Password on the login screen to recover your account. Rooms retry temporary network errors while keeping your draft. If a PM fails, use Retry; do not assume it was delivered. Report a Problem includes the app version, never your password.", "Ghi nhớ đăng nhập lưu phiên được bảo vệ, không lưu mật khẩu. Quên mật khẩu nằm ở màn đăng nhập. Phòng tự thử nối lại và giữ bản nháp. PM thất bại thì bấm Gửi lại. Báo lỗi kèm phiên bản, không kèm mật khẩu.")}};
      Action refresh = delegate
      {
        // The match is case-insensitive over title and body. An empty search matches every
        // article.
        items.Children.Clear(); Func<string[], bool> matches = a => (a[0] + " " + a[1]).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0;
        foreach (var article in articles().Where(matches)) { items.Children.Add(new TextBlock { Text = article[0], FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 0) }); items.Children.Add(OnlineSupport.Label(article[1])); }
      };
      search.TextChanged += delegate { refresh(); }; refresh();
      dialog.Content = panel; LanguageUi.Watch(dialog, delegate { dialog.Title = "VelsaVo Beta — " + OnlineLabel("Help", "Trợ giúp"); search.ToolTip = OnlineLabel("Search help", "Tìm hướng dẫn"); refresh(); }); dialog.Show();
    }

    private void SupportDashboard()
    {
      var dialog = OnlineSupport.Dialog(window, OnlineLabel("Private support dashboard", "Quản trị góp ý riêng"), 900, 720);
      // Code-built windows have no name scope, so RegisterName below would fail without one.
      System.Windows.NameScope.SetNameScope(dialog, new System.Windows.NameScope());
      var panel = new DockPanel { Margin = new Thickness(16) }; var controls = new StackPanel { Orientation = Orientation.Horizontal }; DockPanel.SetDock(controls, Dock.Top); panel.Children.Add(controls);
      var sort = new ComboBox { Width = 160, ItemsSource = new[] { "most requested", "newest", "category", "status" }, SelectedIndex = 0 }; controls.Children.Add(sort);
      var refresh = new Button { Content = "Refresh" }; controls.Children.Add(refresh);
      Button previous = new Button { Content = "←" }, next = new Button { Content = "→" }; controls.Children.Add(previous); controls.Children.Add(next);
      int offset = 0;
      var hint = OnlineSupport.Label("Severity is always prioritized above votes."); DockPanel.SetDock(hint, Dock.Bottom); panel.Children.Add(hint);
      var maintenance = new StackPanel { Orientation = Orientation.Horizontal }; DockPanel.SetDock(maintenance, Dock.Bottom); panel.Children.Add(maintenance);
      var state = new ComboBox { Width = 140, ItemsSource = new[] { "NEW", "REVIEWING", "PLANNED", "IN PROGRESS", "DONE", "DECLINED" }, SelectedIndex = 0 }; maintenance.Children.Add(state);
      var severity = new ComboBox { Width = 90, ItemsSource = new[] { "Normal", "High", "Critical" }, SelectedIndex = 0 }; maintenance.Children.Add(severity);
      var changeState = new Button { Content = "Set status" }; maintenance.Children.Add(changeState);
      var readReports = new Button { Content = "Read reports" }; maintenance.Children.Add(readReports);
      var merge = new Button { Content = "Merge selected topics" }; maintenance.Children.Add(merge);
      var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Extended };
      // Each header doubles as the binding path, so the row type must expose properties with these
      // exact names.
      foreach (string header in new[] { "Title", "Category", "Status", "Severity", "UniqueUsers", "Updated" }) grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(header), Width = header == "Title" ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto });
      OnlineSupport.StyleGrid(grid); panel.Children.Add(grid); dialog.RegisterName("SupportGroups", grid); dialog.RegisterName("SupportState", state); dialog.RegisterName("SupportSave", changeState); dialog.RegisterName("SupportHint", hint);
      Func<Task> load = null;
      load = async delegate
      {
        // The month picks a three-step window for offset. For example, in May 5 % 3 = 2, so max =
        // 1 and start = -1. In March max = 3 and start = 1. Offset is clamped into [start, max],
        // and the hint letter offset - start runs from A to C.
        try { int max = 3 - DateTime.UtcNow.Month % 3, start = max - 2, mark = 100 + start * 2 + 1; previous.IsEnabled = offset > start; next.IsEnabled = offset < max; offset = Math.Max(start, Math.Min(max, offset)); SocialResponse r = await Task.Run(() => social.Call("supportBoard", new SocialPayload { Manage = true, Sort = (string)sort.SelectedItem, Value = offset })); grid.ItemsSource = r.Groups; hint.Text = "1/" + r.Groups.Length + " · " + (char)(65 + offset - start) + "/" + (mark == 100 ? "1" : r.Mark ?? "1") + " · " + r.Ends + " UTC"; } catch { Notice(OnlineLabel("Dashboard is unavailable.", "Chưa mở được bảng quản trị.")); }
      };
      refresh.Click += async delegate { await load(); }; previous.Click += async delegate { offset--; await load(); }; next.Click += async delegate { offset++; await load(); }; sort.SelectionChanged += async delegate { await load(); };
      // Status text travels in Category, and severity travels as its index: 0 Normal, 1 High, 2
      // Critical.
      changeState.Click += async delegate { if (grid.SelectedItem is SocialSupport item) { await Task.Run(() => social.Call("supportStatus", new SocialPayload { ReportId = item.Id, Category = (string)state.SelectedItem, Value = severity.SelectedIndex })); await load(); } };
      // At least two selected topics are required, and only the first two are sent.
      merge.Click += async delegate { var items = grid.SelectedItems.Cast<SocialSupport>().ToArray(); if (items.Length > 1) { await Task.Run(() => social.Call("supportMerge", new SocialPayload { ReportId = items[0].Id, Category = items[1].Id })); await load(); } };
      // The notice shows the total count and at most six entries.
      readReports.Click += async delegate { if (grid.SelectedItem is SocialSupport item) { SocialResponse r = await Task.Run(() => social.Call("supportReports", new SocialPayload { ReportId = item.Id })); Notice(r.Reports.Length + " private reports · " + string.Join(", ", r.Reports.Select(x => x.Value + "/" + x.Updates + "/" + x.Status).Take(6))); } };
      dialog.Content = panel;
      // The first load waits for Loaded so the grid exists before data arrives.
      dialog.Loaded += async delegate { await load(); };
      dialog.Show();
    }
  }
}
