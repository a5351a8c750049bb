/*
 * Translates the app's English interface text into Vietnamese at run time and tells listeners when
 * the language switches. Locale keeps one shared instance, Current, whose Language is "en" or
 * "vi". T looks English text up in a fixed English-to-Vietnamese table and falls back to its
 * input, while UiKey maps shown Vietnamese text back to its English key. Set is the only way to
 * change the language; it raises the instance PropertyChanged event and then the static Changed
 * event, so bindings and code subscribers can both refresh. The two WPF converters send bound text
 * through T, one taking it from the ConverterParameter and one from the first value of a
 * multi-binding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace RalriVo;

/// <summary>
/// Holds the language state and the translation table. It implements INotifyPropertyChanged so that
/// WPF bindings to Current.Language are told when Set switches the language.
/// </summary>
public sealed class Locale : INotifyPropertyChanged
{
    /// <summary>
    /// All the static members read and update this one instance. The class declares no constructor,
    /// so the implicit public one allows more instances, but their Language stays "en" because only
    /// Set changes it, and Set only touches Current.
    /// </summary>
    public static readonly Locale Current = new();
    /// <summary>
    /// Keys are exact English interface strings, matched with the default ordinal, case-sensitive
    /// comparer, so spacing, punctuation and "\n" line breaks must match character for character.
    /// Fragments with leading or trailing spaces, such as " new" or "Last seen ", are looked up on
    /// their own, so callers can join translated pieces. The collection initializer calls Add,
    /// which throws on a repeated key, so a duplicate English entry would make the first use of
    /// Locale fail during static initialization. Values may repeat: "Set a status…" and "Set a
    /// status..." both map to the same text, which matters for UiKey.
    /// </summary>
    private static readonly Dictionary<string, string> vietnamese = new()
    {
        { "General Chat", "Trò chuyện chung" }, { "Make Friends", "Kết bạn" },
        { "Late Night", "Đêm muộn" }, { "Music Talk", "Âm nhạc" },
        { "Movies & TV", "Phim & TV" }, { "Gaming", "Trò chơi" },
        { "Life & Relationships", "Cuộc sống" }, { "Vietnamese", "Tiếng Việt" },
        { "Straight Talk", "Nói Thẳng" }, { "Create Room", "Tạo phòng" },
        { "About VelsaVo", "Về VelsaVo" }, { "Check for Updates", "Kiểm tra cập nhật" },
        { "Last seen ", "Lần cuối online " }, { " new", " mới" },
        { "Sent to server.", "Đã gửi lên máy chủ." },
        { "Re-enter your password to try again.", "Nhập lại mật khẩu để thử lại." },
        { "Sign-in failed. Check your ID/email and password. If you just registered, confirm your email first.", "Chưa đăng nhập được. Kiểm tra ID/email và mật khẩu. Nếu vừa đăng ký, hãy xác nhận email trước." },
        { "Could not connect to the account service. Check your connection and try again shortly.", "Chưa kết nối được dịch vụ tài khoản. Kiểm tra mạng và thử lại sau ít phút." },
        { "Could not connect. Check your internet connection, then try again.", "Chưa kết nối được. Kiểm tra mạng rồi thử lại." },
        { "Too many attempts. Wait a moment before trying again.", "Đã thử quá nhiều lần. Chờ một chút rồi thử lại." },
        { "Update required. Download the latest VelsaVo Beta from velsavo.example, then sign in again.", "Cần cập nhật ứng dụng. Tải VelsaVo Beta mới nhất từ velsavo.example rồi đăng nhập lại." },
        { "Enter the room to chat by voice and text.", "Vào phòng để trò chuyện bằng giọng nói và tin nhắn." },
        { "Purple room skin", "Nền tím cho phòng" }, { "Gold", "Vàng" },
        { "Room background accents", "Điểm nhấn nền phòng" }, { "Entering room…", "Đang vào phòng…" },
        { "Could not enter the room. Your draft was kept.", "Không thể vào phòng. Bản nháp vẫn được giữ." },
        { " · Moderator", " · Quản lý phòng" }, { "Disconnected", "Đã ngắt kết nối" },
        { "Find people in room", "Tìm người trong phòng" }, { "No matching people.", "Không tìm thấy người phù hợp." },
        { "Mention", "Nhắc tên" }, { "Copy message", "Sao chép tin nhắn" }, { "Message copied.", "Đã sao chép tin nhắn." },
        { "Clipboard is busy. Please try again.", "Bộ nhớ sao chép đang bận. Anh thử lại nhé." }, { "Message is too long.", "Tin nhắn quá dài." },
        { " and others", " và những người khác" }, { " is typing…", " đang gõ…" },
        { "Disconnected · join again", "Đã ngắt kết nối · vào lại phòng" },
        { "Only allow private calls with friends", "Chỉ cho phép gọi riêng với bạn bè" },
        { "Private calls are limited to friends. Change this in Settings → Privacy.", "Chỉ gọi riêng với bạn bè. Đổi lựa chọn tại Cài đặt → Quyền riêng tư." },
        { "LAN invitations do not verify account identity. Share them only with a trusted person.", "Lời mời LAN chưa xác minh tài khoản. Chỉ chia sẻ với người anh tin cậy." },
        { "Only chat privately with friends", "Chỉ chat riêng với bạn bè" },
        { "People outside your friends list cannot start private chat on this PC. Saved history and drafts are kept. Online enforcement is not connected yet.", "Chặn chat riêng với người ngoài danh sách bạn bè trên máy này. Giữ lại lịch sử và bản nháp. Chưa kết nối bảo vệ trên máy chủ." },
        { "Private chat is limited to friends. Change this in Settings → Privacy.", "Chỉ chat riêng với bạn bè. Đổi lựa chọn tại Cài đặt → Quyền riêng tư." },
        { "Login", "Đăng nhập" }, { "Create Account", "Tạo tài khoản" },
        { "Welcome back", "Chào mừng trở lại" }, { "Be yourself, from the start", "Là chính bạn ngay từ đầu" },
        { "Sign in to your VelsaVo account.", "Đăng nhập tài khoản VelsaVo của bạn." },
        { "Choose a fixed VelsaVo ID and a nickname you love.", "Chọn VelsaVo ID cố định và tên hiển thị bạn thích." },
        { "VelsaVo ID or Email", "VelsaVo ID hoặc email" }, { "Password", "Mật khẩu" }, { "Confirm Password", "Xác nhận mật khẩu" },
        { "Your email", "Email của bạn" },
        { "Display name", "Tên hiển thị" }, { "Remember Me", "Ghi nhớ đăng nhập" }, { "Forgot Password?", "Quên mật khẩu?" },
        { "Show", "Hiện" }, { "Verify Email", "Xác nhận tài khoản" }, { "Verification code", "Mã xác nhận" },
        { "Confirm your demo account", "Xác nhận tài khoản thử nghiệm" }, { "Development demonstration — no email is sent.", "Bản thử nghiệm — không gửi email thật." },
        { "Demo · session-only accounts · no email is sent", "Thử nghiệm · tài khoản chỉ trong phiên · không gửi email" },
        { "A little closer.", "Gần nhau hơn một chút." }, { "Your own identity.", "Cuộc trò chuyện của bạn." },
        { "Start with your nickname", "Bắt đầu với tên hiển thị" }, { "Real names are always optional.", "Bạn không cần dùng tên thật." },
        { "Your nickname is public. Personal information stays private by default.", "Tên hiển thị là công khai. Thông tin cá nhân được giữ riêng tư mặc định." },
        { "System", "Theo hệ thống" }, { "Light", "Sáng" }, { "Dark", "Tối" }, { "Appearance", "Giao diện" }, { "Language", "Ngôn ngữ" },
        { "Settings", "Cài đặt" }, { "Account", "Tài khoản" }, { "Profile", "Hồ sơ" }, { "Notifications", "Thông báo" }, { "Audio", "Âm thanh" },
        { "Privacy", "Riêng tư" }, { "Blocked Users", "Người đã chặn" }, { "General", "Chung" }, { "Help / About", "Trợ giúp / Giới thiệu" },
        { "Save", "Lưu" }, { "Cancel", "Hủy" }, { "Close", "Đóng" }, { "Reset size", "Khôi phục kích thước" }, { "Sign out", "Đăng xuất" }, { "Exit", "Thoát" },
        { "Search friends", "Tìm bạn bè" }, { "Add Friend", "Thêm bạn" }, { "Recent conversations", "Trò chuyện gần đây" },
        { "No conversations yet.", "Chưa có cuộc trò chuyện." }, { "No friends match your search.", "Không có bạn bè phù hợp." },
        { "Your profile", "Hồ sơ của bạn" }, { "Messenger menu", "Menu Messenger" }, { "Change your presence", "Đổi trạng thái" },
        { "Enter Chat Room", "Vào phòng chat" }, { "Messenger settings", "Cài đặt Messenger" },
        { "Hide search tools and offline friends", "Ẩn tìm kiếm và bạn bè ngoại tuyến" }, { "Toggle compact buddy list", "Bật/tắt danh sách gọn" },
        { "DEMO · simulated friends and presence", "THỬ NGHIỆM · bạn bè và trạng thái mô phỏng" },
        { "ONLINE", "TRỰC TUYẾN" }, { "OFFLINE", "NGOẠI TUYẾN" }, { "Online", "Trực tuyến" }, { "Away", "Vắng mặt" }, { "Busy", "Bận" },
        { "Offline", "Ngoại tuyến" }, { "Invisible", "Ẩn trạng thái" },
        { "Set a status…", "Đặt trạng thái…" }, { "Set a status...", "Đặt trạng thái…" },
        { "Search conversation", "Tìm trong cuộc trò chuyện" }, { "Send", "Gửi" }, { "Retry local save", "Thử lưu lại" }, { "Attach file or image (up to 10 MB)", "Đính kèm file/ảnh (tối đa 10 MB)" },
        { "Private voice — LAN test", "Gọi riêng — thử LAN" }, { "Private voice call", "Gọi thoại riêng" },
        { "Conversation safety controls", "Tùy chọn an toàn cuộc trò chuyện" }, { "Mute, block, report or clear history", "Tắt tiếng, chặn, báo cáo hoặc xóa lịch sử" },
        { "Mute", "Tắt tiếng" }, { "Unmute", "Bật tiếng" }, { "End", "Kết thúc" }, { "End call", "Kết thúc cuộc gọi" }, { "Call ended", "Cuộc gọi đã kết thúc" },
        { "Clear chat history", "Xóa lịch sử chat" }, { "Clear history", "Xóa lịch sử" }, { "Block user", "Chặn người dùng" },
        { "Unblock user", "Bỏ chặn người dùng" }, { "Report user", "Báo cáo người dùng" }, { "Mute notifications", "Tắt thông báo" }, { "Unmute notifications", "Bật thông báo" },
        { "View profile", "Xem hồ sơ" },
        { "Message · local preview", "Nhắn tin · thử cục bộ" }, { "Message", "Nhắn tin" }, { "Font", "Phông chữ" }, { "Text size", "Cỡ chữ" }, { "Text color", "Màu chữ" }, { "Reset text style", "Đặt lại kiểu chữ" },
        { "Font and text size", "Phông và cỡ chữ" }, { "Font, text size and color", "Phông, cỡ và màu chữ" }, { "Private chat font and color", "Phông và màu chữ PM" }, { "Private chat text color", "Màu chữ PM" }, { "Room font and color", "Phông và màu chữ trong phòng" }, { "Room text color", "Màu chữ trong phòng" },
        { "Start a conversation. Messages stay on this PC in the local demo.", "Bắt đầu trò chuyện. Tin nhắn thử nghiệm chỉ lưu trên máy này." },
        { "Saved locally. Not sent to a real contact.", "Đã lưu trên máy. Chưa gửi đến người dùng thật." },
        { "LOCAL DEMO · saved on this PC · no network delivery", "THỬ NGHIỆM CỤC BỘ · lưu trên máy này · chưa gửi qua mạng" },
        { "Write a message or attach a file.", "Nhập tin nhắn hoặc đính kèm file." },
        { "Public Chat Rooms", "Phòng chat công cộng" }, { "VelsaVo Beta — Public Chat Rooms", "VelsaVo Beta — Phòng chat công cộng" }, { "ROOMS · 10", "PHÒNG · 10" },
        { "Listening · mic off", "Đang nghe · mic tắt" }, { "Mic available", "Mic đang trống" }, { "Listening · microphone off", "Đang nghe · mic tắt" }, { "Take Mic", "Lấy mic" },
        { "Release Mic", "Nhả mic" }, { "Mute room", "Tắt tiếng phòng" }, { "Unmute room", "Bật tiếng phòng" }, { "Enter room", "Vào phòng" }, { "Leave", "Rời phòng" }, { "Room full", "Phòng đã đầy" }, { "LAN room", "Phòng LAN" },
        { "Public room message", "Tin nhắn phòng công cộng" }, { "Enter to send · Shift+Enter for a new line", "Enter để gửi · Shift+Enter xuống dòng" },
        { "Microphone behavior and audio devices", "Chế độ mic và thiết bị âm thanh" }, { "MICROPHONE", "MICRÔ" },
        { "Connect a LAN room to enable voice.", "Kết nối phòng LAN để dùng thoại." },
        { "Microphone selected. Take Mic to talk.", "Đã chọn mic. Lấy mic để nói." }, { "You left the room · chat cleared.", "Bạn đã rời phòng · chat đã xóa." },
        { "Enter this room before sending a message.", "Vào phòng trước khi gửi tin nhắn." }, { "Write a message first.", "Nhập tin nhắn trước." },
        { "Start the conversation · local room demo", "Bắt đầu trò chuyện · phòng thử cục bộ" },
        { "Start the conversation · LAN room", "Bắt đầu trò chuyện · phòng LAN" },
        { "Room reports", "Báo cáo trong phòng" }, { "Room rules and help", "Nội quy và trợ giúp phòng" }, { "Manage blocked users", "Quản lý người đã chặn" },
        { "Open blocked users", "Mở danh sách đã chặn" }, { "Edit profile", "Sửa hồ sơ" }, { "Theme", "Chủ đề" }, { "Friend online notices", "Thông báo khi bạn bè online" },
        { "Presence animations", "Hiệu ứng trạng thái" }, { "Preferences are saved on this PC.", "Cài đặt được lưu trên máy này." }, { "Settings saved on this PC.", "Đã lưu cài đặt trên máy này." },
        { "Play a gentle sound with 10 seconds left on my mic turn", "Phát âm báo nhẹ khi lượt mic còn 10 giây" },
        { "Enable Ctrl+Shift+M to take / release the room mic", "Bật Ctrl+Shift+M để lấy/nhả mic trong phòng" },
        { "Choose microphone / speakers", "Chọn mic / loa" },
        { "Mic warning plays once per turn, only for the person holding the mic.", "Chỉ người giữ mic nghe âm báo một lần mỗi lượt." },
        { "Local demo account. Online registration and recovery are not connected yet.", "Tài khoản thử cục bộ. Chưa kết nối đăng ký và khôi phục online." },
        { "Profile changes apply to this demo session. Your saved chat history is kept.", "Hồ sơ áp dụng trong phiên thử này. Lịch sử chat đã lưu được giữ lại." },
        { "System follows your Windows light/dark preference. The theme applies to Messenger, private chat and rooms.", "Theo hệ thống dùng chế độ sáng/tối của Windows. Chủ đề áp dụng cho Messenger, PM và phòng chat." },
        { "Microphone and speakers use Windows default devices. Voice uses noise reduction and echo cancellation to keep your voice natural.", "Mic và loa dùng thiết bị mặc định của Windows. Thoại có lọc ồn và chống vọng để giữ giọng tự nhiên." },
        { "Review and unblock people known from your friends and room participants on this PC.", "Xem và bỏ chặn bạn bè, thành viên phòng đã biết trên máy này." },
        { "Messenger width stays compact; height is adjustable. Minimize keeps VelsaVo in the system tray. Closing Messenger exits after saving drafts.", "Messenger giữ chiều rộng gọn; có thể chỉnh chiều cao. Thu nhỏ giữ ứng dụng ở khay hệ thống. Đóng Messenger sẽ lưu bản nháp rồi thoát." },
        { "Voice call", "Gọi thoại" }, { "Create invitation", "Tạo lời mời" }, { "Copy invitation", "Sao chép lời mời" }, { "Join invitation", "Tham gia bằng lời mời" },
        { "Create room invitation", "Tạo lời mời phòng" }, { "End LAN session", "Kết thúc phiên LAN" }, { "Accept call", "Nhận cuộc gọi" }, { "Start audio", "Bật mic" }, { "Audio active", "Âm thanh đang hoạt động" },
        { "Waiting for paired PC", "Chờ máy bên kia" }, { "Calling paired PC…", "Đang gọi máy bên kia…" }, { "Two PCs on the same Wi-Fi / LAN", "Hai máy cùng Wi-Fi / LAN" },
        { "Paste the invitation from the other PC", "Dán lời mời từ máy bên kia" }, { "No recording", "Không ghi âm" },
        { "Enter your VelsaVo ID or email.", "Nhập VelsaVo ID hoặc email." }, { "Enter your password.", "Nhập mật khẩu." }, { "Enter your VelsaVo ID or email and password.", "Nhập VelsaVo ID/email và mật khẩu." },
        { "Invalid verification code.", "Mã xác nhận không đúng." },
        { "Sign-in failed. Check your credentials and verify your email.", "Đăng nhập thất bại. Kiểm tra thông tin và xác nhận tài khoản." },
        { "Check your credentials and verify your email.", "Kiểm tra thông tin và xác nhận tài khoản." },
        { "Signing in…", "Đang đăng nhập…" }, { "Creating account…", "Đang tạo tài khoản…" }, { "Please wait…", "Vui lòng chờ…" }, { "The operation could not finish. Please try again.", "Chưa hoàn tất thao tác. Vui lòng thử lại." },
        { "Language saved.", "Đã lưu ngôn ngữ." }, { "Could not save language. Previous settings were kept.", "Không lưu được ngôn ngữ. Cài đặt cũ được giữ lại." },
        { "Show or hide password", "Hiện hoặc ẩn mật khẩu" }, { "Caps Lock is on", "Caps Lock đang bật" },
        { "Sign in automatically on this PC. Windows protects your session; your password is never saved.", "Tự đăng nhập trên máy này. Windows bảo vệ phiên đăng nhập; không lưu mật khẩu." },
        { "Forgot Password", "Quên mật khẩu" }, { "VelsaVo ID · fixed after registration", "VelsaVo ID · cố định sau đăng ký" },
        { "Password · 8–128 characters", "Mật khẩu · 8–128 ký tự" }, { "Your demo code · no email is sent", "Mã thử nghiệm · không gửi email" },
        { "Enter the 6-digit code shown above", "Nhập mã 6 số bên trên" }, { "Confirm account", "Xác nhận tài khoản" }, { "Preview · authentication service not connected", "Xem thử · chưa kết nối dịch vụ tài khoản" },
        { "Show LAN call window", "Mở cửa sổ gọi LAN" }, { "↓ New messages", "↓ Tin nhắn mới" },
        { "Remove attachment", "Bỏ đính kèm" }, { "Emoji", "Biểu tượng cảm xúc" },
        { "Enter to send; Shift+Enter for a new line. Demo saves locally.", "Enter để gửi; Shift+Enter xuống dòng. Bản thử lưu cục bộ." },
        { "Create or join a private LAN room", "Tạo hoặc tham gia phòng LAN riêng" },
        { "Room rules, privacy and controls", "Nội quy, riêng tư và điều khiển phòng" },
        { "VOICE + TEXT CONVERSATION", "TRÒ CHUYỆN BẰNG THOẠI + VĂN BẢN" },
        { "I am 18 or older", "Tôi đủ 18 tuổi trở lên" }, { "New messages ↓", "Tin nhắn mới ↓" }, { "Voice activity level", "Mức hoạt động âm thanh" },
        { "Connect LAN room to enable voice.", "Kết nối phòng LAN để dùng thoại." },
        { "People in Room", "Người trong phòng" },
        { "LOCAL DEMO · simulated room members · chat clears when you leave · no public network or audio", "THỬ CỤC BỘ · thành viên mô phỏng · rời phòng sẽ xóa chat · chưa có kết nối công cộng" },
        { "LOCAL DEMO · simulated members · chat clears when you leave · no public network or audio", "THỬ CỤC BỘ · thành viên mô phỏng · rời phòng sẽ xóa chat · chưa có kết nối công cộng" },
        { "LAN TEST · invited devices · encrypted transport · chat clears when you leave · not production accounts", "THỬ LAN · thiết bị được mời · truyền mã hóa · rời phòng xóa chat · tài khoản thử" },
        { "LAN room · one mic at a time · no recording", "Phòng LAN · một người giữ mic · không ghi âm" },
        { "LAN test · no mic time limit · Release Mic to stop", "Thử LAN · không giới hạn thời gian mic · nhả mic để dừng" },
        { "Talking · no time limit (LAN test)", "Đang nói · không giới hạn (thử LAN)" }, { "Listening · no time limit (LAN test)", "Đang nghe · không giới hạn (thử LAN)" }, { "Reconnecting · mic off", "Đang kết nối lại · mic tắt" }, { "Disconnected · mic off", "Mất kết nối · mic tắt" },
        { "Reconnecting · microphone off", "Đang kết nối lại · mic tắt" }, { "Reconnecting · microphone off.", "Đang kết nối lại · mic tắt." }, { "Mic granted · starting audio", "Đã lấy mic · đang bật âm thanh" }, { "Talking · LAN", "Đang nói · LAN" }, { "Speaking · LAN", "Đang phát thoại · LAN" },
        { "Joined · local demo", "Đã vào · thử cục bộ" }, { "Joined · LAN test", "Đã vào · thử LAN" }, { "Room preview · local demo", "Xem phòng · thử cục bộ" }, { "Connecting · LAN test", "Đang kết nối · thử LAN" }, { "Connecting · microphone off", "Đang kết nối · mic tắt" },
        { "Removed · microphone off", "Đã bị mời ra · mic tắt" }, { "Removed · mic off", "Đã bị mời ra · mic tắt" },
        { "Speaker preview · no audio", "Xem thử người nói · không có âm thanh" }, { "Presence animation", "Hiệu ứng trạng thái" }, { "Friend online notice", "Thông báo bạn bè online" }, { "Reset Window Position", "Đặt lại vị trí cửa sổ" }, { "Hide to system tray", "Ẩn xuống khay hệ thống" }, { "Logout", "Đăng xuất" }, { "Close Messenger", "Đóng Messenger" }, { "Exit VelsaVo", "Thoát VelsaVo" }, { "Open VelsaVo", "Mở VelsaVo" },
        { "Today", "Hôm nay" }, { "Yesterday", "Hôm qua" }, { "— New messages —", "— Tin nhắn mới —" }, { "Draft", "Bản nháp" },
        { "Default", "Mặc định" }, { "Blue", "Xanh dương" }, { "Purple", "Tím" }, { "Green", "Xanh lá" }, { "Orange", "Cam" }, { "Red", "Đỏ" },
        { "Connecting", "Đang kết nối" }, { "Reconnecting", "Đang kết nối lại" }, { "Listening · ", "Đang nghe · " }, { " · releasing soon", " · sắp nhả mic" }, { " · Holding mic", " · Đang giữ mic" }, { "People in Room · ", "Người trong phòng · " },
        { " joined the room", " đã vào phòng" }, { " left the room", " đã rời phòng" }, { " people", " người" }, { " / 50 people · ", " / 50 người · " }, { "ONLINE · ", "TRỰC TUYẾN · " }, { "OFFLINE · ", "NGOẠI TUYẾN · " }, { " · demo", " · thử nghiệm" },
        { "Your conversations.\nYour own identity.", "Cuộc trò chuyện của bạn.\nBản sắc riêng của bạn." },
        { "Be kind and respect other people.\nNo video. Stereo Mix shares your computer sound while you hold the mic.\nUse voice and text responsibly.", "Tử tế và tôn trọng mọi người.\nKhông có video. Stereo Mix chia sẻ âm thanh máy khi bạn giữ mic.\nDùng thoại và văn bản có trách nhiệm." },
        { "Shortcut works only in the active room window, away from text fields. Microphone stays off until you take it; each turn is at most 90 seconds.", "Phím tắt chỉ hoạt động trong phòng đang mở, khi không nhập chữ. Mic tắt cho đến khi bạn lấy mic; mỗi lượt tối đa 90 giây." },
        { "Block hides a person's messages and voice on your device. Mute silences only their voice. Reports in a LAN room go to its host; no private messages or recordings are attached.", "Chặn sẽ ẩn tin nhắn và tiếng nói trên máy bạn. Tắt tiếng chỉ ẩn thoại. Báo cáo phòng LAN gửi cho máy chủ phòng, không kèm PM hay bản ghi." },
        { "Joined · Listening / microphone off · local demo", "Đã vào phòng · đang nghe / mic tắt · thử cục bộ" },
        { "VelsaVo ID: 6–20 letters, numbers or underscores; start with a letter.", "VelsaVo ID: 6–20 chữ, số hoặc dấu gạch dưới; bắt đầu bằng chữ." },
        { "This VelsaVo ID is reserved for official system identities.", "VelsaVo ID này dành riêng cho hệ thống." }, { "Enter a nickname between 1 and 20 characters.", "Nhập tên hiển thị từ 1 đến 20 ký tự." }, { "This nickname is reserved for official system identities.", "Tên hiển thị này dành riêng cho hệ thống." },
        { "Use a password between 8 and 128 characters.", "Dùng mật khẩu từ 8 đến 128 ký tự." }, { "Passwords do not match.", "Hai mật khẩu không khớp." },
        { "Enter a valid recovery email.", "Nhập email khôi phục hợp lệ." }, { "This VelsaVo ID is already in use in this demo session.", "VelsaVo ID đã được dùng trong phiên thử này." }, { "This recovery email is already in use in this demo session.", "Email đã được dùng trong phiên thử này." },
        { "Demo account confirmed. You can now test sign-in.", "Đã xác nhận tài khoản thử. Bạn có thể đăng nhập." },
        { "Demo mode does not send recovery email. Production recovery requires a connected authentication service.", "Bản thử không gửi email khôi phục. Cần kết nối dịch vụ tài khoản để khôi phục thật." },
        { "Could not save settings. Your choices and previous file were kept; check local storage.", "Không lưu được cài đặt. Lựa chọn và file cũ được giữ lại; kiểm tra ổ đĩa." },
        { "Mute notifications (local)", "Tắt thông báo (cục bộ)" }, { "Unmute notifications (local)", "Bật thông báo (cục bộ)" }, { "Block user (local demo)", "Chặn người dùng (thử cục bộ)" }, { "Unblock user (local demo)", "Bỏ chặn người dùng (thử cục bộ)" },
        { "Report user — local draft only", "Báo cáo người dùng — lưu bản nháp cục bộ" }, { "Clear chat history…", "Xóa lịch sử chat…" }, { "Clear saved messages and attachments for this conversation on this PC? Your unsent draft will be kept.", "Xóa tin nhắn và đính kèm của cuộc trò chuyện trên máy này? Bản nháp chưa gửi được giữ lại." }, { "Demo: simulate typing and a reply", "Thử: mô phỏng đang nhập và trả lời" },
        { "Describe the issue. This report is saved locally only; no moderator receives it yet.", "Mô tả vấn đề. Báo cáo chỉ lưu trên máy, chưa gửi cho người kiểm duyệt." },
        { "Save local report", "Lưu báo cáo cục bộ" }, { "Please describe the issue.", "Vui lòng mô tả vấn đề." }, { "Report saved locally. It has not been submitted.", "Đã lưu báo cáo trên máy. Chưa gửi đi." }, { "Saved on this PC. Server enforcement is not connected.", "Đã lưu trên máy này. Chưa kết nối xử lý trên máy chủ." },
        { "Clear saved messages", "Xóa tin nhắn đã lưu" }, { "Save attachment", "Lưu đính kèm" }, { " (You)", " (Bạn)" }, { "You: ", "Bạn: " }, { " (demo): ", " (thử): " }, { " · Draft", " · Bản nháp" },
        { " · Blocked", " · Đã chặn" }, { " · In room", " · Đang ở phòng" }
    };
    /// <summary>
    /// Static notification raised after PropertyChanged, and only when Set actually changes the
    /// language. It lets code that is not bound to Language run T again and rebuild its text.
    /// </summary>
    public static event Action? Changed;
    /// <summary>
    /// Starts as "en". T compares against "vi" exactly, so any value other than "vi" means English
    /// output. Set only ever stores "en" or "vi".
    /// </summary>
    public string Language { get; private set; } = "en";
    /// <summary>
    /// Raised only on Current, and only with the property name "Language".
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Returns the input unchanged when it is null or when the language is not "vi". Otherwise it
    /// does one dictionary lookup and falls back to the input. Example: in "en", T("Save") gives
    /// "Save". In "vi", T("Save") gives "Lưu", and T("Saved") gives "Saved" because "Saved" has no
    /// entry. A null argument always returns null, even though the parameter is declared
    /// non-nullable.
    /// </summary>
    public static string T(string text) => text == null || Current.Language != "vi" ? text : vietnamese.TryGetValue(text, out var value) ? value : text;
    /// <summary>
    /// Switches the shared language and notifies both kinds of listener. The language is changed
    /// only here.
    /// </summary>
    public static void Set(string value)
    {
        // Anything other than the exact lowercase codes, including null, "EN" or "vi-VN", throws
        // before any state changes. Callers can therefore show the error and keep the previous
        // settings.
        if (value != "en" && value != "vi") throw new ArgumentException("Choose English or Vietnamese.");
        // Setting the current value again returns without raising events, so subscribers do not
        // refresh for nothing.
        if (Current.Language == value) return;
        // The value is stored before either notification, so a handler that calls T already gets
        // text in the new language.
        Current.Language = value;
        // Uses nameof so the event name always matches the property that bindings observe. If a
        // handler throws here, Language is already changed and Changed below is not raised.
        Current.PropertyChanged?.Invoke(Current, new PropertyChangedEventArgs(nameof(Language)));
        // Raised last, after bound UI has been told through PropertyChanged.
        Changed?.Invoke();
    }
    /// <summary>
    /// Tells whether the text is one of the English keys, whatever the current language is. Null
    /// returns false. A Vietnamese translation also returns false unless the same string happens to
    /// be a key.
    /// </summary>
    public static bool Known(string? text) => text != null && vietnamese.ContainsKey(text);
    /// <summary>
    /// Turns text that may already be shown in Vietnamese back into its English key, so the result
    /// can be passed to T again or compared with English literals. Text that is neither a key nor a
    /// translation comes back as it is.
    /// </summary>
    internal static string UiKey(string text)
    {
        // Nothing needs reversing when the text is already a known English key. In English mode
        // the reverse search is skipped entirely, so Vietnamese text stays as it is while the
        // language is "en".
        if (Known(text) || Current.Language != "vi") return text;
        // Scans every entry linearly, so each call costs time in proportion to the table size. The
        // first entry whose value equals the text wins. Example: "Lưu" gives back "Save". For a
        // value that several keys share, such as "Đặt trạng thái…", the key returned depends on
        // the order the dictionary enumerates its entries.
        foreach (var item in vietnamese) if (item.Value == text) return item.Key;
        // No entry matched. Text such as user-entered names or room messages is therefore returned
        // unchanged.
        return text;
    }
}

/// <summary>
/// One-way binding converter that shows translated text named by its ConverterParameter.
/// </summary>
public sealed class LanguageConverter : IValueConverter
{
    /// <summary>
    /// The bound value is ignored. The binding only makes WPF call Convert again when its source
    /// changes, and the output comes from translating the parameter. A parameter that is not a
    /// string throws InvalidCastException. A null parameter gives null.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) => Locale.T((string)parameter!);
    /// <summary>
    /// Converting back is not supported, so a TwoWay binding that pushes a value to its source
    /// through this converter throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Multi-binding converter whose text comes from the bound data rather than from a fixed parameter.
/// </summary>
public sealed class LanguageItemConverter : System.Windows.Data.IMultiValueConverter
{
    /// <summary>
    /// Only the first value is translated. A value that is not a string becomes null through the as
    /// cast, and T then returns null. The other values are ignored, but a change in any of them
    /// makes WPF call Convert again, so binding Language as an extra value refreshes the text when
    /// the language switches. An empty values array throws IndexOutOfRangeException.
    /// </summary>
    public object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture) => Locale.T(values[0] as string);
    /// <summary>
    /// One-way only, like LanguageConverter: any attempt to convert back throws
    /// NotSupportedException.
    /// </summary>
    public object[] ConvertBack(object? value, Type[] types, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
