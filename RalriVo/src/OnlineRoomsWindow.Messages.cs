/*
 * Turns each room poll result into chat UI and room state, and holds the room's rules, moderation,
 * reporting, text-style and camera-badge helpers. Apply calls ApplyRoomPolicy and ApplyNotice
 * first and only then checks sizes, so policy, rules and report context update even for a result
 * that is later rejected with IOException. The roster, mutedText, reportContext and composerStyle
 * fields are shared between these methods and the menus they build. Rule changes go through the
 * dispatcher to CheckChangedRules, so they run after the current Apply returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Concentus;
using Concentus.Structs;

namespace RalriVo {
sealed partial class OnlineRoomsWindow : Window {
	void Apply(OnlineRoomResult result) {
		// Measured before any rows are added, so it records whether the user was within 40 pixels
		// of the bottom. Only then does the view follow new messages at the end.
		bool followNewest = scroll.ScrollableHeight - scroll.VerticalOffset < 40;
		ApplyRoomPolicy(result);
		ApplyNotice(result);
		// Rejects the whole batch: no more than PublicRooms.Capacity people and no more than 100
		// messages. The caller sees an IOException instead of a partial render.
		if (result.People == null || result.People.Length > PublicRooms.Capacity || result.Messages == null || result.Messages.Length > 100) throw new IOException();
		peopleLabel.Text = T("People in room · ", "Người trong phòng · ") + result.People.Length;
		// The count label above is already set when a bad name or id throws here.
		foreach (var person in result.People) if (person.Name == null || person.Name.Length > 20 || person.Id == null || person.Id.Length > 20) throw new IOException();
		// Compared by index, so a reorder of the same people also counts as a change. Lists of
		// different lengths count as changed without comparing any items.
		bool changedPeople = roster.Length != result.People.Length || roster.Where((p, i) => p.Id != result.People[i].Id || p.Name != result.People[i].Name || p.Avatar != result.People[i].Avatar || p.Role != result.People[i].Role || p.Status != result.People[i].Status).Any();
		// Replaced before FillPeople and RefreshSpeaker run, so they read the new list. The avatar
		// lookup below also uses it.
		roster = result.People;
		if (changedPeople) { FillPeople(); RefreshSpeaker(); }
		bannerCount.Text = result.People.Length + T(" online", " người online");
		RefreshCameraPeople();
		foreach (var message in result.Messages) {
			// Join and leave events get a plain muted line with no bubble, avatar or menu, and
			// they skip the text and name checks.
			if (message.Event == "joined" || message.Event == "left") {
				var join = new TextBlock { Text = message.Author + (message.Event == "joined" ? T(" joined the room", " đã vào phòng") : T(" left the room", " đã rời phòng")), FontSize = 12, Margin = new Thickness(8,4,8,4), TextWrapping = TextWrapping.Wrap };
				join.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
				messages.Children.Add(join);
				continue;
			}
			// Chat messages need text of at most 2000 characters and a name of at most 20.
			if (message.Text == null || message.Text.Length > 2000 || message.Name == null || message.Name.Length > 20) throw new IOException();
			var row = new StackPanel();
			// The stamp is " · HH:mm" in local time when Utc parses, and empty otherwise. The
			// author tooltip appends it as it is, while the time label strips the leading space
			// and dot.
			string stamp = DateTime.TryParse(message.Utc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var utc) ? " · " + utc.ToLocalTime().ToString("HH:mm") : "";
			var author = new TextBlock { Text = message.Author ?? message.Name, ToolTip = (message.Author ?? message.Name) + stamp, FontFamily = new FontFamily("Segoe UI"), FontSize = 14, MaxWidth = 180, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,8,0) };
			author.SetResourceReference(TextBlock.ForegroundProperty, "AccentBlue");
			var time = new TextBlock { Text = stamp.TrimStart(' ', '·'), FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8,0,0,0) };
			time.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
			var meta = new DockPanel();
			DockPanel.SetDock(time, Dock.Right);
			meta.Children.Add(time);
			time.VerticalAlignment = VerticalAlignment.Top;
			var text = StyledMessage(message);
			// The cast expects MessageView.Create to put a Paragraph first. The author name then
			// goes in as an inline element, so it wraps with the message text.
			var first = (System.Windows.Documents.Paragraph)text.Document.Blocks.FirstBlock;
			author.Text += ":";
			author.VerticalAlignment = VerticalAlignment.Center;
			first.Inlines.InsertBefore(first.Inlines.FirstInline, new System.Windows.Documents.InlineUIContainer(author) { BaselineAlignment = BaselineAlignment.Center });
			meta.Children.Add(text);
			row.Children.Add(meta);
			var bubble = new Border {
				Child = row,
				Background = Brushes.Transparent,
				BorderThickness = new Thickness(),
				Padding = new Thickness(0,3,0,3), Margin = new Thickness(0,0,0,5)
			};
				var copy = new ContextMenu { Resources = Resources };
				var copyItem = new MenuItem { Header = T("Copy message", "Sao chép tin nhắn") };
				// The text is copied into a local so the click handler keeps this message's text,
				// not the loop variable.
				var wholeMessage = message.Text;
				copyItem.Click += (s,e) => {
					try { Clipboard.SetText(wholeMessage); }
					catch { status.Text = T("Could not copy. Try again.", "Chưa sao chép được. Anh thử lại nhé."); }
				};
				copy.Items.Add(copyItem);
				bubble.ContextMenu = copy;
			// Tag keeps the display key (Author, or Name when Author is null). A key that is
			// already in mutedText starts collapsed.
			var line = new DockPanel { Tag = message.Author ?? message.Name, Visibility = mutedText.Contains(message.Author ?? message.Name) ? Visibility.Collapsed : Visibility.Visible };
			var avatar = new Image { Width=24, Height=24, Margin=new Thickness(0,3,8,0), VerticalAlignment=VerticalAlignment.Top };
			// Matches the roster by Id against Author. When no one matches, Decode gets null and
			// the shared "Avatar" resource.
			var person = Array.Find(roster, p => p.Id == message.Author);
			avatar.Source = ProfilePhoto.Decode(person == null ? null : person.Avatar, (ImageSource)Resources["Avatar"]);
			OwnerStyle.Name(author, message.Author);
			var square = OwnerStyle.Frame(avatar, 24, message.Author); square.Margin = new Thickness(0,3,8,0); square.VerticalAlignment = VerticalAlignment.Top;
			line.Children.Add(square); line.Children.Add(bubble);
			messages.Children.Add(line);
			// Reaction rows are added like messages but passed to RemoveLater.
			if (message.Reaction) RemoveLater(line);
		}
		// Unread counting happens only while the window is in the background and a session exists.
		// It counts plain messages from other, unmuted authors and leaves out reactions, events
		// and the user's own messages.
		if (!IsActive && session != null) {
			int incoming = Array.FindAll(result.Messages, m => !m.Reaction && string.IsNullOrEmpty(m.Event) && m.Author != null && m.Author != selfId && !mutedText.Contains(m.Author)).Length;
			if (incoming > 0) {
				unreadMessages += incoming;
				var icon = new Grid();
				icon.Children.Add(UiIcons.Make("bell", 20));
				var dot = new System.Windows.Shapes.Ellipse { Width=6, Height=6, Fill=new SolidColorBrush(Color.FromRgb(244,75,92)), HorizontalAlignment=HorizontalAlignment.Right, VerticalAlignment=VerticalAlignment.Top };
				icon.Children.Add(dot); notificationBell.Content = icon;
				notificationBell.ToolTip = T("New room messages: ", "Tin mới trong phòng: ") + unreadMessages;
				if (messageSounds) System.Media.SystemSounds.Asterisk.Play();
			}
		}
		RefreshTextMute();
		while (messages.Children.Count > 300) messages.Children.RemoveAt(0);
		if (result.Messages.Length > 0 && followNewest) scroll.ScrollToEnd();
	}
	OnlineRoomPerson[] WebsiteSamplePeople(string[] ids) {
		var people = new OnlineRoomPerson[ids.Length];
		// The atlas is looked for two folders above the app folder. When the file is missing,
		// every sample person gets a null avatar.
		string atlasFile = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "assets", "website", "fictional-avatars-atlas.png"));
		System.Windows.Media.Imaging.BitmapImage atlas = null;
		if (File.Exists(atlasFile)) {
			atlas = new System.Windows.Media.Imaging.BitmapImage();
			atlas.BeginInit(); atlas.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; atlas.UriSource = new Uri(atlasFile); atlas.EndInit(); atlas.Freeze();
		}
		for (int i = 0; i < ids.Length; i++) {
			string avatar = null;
			if (atlas != null) {
				// Treats the atlas as a 5-column by 4-row grid in row order. For example, with a
				// 1000×800 atlas, i = 7 gives col 2 and row 1, so left = 400, right = 600, top =
				// 200 and bottom = 400. Integer division lets neighbouring cells share edges.
				int col = i % 5, row = i / 5;
				int left = col * atlas.PixelWidth / 5, top = row * atlas.PixelHeight / 4;
				int right = (col + 1) * atlas.PixelWidth / 5, bottom = (row + 1) * atlas.PixelHeight / 4;
				var crop = new System.Windows.Media.Imaging.CroppedBitmap(atlas, new System.Windows.Int32Rect(left, top, right-left, bottom-top));
				var visual = new System.Windows.Media.DrawingVisual();
				// Scales the cell to 96×96 before encoding, so every sample avatar has the same
				// size.
				using (var draw = visual.RenderOpen()) draw.DrawImage(crop, new System.Windows.Rect(0,0,96,96));
				var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(96,96,96,96,System.Windows.Media.PixelFormats.Pbgra32);
				bitmap.Render(visual);
				var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 80 };
				encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
				// Stored as base64 JPEG at quality 80, the same string form that
				// ProfilePhoto.Decode reads for roster avatars.
				using (var output = new MemoryStream()) { encoder.Save(output); avatar = Convert.ToBase64String(output.ToArray()); }
			}
			people[i] = new OnlineRoomPerson { Id = ids[i], Name = ids[i], Avatar = avatar };
		}
		return people;
	}
	internal Task CheckUi(string folder) {
		// Fills the room with ten sample people and no messages, but only while the window is
		// active.
		if (IsActive) Apply(new OnlineRoomResult { Messages = new OnlineRoomMessage[0],
			People = WebsiteSamplePeople(new[] { "Jayden", "Madelyn", "Riley", "Ava", "Camila", "Logan", "Mia", "Mason", "Avery", "Ethan" }) });
		// Finishes only when the QA capture and a 1.6 second delay have both finished.
		return Task.WhenAll(QaOnlineRoomUi(folder), Task.Delay(1600));
	}
	void ApplyRoomPolicy(OnlineRoomResult result) {
		// Either a paused debate or a moderator mute counts as restricted.
		roomRestricted = result.Paused || result.ModeratorMuted;
		// Compares against the version held from the last result before the fields below are
		// overwritten. Once pending, every later poll queues the check again until something
		// clears rulesPending.
		if (session != null && (rulesPending || (!string.IsNullOrEmpty(activeRulesVersion) && !string.IsNullOrEmpty(result.RulesVersion) && activeRulesVersion != result.RulesVersion)))
			{ rulesPending = true; Dispatcher.BeginInvoke((Action)(() => CheckChangedRules(result))); }
		// A null in the result keeps the rules and version held earlier.
		if (result.Rules != null) activeRules = result.Rules;
		if (result.RulesVersion != null) activeRulesVersion = result.RulesVersion;
		// The subtitle is built from parts. With no topic, SlowSeconds = 10 and not paused, it
		// reads as the room description followed by " · Slow mode 10s".
		if (current != null) subtitle.Text = (string.IsNullOrEmpty(result.Topic)
			? Locale.T(PublicRooms.Find(current).Description)
			: T("Pinned topic: ", "Chủ đề ghim: ") + result.Topic)
			+ (result.SlowSeconds > 0 ? T(" · Slow mode ", " · Chat chậm ") + result.SlowSeconds + "s" : "")
			+ (result.Paused ? T(" · Debate paused", " · Tạm dừng tranh luận") : "");
		// Runs before Apply validates the batch, so a null message list is replaced by an empty
		// one here.
		foreach (var message in result.Messages ?? new OnlineRoomMessage[0]) {
			if (mutedText.Contains(message.Author)) continue;
			reportContext.Add((message.Utc ?? "") + " @" + message.Author + ": " + message.Text);
			while (reportContext.Count > 8) reportContext.RemoveAt(0);
		}
	}
	async void CheckChangedRules(OnlineRoomResult result) {
		AcceptRulesAfterJoin(result);
	}
	bool AcknowledgeRules(string room, OnlineRoomResult policy) {
		// A room without both a rules version and rules text needs no consent.
		if (string.IsNullOrEmpty(policy.RulesVersion) || string.IsNullOrEmpty(policy.Rules)) return true;
		var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelsaVo", "Rules");
		// The consent stamp is stored per lower-cased user id and room, and it holds the accepted
		// rules version.
		var stamp = Path.Combine(folder, selfId.ToLowerInvariant() + "-" + room + ".txt");
		// Read errors are ignored, so a stamp that can't be read just shows the dialog again.
		try { if (File.Exists(stamp) && File.ReadAllText(stamp) == policy.RulesVersion) return true; } catch {}
		var dialog = OnlineSupport.Dialog(this, T("Room rules", "Nội quy phòng"), 460, 430);
		var panel = new StackPanel { Margin = new Thickness(22) };
		panel.Children.Add(new TextBlock { Text = Locale.T(PublicRooms.Find(room).Name), FontSize=22, FontWeight=FontWeights.Bold });
		panel.Children.Add(OnlineSupport.Label(policy.Rules));
		var agree = new Button { Content = T("I agree · enter", "Đồng ý · vào phòng"), Margin=new Thickness(0,20,0,0) };
		agree.Click += (s,e) => { dialog.DialogResult = true; };
		panel.Children.Add(agree);
		dialog.Content = panel;
		// Closing the dialog without pressing agree returns false.
		if (dialog.ShowDialog() != true) return false;
		// Write errors are ignored, so the user is asked again next time.
		try { Directory.CreateDirectory(folder); File.WriteAllText(stamp, policy.RulesVersion); } catch {}
		return true;
	}
	void AddSafetyMenu(ContextMenu menu, string id) {
		// Disabled when no BlockAccount handler is set. The click checks again because the handler
		// can change after the menu is built.
		var block = new MenuItem { Header = T("Block account", "Chặn tài khoản"), IsEnabled = BlockAccount != null };
		block.Click += (s,e) => { if (BlockAccount != null) BlockAccount(id); };
		menu.Items.Add(block);
		var report = new MenuItem { Header = T("Report user", "Báo cáo người dùng") };
		report.Click += (s,e) => {
			// Collected when the report is clicked, not when the menu is built, so it has the
			// newest context.
			var evidence = "Current mic: " + speakerId + "\n" + string.Join("\n", reportContext);
			// Keeps the last 2000 characters, so the newest lines survive and the mic line is lost
			// first.
			if (evidence.Length > 2000) evidence = evidence.Substring(evidence.Length - 2000);
			OnlineSupport.Compose(this, supportClient, true, current ?? "", id, evidence);
		};
		menu.Items.Add(report);
		// Moderator actions appear only for the admin and moderator roles. Each item captures its
		// own operation string.
		if (roomRole == "admin" || roomRole == "moderator") {
			menu.Items.Add(new Separator());
			foreach (string op in new[] { "mute", "unmute", "kick", "ban" }) {
				var item = new MenuItem { Header = op == "mute" ? T("Moderator mute", "Điều hành: tắt mic / chat") :
					op == "unmute" ? T("Remove moderator mute", "Bỏ tắt mic / chat") :
					op == "kick" ? T("Remove from room", "Mời ra khỏi phòng") : T("Temporary room ban", "Cấm phòng tạm thời") };
				item.Click += (s,e) => Moderate(op, id);
				menu.Items.Add(item);
			}
		}
	}
	void AddRoomSupportButtons(DockPanel banner) {
		var more = new Button { Content = "⋯", Width=32, Height=32, ContentTemplate=null, VerticalAlignment=VerticalAlignment.Top, ToolTip = T("Reactions and room tools", "Cảm xúc và công cụ phòng") };
		// Items docked Right are placed from the right edge in the order they are added, so "more"
		// ends up to the right of feedback.
		DockPanel.SetDock(more, Dock.Right); banner.Children.Add(more);
		var feedback = new Button { Content="✎", Width=32, Height=32, ContentTemplate=null, VerticalAlignment=VerticalAlignment.Top, ToolTip = T("Private feedback / report", "Góp ý / báo cáo riêng") };
		DockPanel.SetDock(feedback, Dock.Right); banner.Children.Add(feedback);
		var menus = new RoomMenus { more = more, feedback = feedback, owner = this };
		more.Click += menus.ShowMoreMenu; feedback.Click += menus.ShowFeedbackMenu;
	}
	void Moderate(string operation, string target) {
		var dialog = OnlineSupport.Dialog(this, T("Moderation", "Điều hành") + " · " + operation, 440, 420);
		var panel = new StackPanel { Margin = new Thickness(20) };
		panel.Children.Add(OnlineSupport.Label(operation + (!string.IsNullOrEmpty(target) ? " @" + target : "")));
		panel.Children.Add(OnlineSupport.Label(T("Reason (required)", "Lý do (bắt buộc)")));
		var reason = new TextBox { MaxLength = 300 }; panel.Children.Add(reason);
		// The value prompt depends on the operation: seconds for slow, free text for topic or
		// rules, and minutes for everything else.
		panel.Children.Add(OnlineSupport.Label(operation == "slow" ? T("Seconds (0–30)", "Số giây (0–30)") : operation == "topic" || operation == "rules" ? T("Text", "Nội dung") : T("Minutes (1–60)", "Số phút (1–60)")));
		// Numeric operations start at 5. Rules allow 1000 characters, and other operations allow
		// 200.
		var value = new TextBox { MaxLength = operation == "rules" ? 1000 : 200, Text = operation == "topic" || operation == "rules" ? "" : "5", TextWrapping = TextWrapping.Wrap }; panel.Children.Add(value);
		var result = OnlineSupport.Label(""); panel.Children.Add(result);
		var apply = new Button { Content = T("Apply", "Áp dụng") }; panel.Children.Add(apply);
		apply.Click += new ModerationDialog { dialog = dialog, reason = reason, value = value, result = result, apply = apply, owner = this, operation = operation, target = target }.Apply;
		dialog.Content = panel;
		// Shown without blocking, so the room stays usable while the dialog is open.
		dialog.Show();
	}
	Brush TextStyleBrush(string color) {
		// "Default" uses the theme's Ink brush as it is, so it follows theme changes.
		if (color == "Default") return (Brush)Resources["Ink"];
		var ink = Resources["Ink"] as SolidColorBrush;
		// Ink whose channel sum is above 384 means light text on a dark theme, so the lighter
		// shade is chosen. White ink (765) picks "#8ABFFF" for Blue. Ink that isn't a
		// SolidColorBrush gets the darker shades.
		bool light = ink != null && ink.Color.R + ink.Color.G + ink.Color.B > 384;
		string hex = color == "Blue" ? (light ? "#8ABFFF" : "#185B9E")
			: color == "Purple" ? (light ? "#C6ADFF" : "#7041B4")
			: color == "Green" ? (light ? "#82D8AC" : "#206A49")
			: color == "Orange" ? (light ? "#FFC080" : "#94500E") : (light ? "#FF9C9C" : "#B53232");
		return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
	}
	void ApplyComposerStyle() {
		// Normalized first, so the font, size and colour below are always usable.
		composerStyle = RoomTextFormat.Normalize(composerStyle);
		draft.FontFamily = new FontFamily(composerStyle.Font); draft.FontSize = composerStyle.Size;
		draft.Foreground = TextStyleBrush(composerStyle.Color);
		textColor.Content = new System.Windows.Shapes.Ellipse { Width=14, Height=14, Fill=TextStyleBrush(composerStyle.Color) };
		textColor.ToolTip = T("Text color", "Màu chữ") + ": " + Locale.T(composerStyle.Color);
	}
	void AddTextStyleButtons(DockPanel composer) {
		// Docked Left in the order they are added, so the font button comes before the colour
		// swatch.
		foreach (var button in new[] { textFont, textColor }) { button.Margin=new Thickness(0,0,6,0); DockPanel.SetDock(button, Dock.Left); composer.Children.Add(button); }
		textFont.ToolTip = T("Font and text size", "Font và cỡ chữ");
		textFont.Click += (s,e) => TextStyleMenu(false);
		textColor.Click += (s,e) => TextStyleMenu(true);
		// Called once so the draft and swatch match composerStyle before any menu is used.
		ApplyComposerStyle();
	}
	void TextStyleMenu(bool colorsOnly) {
		// The selection is saved before the menu takes focus.
		int start = draft.SelectionStart, length = draft.SelectionLength;
		var menu = new ContextMenu { Resources = Resources, PlacementTarget = colorsOnly ? textColor : textFont };
		// The colour button shows colours only. The font button also shows the font and size
		// submenus.
		if (!colorsOnly) {
			var font = new MenuItem { Header = T("Font", "Font chữ") };
			foreach (string choice in RoomTextFormat.Fonts) {
				var item = new MenuItem { Header=choice, IsCheckable=true, IsChecked=composerStyle.Font==choice };
				item.Click += (s,e)=>{ composerStyle.Font=choice; ApplyComposerStyle(); }; font.Items.Add(item);
			}
			menu.Items.Add(font);
			var size = new MenuItem { Header = T("Text size", "Cỡ chữ") };
			foreach (int choice in RoomTextFormat.Sizes) {
				var item = new MenuItem { Header=choice, IsCheckable=true, IsChecked=composerStyle.Size==choice };
				item.Click += (s,e)=>{ composerStyle.Size=choice; ApplyComposerStyle(); }; size.Items.Add(item);
			}
			menu.Items.Add(size);
		}
		foreach (string choice in RoomTextFormat.Colors) {
			var item = new MenuItem { Header=Locale.T(choice), Foreground=TextStyleBrush(choice), IsCheckable=true, IsChecked=composerStyle.Color==choice };
			item.Click += (s,e)=>{ composerStyle.Color=choice; ApplyComposerStyle(); }; menu.Items.Add(item);
		}
		menu.Items.Add(new Separator());
		var reset = new MenuItem { Header=T("Reset text style", "Đặt lại kiểu chữ") };
		// Reset replaces the style with a new default RoomTextFormat.
		reset.Click += (s,e)=>{ composerStyle=new RoomTextFormat(); ApplyComposerStyle(); }; menu.Items.Add(reset);
		// Restores focus and clamps the saved selection to the current text. With start 10, length
		// 5 and 12 characters, it selects 10 to 12. If start is past the end, the length becomes
		// 0.
		menu.Closed += (s,e)=>{ draft.Focus(); draft.Select(Math.Min(start,draft.Text.Length), Math.Min(length,Math.Max(0,draft.Text.Length-start))); };
		menu.IsOpen=true;
	}
	RichTextBox StyledMessage(OnlineRoomMessage message) {
		// A message without a style renders in the default format, and its brush is worked out
		// from the normalized colour.
		var format = message.Style == null ? new RoomTextFormat() : message.Style.Normalize();
		return MessageView.Create(message.Text, format, TextStyleBrush(format.Color));
	}
	static string SelectedMessageText(RichTextBox block) { return MessageView.SelectedText(block); }
	internal static FrameworkElement CameraBadge(double size) {
		var icon = UiIcons.Make("camera", size);
		var viewbox = icon as Viewbox;
		// Only an icon built as a Viewbox around a Canvas is recoloured. Any other shape of icon
		// is returned unchanged.
		var canvas = viewbox == null ? null : viewbox.Child as Canvas;
		if (canvas != null) foreach (var child in canvas.Children) {
			var shape = child as System.Windows.Shapes.Shape;
			if (shape != null) shape.Stroke = new SolidColorBrush(Color.FromRgb(83,215,170));
		}
		return icon;
	}
	void AddRoomNotificationLog(ContextMenu menu) {
		// Takes at most eight notices, in reverse of the stored order, as disabled items that
		// can't be clicked.
		foreach (var notice in roomNotices.Reverse().Take(8)) {
			var entry = new TextBlock { Text = notice, FontSize = 11, TextWrapping = TextWrapping.Wrap, MaxWidth = 400 };
			menu.Items.Add(new MenuItem { Header = entry, IsEnabled = false });
		}
	}
	void CameraStateChanged(string[] ids, bool publishing) {
		// A null list keeps the current camera people and only updates the button.
		if (ids != null) SetCameraPeople(ids);
		if (cameraButton != null) {
			if (publishing) {
				cameraButton.Background = new SolidColorBrush(Color.FromRgb(20,68,53));
				cameraButton.BorderBrush = new SolidColorBrush(Color.FromRgb(83,215,170));
			} else {
				// Resource references are used when not publishing, so the button follows theme
				// changes again after the fixed green colours.
				cameraButton.SetResourceReference(Control.BackgroundProperty, "Field");
				cameraButton.SetResourceReference(Control.BorderBrushProperty, "Edge");
			}
		}
	}
}
}
