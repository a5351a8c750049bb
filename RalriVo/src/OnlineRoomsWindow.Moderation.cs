/*
 * Handles room moderation and related async room actions: accepting rules after joining, the
 * reaction, moderator and feedback menus, a dialog that sends moderation requests, and camera
 * roster and home-ticket lookups. Before awaiting, the async methods record the session and epoch.
 * Afterwards they act only if the window is still open and those values still match, so replies
 * from an earlier state are dropped. The busy flags make repeat calls return early while a run is
 * active, and finally blocks reset them. The nested helper classes hold a back-reference to the
 * window and read its fields directly.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace RalriVo;

internal sealed partial class OnlineRoomsWindow : Window
{
    /// <summary>
    /// Sending stays disabled and voice is released until the acknowledgement succeeds. If the user
    /// declines, the room is left instead. If the request fails, the status shows a message and
    /// sending remains disabled.
    /// </summary>
    private async void AcceptRulesAfterJoin(OnlineRoomResult result)
    {
        if (checkingRules || closed || session == null) return;
        checkingRules = true;
        string snapshot = session;
        // If epoch changes while the request is in flight, the reply belongs to an earlier state
        // and must not unlock sending.
        int generation = epoch;
        send.IsEnabled = false;
        if (voice != null)
        {
            voice.Release();
        }
        try
        {
            try
            {
                if (!AcknowledgeRules(current, result))
                {
                    await Leave();
                    return;
                }
                // The payload uses the recorded session rather than the live field, so the
                // acknowledgement matches the session that received these rules.
                await Request("rules-ack", new OnlineRoomPayload { Session = snapshot, RulesVersion = result.RulesVersion });
                if (!closed && generation == epoch)
                {
                    rulesPending = false;
                    // Sending is re-enabled only if the room is not restricted, so accepting the
                    // rules does not override a restriction.
                    send.IsEnabled = !roomRestricted;
                }
            }
            catch
            {
                status.Text = T("Could not acknowledge rules. Retrying…", "Chưa xác nhận được nội quy. Đang thử lại…");
            }
        }
        finally
        {
            // Resetting the flag in finally also covers the Leave path and thrown exceptions, so a
            // later call is not blocked forever.
            checkingRules = false;
        }
    }

    /// <summary>
    /// Builds the more and feedback context menus on demand. The owner and button fields must be
    /// set before either handler fires.
    /// </summary>
    private sealed class RoomMenus
    {
        public WpfButton more;
        public WpfButton feedback;
        public OnlineRoomsWindow owner;

        public void ShowMoreMenu(object s, RoutedEventArgs e)
        {
            // The menu is rebuilt on each click, so its items reflect the current role and
            // session. It shares the window's resources for styling.
            var menu = new ContextMenu { Resources = owner.Resources, PlacementTarget = more };
            foreach (string reaction in new[] { "👍", "😂", "👏", "👎" })
            {
                var r = new MenuItem { Header = reaction, IsEnabled = owner.session != null };
                r.Click += async (_, _) => {
                    // The session is read when the item is clicked, not when the menu was built.
                    // Each handler captures its own reaction value from the loop.
                    try { await owner.Request("reaction", new OnlineRoomPayload { Session = owner.session, Text = reaction }); }
                    catch (Exception exception) { owner.status.Text = exception.Message; }
                };
                menu.Items.Add(r);
            }
            // Moderator tools appear only for the admin and moderator roles. Inserting at index 0
            // places them above the reactions.
            if (owner.roomRole == "admin" || owner.roomRole == "moderator")
            {
                var moderation = new MenuItem { Header = T("Moderator tools", "Công cụ điều hành") };
                menu.Items.Insert(0, moderation);
                foreach (string operation in new[] { "topic", "slow", "pause", "resume", "rules" })
                {
                    var r = new MenuItem { Header = T("Moderator · ", "Điều hành · ") + operation, IsEnabled = owner.session != null };
                    r.Click += (_, _) => owner.Moderate(operation, "");
                    moderation.Items.Add(r);
                }
                var log = new MenuItem { Header = T("Private moderator log", "Nhật ký điều hành riêng") };
                log.Click += ShowLog;
                moderation.Items.Add(log);
            }
            var rulesItem = new MenuItem { Header = T("Room rules", "Nội quy phòng") };
            // When no rules are loaded, the empty string triggers a prompt to pick a room instead.
            rulesItem.Click += (_, _) => WpfMessageBox.Show(owner, owner.activeRules.Length > 0 ? owner.activeRules : T("Select a room to read its rules.", "Chọn phòng để đọc nội quy."), "VelsaVo Beta");
            menu.Items.Add(new Separator());
            menu.Items.Add(rulesItem);
            menu.IsOpen = true;
        }

        private async void ShowLog(object sender, RoutedEventArgs args)
        {
            try
            {
                OnlineRoomResult result = await owner.Request("moderator-log", new OnlineRoomPayload());
                Window dialog = OnlineSupport.Dialog(owner, T("Moderator log", "Nhật ký điều hành"), 820, 520);
                // Column headers come from the public properties of the log entries, because
                // AutoGenerateColumns is on.
                var grid = new DataGrid { IsReadOnly = true, ItemsSource = result.Logs, AutoGenerateColumns = true };
                OnlineSupport.StyleGrid(grid);
                dialog.Content = grid;
                dialog.Show();
            }
            catch (Exception e) { owner.status.Text = e.Message; }
        }

        public void ShowFeedbackMenu(object s, RoutedEventArgs e)
        {
            var m = new ContextMenu { Resources = owner.Resources, PlacementTarget = feedback };
            var suggestion = new MenuItem { Header = T("Suggestion", "Góp ý") };
            var bug = new MenuItem { Header = T("Bug / room issue", "Lỗi / vấn đề trong phòng") };
            suggestion.Click += (_, _) => OnlineSupport.Compose(owner, owner.supportClient, false, owner.current ?? "", "", "");
            bug.Click += (_, _) => OnlineSupport.Compose(owner, owner.supportClient, true, owner.current ?? "", "", "");
            m.Items.Add(suggestion);
            m.Items.Add(bug);
            m.IsOpen = true;
        }
    }

    private sealed class ModerationDialog
    {
        public Window dialog;
        public WpfTextBox reason;
        public WpfTextBox value;
        public TextBlock result;
        public WpfButton apply;
        public OnlineRoomsWindow owner;
        public string operation;
        public string target;

        public async void Apply(object s, RoutedEventArgs e)
        {
            int minutes;
            // A failed parse leaves minutes at 0. For example, "abc" sends 0, while "15" sends 15
            // as both Minutes and Seconds. The raw text is also sent as Text, so one box serves
            // both text and numeric operations.
            int.TryParse(value.Text, out minutes);
            // Disabled to stop double submission. It is re-enabled only on failure, because
            // success closes the dialog.
            apply.IsEnabled = false;
            try
            {
                await owner.Request("moderate", new OnlineRoomPayload
                {
                    Session = owner.session,
                    Operation = operation,
                    Target = target,
                    Reason = reason.Text,
                    Text = value.Text,
                    Minutes = minutes,
                    Seconds = minutes
                });
                dialog.Close();
            }
            catch (Exception ex)
            {
                result.Text = ex.Message;
                apply.IsEnabled = true;
            }
        }
    }

    private async void RefreshCameraRosterFromAuth()
    {
        // Skipped during the design preview. The cameraRosterBusy flag allows only one refresh at
        // a time.
        if (cameraRosterBusy || cameraDesignPreview || closed || session == null) return;
        cameraRosterBusy = true;
        string snapshot = session;
        int generation = epoch;
        try
        {
            try
            {
                // The read runs on the thread pool, off the UI thread. The session check also
                // rejects results arriving after the session changed.
                string[] people = await Task.Run(() => CameraRosterClient.Read(cameraAuth, snapshot));
                if (!closed && generation == epoch && snapshot == session)
                    SetCameraPeople(people);
            }
            catch
            {
                if (!closed && generation == epoch && snapshot == session)
                    SetCameraPeople(new string[0]);
            }
        }
        finally
        {
            cameraRosterBusy = false;
        }
    }

    /// <summary>
    /// Holds the session and epoch from when it was created. The state check runs both before and
    /// after the network call.
    /// </summary>
    private sealed class CameraHomeTicketRequest
    {
        public string cameraSession;
        public int cameraEpoch;
        public OnlineRoomsWindow owner;

        public async Task<string> RequestCameraHomeTicketAsync()
        {
            if (owner.closed || owner.session != cameraSession || owner.epoch != cameraEpoch)
                throw new IOException();
            OnlineAuthResponse response = await Task.Run(() => owner.cameraAuth.RoomRequest("camera/home-ticket", "{\"session\":\"" + cameraSession + "\"}"));
            if (owner.closed || owner.session != cameraSession || owner.epoch != cameraEpoch || response == null || response.Status != 200)
                throw new IOException();
            return response.Json;
        }
    }
}
