/*
 * Runs the room session for the online rooms window: entering a room, leaving it, polling it and
 * sending messages, all through the shared Request call. Each operation copies epoch before its
 * first await and, after each await, checks closed and epoch again, dropping its result if either
 * changed. The busy flag stops Join, Leave and Send from starting while Join or Send is in
 * progress, but Poll does not check it. The session field holds the server session id, and null
 * means this window is in no room.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace RalriVo {
internal sealed partial class OnlineRoomsWindow : Window {
    async Task Join() {
        if (busy || session != null) return;
        string room = (string)((ComboBoxItem)rooms.SelectedItem).Tag;
        // The unfiltered room needs the adult box checked before any request is made.
        if (room == "unfiltered" && adult.IsChecked != true) { status.Text = T("Please confirm you are 18 or older.", "Anh cần xác nhận đủ 18 tuổi."); return; }
        busy = true; RefreshRoomNavigation();
        enter.IsEnabled = rooms.IsEnabled = adult.IsEnabled = false;
        // The adult flag is read once here, so changing the checkbox during the awaits does not
        // change what the join request sends.
        int started = epoch; bool adultConfirmed = adult.IsChecked == true;
        status.Text = T("Entering room…", "Đang vào phòng…");
        entryTransitionText.Text = status.Text + "\n" + Locale.T(PublicRooms.Find(room).Name);
        lobbyCard.Visibility = Visibility.Collapsed; entryTransitionCard.Visibility = Visibility.Visible;
        try {
            try {
                if (closed || started != epoch) return;
                var metadata = await Request("metadata", new OnlineRoomPayload { Room = room });
                roomRole = metadata.Role ?? "";
                if (closed || started != epoch) return;
                // If the rules are not acknowledged, the join is dropped; the finally block still
                // turns the lobby controls back on.
                if (!AcknowledgeRules(room, metadata)) { Reset(); return; }
                var joined = await Request("join", new OnlineRoomPayload { Room = room, AdultConfirmed = adultConfirmed, RulesVersion = metadata.RulesVersion });
                // A join that finishes after the attempt was dropped still holds a server session,
                // so it is left at once to avoid a stray presence.
                if (closed || started != epoch) { if (joined.Session != null) await Request("leave", new OnlineRoomPayload { Session = joined.Session }); return; }
                // A missing session or a different room counts as a failed join; the IOException
                // goes to the general catch.
                if (string.IsNullOrEmpty(joined.Session) || joined.Room != room) throw new IOException();
                session = joined.Session; current = room;
                entryTransitionCard.Visibility = Visibility.Collapsed; conversation.Visibility = Visibility.Visible;
                conversation.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
                lobbyCard.Visibility = Visibility.Collapsed; leave.Visibility = Visibility.Visible;
                enter.Visibility = rooms.Visibility = adult.Visibility = Visibility.Collapsed;
                status.Text = T("Connected · ", "Đã kết nối · ") + Locale.T(PublicRooms.Find(room).Name);
                RoomLabels(); Apply(joined); timer.Start(); draft.Focus(); ConnectVoice();
            } catch (OnlineRoomRequestException e) {
                if (!closed && started == epoch) { if (e.Maintenance) Maintenance(); else { Reset(); status.Text = e.Message; } }
            } catch {
                if (!closed && started == epoch) { Reset(); status.Text = T("Could not enter. Please try again.", "Chưa vào được phòng. Anh thử lại nhé."); }
            }
        } finally {
            // This also runs on the early returns, and the lobby controls come back only when no
            // session was set up.
            busy = false; RefreshRoomNavigation();
            if (!closed && session == null) enter.IsEnabled = rooms.IsEnabled = adult.IsEnabled = true;
        }
    }
    async Task Leave() {
        if (busy) return;
        // The session id is copied and Reset runs before the network call, so the window leaves
        // the room even if the leave request fails.
        string leaving = session; Reset();
        if (leaving == null) return;
        try { await Request("leave", new OnlineRoomPayload { Session = leaving }); }
        catch { if (!closed && session == null) status.Text = T("Left on this PC. Server presence expires shortly.", "Đã rời trên máy này. Trạng thái trên máy chủ sẽ tự hết hạn."); }
    }
    async Task Poll() {
        string polledSession = session; int started = epoch;
        if (polledSession == null) return;
        try {
            OnlineRoomResult result = null;
            try { result = await Request("poll", new OnlineRoomPayload { Session = polledSession }); }
            catch (OnlineRoomRequestException e) { if (e.Status != 409 || e.Maintenance) throw; }
            // Rejoining gets the current rules, asks for them to be acknowledged, opens a new
            // session and clears the shown messages, because the old session's messages no longer
            // apply.
            if (result == null) {
                var metadata = await Request("metadata", new OnlineRoomPayload { Room = current });
                if (closed || started != epoch) return;
                if (!AcknowledgeRules(current, metadata)) { await Leave(); return; }
                activeRulesVersion = metadata.RulesVersion; activeRules = metadata.Rules ?? "";
                result = await Request("join", new OnlineRoomPayload { Room = current, AdultConfirmed = adult.IsChecked == true, RulesVersion = activeRulesVersion });
                if (closed || started != epoch) { if (result.Session != null) await Request("leave", new OnlineRoomPayload { Session = result.Session }); return; }
                if (string.IsNullOrEmpty(result.Session) || result.Room != current) throw new IOException();
                session = result.Session; messages.Children.Clear(); nextVoiceRetry = DateTime.UtcNow;
            }
            if (closed || started != epoch) return;
            if (result.Room != current) throw new IOException();
            Apply(result);
            // Apply can end the session, and then the connected state below must not be restored.
            if (session == null) return;
            // After a successful poll, the failure count goes back to zero and the timer goes back
            // to a four-second interval.
            reconnectFailures = 0; timer.Interval = TimeSpan.FromSeconds(4);
            send.IsEnabled = !roomRestricted && !rulesPending;
            status.Text = T("Connected · ", "Đã kết nối · ") + Locale.T(PublicRooms.Find(current).Name);
        } catch (OnlineRoomRequestException e) {
            if (closed || started != epoch) return;
            if (e.Maintenance) Maintenance();
            else if (e.Status == 401 || e.Status == 403 || e.Status == 426) {
                // Auth, forbidden and upgrade errors end the session, but the typed draft is put
                // back after Reset.
                string kept = draft.Text; Reset(); draft.Text = kept;
                status.Text = e.Status == 403 ? e.Message : T("Please sign in again or update the app. Your draft was kept.", "Đăng nhập lại hoặc cập nhật ứng dụng. Nội dung đang gõ vẫn được giữ.");
            } else Reconnecting();
        } catch {
            if (!closed && started == epoch) Reconnecting();
        }
    }
    async Task Send() {
        if (busy || session == null || roomRestricted || rulesPending || string.IsNullOrWhiteSpace(draft.Text)) return;
        busy = true; send.IsEnabled = false;
        string sending = session, text = draft.Text; int started = epoch;
        try {
            // Each call makes a new nonce, so each attempt is sent as a separate message.
            var result = await Request("send", new OnlineRoomPayload { Session = sending, Text = text, Style = OnlineTextStyle.From(composerStyle), Nonce = Guid.NewGuid().ToString("N") });
            if (closed || started != epoch) return;
            if (!result.Sent) throw new IOException();
            // The draft is cleared only if the user has not edited it since sending, so newer
            // typing is not lost.
            if (draft.Text == text) draft.Clear();
            // A poll runs right away so the sent message shows without waiting for the timer.
            await Poll();
        } catch (OnlineRoomRequestException e) {
            if (!closed && started == epoch) {
                if (e.Maintenance) Maintenance();
                else if (e.Status == 400 || e.Status == 403 || e.Status == 428 || e.Status == 429) status.Text = e.Message;
                else { Reconnecting(); status.Text = T("Message not confirmed. Draft kept; reconnecting. Check before sending again.", "Chưa xác nhận gửi. Giữ nội dung và tự nối lại; kiểm tra trước khi gửi lại."); }
            }
        } catch {
            if (!closed && started == epoch) { Reconnecting(); status.Text = T("Message not confirmed. Draft kept; reconnecting. Check before sending again.", "Chưa xác nhận gửi. Giữ nội dung và tự nối lại; kiểm tra trước khi gửi lại."); }
        } finally {
            busy = false;
            // Send is turned back on only when no reconnect failures are pending and the room is
            // neither restricted nor waiting on rules.
            if (!closed) send.IsEnabled = reconnectFailures == 0 && !roomRestricted && !rulesPending;
        }
    }
}
}
