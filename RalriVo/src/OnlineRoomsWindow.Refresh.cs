/*
 * Keeps the online rooms window's visible text, lists and audio menu in step with the current
 * language, theme resources and session state. Each T call takes an English and a Vietnamese text.
 * RefreshAppearance re-applies every label and then rebuilds the lobby card, the room sidebar, the
 * people list and the speaker display. FillPeople and RefreshRoomNavigation throw away their rows
 * and build new ones from the roster, room counts and search boxes. Reset tears down a session and
 * its voice connection and puts the window back into lobby mode before it rebuilds the sidebar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RalriVo
{
    internal sealed partial class OnlineRoomsWindow : Window
    {
        internal void RefreshAppearance() {
            Title = "VelsaVo Beta — " + T("Online rooms", "Phòng online");
            audioMenu.ToolTip = T("Audio settings", "Cài đặt âm thanh");
            retryVoice.ToolTip = T("Reconnect", "Nối lại");
            System.Windows.Automation.AutomationProperties.SetName(retryVoice, T("Reconnect", "Nối lại"));
            mute.Content = MuteAction();
            if (session != null) {
                // Voice labels are only redrawn over a live connection. When voice is absent or
                // disconnected, the mic queue gets null, so its display is cleared rather than
                // showing stale waiting positions.
                if (voiceState != null && voice != null && voice.Connected) RefreshVoiceLabels(voiceState, voice.OwnsMic);
                RefreshMicQueue(voice != null && voice.Connected ? voiceState : null);
            }
            // Elements styled with SetResourceReference (such as "Muted", "Ink" and "Outgoing")
            // follow these keys dynamically, so copying every key from appearanceSource restyles
            // existing rows without rebuilding them.
            foreach (object key in appearanceSource.Resources.Keys) Resources[key] = appearanceSource.Resources[key];
            RoomLabels();
            if (cameraWindow != null) cameraWindow.UpdateLanguage();
            if (session != null) peopleLabel.Text = T("People in room · ", "Người trong phòng · ") + roster.Length;
            adult.Content = T("I am 18 or older (18+ room)", "Tôi từ 18 tuổi trở lên (phòng 18+)");
            // Each combo item's Tag holds a room id, which PublicRooms.Find turns back into a
            // definition so that the localized name can be re-read.
            foreach (ComboBoxItem item in rooms.Items) item.Content = Locale.T(PublicRooms.Find((string)item.Tag).Name);
            UpdateLobby(); RefreshRoomNavigation(); FillPeople(); RefreshSpeaker();
            if (session != null) bannerCount.Text = roster.Length + T(" online", " người online");
            ApplyComposerStyle();
        }
        /// <summary>
        /// Rebuilds the room sidebar from scratch, one button per room in PublicRooms.All that
        /// passes the search filter.
        /// </summary>
        void RefreshRoomNavigation() {
            roomNavigation.Children.Clear();
            foreach (RoomDefinition room in PublicRooms.All) {
                // The filter checks the raw name and the localized name joined together, so a
                // search in either language matches. An empty search box matches every room
                // because IndexOf of an empty string returns 0.
                if ((room.Name + " " + Locale.T(room.Name)).IndexOf(roomSearch.Text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                string id = room.Id;
                StackPanel row = new StackPanel();
                row.Children.Add(RoomButton(RoomIcon(id), Locale.T(room.Name)));
                // The online count line appears only for rooms that have an entry in roomCounts;
                // rooms without one show just the icon and name.
                int count; if (roomCounts.TryGetValue(id, out count)) { TextBlock n = new TextBlock { Text = count + T(" online", " người online"), FontSize = 10, Margin = new Thickness(26, 5, 0, 0) }; n.SetResourceReference(TextBlock.ForegroundProperty, "Muted"); row.Children.Add(n); }
                // Room buttons are disabled while a session is open or while busy, so switching
                // rooms requires leaving first, as the tooltip below says.
                Button b = new Button { Content = row, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 10, 8, 10), Margin = new Thickness(0, 0, 0, 6), IsEnabled = session == null && !busy };
                b.SetResourceReference(BackgroundProperty, (rooms.SelectedItem as ComboBoxItem).Tag as string == id ? "Outgoing" : "Field");
                b.ToolTip = session == null ? Locale.T(room.Description) : T("Leave the current room before switching", "Rời phòng hiện tại để chọn phòng khác");
                // Clicking only selects the matching combo box item and does not join. id is a
                // per-iteration local, so each handler keeps its own room.
                b.Click += delegate { foreach (ComboBoxItem item in rooms.Items) if ((string)item.Tag == id) { rooms.SelectedItem = item; break; } };
                roomNavigation.Children.Add(b);
            }
        }
        /// <summary>
        /// Unknown ids fall back to the "message" icon, and two ids share "globe".
        /// </summary>
        static string RoomIcon(string id) { switch (id) { case "friends": return "people"; case "night": return "moon"; case "music": return "music"; case "movies": return "film"; case "gaming": return "game"; case "life": return "heart"; case "vietnamese": case "english": return "globe"; case "unfiltered": return "lock"; default: return "message"; } }
        /// <summary>
        /// Depth-first search that returns the root itself if it is a ScrollViewer, otherwise the
        /// first one found among its descendants, or null if the visual tree has none yet.
        /// </summary>
        static ScrollViewer PeopleScroll(DependencyObject root) { if (root is ScrollViewer) return (ScrollViewer)root; int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); for (int i = 0; i < count; i++) { ScrollViewer found = PeopleScroll(System.Windows.Media.VisualTreeHelper.GetChild(root, i)); if (found != null) return found; } return null; }
        /// <summary>
        /// The scroll offset is read before the list is cleared and restored at the end, so
        /// rebuilding the list does not jump it back to the top.
        /// </summary>
        void FillPeople() { ScrollViewer peopleScroll = PeopleScroll(people); double offset = peopleScroll == null ? 0 : peopleScroll.VerticalOffset; people.Items.Clear();
            // Sort order: people with camera on first, then admin, moderator and everyone else,
            // then by Id ignoring case. For example, a camera-on member "a" comes before an admin
            // "b" with no camera. The filter matches against Name and Id joined together.
            foreach (OnlineRoomPerson person in roster.OrderBy(p => cameraPeople.Contains(p.Id) ? 0 : 1).ThenBy(p => p.Role == "admin" ? 0 : p.Role == "moderator" ? 1 : 2).ThenBy(p => p.Id, StringComparer.OrdinalIgnoreCase)) if ((person.Name + " " + person.Id).IndexOf(peopleSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0) {
                DockPanel row = new DockPanel { Margin = new Thickness(0, 5, 0, 5) };
                Border avatar = OwnerStyle.Frame(new System.Windows.Controls.Image { Source = ProfilePhoto.Decode(person.Avatar, (ImageSource)Resources["Avatar"]), ToolTip = person.Status }, 32, person.Id); avatar.Margin = new Thickness(0, 0, 8, 0); row.Children.Add(avatar);
                // The bold line shows person.Id, not Name. A camera badge follows it only for ids
                // in cameraPeople.
                StackPanel text = new StackPanel(); TextBlock strong = new TextBlock { Text = person.Id, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap }; strong.SetResourceReference(TextBlock.ForegroundProperty, "Ink"); OwnerStyle.Name(strong, person.Id, false, null); StackPanel nameRow = new StackPanel { Orientation = Orientation.Horizontal }; nameRow.Children.Add(strong); if (cameraPeople.Contains(person.Id)) { FrameworkElement cameraMark = CameraBadge(15); cameraMark.Margin = new Thickness(6, 0, 0, 0); cameraMark.ToolTip = T("Camera on", "Đang bật cam"); nameRow.Children.Add(cameraMark); } text.Children.Add(nameRow);
                TextBlock id = new TextBlock { Text = person.Id, FontSize = 11 }; id.SetResourceReference(TextBlock.ForegroundProperty, "Muted"); text.Children.Add(id);
                // Any non-empty role other than "admin" is labelled as Moderator.
                if (!string.IsNullOrEmpty(person.Role)) text.Children.Add(new TextBlock { Text = person.Role == "admin" ? T("Host / Admin", "Chủ / Quản trị") : T("Moderator", "Điều hành"), FontSize = 10 });
                // Queue positions are shown 1-based, so the person at index 0 of voiceState.Queue
                // gets "#1". Ids are compared ignoring case.
                if (voiceState != null && voiceState.Queue != null) { int queuePosition = Array.FindIndex(voiceState.Queue, q => string.Equals(q, person.Id, StringComparison.OrdinalIgnoreCase)); if (queuePosition >= 0) { TextBlock mark = new TextBlock { Text = T("Waiting · #", "Đang chờ · #") + (queuePosition + 1), FontSize = 10 }; mark.SetResourceReference(TextBlock.ForegroundProperty, "AccentPurple"); text.Children.Add(mark); } }
                row.Children.Add(text);
                row.ContextMenu = RoomPersonMenu(person.Id);
                // Left-click builds a fresh menu and opens it at the row. If RoomPersonMenu
                // returns null, nothing opens.
                row.MouseLeftButtonUp += delegate { ContextMenu menu = RoomPersonMenu(person.Id); if (menu != null) { menu.PlacementTarget = row; menu.IsOpen = true; } };
                people.Items.Add(row);
            }
            if (peopleScroll != null) peopleScroll.ScrollToVerticalOffset(offset); }
        /// <summary>
        /// Returns early without a selection. The 18+ checkbox is only visible for rooms marked
        /// AdultsOnly.
        /// </summary>
        void UpdateLobby() { ComboBoxItem item = rooms.SelectedItem as ComboBoxItem; if (item == null) return; RoomDefinition room = PublicRooms.Find((string)item.Tag); roomTitle.Text = Locale.T(room.Name); roomDescription.Text = Locale.T(room.Description); adult.Visibility = room.AdultsOnly ? Visibility.Visible : Visibility.Collapsed; }
        /// <summary>
        /// The label is capped at 54 units wide and wraps, which keeps the icon-and-text pair
        /// compact.
        /// </summary>
        static UIElement VoiceButton(string icon, string label) { StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal }; panel.Children.Add(UiIcons.Make(icon, 16)); panel.Children.Add(new TextBlock { Text = label, FontSize = 11, MaxWidth = 54, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 0, 0, 0) }); return panel; }
        /// <summary>
        /// A new menu is built on every call, so device lists and check marks reflect the devices
        /// and settings at that moment. Sharing the window's Resources gives the menu the current
        /// theme.
        /// </summary>
        void AudioMenu() {
            ContextMenu menu = new ContextMenu { Resources = Resources };
            // Picking the Windows default releases the current mic, clears input and resets
            // listening volume to 125 with the adjusted flag off.
            MenuItem def = new MenuItem { Header = T("Microphone · Windows default", "Microphone · mặc định Windows"), IsCheckable = true, IsChecked = input == null }; def.Click += delegate { if (voice != null) voice.Release(); input = null; listeningVolume = 125; listeningVolumeAdjusted = false; if (voice != null) voice.Volume(listeningVolume, false); }; menu.Items.Add(def);
            // A device is checked only when both Id and Name match. Stereo-mix devices start at
            // volume 100 instead of 125.
            foreach (VoiceInputDevice selected in VoiceAudio.InputDevices()) { MenuItem item = new MenuItem { Header = selected.Name, IsCheckable = true, IsChecked = input != null && input.Id == selected.Id && input.Name == selected.Name, ToolTip = VoiceInputDevice.IsStereoMix(selected.Name) ? T("Computer sound", "Âm thanh máy tính") : T("Direct microphone · Windows device processing; VelsaVo voice filters apply to Windows default only", "Mic trực tiếp · xử lý của thiết bị Windows; bộ lọc VelsaVo áp dụng cho mic mặc định Windows") }; item.Click += delegate { if (voice != null) voice.Release(); input = selected; listeningVolume = VoiceInputDevice.IsStereoMix(selected.Name) ? 100 : 125; listeningVolumeAdjusted = false; if (voice != null) voice.Volume(listeningVolume, false); }; menu.Items.Add(item); }
            menu.Items.Add(new Separator());
            MenuItem outputs = new MenuItem { Header = T("Speakers / headphones", "Loa / tai nghe") };
            // uint.MaxValue is passed to select the default output. outputDevice changes only
            // after SelectOutput returns, so a failure keeps the previous choice and shows a
            // status message instead.
            MenuItem systemOutput = new MenuItem { Header = T("Windows default", "Mặc định Windows"), IsCheckable = true, IsChecked = outputDevice == null }; systemOutput.Click += delegate { try { if (voice != null) voice.SelectOutput(uint.MaxValue); outputDevice = null; } catch { status.Text = T("Could not change output. Try again.", "Chưa đổi được loa. Thử lại nhé."); } }; outputs.Items.Add(systemOutput);
            foreach (VoiceInputDevice selected in VoiceAudio.OutputDevices()) { MenuItem item = new MenuItem { Header = selected.Name, IsCheckable = true, IsChecked = outputDevice != null && outputDevice.Id == selected.Id && outputDevice.Name == selected.Name }; item.Click += delegate { try { if (voice != null) voice.SelectOutput(selected.Id); outputDevice = selected; } catch { status.Text = T("Could not change output. Try again.", "Chưa đổi được loa. Thử lại nhé."); } }; outputs.Items.Add(item); }
            menu.Items.Add(outputs);
            MenuItem label = new MenuItem { Header = T("Listening volume", "Âm lượng nghe") + " · " + listeningVolume + "%", IsEnabled = false }; menu.Items.Add(label);
            // The range is 0 to 200 with snapping to whole steps, so the cast to int loses
            // nothing. Dragging sets listeningVolumeAdjusted and passes true to Volume, while
            // menu-driven resets pass false. StaysOpenOnClick keeps the menu open while the slider
            // is used.
            Slider slider = new Slider { Minimum = 0, Maximum = 200, Value = listeningVolume, Width = 160, Margin = new Thickness(8), TickFrequency = 1, IsSnapToTickEnabled = true }; slider.ValueChanged += delegate { listeningVolume = (int)slider.Value; label.Header = T("Listening volume", "Âm lượng nghe") + " · " + listeningVolume + "%"; slider.ToolTip = listeningVolume + "%"; listeningVolumeAdjusted = true; if (voice != null) voice.Volume(listeningVolume, true); }; slider.ToolTip = listeningVolume + "%"; menu.Items.Add(new MenuItem { Header = slider, StaysOpenOnClick = true });
            // The menu is attached and opened right away, anchored to the audio button.
            audioMenu.ContextMenu = menu; menu.PlacementTarget = audioMenu; menu.IsOpen = true;
        }
        /// <summary>
        /// Returns the window to the lobby. nextVoiceRetry is set to DateTime.MaxValue so that no
        /// retry time is ever reached. The voice connection is disposed and nulled after audioTimer
        /// stops. roster becomes an empty array rather than null, so later roster.Length reads stay
        /// valid.
        /// </summary>
        void Reset() {
            CloseCamera(); cameraPeople.Clear(); roomRestricted = rulesPending = false; reportContext.Clear(); voiceState = null; RefreshMicQueue(null); activeRules = activeRulesVersion = ""; reconnectFailures = 0; nextVoiceRetry = DateTime.MaxValue; timer.Interval = TimeSpan.FromSeconds(4); send.IsEnabled = true; entryTransitionCard.Visibility = Visibility.Collapsed; conversation.Opacity = 1; unreadMessages = 0; notificationBell.Content = UiIcons.Make("bell", 20); speakerId = ""; bannerCount.Text = ""; foreach (Rectangle bar in voiceBars) { bar.Height = 4; bar.Opacity = 0.35; } RefreshSpeaker(); epoch++; audioTimer.Stop(); if (voice != null) { voice.Dispose(); voice = null; } mic.IsEnabled = false; meter.Value = 0; session = current = null; roster = new OnlineRoomPerson[0]; peopleSearch.Clear();
            // Swaps the conversation view back to the lobby card and shows the enter button and
            // room picker again.
            messages.Children.Clear(); people.Items.Clear(); draft.Clear(); empty.Visibility = Visibility.Visible; conversation.Visibility = Visibility.Collapsed; lobbyCard.Visibility = Visibility.Visible; leave.Visibility = Visibility.Collapsed; enter.Visibility = rooms.Visibility = Visibility.Visible;
            // RefreshRoomNavigation runs last, after session has been cleared, so the rebuilt room
            // buttons come back enabled unless busy is set.
            UpdateLobby(); RoomLabels(); enter.IsEnabled = true; rooms.IsEnabled = true; adult.IsEnabled = true; status.Text = T("Choose a room, then Enter. People appear after joining.", "Chọn phòng rồi bấm Vào phòng. Danh sách người chỉ hiện sau khi vào."); timer.Stop(); RefreshRoomNavigation(); }
    }
}
