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
        OnlineRoomPerson[] WebsiteSamplePeople(string[] ids) {
            OnlineRoomPerson[] people = new OnlineRoomPerson[ids.Length];
            string atlasPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "assets", "website", "fictional-avatars-atlas.png"));
            BitmapImage atlas = null;
            if(File.Exists(atlasPath)) {
                // OnLoad reads the whole file now, so the image file isn't held open. Freeze lets
                // the bitmap be used from any thread.
                atlas = new BitmapImage(); atlas.BeginInit(); atlas.CacheOption = BitmapCacheOption.OnLoad;
                atlas.UriSource = new Uri(atlasPath); atlas.EndInit(); atlas.Freeze();
            }
            for(int i = 0; i < ids.Length; i++) {
                string avatar = null;
                if(atlas != null) {
                    // The atlas is read as a 5×5-column by 4-row grid. Each edge is computed from
                    // its own column or row, so neighbouring tiles share a boundary with no gap or
                    // overlap when the size doesn't divide evenly. For example, a 502-pixel-wide
                    // atlas gives column 2 the range 200 to 301 and column 3 the range 301 to 401.
                    int column = i % 5, row = i / 5, x1 = column * atlas.PixelWidth / 5, y1 = row * atlas.PixelHeight / 4,
                        x2 = (column + 1) * atlas.PixelWidth / 5, y2 = (row + 1) * atlas.PixelHeight / 4;
                    var crop = new CroppedBitmap(atlas, new Int32Rect(x1, y1, x2 - x1, y2 - y1));
                    var visual = new DrawingVisual(); using(var drawing = visual.RenderOpen())
                        drawing.DrawImage(crop, new Rect(0, 0, 96, 96));
                    // A 96×96 target at 96 DPI makes one pixel equal one device-independent unit,
                    // so the drawn rectangle fills it exactly.
                    var rendered = new RenderTargetBitmap(96, 96, 96, 96, PixelFormats.Pbgra32); rendered.Render(visual);
                    var encoded = new JpegBitmapEncoder { QualityLevel = 80 }; encoded.Frames.Add(BitmapFrame.Create(rendered));
                    // The avatar is carried as a base64 JPEG string. It stays null when the atlas
                    // file is absent.
                    using(var memory = new MemoryStream()) { encoded.Save(memory); avatar = Convert.ToBase64String(memory.ToArray()); }
                }
                people[i] = new OnlineRoomPerson { Id = ids[i], Name = ids[i], Avatar = avatar };
            }
            return people;
        }
        void ApplyRoomPolicy(OnlineRoomResult result) {
            roomRestricted = result.Paused || result.ModeratorMuted;
            // This compares against the previous activeRulesVersion, so it must run before that
            // field is overwritten below. Once rulesPending is set, every later poll re-queues the
            // check while a session exists.
            if(session != null && (rulesPending || !string.IsNullOrEmpty(activeRulesVersion) && !string.IsNullOrEmpty(result.RulesVersion) && activeRulesVersion != result.RulesVersion)) { rulesPending = true; Dispatcher.BeginInvoke(new Action(() => CheckChangedRules(result))); }
            if(result.Rules != null) activeRules = result.Rules;
            if(result.RulesVersion != null) activeRulesVersion = result.RulesVersion;
            if(current != null) subtitle.Text = (string.IsNullOrEmpty(result.Topic) ? Locale.T(PublicRooms.Find(current).Description) : T("Pinned topic: ", "Chủ đề ghim: ") + result.Topic) + (result.SlowSeconds > 0 ? T(" · Slow mode ", " · Chat chậm ") + result.SlowSeconds + "s" : "") + (result.Paused ? T(" · Debate paused", " · Tạm dừng tranh luận") : "");
            // Only the 8 newest lines are kept as report context. Authors in mutedText are left
            // out.
            foreach(OnlineRoomMessage item in result.Messages ?? new OnlineRoomMessage[0]) if(!mutedText.Contains(item.Author)) {
                reportContext.Add((item.Utc ?? "") + " @" + item.Author + ": " + item.Text); while(reportContext.Count > 8) reportContext.RemoveAt(0);
            }
        }
        bool AcknowledgeRules(string room, OnlineRoomResult policy) {
            // With no version or no rules text, nothing needs accepting and entry is allowed.
            if(string.IsNullOrEmpty(policy.RulesVersion) || string.IsNullOrEmpty(policy.Rules)) return true;
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelsaVo", "Rules");
            // One marker file per account and room stores the last rules version accepted. The
            // account id is lowercased so case variants share one file.
            var path = Path.Combine(folder, selfId.ToLowerInvariant() + "-" + room + ".txt");
            // A read failure is treated like a missing file, so the rules dialog is shown again
            // rather than entry being refused.
            try { if(File.Exists(path) && File.ReadAllText(path) == policy.RulesVersion) return true; } catch { }
            var dialog = OnlineSupport.Dialog(this, T("Room rules", "Nội quy phòng"), 460, 430); var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(new TextBlock { Text = Locale.T(PublicRooms.Find(room).Name), FontSize = 22, FontWeight = FontWeights.Bold });
            panel.Children.Add(OnlineSupport.Label(policy.Rules)); var ok = new Button { Content = T("I agree · enter", "Đồng ý · vào phòng"), Margin = new Thickness(0, 20, 0, 0) };
            ok.Click += delegate { dialog.DialogResult = true; };
            panel.Children.Add(ok); dialog.Content = panel;
            // Closing the dialog any way other than the agree button refuses entry.
            if(dialog.ShowDialog() != true) return false;
            // If the write fails, entry still proceeds and the rules are asked again on the next
            // visit.
            try { Directory.CreateDirectory(folder); File.WriteAllText(path, policy.RulesVersion); } catch { }
            return true;
        }
        void AddSafetyMenu(ContextMenu menu, string id) {
            // Block stays disabled while no handler is attached. The click re-checks in case the
            // handler is removed after the menu opens.
            var block = new MenuItem { Header = T("Block account", "Chặn tài khoản"), IsEnabled = BlockAccount != null }; block.Click += delegate { if(BlockAccount != null) BlockAccount(id); }; menu.Items.Add(block);
            var report = new MenuItem { Header = T("Report user", "Báo cáo người dùng") }; report.Click += delegate {
                // When the context is cut, the tail is kept so the newest lines survive. The
                // "Current mic" header is lost first.
                string context = "Current mic: " + speakerId + "\n" + string.Join("\n", reportContext.ToArray()); if(context.Length > 2000) context = context.Substring(context.Length - 2000);
                OnlineSupport.Compose(this, supportClient, true, current ?? "", id, context);
            }; menu.Items.Add(report);
            if(roomRole == "admin" || roomRole == "moderator") { menu.Items.Add(new Separator());
                foreach(string operation in new[] { "mute", "unmute", "kick", "ban" }) { var item = new MenuItem { Header = operation == "mute" ? T("Moderator mute", "Điều hành: tắt mic / chat") :
                    operation == "unmute" ? T("Remove moderator mute", "Bỏ tắt mic / chat") : operation == "kick" ? T("Remove from room", "Mời ra khỏi phòng") :
                    T("Temporary room ban", "Cấm phòng tạm thời") }; item.Click += delegate { Moderate(operation, id); }; menu.Items.Add(item); }
            }
        }
        void AddRoomSupportButtons(DockPanel banner) {
            var more = new Button { Content = "⋯", Width = 32, Height = 32, ContentTemplate = null, VerticalAlignment = VerticalAlignment.Top, ToolTip = T("Rules, reactions and room tools", "Nội quy, cảm xúc và công cụ phòng") };
            DockPanel.SetDock(more, Dock.Right); banner.Children.Add(more); more.Click += delegate {
                var menu = new ContextMenu { Resources = Resources, PlacementTarget = more };
                var rules = new MenuItem { Header = T("Rules and boundaries", "Nội quy và ranh giới cuộc chơi") };
                rules.Click += delegate { MessageBox.Show(activeRules ?? T("No room rules are visible yet.", "Chưa có nội quy được hiển thị."), rules.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Information); };
                menu.Items.Add(rules); menu.Items.Add(new Separator());
                Action<string, string> addReaction = delegate(string label, string phrase) {
                    // A reaction replaces the current draft and sends it immediately.
                    var item = new MenuItem { Header = label }; item.Click += delegate { draft.Text = phrase; draft.CaretIndex = draft.Text.Length; send_Click(null, null); }; menu.Items.Add(item);
                };
                addReaction.Invoke(T("Applause", "Vỗ tay"), "👏 " + T("Great point", "Nói rất tốt")); addReaction.Invoke(T("Thinking", "Đang suy nghĩ"), "🤔 " + T("That's interesting", "Ý hay đấy"));
                addReaction.Invoke(T("Thanks", "Cảm ơn"), T("Thanks for listening", "Cảm ơn mọi người đã lắng nghe")); addReaction.Invoke(T("Question", "Xin hỏi"), "✋ " + T("Can I ask a question?", "Cho mình hỏi nhé?"));
                addReaction.Invoke(T("Ready", "Sẵn sàng"), T("Ready for the next mission", "Sẵn sàng cho nhiệm vụ tiếp theo")); addReaction.Invoke(T("New song", "Bài mới"), T("Do you know a good song to listen to today?", "Hôm nay có ai biết bài hát hay nên nghe không?"));
                menu.IsOpen = true;
            };
            var feedback = new Button { Content = "✎", Width = 32, Height = 32, ContentTemplate = null, VerticalAlignment = VerticalAlignment.Top, ToolTip = T("Private feedback / report", "Góp ý / báo cáo riêng") };
            DockPanel.SetDock(feedback, Dock.Right); banner.Children.Add(feedback); feedback.Click += delegate { OnlineSupport.Compose(this, supportClient, false, current ?? ""); };
        }
        void Moderate(string operation, string target) {
            var dialog = OnlineSupport.Dialog(this, T("Moderation", "Điều hành") + " · " + operation, 440, 420); var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(OnlineSupport.Label(operation + (target.Length > 0 ? " @" + target : "")));
            panel.Children.Add(OnlineSupport.Label(T("Reason (required)", "Lý do (bắt buộc)"))); var reason = new TextBox { MaxLength = 300 }; panel.Children.Add(reason);
            panel.Children.Add(OnlineSupport.Label(operation == "slow" ? T("Seconds (0–30)", "Số giây (0–30)") : operation == "topic" || operation == "rules" ? T("Text", "Nội dung") : T("Minutes (1–60)", "Số phút (1–60)")));
            var value = new TextBox { MaxLength = operation == "rules" ? 1000 : 200, Text = operation == "topic" || operation == "rules" ? "" : "5", TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(value); var result = OnlineSupport.Label(""); panel.Children.Add(result); var apply = new Button { Content = T("Apply", "Áp dụng") };
            panel.Children.Add(apply);
            apply.Click += delegate {
                // Only operations in this list are sent. The menu above offers mute, unmute, kick
                // and ban, and other callers may pass the rest.
                result.Text = T("Checking...", "Đang kiểm tra…"); bool ok = new[] { "mute", "unmute", "freeze", "unfreeze", "pause", "slow", "topic", "ban", "kick", "disband", "rules" }.Contains(operation);
                // Topic and rules need text, limited to 160 and 800 characters. Ban, kick, mute,
                // unmute and any other operation need 1–60 minutes. Slow needs 0–30 seconds.
                // Freeze, unfreeze, pause and disband accept 0–60. A reason is always required.
                int minutes; ok &= !string.IsNullOrWhiteSpace(reason.Text) &&
                    (operation == "topic" || operation == "rules" ? Sanitizer.IsText(value.Text, operation == "rules" ? 800 : 160)
                    : int.TryParse(value.Text.Trim(), out minutes) && (operation == "ban" || operation == "kick"  || (operation != "slow" && operation != "freeze" && operation != "unfreeze" && operation != "pause" && operation != "disband") ? minutes >= 1 && minutes <= 60
                    : operation == "slow" ? minutes >= 0 && minutes <= 30 : minutes >= 0 && minutes <= 60));
                if(!ok) { result.Text = T("Choose a valid action, reason and number.", "Hãy chọn thao tác, lý do và số hợp lệ."); return; }
                apply.IsEnabled = false; Task.Run(delegate {
                    string status;
                    // The number or text goes in the Author field and the reason goes in Text.
                    try { status = client.Call("moderate", new OnlineRoomPayload { Session = session, Room = current, Status = operation, Author = value.Text.Trim(), Target = target, Text = reason.Text.Trim() }); }
                    catch(Exception ex) { OnlineClientErrors.Write(ex); status = "boom"; }
                    bool shouldRefresh = operation == "rules" || operation == "pause" || operation == "unpause";
                    // This extra poll runs on the worker thread and only for operations that
                    // change rules or pause state. It lets the cached rules update before the room
                    // is re-entered.
                    string roomPolicy = shouldRefresh ? client.Call("poll", new OnlineRoomPayload { Session = session, SinceMs = 0 }) : null;
                    Dispatcher.Invoke(delegate { if(roomPolicy != null) { var policy = OnlineRooms.ReadResult(roomPolicy.Replace("&_65280", "")); activeRules = policy.Rules ?? activeRules; activeRulesVersion = policy.RulesVersion ?? activeRulesVersion; }
                        // On success the dialog closes first. Ban and kick drop the session.
                        // Refreshing operations re-enter the room to pick up the new policy.
                        if(status == "ok") { dialog.Close(); if(operation == "ban" || operation == "kick") { session = null; Reset(); } else { MessageBox.Show(T("Action applied.", "Đã áp dụng."), Title); if(shouldRefresh) enter_Click(null, null); } }
                        else { result.Text = OnlineErrors.Friendly(status); apply.IsEnabled = true; }
                    }); });
            }; dialog.Content = panel; dialog.Show();
        }
        Brush TextStyleBrush(string color) {
            // Default uses the theme ink itself, so it follows theme changes.
            if(color == "Default") return (Brush)Resources["Ink"];
            // The theme counts as dark when the base ink is bright, meaning the channel sum is
            // over 384, or an average above 128. For example, ink #E0E0E0 sums to 672 and selects
            // the light variants below.
            var baseInk = Resources["Ink"] as SolidColorBrush; bool dark = baseInk != null && baseInk.Color.R + baseInk.Color.G + baseInk.Color.B > 384;
            string hex = color == "Blue" ? (dark ? "#8ABFFF" : "#185B9E") : color == "Purple" ? (dark ? "#C6ADFF" : "#7041B4") :
                color == "Green" ? (dark ? "#82D8AC" : "#206A49") : color == "Orange" ? (dark ? "#FFC080" : "#94500E") : (dark ? "#FF9C9C" : "#B53232");
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        void ApplyComposerStyle() {
            // The style is normalised before use so font, size and colour are always values the
            // menus offer.
            composerStyle = RoomTextFormat.Normalize(composerStyle);
            draft.FontFamily = new FontFamily(composerStyle.Font); draft.FontSize = composerStyle.Size; draft.Foreground = TextStyleBrush(composerStyle.Color);
            textColor.Content = new System.Windows.Shapes.Ellipse { Width = 14, Height = 14, Fill = TextStyleBrush(composerStyle.Color) };
            textColor.ToolTip = T("Text color", "Màu chữ") + ": " + Locale.T(composerStyle.Color);
        }
        void AddTextStyleButtons(DockPanel composer) {
            foreach(var button in new[] { textFont, textColor }) {
                button.Margin = new Thickness(0, 0, 6, 0); DockPanel.SetDock(button, Dock.Left); composer.Children.Add(button);
            }
            textFont.ToolTip = T("Font and text size", "Font và cỡ chữ"); textFont.Click += (_, __) => TextStyleMenu(false);
            textColor.Click += (_, __) => TextStyleMenu(true); ApplyComposerStyle();
        }
        void TextStyleMenu(bool colorsOnly) {
            // The selection is captured before the menu opens and takes focus, so it can be
            // restored afterwards.
            int start = draft.SelectionStart, length = draft.SelectionLength;
            var menu = new ContextMenu { Resources = Resources, PlacementTarget = colorsOnly ? textColor : textFont };
            if(!colorsOnly) {
                var font = new MenuItem { Header = T("Font", "Font chữ") };
                foreach(string f in RoomTextFormat.Fonts) { var choice = f; var item = new MenuItem { Header = f, IsCheckable = true, IsChecked = composerStyle.Font == f };
                    item.Click += delegate { composerStyle.Font = choice; ApplyComposerStyle(); }; font.Items.Add(item); }
                menu.Items.Add(font);
                var size = new MenuItem { Header = T("Text size", "Cỡ chữ") };
                foreach(int s in RoomTextFormat.Sizes) { var choice = s; var item = new MenuItem { Header = s, IsCheckable = true, IsChecked = composerStyle.Size == s };
                    item.Click += delegate { composerStyle.Size = choice; ApplyComposerStyle(); }; size.Items.Add(item); }
                menu.Items.Add(size);
            }
            foreach(string c in RoomTextFormat.Colors) { var choice = c; var item = new MenuItem { Header = Locale.T(c), Foreground = TextStyleBrush(c), IsCheckable = true, IsChecked = composerStyle.Color == c };
                item.Click += delegate { composerStyle.Color = choice; ApplyComposerStyle(); }; menu.Items.Add(item); }
            menu.Items.Add(new Separator()); var reset = new MenuItem { Header = T("Reset text style", "Đặt lại kiểu chữ") };
            reset.Click += delegate { composerStyle = new RoomTextFormat(); ApplyComposerStyle(); }; menu.Items.Add(reset);
            // The restore is clamped because the text may have changed while the menu was open.
            // For example, with 10 characters left and start 12, the result is Select(10, 0).
            menu.Closed += delegate { draft.Focus(); draft.Select(Math.Min(start, draft.Text.Length), Math.Min(length, Math.Max(0, draft.Text.Length - start))); };
            menu.IsOpen = true;
        }
        RichTextBox StyledMessage(OnlineRoomMessage message) {
            // Messages without a style render with the defaults. Styled ones are normalised like
            // the composer's.
            RoomTextFormat style = message.Style == null ? new RoomTextFormat() : message.Style.Normalize();
            return MessageView.Create(message.Text, style, TextStyleBrush(style.Color));
        }
        static string SelectedMessageText(RichTextBox block) { return MessageView.SelectedText(block); }
        /// <summary>
        /// The field is cleared before Close, so the Closed handler and any re-entry see no window.
        /// </summary>
        void CloseCamera() { if(cameraWindow != null) { var window = cameraWindow; cameraWindow = null; window.Close(); } }
        internal static void SaveCameraDesign(string file) {
            // This renders a room preview to a PNG using a fixed light palette and sample people,
            // without a live session.
            Window fake = new Window(); var colors = UiPalette.Colors(true, false);
            string[] names = new[] { "Bg", "Panel", "Field", "Ink", "Muted", "Edge", "Outgoing", "AccentBlue", "AccentPurple", "Primary", "PrimaryInk" };
            for(int i = 0; i < names.Length; i++) fake.Resources[names[i]] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[i]));
            fake.Resources["Shell"] = UiPalette.Shell(true, false); fake.Resources["Avatar"] = UiIcons.Avatar(true, false);
            OnlineAuthService auth = Desktop.OnlineQaService(); auth.Login("Review_01", "test password long");
            var roomWindow = new OnlineRoomsWindow(auth, fake); roomWindow.Width = 1180; roomWindow.Height = 760; roomWindow.current = "general";
            roomWindow.session = "design-preview"; roomWindow.lobbyCard.Visibility = Visibility.Collapsed; roomWindow.conversation.Visibility = Visibility.Visible;
            roomWindow.RoomLabels(); roomWindow.Apply(new OnlineRoomResult { People = new[] { new OnlineRoomPerson { Id = "Review_01", Name = "Review_01", Status = "online" },
                new OnlineRoomPerson { Id = "DemoUser_02", Name = "DemoUser_02", Status = "online" } }, Messages = new[] { new OnlineRoomMessage { Author = "DemoUser_02", Name = "DemoUser_02", Text = "Chào anh! Bấm Camera bên trái để mở webcam trong phòng.", Utc = DateTime.UtcNow.ToString("o") } } });
            // The window must be shown and laid out before rendering, or ActualWidth and
            // ActualHeight are still zero.
            roomWindow.Show(); roomWindow.UpdateLayout(); var bitmap = new RenderTargetBitmap((int)roomWindow.ActualWidth, (int)roomWindow.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            // The session is cleared before Close so WindowClosed does not send a leave call for
            // the preview session.
            bitmap.Render(roomWindow); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using(var stream = File.Create(file)) encoder.Save(stream); roomWindow.session = null; roomWindow.Close();
        }
        void AddCameraControl(Panel panel, OnlineAuthService auth) {
            var camera = new Button { Content = "Camera", Margin = new Thickness(0, 0, 0, 12), Padding = new Thickness(8) };
            panel.Children.Add(camera);
            camera.Click += delegate {
                if(auth == null) { OnlineSupport.Warn(null, T("Log in again to open camera.", "Vui lòng chờ hoặc đăng nhập lại để mở camera.")); return; }
                // Any open camera window is closed first, so at most one exists. Moderator rights
                // follow roomRole.
                CloseCamera(); cameraWindow = new RoomCameraWindow(client, session, current, auth.VideoAccount, roomRole == "admin" || roomRole == "moderator",
                    auth.SessionCookie(), auth.Turn()) { Owner = this };
                // When the user closes the camera window, the field is cleared so the next click
                // opens a fresh one.
                cameraWindow.Closed += delegate { cameraWindow = null; }; cameraWindow.Show();
            };
        }
        void FilterRooms(object s, TextChangedEventArgs e) { RefreshRoomNavigation(); }
        void ReadNotifications(object s, RoutedEventArgs e) {
            // Opening the menu counts as reading, so the unread count resets and the bell icon
            // goes back to plain.
            unreadMessages = 0; notificationBell.Content = UiIcons.Make("bell", 20);
            var menu = new ContextMenu { Resources = Resources, PlacementTarget = notificationBell };
            var sound = new MenuItem { Header = T("Sound for new messages while away", "Âm báo tin mới khi xem cửa sổ khác"), IsCheckable = true, IsChecked = messageSounds };
            sound.Click += delegate { messageSounds = sound.IsChecked; }; menu.Items.Add(sound); menu.IsOpen = true;
        }
        /// <summary>
        /// Bringing the window to the front also clears the unread count.
        /// </summary>
        void WindowActivated(object s, EventArgs e) { unreadMessages = 0; notificationBell.Content = UiIcons.Make("bell", 20); }
        void SelectFilter(object s, System.Windows.Controls.SelectionChangedEventArgs e) { UpdateLobby(); RefreshRoomNavigation(); }
        void Mic(object s, RoutedEventArgs e) {
            if(voice == null) return;
            // Pressing the mic button either gives the mic back or leaves the queue. Leaving the
            // queue happens when waiting at a position other than next. Otherwise it requests the
            // mic. uint.MaxValue is passed when no input device is selected, and a stereo-mix
            // input is flagged so it can be handled as such.
            if(voice.OwnsMic || voiceState != null && voiceState.Position > 0 && !voiceState.UpNext) voice.Release();
            else voice.Take(input == null ? uint.MaxValue : input.Id, input != null && VoiceInputDevice.IsStereoMix(input.Name));
        }
        /// <summary>
        /// The speaker stays muted if the whole room is muted or if the current speaker is on the
        /// muted-audio list.
        /// </summary>
        void Hear(object s, RoutedEventArgs e) { roomMuted = !roomMuted; if(voice != null) voice.Mute(roomMuted || mutedAudio.Contains(speakerId)); mute.Content = MuteAction(); }
        void AudioOptions(object s, RoutedEventArgs e) { AudioMenu(); }
        void Changed(object s, TextChangedEventArgs e) { FillPeople(); }
        /// <summary>
        /// The tooltip only shows the count. The 500 limit and the no-link rule are stated here,
        /// not enforced.
        /// </summary>
        void DraftChanged(object s, TextChangedEventArgs e) { draft.ToolTip = T("Enter to send · ", "Enter để gửi · ") + draft.Text.Length + T("/500 characters · no links", "/500 ký tự · không gửi link"); }

        void WindowClosed(object s, EventArgs e) {
            // The session is copied before Reset so the leave call still has it. The leave runs in
            // the background and its errors are ignored because the window is already closing.
            closed = true; timer.Stop(); string old = session; Reset();
            if(old != null) Task.Run(delegate { try { client.Call("leave", new OnlineRoomPayload { Session = old }); } catch { } });
        }

        void StopCountdown(object s, EventArgs e) { countTimer.Stop(); }

        static bool IsCheckableItem(MenuItem item) { return item.IsCheckable; }

        void Draw(object s, EventArgs e) {
            // A voice error while holding the mic releases it, so the mic slot isn't left held by
            // a failed input.
            if(voice != null) { meter.Value = voice.Level; UpdateVoiceWaves(voice.Level); if(!string.IsNullOrEmpty(voice.Error) && voice.OwnsMic) { voice.Release(); voiceStatus.Text = T("Check Windows microphone and try again.", "Kiểm tra mic Windows rồi thử lại nhé."); } }
        }
    }
}
