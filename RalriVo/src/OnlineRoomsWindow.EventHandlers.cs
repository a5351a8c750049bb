/*
 * Handles the online rooms window's UI events, mostly by changing window fields and passing work
 * to helper methods defined elsewhere in the class. Reading notifications and activating the
 * window both clear the unread count and restore the bell icon. Mic and mute handlers act through
 * the voice object only when it exists. Closing marks the window closed, stops the timer, resets
 * state, then sends a background leave call for the session held at close.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RalriVo {
    internal sealed partial class OnlineRoomsWindow : Window {
        void FilterRooms(object s, TextChangedEventArgs e) { RefreshRoomNavigation(); }
        void ReadNotifications(object s, RoutedEventArgs e) {
            unreadMessages = 0; notificationBell.Content = UiIcons.Make("bell", 20);
            var menu = new ContextMenu { Resources = Resources, PlacementTarget = notificationBell };
            var sound = new MenuItem { Header = T("Sound for new messages while away", "Âm báo tin mới khi xem cửa sổ khác"), IsCheckable = true, IsChecked = messageSounds };
            // The item's checked state is copied into messageSounds on each click, and the menu
            // opens at once on the bell.
            sound.Click += delegate { messageSounds = sound.IsChecked; }; menu.Items.Add(sound); menu.IsOpen = true;
        }
        void WindowActivated(object s, EventArgs e) { unreadMessages = 0; notificationBell.Content = UiIcons.Make("bell", 20); }
        void RoomSelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e) { UpdateLobby(); RefreshRoomNavigation(); }
        void ToggleMic(object s, RoutedEventArgs e) {
            if(voice == null) return;
            // Releases the mic if it is owned, or if voiceState has a positive Position without
            // UpNext; otherwise takes it, passing uint.MaxValue when no input is chosen.
            if(voice.OwnsMic || voiceState != null && voiceState.Position > 0 && !voiceState.UpNext) voice.Release();
            else voice.Take(input == null ? uint.MaxValue : input.Id, input != null && VoiceInputDevice.IsStereoMix(input.Name));
        }
        /// <summary>
        /// A speaker listed in mutedAudio stays muted even when the room mute is turned off.
        /// </summary>
        void ToggleRoomMute(object s, RoutedEventArgs e) { roomMuted = !roomMuted; if(voice != null) voice.Mute(roomMuted || mutedAudio.Contains(speakerId)); mute.Content = MuteAction(); }
        void AudioOptions(object s, RoutedEventArgs e) { AudioMenu(); }
        void PeopleSearchChanged(object s, TextChangedEventArgs e) { FillPeople(); }
        void DraftChanged(object s, TextChangedEventArgs e) { draft.ToolTip = T("Enter to send · ", "Enter để gửi · ") + draft.Text.Length + T("/500 characters · no links", "/500 ký tự · không gửi link"); }

        void WindowClosed(object s, EventArgs e) {
            // The session is read before Reset() runs, so the leave call below uses the value held
            // at close.
            closed = true; timer.Stop(); string old = session; Reset();
            // Runs on a worker thread and swallows any exception, so closing neither waits on nor
            // fails from the call.
            if(old != null) Task.Run(delegate { try { client.Call("leave", new OnlineRoomPayload { Session = old }); } catch { } });
        }

        void StopCountTimer(object s, EventArgs e) { countTimer.Stop(); }

        void ShowVoiceLevel(object s, EventArgs e) {
            // On each tick the meter and waves follow voice.Level; an error while owning the mic
            // releases it and prompts a mic check.
            if(voice != null) { meter.Value = voice.Level; UpdateVoiceWaves(voice.Level); if(!string.IsNullOrEmpty(voice.Error) && voice.OwnsMic) { voice.Release(); voiceStatus.Text = T("Check Windows microphone and try again.", "Kiểm tra mic Windows rồi thử lại nhé."); } }
        }
    }
}
