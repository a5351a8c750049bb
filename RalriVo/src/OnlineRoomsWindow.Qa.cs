/*
 * Runs a scripted self-test of the online room window and writes screenshots and a pass report
 * into the given folder. The method drives the window through lobby, entry, room actions, network
 * loss, rejoin, sending, themed renders, leave and re-entry, in that order, because each step
 * relies on state the one before left behind. Assertions go through a local Check helper that
 * throws on the first failure and counts passes. The summary text file is written only after every
 * step succeeds, so a missing report means a failed run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace RalriVo;

internal sealed partial class OnlineRoomsWindow {
  /// <summary>
  /// Expects a live window, since it renders its visuals and raises menu events. The three style
  /// assertions before Check throw directly and are not included in the reported count.
  /// </summary>
  private async Task QaOnlineRoomUi(string folder) {
    EmojiPicker.Check(folder, this);
    // The composer must be a single line, exactly 38 units tall, in a window the user can resize.
    if (ResizeMode != ResizeMode.CanResize || draft.AcceptsReturn || draft.Height != 38) {
      throw new Exception("Resizable window or one-line composer failure");
    }
    composerStyle = new() { Font = "Verdana", Size = 18, Color = "Green" };
    ApplyComposerStyle();
    // Applying the style must recolour the swatch ellipse so that it matches the composer's
    // foreground brush.
    if (((Ellipse)textColor.Content).Fill.ToString() != draft.Foreground.ToString()) {
      throw new Exception("Color swatch mismatch");
    }
    var styledPreview = StyledMessage(new() {
      Text = "Styled preview",
      Style = OnlineTextStyle.From(composerStyle),
    });
    if (styledPreview.FontFamily.Source != "Verdana" || styledPreview.FontSize != 18 ||
        styledPreview.Foreground.ToString() != draft.Foreground.ToString()) {
      throw new Exception("Online text style mismatch");
    }
    // Restores the default style so that later messages and screenshots are not drawn in the test
    // font and colour.
    composerStyle = new();
    ApplyComposerStyle();
    int checks = 0;
    // Throws on the first failed assertion, so every step after it is skipped; checks counts only
    // passed assertions for the final report.
    void Check(bool ok, string label) {
      if (!ok) throw new Exception("Online room UI failure: " + label);
      checks++;
    }
    AudioMenu();
    var menu = audioMenu.ContextMenu;
    // Every input device gets one checkable item, plus one for the default, so two devices give
    // three checkable items.
    Check(menu.Items.OfType<MenuItem>().Count(item => item.IsCheckable) ==
      VoiceAudio.InputDevices().Length + 1, "All input devices shown with default choice");
    var outputRoot = menu.Items.OfType<MenuItem>().First(item =>
      item.Header.ToString() == T("Speakers / headphones", "Loa / tai nghe"));
    Check(outputRoot.Items.Count == VoiceAudio.OutputDevices().Length + 1,
      "All output devices shown with default choice");
    menu.IsOpen = false;
    Check(draft.MaxLength == 500 && footer.Text.Contains("500"), "500-character limit visible and enforced in composer");
    Check(lobbyCard.Visibility == Visibility.Visible &&
      conversation.Visibility == Visibility.Collapsed &&
      leave.Visibility == Visibility.Collapsed,
      "Before entry, no people, composer or Leave");
    Width = 720; Height = 520; UpdateLayout();
    // Captures the whole window at 96 DPI, sized from ActualWidth and ActualHeight after
    // UpdateLayout, so the image matches the laid-out size.
    var lobby = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96,
      PixelFormats.Pbgra32);
    lobby.Render(this);
    var lobbyPng = new PngBitmapEncoder();
    lobbyPng.Frames.Add(BitmapFrame.Create(lobby));
    using (var file = File.Create(Path.Combine(folder, "online-room-lobby.png"))) lobbyPng.Save(file);
    Check(enter.IsVisible && adult.Visibility == Visibility.Collapsed,
      "Entry button visible; age confirmation only for adult room");
    // Join is started but not awaited yet, so the transition state can be checked before
    // membership exists.
    var enterTask = Join();
    Check(!enter.IsEnabled && session == null && status.Text.Contains("Entering") &&
      entryTransitionCard.Visibility == Visibility.Visible &&
      lobbyCard.Visibility == Visibility.Collapsed,
      "Transition precedes membership");
    await enterTask;
    await Task.Delay(250);
    Check(session != null && lobbyCard.Visibility == Visibility.Collapsed &&
      people.Items.Count == 1 && messages.Children.Count == 0,
      "Join shows real roster with no prior messages");
    string requestedFriend = null;
    // Replaces the callback with one that records the ID, so the test can see which ID item 0 of
    // the person menu passes on.
    FriendRequest = id => requestedFriend = id;
    var personMenu = RoomPersonMenu("Friend_02");
    ((MenuItem)personMenu.Items[0]).RaiseEvent(new(MenuItem.ClickEvent));
    Check(requestedFriend == "Friend_02" && RoomPersonMenu(selfId) == null,
      "Room right-click forwards fixed ID and excludes self");
    string requestedPm = null;
    PrivateMessage = id => requestedPm = id;
    personMenu = RoomPersonMenu("Friend_02");
    ((MenuItem)personMenu.Items[2]).RaiseEvent(new(MenuItem.ClickEvent));
    Check(requestedPm == "Friend_02", "Room PM forwards authoritative ID");
    var mutedMessage = new TextBlock { Tag = "Friend_02", Text = "test message" };
    messages.Children.Add(mutedMessage);
    var muteItem = (MenuItem)personMenu.Items[1];
    // IsChecked is set by hand because raising ClickEvent directly skips the MenuItem's own
    // toggling, so the handler reads the state set here.
    muteItem.IsChecked = true;
    muteItem.RaiseEvent(new(MenuItem.ClickEvent));
    Check(mutedMessage.Visibility == Visibility.Collapsed, "Mute text hides existing author messages locally");
    muteItem.IsChecked = false;
    muteItem.RaiseEvent(new(MenuItem.ClickEvent));
    Check(mutedMessage.Visibility == Visibility.Visible,
      "Unmute restores author messages");
    // Removes the test message and refreshes mute so the made-up entry does not affect the later
    // transcript counts.
    messages.Children.Remove(mutedMessage);
    RefreshTextMute();
    draft.Text = "QA retained draft";
    // A 503 poll status simulates network loss: the session and draft stay, sending is disabled
    // and the failure counter goes to 1.
    Desktop.RoomQaPollStatus = 503;
    await Poll();
    Check(session != null && draft.Text == "QA retained draft" &&
      !send.IsEnabled && reconnectFailures == 1,
      "Network loss keeps membership and draft while send waits");
    // A good poll sets the counter back to 0, enables sending again and restores the 4-second poll
    // interval.
    await RetryConnection();
    Check(send.IsEnabled && reconnectFailures == 0 && draft.Text == "QA retained draft" &&
      timer.Interval == TimeSpan.FromSeconds(4),
      "Successful poll resumes room and retains draft");
    // A 409 poll status simulates expired membership: the window rejoins, keeps the draft and
    // leaves the mic disabled.
    Desktop.RoomQaPollStatus = 409;
    await Poll();
    Check(session != null && draft.Text == "QA retained draft" && !mic.IsEnabled,
      "Expired membership rejoins with draft and without taking mic");
    draft.Text = "QA unsent draft";
    await Send();
    Check(draft.Text.Length == 0, "Confirmed send clears composer");
    // Replaces the roster with one person and the transcript with one message; the people-search
    // checks below rely on that count of one.
    Apply(new() { People = new[] { new OnlineRoomPerson { Id = "Review_01", Name = "Review" } },
      Messages = new[] { new OnlineRoomMessage {
        Name = "Review", Text = "Online text preview — thử tin nhắn tiếng Việt"
      }
    } });
    Check(messages.Children.Count == 1 && empty.Visibility == Visibility.Collapsed,
      "Live message renders as text");
    // The message is built outside the transcript just to check that selecting it copies the
    // Vietnamese text and emoji unchanged.
    var chatOnly = StyledMessage(new() { Text = "Xin chào 😊 hello" });
    chatOnly.SelectAll();
    Check(chatOnly.IsReadOnly &&
      SelectedMessageText(chatOnly) == "Xin chào 😊 hello",
      "Message selection preserves Vietnamese and emoji text for copying");
    Width = 720; Height = 520; UpdateLayout();
    var minimum = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96,
      PixelFormats.Pbgra32);
    minimum.Render(this);
    var minimumPng = new PngBitmapEncoder();
    minimumPng.Frames.Add(BitmapFrame.Create(minimum));
    using (var file = File.Create(Path.Combine(folder, "online-room-minimum.png")))
      minimumPng.Save(file);
    peopleSearch.Text = "absent";
    Check(people.Items.Count == 0, "People search filters the real roster");
    peopleSearch.Clear();
    Check(people.Items.Count == 1, "Clearing people search restores roster");
    // Three waiters with own position 2 should produce three name entries and a position text that
    // contains 2.
    RefreshMicQueue(new() { Queue = new[] { "Friend_02", "Review_01", "Friend_03" }, Position = 2 });
    Check(micQueuePanel.Visibility == Visibility.Visible && micQueueNames.Children.Count == 3 &&
      micQueuePosition.Text.Contains("2"), "Mic waiters show ordered IDs and own position");
    Width = 1180; Height = 700; UpdateLayout();
    foreach (int mode in new[] { 1, 2, 3 }) {
      // Mode 1 passes (false, false), mode 2 passes (true, false) and mode 3 passes (true, true);
      // the palette must return at least 11 colours, because indexes 0 to 10 are read.
      var c = UiPalette.Colors(mode != 1, mode == 3);
      foreach (var item in new[] {
        ("Bg", c[0]), ("Panel", c[1]), ("Field", c[2]), ("Ink", c[3]), ("Muted", c[4]),
        ("Edge", c[5]), ("Outgoing", c[6]), ("AccentBlue", c[7]), ("AccentPurple", c[8]),
        ("Primary", c[9]), ("PrimaryInk", c[10])
      }) Resources[item.Item1] = new SolidColorBrush((Color)ColorConverter
        .ConvertFromString(item.Item2));
      Resources["Shell"] = UiPalette.Shell(mode != 1, mode == 3);
      Resources["Avatar"] = UiIcons.Avatar(mode != 1, mode == 3);
      // The people list and speaker view are rebuilt so they pick up the brushes just swapped into
      // Resources before the capture.
      FillPeople(); RefreshSpeaker(); UpdateLayout();
      var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96,
        PixelFormats.Pbgra32);
      bitmap.Render(this);
      var encoder = new PngBitmapEncoder();
      encoder.Frames.Add(BitmapFrame.Create(bitmap));
      // The using declaration closes each PNG at the end of its loop pass, giving one file per
      // mode.
      using var file = File.Create(Path.Combine(folder, "online-room-full-" + mode + ".png"));
      encoder.Save(file);
    }
    RefreshAppearance();
    speakerId = "Review_01";
    // A level of 60 should raise the middle bar above the edge bar, and the speaking mic must be
    // red.
    RefreshSpeaker(); UpdateVoiceWaves(60);
    var micBox = (Viewbox)voiceMicIcon.Content;
    var micIcon = (Shape)((Canvas)micBox.Child).Children[0];
    Check(((SolidColorBrush)micIcon.Fill).Color.R == 244 && voiceBars.Count == 12 &&
      voiceBars[5].Height > voiceBars[0].Height,
      "Speaking mic is red and measured wave bars flank photo");
    UpdateVoiceWaves(0);
    // A zero level must bring all 12 bars back to the idle height of 4.
    Check(voiceBars.TrueForAll(bar => bar.Height == 4), "Silent audio yields idle waves");
    speakerId = "";
    RefreshSpeaker();
    string[] websiteSampleIds = {
      "MaiAnh_01", "MinhTam_02", "BaoLong_03", "ThuHa_04", "LinhChi_05", "PhongLe_06",
      "NgocMai_07", "QuangVu_08", "TuanMinh_09", "HongAnh_10", "ThaoVy_11", "DuyKhanh_12",
      "HaLinh_13", "BinhAn_14", "ThanhNga_15", "NamSon_16", "TrucMai_17", "HaiDang_18",
      "YenNhi_19", "Review_01"
    };
    var websitePeople = WebsiteSamplePeople(websiteSampleIds);
    messages.Children.Clear();
    string[] websiteTexts = {
      "Chào mọi người, hôm nay cùng trò chuyện nhé!",
      "Mình đang nghe đây 😊",
      "Cuối tuần mọi người có kế hoạch gì không?",
      "Mình đã vào hàng chờ mic rồi.",
      "Mình muốn chia sẻ một bài hát hay 🎵",
      "Âm thanh nghe rõ lắm!",
      "Chào cả phòng 👋",
      "Hello everyone! Nice to meet you.",
      "Một chút âm nhạc cho buổi tối nhé.",
      "Mình thích giao diện Gold, nhìn ấm áp ghê.",
      "Mọi người nghe được mình chưa?",
      "Nghe rõ rồi, bạn cứ nói nhé 👍"
    };
    var websiteMessages = new OnlineRoomMessage[websiteTexts.Length];
    // Message i is timestamped i minus 12 minutes from now, so the first is 12 minutes old and the
    // last 1 minute old, in oldest-first order; authors are the first 12 sample IDs.
    for (int i = 0; i < websiteTexts.Length; i++) websiteMessages[i] = new() {
      Author = websiteSampleIds[i], Name = websiteSampleIds[i], Text = websiteTexts[i],
      Utc = DateTime.UtcNow.AddMinutes(i - websiteTexts.Length).ToString("o")
    };
    Apply(new() { People = websitePeople, Messages = websiteMessages });
    // Shows all 20 sample IDs as the current room's count in the navigation.
    roomCounts[current] = websiteSampleIds.Length; RefreshRoomNavigation();
    speakerId = "MaiAnh_01"; RefreshSpeaker(); UpdateVoiceWaves(45);
    voiceStatus.Text = "@MaiAnh_01" + T(" · speaking", " · đang nói");
    RefreshMicQueue(new() { Queue = new[] { "MinhTam_02", "ThuHa_04", "Review_01" }, Position = 3 });
    Height = 820; Width = 1180;
    // Repeats the three-theme capture at 820 units tall with the filled sample room, the speaker
    // and the mic queue.
    foreach (int mode in new[] { 1, 2, 3 }) {
      var c = UiPalette.Colors(mode != 1, mode == 3);
      foreach (var item in new[] {
        ("Bg", c[0]), ("Panel", c[1]), ("Field", c[2]), ("Ink", c[3]), ("Muted", c[4]),
        ("Edge", c[5]), ("Outgoing", c[6]), ("AccentBlue", c[7]), ("AccentPurple", c[8]),
        ("Primary", c[9]), ("PrimaryInk", c[10])
      }) Resources[item.Item1] = new SolidColorBrush((Color)ColorConverter
        .ConvertFromString(item.Item2));
      Resources["Shell"] = UiPalette.Shell(mode != 1, mode == 3);
      Resources["Avatar"] = UiIcons.Avatar(mode != 1, mode == 3);
      FillPeople(); RefreshSpeaker(); UpdateLayout();
      var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96,
        PixelFormats.Pbgra32);
      bitmap.Render(this);
      var encoder = new PngBitmapEncoder();
      encoder.Frames.Add(BitmapFrame.Create(bitmap));
      using var file = File.Create(Path.Combine(folder, "website-room-" + mode + ".png"));
      encoder.Save(file);
    }
    // A null queue must still show the panel, with a single placeholder entry and the position
    // text hidden.
    RefreshMicQueue(null);
    Check(micQueuePanel.Visibility == Visibility.Visible &&
      micQueueNames.Children.Count == 1 && !micQueuePosition.IsVisible,
      "Empty queue shows a clear placeholder without stale waiters");
    Check(retryVoice.Visibility == Visibility.Visible,
      "Reconnect remains visible in fourth left slot");
    // Leaving must clear the session, transcript, roster and draft; joining again must start with
    // an empty transcript.
    await Leave();
    Check(session == null && messages.Children.Count == 0 && people.Items.Count == 0 &&
      draft.Text.Length == 0, "Leave clears transcript, people, session and draft");
    await Join();
    Check(messages.Children.Count == 0, "Re-entry starts with empty transcript");
    // Reset must hide the conversation and Leave, putting the entry screen back.
    Reset();
    Check(conversation.Visibility == Visibility.Collapsed &&
      leave.Visibility == Visibility.Collapsed, "Disconnect returns to entry screen");
    roomSearch.Text = "Gaming";
    // The room search must match exactly one official room, and clearing it must list them all
    // again.
    Check(roomNavigation.Children.Count == 1, "Room search filters the official room list");
    roomSearch.Clear();
    Check(roomNavigation.Children.Count == PublicRooms.All.Length,
      "Clearing room search restores every official room");
    // Reached only when every earlier check passed, so the file records the total number of passed
    // checks.
    File.WriteAllText(Path.Combine(folder, "online-room-ui-checks.txt"),
      "PASS " + checks +
      " online room UI checks. Mocked transport; no live account/message. Minimum-size render saved.");
  }
}
