using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;
namespace RalriVo
{
    public sealed partial class Messenger
    {
        async void RefreshOnlineList()
        {
            // The socialBusy guard keeps timer ticks and manual refreshes from overlapping; the
            // finally block always clears it, even on failure.
            if (social == null || socialBusy || messengerClosed || onlineSigningOut) return;
            socialBusy = true;
            try
            {
                SocialResult result = await Task.Run(() => social.Call("list"));
                // The window may close or sign out while the call runs on the pool thread, so the
                // state is checked again before any UI is touched.
                if (messengerClosed || onlineSigningOut) return;
                // The old snapshot is kept so pending requests, unread counts and presence can be
                // compared against the new list.
                SocialContact[] previous = socialContacts;
                int previousPending = previous.Count(c => c.Incoming);
                bool wasReady = socialReady;
                // A null contact list becomes an empty array, so the LINQ calls below never see
                // null.
                socialContacts = result.Contacts ?? new SocialContact[0];
                socialReady = true;
                preferences.FriendsOnlyPm = result.FriendsOnly;
                // Presence changes are reported only when the previous snapshot came from an
                // uninterrupted run; after a failed call, the first good list is treated as a
                // baseline so friends are not announced as having just come online.
                bool friendPresenceReady = wasReady && !socialInterrupted;
                socialInterrupted = false;
                supportRole = result.Role ?? "";
                string requiredNotice = ServerNotice.Text(result.Notice, result.MaintenanceAt, result.Maintenance, result.ServerTime);
                Get<TextBlock>("ServerNotice").Text = requiredNotice;
                Get<TextBlock>("ServerNotice").Visibility = requiredNotice.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                if (!qa) ServerNotice.ShowOnce(window, result.Notice, result.MaintenanceAt, result.Maintenance, result.ServerTime);
                if (result.Maintenance)
                {
                    if (onlineRooms != null) onlineRooms.Maintenance();
                    foreach (OnlinePrivateChat chat in onlineChats.Values) chat.Disable();
                }
                service.ReplaceOnline(socialContacts.Where(c => c.Online).Select(c => new Buddy(c.Id, c.Nickname, Presence.Online, c.Status) { Muted = c.Muted }));
                RefreshOnlineMessenger(null);
                if (recent) RefreshRecent();
                RefreshRequests();
                foreach (KeyValuePair<string, OnlinePrivateChat> entry in onlineChats)
                {
                    // Chat keys are matched ignoring case. A chat whose contact is missing from
                    // the list or is blocked is disabled.
                    SocialContact contact = socialContacts.FirstOrDefault(c => string.Equals(c.Id, entry.Key, StringComparison.OrdinalIgnoreCase));
                    entry.Value.Presence(contact);
                    if (contact == null || contact.Relation == "blocked") entry.Value.Disable();
                }
                int pending = socialContacts.Count(c => c.Incoming);
                // Alerts only after a first successful load, so contacts already pending or unread
                // at sign-in do not raise this alert. A contact counts as new unread only when its
                // count rose above the previous snapshot (a missing previous contact counts as 0)
                // and neither the contact nor its open chat is muted.
                if (wasReady && notifications && (pending > previousPending || socialContacts.Any(c => !c.Muted && c.Unread > 0 && c.Unread > (previous.FirstOrDefault(p => p.Id == c.Id)?.Unread ?? 0) && !(onlineChats.ContainsKey(c.Id) && onlineChats[c.Id].Muted))))
                {
                    // A new friend request takes priority over the new message text when both
                    // happen in the same refresh.
                    string message = pending > previousPending ? OnlineLabel("New friend request. Open Add to review.", "Có lời mời kết bạn mới. Bấm Thêm để xem.") : OnlineLabel("You have new private messages.", "Anh có tin nhắn riêng mới.");
                    Notice(message);
                    if (tray != null) tray.ShowBalloonTip(2500, "VelsaVo Beta", message, System.Windows.Forms.ToolTipIcon.Info);
                }
                // On the first load, one summary of all pending requests is shown instead of the
                // new request alert.
                if (!wasReady && notifications && pending > 0) Notice(pending + OnlineLabel(" pending friend requests. Open Add to review.", " lời mời kết bạn đang chờ. Bấm Thêm để xem."));
                FriendPresenceNotice(previous, friendPresenceReady);
            }
            catch (Exception failure) { socialInterrupted = true; if (!messengerClosed) { Get<TextBlock>("MessengerFooter").Text = OnlineLabel("Connection unavailable · retrying…", "Chưa kết nối được · đang thử lại…"); Notice(failure.Message); } }
            finally { socialBusy = false; }
        }

        /// <summary>
        /// Returns true only when both the action and the later sync succeed, so callers act only
        /// on a confirmed change.
        /// </summary>
        async Task<bool> SocialAction(string action, string id, bool? privacy)
        {
            try { await Task.Run(() => social.Call(action, new SocialPayload { Id = id, FriendsOnly = privacy })); await SyncSocialAsync(); return true; }
            catch (Exception failure) { Notice(failure.Message); return false; }
        }

        async void SetOnlineBlock(string id, bool blocked)
        {
            if (await SocialAction(blocked ? "block" : "unblock", id, null))
            {
                if (blocked && onlineChats.ContainsKey(id)) onlineChats[id].Disable();
                Notice(blocked ? OnlineLabel("Account blocked online.", "Đã chặn tài khoản online.") : OnlineLabel("Account unblocked. Send a new friend request to reconnect.", "Đã bỏ chặn. Gửi lời mời mới để kết bạn lại."));
            }
        }

        void ShowProfile(Buddy buddy)
        {
            Window dialog = SmallDialog("@" + buddy.Id);
            StackPanel body = new StackPanel { Margin = new Thickness(20D) };
            body.Children.Add(ProfilePhoto.Frame(new Image { Source = ProfilePhoto.Decode(buddy.Avatar, (ImageSource)window.Resources["Avatar"]) }, 64));
            body.Children.Add(Label(buddy.Nickname));
            body.Children.Add(Label("@" + buddy.Id));
            body.Children.Add(Label(buddy.Status));
            dialog.Content = body;
            dialog.ShowDialog();
        }

        async void RemoveContact(Buddy buddy)
        {
            await SocialAction("remove", buddy.Id, null);
        }

        async void SetFavorite(Buddy buddy, SocialContact contact)
        {
            // With no contact record, the favourite flag is set to true; otherwise the current
            // value is flipped.
            try { await Task.Run(() => social.Call("contact-settings", new SocialPayload { Id = buddy.Id, Favorite = contact == null || !contact.Favorite })); SyncSocial(); }
            catch (Exception failure) { Notice(failure.Message); }
        }

        async void SetMuted(Buddy buddy, SocialContact contact)
        {
            // With no contact record, muting is turned on; otherwise the current mute state is
            // flipped.
            try { await Task.Run(() => social.Call("contact-settings", new SocialPayload { Id = buddy.Id, Muted = contact == null || !contact.Muted })); SyncSocial(); }
            catch (Exception failure) { Notice(failure.Message); }
        }

        void SendRequest(object sender, RoutedEventArgs e)
        {
            TextBlock feedback = Get<TextBlock>("AddFeedback");
            TextBox input = Get<TextBox>("AddId");
            Button send = Get<Button>("AddSend");
            Button lookup = Get<Button>("AddLookup");
            Button message = Get<Button>("AddMessage");
            string foundId = null;
            async void SendRequestAsync()
            {
                // A leading @ is removed so "@name" and "name" are looked up the same way.
                string id = input.Text.Trim().TrimStart('@');
                if (!IsValidUser(id)) { feedback.Text = OnlineLabel("Enter an existing username or email.", "Hãy nhập tên đăng nhập hoặc email đang đăng ký."); return; }
                // Known contacts are answered locally with no server call. foundId is still set so
                // the lookup state follows this id.
                SocialContact existing = socialContacts.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    feedback.Text = existing.Friend ? OnlineLabel("You are already friends.", "Hai anh đã là bạn bè.") : existing.Relation == "accepted" ? OnlineLabel("Request already sent. Waiting for a reply.", "Anh đã gửi lời mời. Đang chờ trả lời.") : OnlineLabel("Answer this person in Requests.", "Hãy trả lời người này trong Requests.");
                    foundId = id;
                    message.Visibility = Visibility.Collapsed;
                    RefreshRequests();
                    return;
                }
                // Both buttons stay disabled until the request ends, which prevents a double
                // submit; the finally block turns them back on and reloads the list.
                send.IsEnabled = lookup.IsEnabled = false;
                try
                {
                    SocialResult result = await Task.Run(() => social.Call("request", new SocialPayload { Id = id }));
                    foundId = id;
                    feedback.Text = result.Message ?? OnlineLabel("Friend request sent online.", "Đã gửi lời mời kết bạn trên VelsaVo trực tuyến.");
                    message.Visibility = Visibility.Collapsed;
                    input.Clear();
                }
                catch (Exception failure) { feedback.Text = failure.Message; }
                finally { send.IsEnabled = lookup.IsEnabled = true; RefreshOnlineList(); }
            }
            // Any edit invalidates the found id, so Message cannot open a chat for text that was
            // changed after the lookup.
            input.TextChanged += delegate { foundId = null; message.Visibility = Visibility.Collapsed; };
            send.Click += delegate { SendRequestAsync(); };
            message.Click += delegate { if (foundId != null) OpenOnlineChat(new Buddy(foundId, foundId, Presence.Offline, "")); };
        }
    }
}
