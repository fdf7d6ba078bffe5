/*
 * Translates launcher interface text between Vietnamese and English, and passes every string it
 * returns through LauncherBranding.Replace. One shared language setting, Vietnamese by default,
 * decides the path. Text turns Vietnamese into English by exact lookup in a table, falls back to
 * ordered phrase substitution, and keeps the original surrounding whitespace. ApiError prefers a
 * fixed English message keyed by a server error code, and otherwise sends the server's own message
 * through Text. Apply walks a WPF visual tree and rewrites window titles, TextBlock text, and
 * string content and tooltips; Convert chooses between branding only, forward translation, or a
 * reverse lookup in the same table back to Vietnamese. SetLanguage has to run before Text or Apply
 * for the chosen language to show.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TheIsleOverlay.App;

/// <summary>
/// Every member is static, so one language setting and one set of tables serve every window and
/// caller in the process.
/// </summary>
public static class LauncherLocalization
{
    /// <summary>
    /// Only "en" or "vi" is ever stored, because the initializer and SetLanguage are the only
    /// writers, and SetLanguage normalizes its input to one of the two.
    /// </summary>
    public static string Language { get; private set; } = "vi";
    /// <summary>
    /// An exact, case-sensitive comparison is enough here because Language is always normalized to
    /// lower-case "en" or "vi".
    /// </summary>
    public static bool IsEnglish => Language == "en";

    /// <summary>
    /// Switching the language changes only this stored value. Controls that were already converted
    /// keep their text until Apply runs over them again.
    /// </summary>
    public static void SetLanguage(string language)
    {
        // Any input other than "en", ignoring case, becomes "vi". For example, "EN" stores "en",
        // while null, empty, "fr" or "english" all store "vi".
        Language = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "vi";
    }

    /// <summary>
    /// The optional language argument overrides the shared setting for this call only. Convert uses
    /// it to force English whatever the current setting is.
    /// </summary>
    public static string Text(string value, string? language = null)
    {
        // Vietnamese output, or an empty or blank value, only gets branding. The language test
        // ignores case, so "EN" also takes the English path.
        if (!string.Equals(language ?? Language, "en", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(value))
            return LauncherBranding.Replace(value);
        // Whitespace is measured on each side so that a translation keeps the padding and line
        // breaks of the source. For example, "  ĐĂNG XUẤT\n" gives prefix 2, suffix 1 and core
        // "ĐĂNG XUẤT", and the result is "  SIGN OUT\n". Blank input has already returned, so the
        // core is never empty here.
        int prefix = value.Length - value.TrimStart().Length;
        int suffix = value.Length - value.TrimEnd().Length;
        string core = value.Trim();
        // The lookup is ordinal. The trimmed text must match a key exactly, including case,
        // diacritics and punctuation such as "…" versus "...", or it falls through to phrase
        // substitution.
        if (English.TryGetValue(core, out var exact))
            return LauncherBranding.Replace(value[..prefix] + exact + (suffix > 0 ? value[^suffix..] : string.Empty));
        // The fallback runs each pair in Phrases over the whole string in array order. Words that
        // no pair covers stay Vietnamese, so "Đang tải máy chủ" becomes "In progress: tải server".
        var translated = core;
        foreach (var phrase in Phrases)
            translated = translated.Replace(phrase.Vietnamese, phrase.English, StringComparison.Ordinal);
        // The original leading and trailing whitespace is put back around the substituted core,
        // just as on the exact-match path.
        return LauncherBranding.Replace(value[..prefix] + translated + (suffix > 0 ? value[^suffix..] : string.Empty));
    }

    /// <summary>
    /// Takes a server error code, which may be null, and a readable fallback message, and returns
    /// the text to show to the user.
    /// </summary>
    public static string ApiError(string? code, string message)
    {
        // The code table is consulted only in English mode and only for a non-null code that is
        // listed. A null or unknown code, or Vietnamese mode, falls back to Text on the message.
        // In Vietnamese mode, Text only brands that message.
        return IsEnglish && code != null && EnglishApiErrors.TryGetValue(code, out var translated)
            ? LauncherBranding.Replace(translated)
            : Text(message);
    }

    /// <summary>
    /// The sourceLanguage argument names the language the tree's text was written in, which is not
    /// necessarily the current setting. Each tree level adds one level of recursion.
    /// </summary>
    public static void Apply(DependencyObject root, string sourceLanguage = "vi")
    {
        // Pre-order: a node is converted before its children are visited.
        ApplyOne(root, sourceLanguage);
        // Only children present in the visual tree at call time are visited. Elements added later
        // keep their text until Apply runs again on them or on an ancestor.
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
            Apply(VisualTreeHelper.GetChild(root, i), sourceLanguage);
    }

    /// <summary>
    /// The checks are not exclusive. A Window is also a ContentControl and a FrameworkElement, so
    /// its title, string content and string tooltip are all converted in one pass. A TextBlock can
    /// likewise have both its text and its tooltip converted.
    /// </summary>
    private static void ApplyOne(DependencyObject node, string sourceLanguage)
    {
        if (node is Window window) window.Title = Convert(window.Title, sourceLanguage);
        if (node is TextBlock text) text.Text = Convert(text.Text, sourceLanguage);
        // Only content that is a plain string is rewritten. Non-string content is left alone here,
        // and any of its visual descendants are reached by the tree walk instead.
        if (node is ContentControl { Content: string content } control) control.Content = Convert(content, sourceLanguage);
        // A tooltip given as an object rather than a string is skipped.
        if (node is FrameworkElement { ToolTip: string tip } element) element.ToolTip = Convert(tip, sourceLanguage);
    }

    /// <summary>
    /// Chooses among three cases by comparing the source language with the current setting, and
    /// returns either a branded, translated or reverse-translated string, or the input unchanged.
    /// </summary>
    private static string Convert(string value, string sourceLanguage)
    {
        // When the text is already in the target language, it is only branded. For example,
        // Vietnamese markup shown with Language "vi" takes this path.
        if (Language == sourceLanguage) return LauncherBranding.Replace(value);
        // Language can only be "en" or "vi", so a "vi" source that differs from Language means
        // English output. English is still passed explicitly so that Text does not read the
        // setting again.
        if (sourceLanguage == "vi") return Text(value, "en");
        // Any source other than "vi" that differs from Language reaches this reverse path, for
        // example English markup shown with Language "vi".
        var core = value.Trim();
        // The scan is linear and compares English values ordinally with the trimmed text. If
        // several keys share a value, the first one enumerated wins. With no match, FirstOrDefault
        // yields a default pair whose Key is null.
        var pair = English.FirstOrDefault(entry => entry.Value == core);
        // Without a match, the value comes back exactly as given, not branded and not
        // phrase-substituted. With a match, every occurrence of the core is swapped, so " SIGN OUT
        // " becomes " ĐĂNG XUẤT ".
        return string.IsNullOrEmpty(pair.Key) ? value : value.Replace(core, pair.Key, StringComparison.Ordinal);
    }

    /// <summary>
    /// The table is keyed by server error codes and compared ordinally, so codes must match in
    /// case. ApiError uses it only in English mode, and its values are still branded before they
    /// are returned.
    /// </summary>
    private static readonly Dictionary<string,string> EnglishApiErrors = new(StringComparer.Ordinal)
    {
        ["AUTH_REQUIRED"] = "Sign in with Steam to continue.",
        ["LAUNCHER_AUTH_REQUIRED"] = "Sign in to Steam again in the launcher.",
        ["RATE_LIMITED"] = "Too many requests. Wait a moment and try again.",
        ["ACCOUNT_NOT_READY"] = "Your account is not ready yet.",
        ["LIVE_DINO_REQUIRED"] = "You must be online with a living dinosaur.",
        ["PLAYER_NOT_FOUND"] = "Player data was not found.",
        ["TEAM_NOT_FOUND"] = "Team not found or the password is incorrect.",
        ["TEAM_FULL"] = "This team already has 16 active members.",
        ["NOT_TEAM_MEMBER"] = "You are no longer a member of this team.",
        ["TEAM_CODE_UNAVAILABLE"] = "A team code cannot be issued right now.",
        ["LAUNCHER_DEVICE_BANNED"] = "This device is blocked from TelleLia.",
        ["IDENTITY_BANNED"] = "This identity is banned from NorveVio.",
    };

    /// <summary>
    /// Keys are trimmed Vietnamese texts that must match the source text exactly. Text reads the
    /// table forward, and Convert reads it in reverse, matching English values back to their keys.
    /// Some texts appear in two forms, such as "&amp;amp;" and "&amp;", so that either form finds
    /// an entry. The entries use indexer initializers, so a repeated key would silently overwrite
    /// the earlier one rather than throw.
    /// </summary>
    private static readonly Dictionary<string,string> English = new(StringComparer.Ordinal)
    {
        ["ANTICHEAT · ĐANG KIỂM TRA"] = "ANTICHEAT · CHECKING",
        ["ANTICHEAT · ĐĂNG NHẬP ĐỂ ĐỒNG BỘ"] = "ANTICHEAT · SIGN IN TO SYNC",
        ["ANTICHEAT · ĐÃ ĐỒNG BỘ"] = "ANTICHEAT · SYNCED",
        ["ANTICHEAT · CHỜ KẾT NỐI MÁY CHỦ"] = "ANTICHEAT · WAITING FOR SERVER",
        ["ANTICHEAT · TRUY CẬP WEB ĐÃ BỊ KHÓA"] = "ANTICHEAT · WEB ACCESS BLOCKED",
        ["ANTICHEAT · ĐÃ TẮT TRÊN MÁY CHỦ"] = "ANTICHEAT · DISABLED ON SERVER",
        ["ANTICHEAT · GIÁM SÁT CHƯA ĐẦY ĐỦ"] = "ANTICHEAT · MONITORING INCOMPLETE",
        ["ANTICHEAT · ĐÃ KẾT NỐI, QUY TẮC CƠ BẢN"] = "ANTICHEAT · CONNECTED, BASIC RULES",
        ["ANTICHEAT · ĐÃ GỬI CẢNH BÁO"] = "ANTICHEAT · REPORT SENT",
        ["ANTICHEAT · TÀI KHOẢN ĐÃ BỊ TẠM KHÓA"] = "ANTICHEAT · ACCOUNT TEMPORARILY LOCKED",
        ["ANTICHEAT · TẠM KHÓA, ĐÃ NGẮT GAME"] = "ANTICHEAT · QUARANTINED, GAME DISCONNECTED",
        ["ANTICHEAT · TẠM KHÓA, GAME CHƯA XÁC NHẬN"] = "ANTICHEAT · QUARANTINED, GAME NOT CONFIRMED",
        ["ANTICHEAT · CHỮ KÝ BỊ TỪ CHỐI"] = "ANTICHEAT · SIGNATURE REJECTED",
        ["ANTICHEAT · CHỜ GỬI LẠI BÁO CÁO"] = "ANTICHEAT · REPORT RETRY PENDING",
        ["Launcher yêu cầu quyền Administrator qua UAC của Windows. Theo dõi mạng chỉ ghi tên miền trong danh sách cảnh báo khi Windows phát sinh sự kiện DNS; không thu thập lịch sử duyệt web, URL, nội dung gói tin hay tên miền khác. Tra cứu DNS không chứng minh đã kết nối và không tự động ban."] = "The launcher requests Administrator privileges through Windows UAC. Network monitoring records only watchlisted domains from Windows DNS events; browsing history, URLs, packet contents and other domains are not collected. A DNS lookup does not prove a connection and never triggers an automatic ban.",
        ["ANTICHEAT · LỖI THEO DÕI, HÃY KHỞI ĐỘNG LẠI VỚI QUYỀN ADMIN"] = "ANTICHEAT · MONITOR UNAVAILABLE, RESTART AS ADMINISTRATOR",
        ["Launcher kiểm tra danh sách tiến trình một lần khi mở, sau đó nhận sự kiện tiến trình mới. Khi đăng nhập, tên file, đường dẫn file, SHA-256, trạng thái chữ ký, nhà phát hành, PID, thời gian khởi chạy, ngày tạo/sửa file, kích thước và phiên bản file được gửi cho quản trị viên cùng tài khoản Steam. Không đọc bộ nhớ hay dòng lệnh. File chưa ký chỉ là cảnh báo; tiến trình thuộc blacklist có thể khóa quyền truy cập web."] = "The launcher inspects running processes once at startup, then receives new-process events. When signed in, file names, executable paths, SHA-256 hashes, signature status, publisher, PID, start time, file creation/modification dates, size and file version are sent to admins with your Steam account. No memory or command lines are read. Unsigned files are warnings only; blacklisted processes can block web access.",
        ["Nếu Windows không cho theo dõi sự kiện hoặc kết nối bị gián đoạn, xác minh launcher sẽ hết hạn; tài khoản bị yêu cầu launcher không thể tiếp tục dùng web. Có thể cần mở lại launcher với quyền Administrator."] = "If Windows prevents event monitoring or the connection is interrupted, launcher verification expires; launcher-required accounts cannot continue using the website. You may need to restart the launcher as Administrator.",
        ["Lựa chọn được lưu trên thiết bị và có thể đổi lại ở góc trên bên phải."] = "Your choice is saved on this device and can be changed in the top-right corner.",
        ["Bảo mật thiết bị: launcher tạo fingerprint SHA-256 từ định danh máy và chỉ gửi giá trị băm một chiều; serial thô không được gửi hoặc lưu trên server."] = "Device security: the launcher creates a SHA-256 fingerprint locally and sends only one-way hashes; raw serials are never sent or stored on the server.",
        ["ĐĂNG NHẬP STEAM"] = "SIGN IN WITH STEAM",
        ["ĐĂNG NHẬP LẠI STEAM"] = "SIGN IN TO STEAM AGAIN",
        ["ĐANG ĐỒNG BỘ"] = "SYNCING",
        ["CHƯA CÓ DINO ONLINE"] = "NO ONLINE DINO",
        ["ĐĂNG XUẤT"] = "SIGN OUT",
        ["Đăng nhập Steam để liên kết đúng nhân vật, team và HUD."] = "Sign in with Steam to link the correct character, team and HUD.",
        ["Overlay trong game"] = "In-game overlay",
        ["Bấm Start Overlay để hiển thị overlay map. Overlay chỉ hoạt động khi bạn ở trong game."] = "Press Start Overlay to show the map overlay. It only runs while you are in game.",
        ["CHỈNH SỬA OVERLAY"] = "EDIT OVERLAY",
        ["ĐANG CHỈNH SỬA OVERLAY"] = "EDITING OVERLAY",
        ["Chọn giao diện sinh tồn"] = "Choose your survival HUD",
        ["Original · Trái tim"] = "Original · Heart",
        ["Status · 4 thanh chỉ số"] = "Status · Four stat bars",
        ["HIỂN THỊ HUD"] = "SHOW HUD",
        ["OVERLAY CONFIG"] = "OVERLAY CONFIG",
        ["Chọn nội dung hiển thị"] = "Choose what appears in the overlay",
        ["F9 · Kéo và thay đổi kích thước"] = "F9 · Move and resize",
        ["KILL FEED · KÉO ĐỂ DI CHUYỂN"] = "KILL FEED · DRAG TO MOVE",
        ["F9 · LƯU"] = "F9 · SAVE",
        ["Bật Start Overlay, rồi bấm CHỈNH SỬA OVERLAY hoặc nhấn F9 trong game. Kéo map/HUD và kéo góc để đổi kích thước. Bấm LƯU hoặc nhấn F9 lần nữa để lưu."] = "Start the overlay, then click EDIT OVERLAY or press F9 in game. Move the map/HUD and drag a corner to resize. Click SAVE or press F9 again to save.",
        ["THAM GIA TEAM"] = "JOIN A TEAM",
        ["Nhập mã Team và Password"] = "Enter Team code and password",
        ["Mã Team"] = "Team code",
        ["Password nếu có"] = "Password (if required)",
        ["Nhập Password"] = "Enter password",
        ["THAM GIA"] = "JOIN",
        ["HIỂN THỊ ĐỒNG ĐỘI TRÊN MINIMAP"] = "SHOW TEAMMATES ON MINIMAP",
        ["TẠO TEAM MỚI"] = "CREATE A NEW TEAM",
        ["Password có thể để trống"] = "Password is optional",
        ["Password tùy chọn"] = "Optional password",
        ["TẠO TEAM"] = "CREATE TEAM",
        ["TEAM ĐÃ ĐƯỢC TẠO"] = "TEAM CREATED",
        ["SAO CHÉP MÃ"] = "COPY CODE",
        ["THÀNH VIÊN"] = "MEMBERS",
        ["RỜI TEAM"] = "LEAVE TEAM",
        ["Voice theo khoảng cách và hướng"] = "Distance and directional voice",
        ["Bấm Kết nối Voice để nghe và nói với người chơi ở gần."] = "Press Connect Voice to hear and speak with nearby players.",
        ["Kết nối Voice để nghe và nói. Bấm Start Overlay riêng để bật khoảng cách và hướng trong game."] = "Connect Voice to listen and talk. Start Overlay separately to enable in-game distance and direction.",
        ["KẾT NỐI VOICE"] = "CONNECT VOICE",
        ["CHƯA KẾT NỐI"] = "NOT CONNECTED",
        ["CHẾ ĐỘ MICRO"] = "MICROPHONE MODE",
        ["Nhấn để nói"] = "Push to talk",
        ["Luôn bật"] = "Always on",
        ["Tắt tiếng"] = "Muted",
        ["Tắt micro"] = "Mute microphone",
        ["HIỂN THỊ VOICE HUD"] = "SHOW VOICE HUD",
        ["Thiết bị micro"] = "Microphone device",
        ["Thiết bị tai nghe / loa"] = "Headphones / speaker device",
        ["PHÍM TẮT"] = "HOTKEYS",
        ["Nhấp một ô rồi bấm phím muốn gán"] = "Click a field, then press the key you want to assign",
        ["Nhấp ô rồi bấm phím bất kỳ"] = "Click a field, then press any key",
        ["Nhấn một phím…"] = "Press a key…",
        ["Chưa gán"] = "Not assigned",
        ["PHÍM TẮT OVERLAY"] = "OVERLAY HOTKEYS",
        ["MỞ BẢN ĐỒ LỚN"] = "OPEN LARGE MAP",
        ["HÌNH MINIMAP"] = "MINIMAP SHAPE",
        ["Tròn"] = "Round",
        ["Vuông"] = "Square",
        ["Bo góc"] = "Rounded",
        ["Vị trí và kích thước các HUD được lưu tự động sau khi chỉnh bằng F9."] = "HUD positions and sizes are saved automatically after editing with F9.",
        ["ÁP DỤNG SETTINGS"] = "APPLY SETTINGS",
        ["Mặc định của Windows"] = "Windows default",
        ["ĐANG TẢI..."] = "LOADING...",
        ["ĐANG KẾT NỐI..."] = "CONNECTING...",
        ["ĐANG KIỂM TRA CẬP NHẬT..."] = "CHECKING FOR UPDATES...",
        ["ĐANG TẢI BẢN CẬP NHẬT..."] = "DOWNLOADING UPDATE...",
        ["ĐANG CÀI BẢN CẬP NHẬT..."] = "INSTALLING UPDATE...",
        ["ĐANG KHỞI ĐỘNG LẠI LAUNCHER..."] = "RESTARTING LAUNCHER...",
        ["ĐÃ LÀ BẢN MỚI NHẤT"] = "UP TO DATE",
        ["CẬP NHẬT THẤT BẠI"] = "UPDATE FAILED",
        ["CẬP NHẬT TELLELIA"] = "CYROVIO UPDATE",
        ["Đang tải phiên bản mới"] = "Downloading the new version",
        ["Đang cài bản cập nhật"] = "Installing the update",
        ["Launcher sẽ tự khởi động lại sau khi hoàn tất."] = "Launcher will restart automatically when complete.",
        ["ĐANG CHUẨN BỊ..."] = "PREPARING...",
        ["Không thể hoàn tất cập nhật"] = "The update could not be completed",
        ["Bạn vẫn có thể dùng launcher và thử cập nhật lại ở lần mở tiếp theo."] = "You can keep using the launcher and retry the update next time it opens.",
        ["TIẾP TỤC DÙNG LAUNCHER"] = "CONTINUE TO LAUNCHER",
        ["ĐÃ KẾT NỐI"] = "CONNECTED",
        ["DỪNG KẾT NỐI"] = "DISCONNECT VOICE",
        ["ĐANG NGẮT KẾT NỐI..."] = "DISCONNECTING...",
        ["TẮT OVERLAY"] = "STOP OVERLAY",
        ["ĐÃ KẾT NỐI · POSITIONAL ĐANG HOẠT ĐỘNG"] = "CONNECTED · POSITIONAL ACTIVE",
        ["ĐÃ KẾT NỐI · ĐANG CHỜ VỊ TRÍ GAME"] = "CONNECTED · WAITING FOR GAME POSITION",
        ["ĐÃ KẾT NỐI · ĐANG CHỜ VỊ TRÍ GAME (ĐÃ MUTE MIC)"] = "CONNECTED · WAITING FOR GAME POSITION (MIC MUTED)",
        ["LỖI POSITIONAL · ĐÃ TỰ ĐỘNG MUTE MIC"] = "POSITIONAL ERROR · MIC AUTO-MUTED",
        ["MẤT KẾT NỐI VOICE"] = "VOICE DISCONNECTED",
        ["VOICE ĐÃ NGẮT KẾT NỐI"] = "VOICE CONNECTION LOST",
        ["VOICE CHƯA KẾT NỐI"] = "VOICE NOT CONNECTED",
        ["SẴN SÀNG"] = "READY",
        ["CHƯA CÀI MUMBLE"] = "MUMBLE NOT INSTALLED",
        ["ĐANG TẢI MUMBLE TỪ TRANG CHÍNH THỨC"] = "DOWNLOADING MUMBLE FROM THE OFFICIAL SITE",
        ["ĐANG KIỂM TRA FILE VÀ CHỮ KÝ SỐ CỦA MUMBLE"] = "CHECKING THE MUMBLE FILE AND SIGNATURE",
        ["ĐANG CÀI MUMBLE · BẤM \"CÓ\" Ở HỘP THOẠI CỦA WINDOWS"] = "INSTALLING MUMBLE · PRESS \"YES\" IN THE WINDOWS PROMPT",
        ["MUMBLE ĐÃ SẴN SÀNG"] = "MUMBLE IS READY",
        ["ĐÃ CÀI MUMBLE"] = "MUMBLE INSTALLED",
        ["ĐÃ CÀI MUMBLE · NÊN KHỞI ĐỘNG LẠI MÁY SAU KHI CHƠI"] = "MUMBLE INSTALLED · RESTART WINDOWS AFTER PLAYING",
        ["BẠN ĐÃ HỦY CÀI MUMBLE"] = "MUMBLE INSTALLATION CANCELLED",
        ["MUMBLE ĐÃ CÀI NHƯNG WINDOWS CẦN KHỞI ĐỘNG LẠI MÁY"] = "MUMBLE IS INSTALLED BUT WINDOWS NEEDS A RESTART",
        ["WINDOWS ĐANG CHẠY MỘT TRÌNH CÀI ĐẶT KHÁC · CHỜ XONG RỒI THỬ LẠI"] = "ANOTHER INSTALLER IS RUNNING · WAIT FOR IT, THEN TRY AGAIN",
        ["CÀI MUMBLE CHƯA XONG · THỬ LẠI HOẶC CÀI TỪ MUMBLE.INFO"] = "MUMBLE WAS NOT INSTALLED · TRY AGAIN OR INSTALL IT FROM MUMBLE.INFO",
        ["ĐÃ HỦY TẢI MUMBLE"] = "MUMBLE DOWNLOAD CANCELLED",
        ["BẠN ĐÃ TỪ CHỐI QUYỀN QUẢN TRỊ ĐỂ CÀI MUMBLE"] = "ADMINISTRATOR PERMISSION FOR MUMBLE WAS DECLINED",
        ["WINDOWS KHÔNG CHO LƯU HOẶC MỞ BỘ CÀI MUMBLE"] = "WINDOWS COULD NOT SAVE OR OPEN THE MUMBLE INSTALLER",
        ["WINDOWS TỪ CHỐI QUYỀN TẠO BỘ CÀI MUMBLE TẠM THỜI"] = "WINDOWS DENIED CREATING THE TEMPORARY MUMBLE INSTALLER",
        ["KHÔNG XÁC MINH ĐƯỢC CHỮ KÝ SỐ CỦA BỘ CÀI MUMBLE"] = "THE MUMBLE INSTALLER SIGNATURE COULD NOT BE VERIFIED",
        ["WINDOWS KHÔNG KHỞI CHẠY ĐƯỢC BỘ CÀI MUMBLE"] = "WINDOWS COULD NOT START THE MUMBLE INSTALLER",
        ["TẢI MUMBLE QUÁ THỜI GIAN CHỜ · KIỂM TRA MẠNG RỒI THỬ LẠI"] = "MUMBLE DOWNLOAD TIMED OUT · CHECK YOUR CONNECTION AND TRY AGAIN",
        ["KHÔNG TẢI ĐƯỢC MUMBLE TỪ TRANG CHÍNH THỨC · KIỂM TRA MẠNG RỒI THỬ LẠI"] = "COULD NOT DOWNLOAD MUMBLE FROM THE OFFICIAL SITE · CHECK YOUR CONNECTION AND TRY AGAIN",
        ["FILE MUMBLE TẢI VỀ KHÔNG HỢP LỆ VÀ ĐÃ BỊ XÓA"] = "THE DOWNLOADED MUMBLE FILE WAS INVALID AND HAS BEEN DELETED",
        ["CHƯA CÀI MUMBLE · BẤM NÚT ĐỂ LAUNCHER TỰ CÀI"] = "MUMBLE NOT INSTALLED · PRESS THE BUTTON TO INSTALL IT",
        ["Không tìm thấy Mumble; hãy bấm Kết nối Voice để launcher tự cài Mumble"] = "Mumble was not found; press Connect Voice and the launcher installs it",
        ["KẾT NỐI LẠI ĐỂ ÁP DỤNG"] = "RECONNECT TO APPLY",
        ["ĐANG ÁP DỤNG THIẾT BỊ VÀ KẾT NỐI LẠI..."] = "APPLYING DEVICE AND RECONNECTING...",
        ["CẤU HÌNH MUMBLE ĐÃ BỊ THAY ĐỔI · ĐÃ ĐÓNG"] = "MUMBLE SETTINGS CHANGED · CLIENT CLOSED",
        ["MUMBLE ĐÃ ĐÓNG DO CẤU HÌNH VOICE BỊ THAY ĐỔI"] = "MUMBLE CLOSED BECAUSE MANAGED VOICE SETTINGS CHANGED",
        ["Đã sao chép mã team."] = "Team code copied.",
        ["Phiên Steam đã được khôi phục an toàn trên thiết bị này."] = "Your Steam session was restored securely on this device.",
        ["Đang chờ xác minh trong trình duyệt Steam..."] = "Waiting for verification in the Steam browser...",
        ["Đăng nhập thành công. HUD đã liên kết với SteamID của bạn."] = "Sign-in complete. The HUD is linked to your SteamID.",
        ["Đã đăng xuất khỏi TelleLia trên thiết bị này."] = "Signed out of TelleLia on this device.",
        ["F9 - LƯU HUD"] = "F9 - SAVE HUD",
        ["LƯU HUD"] = "SAVE HUD",
        ["Tiếng Việt"] = "Vietnamese",
        ["Wheel: Zoom  •  Giữ chuột trái: Kéo map  •  Chuột phải: Thêm/Xóa điểm  •  Chuột giữa: Ping  •  M/Esc: Đóng"] = "Wheel: Zoom  •  Hold left mouse: Pan  •  Right mouse: Add/Remove point  •  Middle mouse: Ping  •  M/Esc: Close",
        ["MÁU"] = "HEALTH", ["THỂ LỰC"] = "STAMINA", ["ĐÓI"] = "HUNGER", ["KHÁT"] = "THIRST",
        ["TelleLia · Cài Npcap"] = "TelleLia · Install Npcap", ["01  TẢI"] = "01  DOWNLOAD",
        ["03  CÀI"] = "03  INSTALL", ["04  XONG"] = "04  DONE", ["SẴN SÀNG CÀI ĐẶT"] = "READY TO INSTALL",
        ["ĐỂ SAU"] = "LATER", ["TẢI &amp; CÀI NPCAP  →"] = "DOWNLOAD &amp; INSTALL NPCAP  →",
        ["TẢI & CÀI NPCAP  →"] = "DOWNLOAD & INSTALL NPCAP  →", ["NPCAP ĐÃ SẴN SÀNG"] = "NPCAP IS READY",
        ["HỦY"] = "CANCEL", ["ĐANG TẢI TỪ NPCAP.COM"] = "DOWNLOADING FROM NPCAP.COM",
        ["ĐANG XÁC MINH FILE CHÍNH THỨC"] = "VERIFYING OFFICIAL FILE", ["ĐANG CHỜ CỬA SỔ NPCAP"] = "WAITING FOR NPCAP INSTALLER",
        ["ĐANG KIỂM TRA SAU CÀI ĐẶT"] = "CHECKING INSTALLATION", ["ĐANG THIẾT LẬP NPCAP"] = "SETTING UP NPCAP",
        ["ĐANG CÀI…"] = "INSTALLING…", ["THỬ CÀI LẠI  →"] = "TRY INSTALLING AGAIN  →", ["CẦN KHỞI ĐỘNG LẠI WINDOWS"] = "WINDOWS RESTART REQUIRED",
        ["CHƯA CÀI NPCAP"] = "NPCAP NOT INSTALLED", ["CÀI ĐẶT CHƯA THÀNH CÔNG"] = "INSTALLATION FAILED",
        ["ĐANG HỦY TẢI…"] = "CANCELLING DOWNLOAD…",
        ["Không thể khởi chạy bộ cài Npcap. Hãy thử lại."] = "Could not start the Npcap installer. Please try again.",
        ["Cấu hình Mumble bị lỗi; hãy chạy lại bộ cài launcher"] = "Mumble configuration failed; run the launcher installer again",
        ["Đăng nhập Steam để tiếp tục"] = "Sign in with Steam to continue",
        ["Phản hồi máy chủ không hợp lệ"] = "Invalid server response",
        ["Chưa cấu hình địa chỉ server"] = "Server address is not configured",
        ["Steam callback không hợp lệ"] = "Invalid Steam callback",
        ["Steam login state không hợp lệ"] = "Invalid Steam login state",
        ["Tài khoản đang bị ban khỏi NorveVio"] = "This account is banned from NorveVio",
        ["Steam không xác minh được tài khoản"] = "Steam could not verify the account",
        ["Không nhận được mã đăng nhập Steam"] = "Steam sign-in code was not received",
        ["Không thể hoàn tất đăng nhập. Hãy quay lại launcher và thử lại."] = "Sign-in could not be completed. Return to the launcher and try again.",
        ["Máy chủ phản hồi quá chậm khi hoàn tất đăng nhập Steam"] = "The server responded too slowly while completing Steam sign-in",
        ["Quá nhiều kết nối local không hợp lệ khi đăng nhập Steam"] = "Too many invalid local connections during Steam sign-in",
        ["Đăng nhập hoàn tất. Bạn có thể quay lại TelleLia."] = "Sign-in complete. You can return to TelleLia.",
        ["Đăng nhập Steam đã hết thời gian chờ"] = "Steam sign-in timed out",
        ["Mumble URL phải có dạng mumble://host:port/channel"] = "Mumble URL must use mumble://host:port/channel",
        ["Không tìm thấy Mumble; hãy chạy lại bộ cài TelleLia"] = "Mumble was not found; run the TelleLia installer again",
        ["Không tìm thấy Mumble; hãy cài Mumble rồi kết nối voice trước"] = "Mumble was not found; install it before connecting voice",
        ["Micro đã tắt"] = "Microphone muted", ["Micro luôn bật"] = "Microphone always on",
        ["Push to talk đang dùng phím global của TelleLia"] = "Push to talk uses the TelleLia global hotkey",
        ["Không tìm thấy Mumble client"] = "Mumble client not found", ["Đang truyền voice"] = "Transmitting voice",
        ["Đã ngừng truyền voice"] = "Voice transmission stopped", ["Không thể gọi Mumble RPC"] = "Could not call Mumble RPC",
        ["Mumble RPC không phản hồi"] = "Mumble RPC did not respond",
        ["Mumble chưa chạy hoặc không nhận được lệnh điều khiển micro"] = "Mumble is not running or did not accept microphone control",
        ["Cấu hình positional voice/Push to Talk của Mumble chưa đúng. Hãy đóng Mumble rồi chạy lại bộ cài TelleLia"] = "Mumble positional voice/Push to Talk is misconfigured. Close Mumble and run the TelleLia installer again",
        ["Exile Voice đang bật và xung đột với NorveVio positional voice. Hãy đóng Mumble rồi chạy lại bộ cài TelleLia"] = "Exile Voice conflicts with NorveVio positional voice. Close Mumble and run the TelleLia installer again",
        ["Plugin Mumble Link đang tắt. Hãy đóng Mumble rồi chạy lại bộ cài TelleLia"] = "The Mumble Link plugin is disabled. Close Mumble and run the TelleLia installer again",
        ["Mumble đang chạy và không thể đóng an toàn. Hãy chọn Quit Mumble ở khay hệ thống rồi bấm Kết nối Voice lại."] = "Mumble is running and could not be closed safely. Choose Quit Mumble from the system tray, then select Join Voice again.",
        ["Không thể đóng Mumble để tạo lại phiên Voice sạch"] = "Could not close Mumble to create a clean Voice session",
        ["Mumble đã đóng ngoài dự kiến trước khi kết nối Voice hoàn tất"] = "Mumble closed unexpectedly before Voice finished connecting",
        ["Mumble đã mở nhưng RPC chưa sẵn sàng"] = "Mumble opened but RPC is not ready",
        ["Mumble chưa kết nối được Voice server"] = "Mumble could not connect to the Voice server",
        ["Mumble không duy trì được kết nối tới Voice server; hãy kiểm tra mạng hoặc Anti-DDoS"] = "Mumble could not maintain a Voice server connection; check the network or Anti-DDoS filter",
        ["Không phân giải được địa chỉ IPv4 của Voice server"] = "Could not resolve the Voice server IPv4 address",
        ["không rõ lỗi"] = "unknown error",
        ["ĐANG KIỂM TRA FILE VÀ CHỮ KÝ SỐ…"] = "CHECKING FILE AND DIGITAL SIGNATURE…",
        ["File Npcap tải xuống không hợp lệ và đã bị xóa."] = "The downloaded Npcap file was invalid and has been deleted.",
        ["HOÀN TẤT CÀI ĐẶT TRONG CỬA SỔ NPCAP…"] = "COMPLETE INSTALLATION IN THE NPCAP WINDOW…",
        ["ĐANG KIỂM TRA NPCAP…"] = "CHECKING NPCAP…",
        ["Npcap đã sẵn sàng. Đang tiếp tục mở map…"] = "Npcap is ready. Continuing to open the map…",
        ["Bạn đã hủy cài đặt Npcap."] = "You cancelled Npcap installation.",
        ["Npcap đã cài nhưng Windows cần khởi động lại máy."] = "Npcap is installed, but Windows must be restarted.",
        ["Windows đang chạy một trình cài đặt khác. Hoàn tất nó rồi thử lại."] = "Windows is running another installer. Finish it and try again.",
        ["Phiên bản Windows này không được Npcap hỗ trợ."] = "This Windows version is not supported by Npcap.",
        ["Npcap chưa hoạt động. Hãy thử cài lại hoặc khởi động lại máy."] = "Npcap is not running. Reinstall it or restart Windows.",
        ["Đã hủy tải Npcap."] = "Npcap download cancelled.",
        ["Tải Npcap quá thời gian chờ. Kiểm tra mạng rồi thử lại."] = "Npcap download timed out. Check your connection and try again.",
        ["Bạn đã từ chối quyền quản trị để cài Npcap."] = "Administrator permission for Npcap installation was declined.",
        ["Không tải được Npcap từ trang chính thức. Kiểm tra mạng rồi thử lại."] = "Could not download Npcap from the official site. Check your connection and try again.",
        ["Windows không cho phép lưu hoặc mở bộ cài Npcap."] = "Windows did not allow the Npcap installer to be saved or opened.",
        ["Windows từ chối quyền tạo bộ cài Npcap tạm thời."] = "Windows denied permission to create the temporary Npcap installer.",
        ["Không xác minh được chữ ký số của bộ cài Npcap."] = "Could not verify the Npcap installer's digital signature.",
        ["Windows không khởi chạy được bộ cài Npcap."] = "Windows could not start the Npcap installer.",
        ["ĐANG TẢI NPCAP 1.88 TỪ TRANG CHÍNH THỨC…"] = "DOWNLOADING NPCAP 1.88 FROM THE OFFICIAL SITE…",
        ["ANTICHEAT · ĐÃ CHẶN HUD KHÁC ĐANG CHẠY"] = "ANTICHEAT · ANOTHER HUD IS BLOCKED",
        ["ĐANG CHỜ BẠN VÀO SERVER CYROVIO · VOICE SẼ TỰ KẾT NỐI"] = "WAITING FOR YOU ON THE CYROVIO SERVER · VOICE WILL CONNECT AUTOMATICALLY",
        ["VOICE CHƯA ĐƯỢC CẤU HÌNH TRÊN MÁY CHỦ"] = "VOICE IS NOT CONFIGURED ON THE SERVER",
        ["ĐANG KẾT NỐI VOICE..."] = "CONNECTING VOICE...",
        ["ĐANG XÁC MINH LAUNCHER · VOICE SẼ THỬ LẠI"] = "VERIFYING THE LAUNCHER · VOICE WILL RETRY",
        ["ĐÃ NGẮT VOICE VÌ BẠN KHÔNG CÒN Ở TRONG SERVER CYROVIO"] = "VOICE DISCONNECTED BECAUSE YOU LEFT THE CYROVIO SERVER"
    };

    /// <summary>
    /// These pairs are used only when the exact lookup fails and English is requested. Each
    /// Vietnamese fragment is replaced ordinally and case-sensitively wherever it occurs, and the
    /// pairs are applied in array order. Reordering can change results if one fragment contains
    /// another. Several fragments include a trailing space, so "Đã hủy" becomes "Completed: hủy",
    /// while a capitalized "Không hợp lệ" is not matched by the lower-case pair.
    /// </summary>
    private static readonly (string Vietnamese, string English)[] Phrases =
    {
        ("Không thể ", "Could not "), ("Không tìm thấy ", "Could not find "), ("Hãy ", "Please "),
        ("Đang ", "In progress: "), ("Đã ", "Completed: "), ("máy chủ", "server"), ("trình duyệt", "browser"),
        ("tài khoản", "account"), ("không hợp lệ", "is invalid"), ("không phản hồi", "did not respond")
    };
}
