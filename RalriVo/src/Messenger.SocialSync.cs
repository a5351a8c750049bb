/*
 * Keeps the messenger's online social state in step with the server and applies contact actions.
 * SyncSocialAsync runs the service's sync call off the UI thread and replaces the contact
 * snapshot. It then updates the server notice, maintenance state, the online buddy list, requests
 * and open private chats, and raises notices by comparing the new snapshot with the previous one.
 * The socialBusy flag skips overlapping syncs, and socialInterrupted marks a failed attempt.
 * Block, unblock and remove go through SocialAction, which calls the service and then resyncs;
 * favorite and mute toggles call the service and then SyncSocial.
 */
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
        async Task SyncSocialAsync()
        {
            // A sync already in flight makes later calls return at once rather than queue; the
            // finally block clears socialBusy on every path, including the early return after the
            // await.
            if (social == null || socialBusy || messengerClosed || onlineSigningOut) return;
            socialBusy = true;
            try
            {
                SocialResult result = await Task.Run(() => social.Call("sync", new SocialPayload { Presence = selfPresence.ToString() }));
                // The window may have closed or signed out while the call ran, so nothing is
                // applied to the UI in that case.
                if (messengerClosed || onlineSigningOut) return;
                SocialContact[] previous = socialContacts;
                // The old pending count and readiness are captured before the snapshot is
                // replaced, so the notices below can detect increases.
                int previousPending = previous.Count(c => c.Relation == "incoming");
                bool wasReady = socialReady;
                socialContacts = result.Contacts ?? new SocialContact[0];
                socialReady = true;
                preferences.FriendsOnlyPm = result.FriendsOnly;
                // FriendPresenceNotice gets true only when an earlier sync had completed and the
                // last attempt did not fail; the first sync and the one after a failure pass
                // false.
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
                // Only accepted contacts reach the online buddy list, each carrying its mute flag.
                service.ReplaceOnline(socialContacts.Where(c => c.Relation == "accepted").Select(c => { Buddy buddy = c.Buddy(); buddy.Muted = c.Muted; return buddy; }));
                RefreshOnlineMessenger(null);
                if (recent) RefreshRecent();
                RefreshRequests();
                foreach (KeyValuePair<string, OnlinePrivateChat> entry in onlineChats)
                {
                    // Ids match case-insensitively here; a chat whose contact is gone or blocked
                    // is disabled.
                    SocialContact contact = socialContacts.FirstOrDefault(c => string.Equals(c.Id, entry.Key, StringComparison.OrdinalIgnoreCase));
                    entry.Value.Presence(contact);
                    if (contact == null || contact.Relation == "blocked") entry.Value.Disable();
                }
                int pending = socialContacts.Count(c => c.Relation == "incoming");
                // Example: a contact's unread goes from 2 to 3 while neither the contact nor its
                // open chat is muted, so the notice fires. No notice fires on the first successful
                // sync.
                if (wasReady && notifications && (pending > previousPending || socialContacts.Any(c => !c.Muted && c.Unread > 0 && c.Unread > (previous.FirstOrDefault(p => p.Id == c.Id)?.Unread ?? 0) && !(onlineChats.ContainsKey(c.Id) && onlineChats[c.Id].Muted))))
                {
                    // A new friend request takes priority over the message notice when both apply.
                    string message = pending > previousPending ? OnlineLabel("New friend request. Open Add to review.", "Có lời mời kết bạn mới. Bấm Thêm để xem.") : OnlineLabel("You have new private messages.", "Anh có tin nhắn riêng mới.");
                    Notice(message);
                    if (tray != null) tray.ShowBalloonTip(2500, "VelsaVo Beta", message, System.Windows.Forms.ToolTipIcon.Info);
                }
                // On the first successful sync, existing pending requests are reported once as a
                // count.
                if (!wasReady && notifications && pending > 0) Notice(pending + OnlineLabel(" pending friend requests. Open Add to review.", " lời mời kết bạn đang chờ. Bấm Thêm để xem."));
                FriendPresenceNotice(previous, friendPresenceReady);
            }
            catch (Exception failure) { socialInterrupted = true; if (!messengerClosed) { Get<TextBlock>("MessengerFooter").Text = OnlineLabel("Connection unavailable · retrying…", "Chưa kết nối được · đang thử lại…"); Notice(failure.Message); } }
            finally { socialBusy = false; }
        }

        /// <summary>
        /// Returns true when the action succeeds, so callers act only on a confirmed change. The
        /// later sync reports its own failure in the footer.
        /// </summary>
        async Task<bool> SocialAction(string action, string id, bool? privacy = null)
        {
            // SyncSocialAsync catches its own errors and returns early when busy, so true means
            // only that the action call itself succeeded.
            try { await Task.Run(() => social.Call(action, new SocialPayload { Id = id, FriendsOnly = privacy })); await SyncSocialAsync(); return true; }
            catch (Exception failure) { Notice(failure.Message); return false; }
        }

        async void SetOnlineBlock(string id, bool blocked)
        {
            if (await SocialAction(blocked ? "block" : "unblock", id, null))
            {
                // The chat is disabled only after the server confirms the block.
                if (blocked && onlineChats.ContainsKey(id)) onlineChats[id].Disable();
                Notice(blocked ? OnlineLabel("Account blocked online.", "Đã chặn tài khoản online.") : OnlineLabel("Account unblocked. Send a new friend request to reconnect.", "Đã bỏ chặn. Gửi lời mời mới để kết bạn lại."));
            }
        }

        void ShowProfile(Buddy buddy)
        {
            Window dialog = SmallDialog("@" + buddy.Id);
            StackPanel body = new StackPanel { Margin = new Thickness(20D) };
            // The avatar falls back to the window's "Avatar" resource and is framed at 64.
            body.Children.Add(ProfilePhoto.Frame(new Image { Source = ProfilePhoto.Decode(buddy.Avatar, (ImageSource)window.Resources["Avatar"]) }, 64));
            body.Children.Add(Label(buddy.Nickname));
            body.Children.Add(Label("@" + buddy.Id));
            body.Children.Add(Label(buddy.Status));
            dialog.Content = body;
            dialog.ShowDialog();
        }

        async void RemoveContact(Buddy buddy)
        {
            // The result is not used, because the resync already refreshes the lists.
            await SocialAction("remove", buddy.Id, null);
        }

        async void SetFavorite(Buddy buddy, SocialContact contact)
        {
            // A null contact counts as not favorite, so the toggle sets Favorite to true; SetMuted
            // applies the same rule to Muted.
            try { await Task.Run(() => social.Call("contact-settings", new SocialPayload { Id = buddy.Id, Favorite = contact == null || !contact.Favorite })); SyncSocial(); }
            catch (Exception failure) { Notice(failure.Message); }
        }

        async void SetMuted(Buddy buddy, SocialContact contact)
        {
            try { await Task.Run(() => social.Call("contact-settings", new SocialPayload { Id = buddy.Id, Muted = contact == null || !contact.Muted })); SyncSocial(); }
            catch (Exception failure) { Notice(failure.Message); }
        }
    }
}
