/*
 * Supplies the event handlers behind several messenger dialogs: paging, status changes, merges and
 * report viewing for feedback triage, an update check, and a profile editor, plus the state fields
 * of FakeSocial. Each handler reads its inputs from fields that its scope object holds. Any slow
 * call runs through Task.Run, and the handler then reloads or refreshes the UI after the await.
 * Failures are caught and shown as text in a hint or result TextBlock rather than passed on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace RalriVo
{
    public sealed partial class Messenger
    {
        private sealed partial class FeedbackTriageScope
        {
            /// <summary>
            /// Pages move in steps of 100 rows, and Math.Max keeps the offset from going negative.
            /// From an offset of 40, going back gives 0, not -60.
            /// </summary>
            public async void PreviousPage(object s, RoutedEventArgs e)
            {
                offset = Math.Max(0, offset - 100);
                await load();
            }

            public async void NextPage(object s, RoutedEventArgs e)
            {
                // Nothing here caps the offset, so it keeps growing by 100 on each click and load
                // decides what an offset past the data yields.
                offset += 100;
                await load();
            }

            public async void FirstPage(object s, RoutedEventArgs e)
            {
                offset = 0;
                await load();
            }

            public async void ChangeStatus(object s, RoutedEventArgs e)
            {
                // The call object holds the scope and payload, so its Update method can run on a
                // pool thread without reading any WPF control.
                var update = new TriageUpdateCall();
                update.triage = this;
                var group = grid.SelectedItem as SupportGroup;
                // With no row selected, nothing is sent. The TriageUpdateCall built above is simply
                // dropped.
                if (group == null) return;
                // Severity is the combo index plus one, so the first entry sends 1. With nothing
                // selected, SelectedIndex is -1 and 0 is sent.
                update.payload = new SocialPayload
                {
                    Group = group.Id,
                    Status = (string)state.SelectedItem,
                    Severity = severity.SelectedIndex + 1
                };
                try
                {
                    // The reload happens only after the update succeeds. An exception from either
                    // call skips the reload and shows its message in hint.
                    await Task.Run<SocialResult>(update.Update);
                    await load();
                }
                catch (Exception ex)
                {
                    hint.Text = ex.Message;
                }
            }

            public async void MergeTopics(object s, RoutedEventArgs e)
            {
                var merge = new TopicMergeCall();
                merge.triage = this;
                // The selection is copied into an array here, so later changes to the grid
                // selection do not affect the merge already under way.
                merge.selected = grid.SelectedItems.Cast<SupportGroup>().ToArray();
                // Exactly two rows are required. Zero, one or three or more selected rows only
                // show the hint and send nothing.
                if (merge.selected.Length != 2)
                {
                    hint.Text = "Select two similar topics to merge; unique users will be deduplicated.";
                    return;
                }
                try
                {
                    await Task.Run<SocialResult>(merge.Merge);
                    await load();
                }
                catch (Exception ex)
                {
                    hint.Text = ex.Message;
                }
            }

            public async void OpenReports(object s, RoutedEventArgs e)
            {
                var request = new TopicDetailCall();
                request.triage = this;
                request.group = grid.SelectedItem as SupportGroup;
                if (request.group == null) return;
                try
                {
                    // The view scope exists before the window does, so each attachment scope can
                    // hold it now and reach the window once view is assigned below.
                    var viewScope = new ReportViewScope();
                    // The details are fetched before any window is created, so a failed fetch
                    // leaves only the error in hint and opens no dialog.
                    var result = await Task.Run<SocialResult>(request.Detail);
                    viewScope.view = OnlineSupport.Dialog(dialog, request.group.Title, 640d, 620d);
                    var panel = new StackPanel { Margin = new Thickness(16d) };
                    // A null Reports array is treated as empty, which yields a dialog with no rows
                    // rather than an exception.
                    foreach (SupportReport report in result.Reports ?? new SupportReport[0])
                    {
                        // Each report becomes one label holding time, author, version, text, room,
                        // target and the user-supplied context on separate lines.
                        panel.Children.Add(OnlineSupport.Label(report.Utc + " · @" + report.Author + " · " + report.Version + "\n" + report.Text + "\nRoom: " + report.Room + " · Target: " + report.Target + "\nUser-supplied context:\n" + report.Context));
                        if (!string.IsNullOrEmpty(report.AttachmentName))
                        {
                            // Each attachment button gets its own AttachmentSaveScope, tied to its own
                            // report. That way every button saves the file for its own row, not
                            // the last one in the loop.
                            var attachment = new AttachmentSaveScope();
                            attachment.viewScope = viewScope;
                            attachment.detail = request;
                            attachment.triage = this;
                            attachment.report = report;
                            var button = new Button { Content = "Save attachment: " + report.AttachmentName };
                            button.Click += attachment.SaveAttachmentClick;
                            panel.Children.Add(button);
                        }
                    }
                    viewScope.view.Content = new ScrollViewer
                    {
                        Content = panel,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                    };
                    // Show opens the window without blocking, so the triage grid stays usable
                    // while reports are open.
                    viewScope.view.Show();
                }
                catch (Exception ex)
                {
                    hint.Text = ex.Message;
                }
            }

            /// <summary>
            /// This handler takes plain EventArgs rather than RoutedEventArgs, so it can be
            /// attached to events that are not routed.
            /// </summary>
            public async void Reload(object s, EventArgs e)
            {
                await load();
            }
        }

        /// <summary>
        /// Holds the controls and state of the update dialog. Check and Download change state and
        /// then call refresh to redraw the labels.
        /// </summary>
        private sealed class UpdateCheck
        {
            public Func<Task<Version>> fetchVersion;
            public Window dialog;
            public TextBlock versionText;
            public TextBlock hint;
            public Button check;
            public Button download;
            public bool closed;
            /// <summary>
            /// Refresh reads this as 1 checking, 2 checked, 3 check failed and 4 browser could not
            /// open; any other value shows the idle text.
            /// </summary>
            public int state;
            public Version latest;
            public Version current;
            public Action refresh;

            /// <summary>
            /// Set when the window closes, so an in-flight Check stops touching its controls and
            /// state.
            /// </summary>
            public void OnClosed(object s, EventArgs e)
            {
                closed = true;
            }

            public void Refresh()
            {
                dialog.Title = "VelsaVo Beta — " + Messenger.OnlineLabel("Updates", "Cập nhật");
                versionText.Text = Messenger.OnlineLabel("Installed version: ", "Phiên bản đang dùng: ") + current;
                check.Content = Messenger.OnlineLabel("Check for Updates", "Kiểm tra cập nhật");
                download.Content = Messenger.OnlineLabel("Download", "Tải bản mới");
                // In state 2 the two versions decide the text. Latest 1.4 against current 1.3
                // announces a new version; equal versions report up to date; latest below current
                // says this build is newer.
                hint.Text = state == 1
                    ? Messenger.OnlineLabel("Checking securely…", "Đang kiểm tra…")
                    : state == 3
                        ? Messenger.OnlineLabel("Could not check for updates. Check your connection, then try again.", "Chưa kiểm tra được cập nhật. Kiểm tra kết nối rồi thử lại.")
                        : state == 4
                            ? Messenger.OnlineLabel("Open downloads.example to download the update.", "Mở downloads.example để tải bản cập nhật.")
                            : state == 2
                                ? latest > current
                                    ? Messenger.OnlineLabel("A new version is available: ", "Có phiên bản mới: ") + latest + Messenger.OnlineLabel(". Download the official installer when you are ready.", ". Tải bộ cài chính thức khi bạn sẵn sàng.")
                                    : latest == current
                                        ? Messenger.OnlineLabel("You are using the latest version.", "Bạn đang dùng phiên bản mới nhất.")
                                        : Messenger.OnlineLabel("This build is newer than the published version.", "Bản này mới hơn phiên bản đang phát hành.")
                                : Messenger.OnlineLabel("Check for a new version whenever you need. Your current chat stays open.", "Kiểm tra phiên bản mới khi cần. Cuộc trò chuyện hiện tại vẫn mở.");
            }

            public async void Check(object s, RoutedEventArgs e)
            {
                // Disabling the button for the whole check prevents a second overlapping check,
                // and the finally block turns it back on.
                check.IsEnabled = false;
                download.Visibility = Visibility.Collapsed;
                state = 1;
                refresh();
                try
                {
                    try
                    {
                        // A checker that finds no published version gives null, which counts as
                        // the installed one.
                        latest = await fetchVersion() ?? current;
                        // If the window closed during the await, the method leaves at once and the
                        // finally block also skips the UI.
                        if (closed) return;
                        state = 2;
                        download.Visibility = latest > current ? Visibility.Visible : Visibility.Collapsed;
                    }
                    catch
                    {
                        // Any failure of the fetch becomes state 3, unless the window has already
                        // closed.
                        if (!closed) state = 3;
                    }
                }
                finally
                {
                    if (!closed)
                    {
                        check.IsEnabled = true;
                        refresh();
                    }
                }
            }

            public void Download(object s, RoutedEventArgs e)
            {
                try
                {
                    // UseShellExecute lets the shell open the URL in the default browser. If
                    // starting it throws, state 4 points the user to the site instead.
                    Process.Start(new ProcessStartInfo("https://downloads.example/download/windows") { UseShellExecute = true });
                }
                catch
                {
                    state = 4;
                    refresh();
                }
            }
        }

        private sealed class ProfileEditor
        {
            public Window dialog;
            /// <summary>
            /// Holds the encoded photo to save. An empty string stands for a removed photo, and
            /// Save sends whatever this holds.
            /// </summary>
            public string photo;
            public Image preview;
            public Button change;
            public Button remove;
            public TextBox name;
            public TextBox status;
            public TextBlock result;
            public Button save;
            public Messenger owner;

            public void ChangePhoto(object s, RoutedEventArgs e)
            {
                var picker = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp", CheckFileExists = true };
                if (picker.ShowDialog(dialog) != true) return;
                try
                {
                    // The photo field changes only if Encode succeeds; any exception from encoding
                    // or decoding leaves the earlier photo and shows the error text.
                    photo = ProfilePhoto.Encode(picker.FileName);
                    preview.Source = ProfilePhoto.Decode(photo, (ImageSource)owner.window.Resources["Avatar"]);
                    result.Text = Messenger.OnlineLabel("Photo ready. Save to apply.", "Ảnh đã sẵn sàng. Bấm Lưu để áp dụng.");
                }
                catch
                {
                    result.Text = Messenger.OnlineLabel("Choose a valid image smaller than 5 MB.", "Chọn ảnh hợp lệ nhỏ hơn 5 MB.");
                }
            }

            public void RemovePhoto(object s, RoutedEventArgs e)
            {
                photo = "";
                // Only the preview and field change here; nothing reaches the server until Save.
                preview.Source = (ImageSource)owner.window.Resources["Avatar"];
            }

            public async void Save(object s, RoutedEventArgs e)
            {
                // All three buttons stay disabled while saving, so the photo cannot change and a
                // second save cannot start midway.
                save.IsEnabled = change.IsEnabled = remove.IsEnabled = false;
                // Text and photo are copied to locals on the UI thread, because the lambda below
                // runs on a pool thread where WPF controls must not be read.
                string nickname = name.Text.Trim();
                string message = status.Text.Trim();
                string selected = photo;
                try
                {
                    await Task.Run(() => owner.onlineService.UpdateProfile(nickname, message, selected));
                    // The messenger refresh, the close and the notice run only after UpdateProfile
                    // returns without throwing.
                    owner.RefreshOnlineMessenger(null);
                    dialog.Close();
                    owner.Notice(Messenger.OnlineLabel("Profile saved.", "Đã lưu hồ sơ."));
                }
                catch
                {
                    result.Text = Messenger.OnlineLabel("Could not save your profile. Check the name and connection, then try again.", "Chưa lưu được hồ sơ. Kiểm tra tên và kết nối rồi thử lại.");
                    // The buttons come back only on failure; on success the dialog has already
                    // closed.
                    save.IsEnabled = change.IsEnabled = remove.IsEnabled = true;
                }
            }
        }

        private sealed partial class FakeSocial
        {
            public SocialContact contact;
            public List<SocialMessage> history;
            public List<string> nonces;
            public bool failed;
            public bool dropHistory;
            public bool dropSync;
            public long read;
            public int checks;
        }
    }
}
