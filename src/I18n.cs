/*
 * Serves the launcher's interface text in English and Simplified Chinese, keyed by short
 * identifiers, and returns the string for a chosen language, optionally filled with arguments. All
 * state is a single read-only table of catalogs, built once when the type is first used. Before
 * any member runs, the static constructor checks that every catalog has exactly the English key
 * set, so a catalog missing a key stops type initialization instead of failing later. T resolves
 * the language through Languages.Get, picks a catalog with English as the fallback, looks up the
 * key and formats it. LanguageDescription maps a language identifier to a description key and then
 * calls T.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MetalLauncher;

/// <summary>
/// Launcher-owned catalogs for future languages. English is always the fallback;
/// the pack presets remain the source of truth for actual game-client languages.
/// </summary>
public static class I18n
{
    /// <summary>
    /// Outer lookup ignores case, so "EN-us" and "en-US" both find the English catalog, but the
    /// inner dictionaries use the default comparer, so key lookup is case-sensitive. Values may
    /// carry composite-format placeholders such as {0} or {1}, filled by T from its arguments by
    /// position. A translation may use them in a different order: the Chinese "update_disk_space"
    /// mentions {2} before {0}, and the numbering still binds each slot to the same argument. The
    /// constructor check compares keys only, not placeholders. "dialog_filter" holds
    /// description|pattern pairs separated by pipes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Catalogs =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["en-US"] = new Dictionary<string, string>
            {
                ["window_title"] = "Project Metal Launcher",
                ["private_server_launcher"] = "PRIVATE SERVER LAUNCHER",
                ["showcase_caption"] = "RANDOM PROFILE",
                ["showcase_reroll"] = "Roll another look",
                ["discord_tooltip"] = "Join the Project Metal Discord",
                ["wiki_tooltip"] = "Open the Wiki — weapons, sets and the Builder",
                ["site_tooltip"] = "Open the Project Metal website",
                ["hero_title"] = "Your gateway to the battlefield.",
                ["hero_description"] = "Choose your language and enter the game. The launcher monitors the server and handles the rest.",
                ["feature_language"] = "Language reliably applied",
                ["feature_server"] = "Server monitored automatically",
                ["feature_login"] = "Sign in inside the game",
                ["server_status"] = "SERVER STATUS",
                ["access_center"] = "ACCESS CENTER",
                ["ready_to_play"] = "Ready to play?",
                ["server"] = "SERVER",
                ["test"] = "TEST",
                ["game_language"] = "GAME LANGUAGE",
                ["local_checking"] = "Checking local files…",
                ["no_download"] = "NO DOWNLOAD",
                ["play_now"] = "PLAY NOW",
                ["preparing"] = "PREPARING…",
                ["login_hint"] = "Sign-in happens inside the game. New accounts are created here, via Discord.",
                ["client"] = "CLIENT",
                ["change"] = "CHANGE…",
                ["checking"] = "Checking…",
                ["server_online"] = "Server online",
                ["server_offline"] = "Server offline",
                ["language_desc_en"] = "International original",
                ["language_desc_zh"] = "Simplified Chinese",
                ["language_desc_adm"] = "Multiple windows · game in English",
                ["admin_will_prepare"] = "Open as many windows as you want — each one is prepared on the spot.",
                ["admin_ready"] = "{0} ADM window(s) ready · you can open more.",
                ["admin_preparing"] = "Preparing the extra window ({0})…",
                ["admin_all_open"] = "Reached the limit of {0} ADM windows.",
                ["admin_unsupported"] = "This client build does not accept extra windows (UDP port not found).",
                ["admin_build_failed"] = "Could not prepare the extra window: {0}",
                ["admin_keep_language"] = "Another window is already open — keeping the current language files.",
                ["client_not_configured"] = "Client not configured",
                ["client_tooltip_missing"] = "Select the game executable.",
                ["language_client_missing"] = "Select the game executable to validate the language.",
                ["language_installed"] = "{0} package installed and ready.",
                ["language_bootstrap"] = "The {0} package will be preserved and prepared on first use.",
                ["language_missing"] = "Missing package: {0}",
                ["local_files_ready"] = "Local files ready · no download",
                ["client_updated"] = "Client up to date",
                ["update_not_configured"] = "Update server is not configured yet",
                ["update_contacting"] = "Connecting to the VPS…",
                ["update_verifying"] = "Verifying integrity: {0}",
                ["update_available"] = "Update {0} available · {1} file(s) · {2}",
                ["update_up_to_date"] = "Game up to date · version {0}",
                ["update_failed"] = "Update check failed: {0}",
                ["update_and_play"] = "UPDATE AND PLAY",
                ["updating"] = "UPDATING…",
                ["download_progress"] = "Downloading {0} · {1}%",
                ["applying_update"] = "Applying update… {0}/{1}",
                ["update_complete"] = "Update {0} installed and verified.",
                ["update_apply_failed"] = "The update could not be installed: {0}",
                ["update_disk_space"] = "Not enough disk space: the update needs {0} GB free on {2} and only {1} GB are available. The update builds the whole new file before swapping it in, so it needs room even when the download is small. Free up space and update again. Game folder: {3}",
                ["update_antivirus"] = "Your antivirus removed '{0}' right after download (quarantine). Add the game folder to your antivirus exclusions and update again. Folder: {1}",
                ["running_from_archive"] = "The launcher is running from inside the compressed archive (Windows temporary folder). Extract the 'Project Metal Launcher' folder to a permanent location — such as your Desktop — and run it from there. From here, the game would download into a folder Windows deletes on its own.",
                ["launcher_update_found"] = "New launcher version ({0}) — updating…",
                ["launcher_update_failed"] = "Launcher self-update failed: {0}",
                ["launcher_update_restart"] = "Launcher updated — restarting…",
                ["launcher_update_restart_failed"] = "The launcher was updated, but Windows would not reopen it. Close this window and start '{0}' again from the launcher folder.",
                ["vps_channel"] = "VPS · {0}",
                ["language_pending"] = "{0} will be applied when the game starts.",
                ["client_selected"] = "Client selected and validated.",
                ["game_started"] = "Game started in {0}. Have fun! The launcher stays in the background and closes itself when you leave the game.",
                ["launch_default_error"] = "The game could not be started.",
                ["dialog_title"] = "Select the Project Metal client",
                ["dialog_filter"] = "Game client (d_mas*.exe)|d_mas*.exe|Executable (*.exe)|*.exe",
                ["copy_originals"] = "Creating a local copy of the original files…",
                ["copy_language"] = "Copying local {0} package… {1}/{2}",
                ["language_ready"] = "{0} language ready",
                ["english_master_missing"] = "The English master is missing and mas_en.cvf has already been changed; restore {0}.",
                ["original_missing"] = "Original file missing: {0}",
                ["chinese_master_missing"] = "The Chinese master is missing after a language change; restore {0}.",
                ["package_not_installed"] = "The {0} package is not installed (missing {1}).",
                ["close_game_error"] = "The language could not be changed. Close the game and try again. {0}",
                ["permission_error"] = "Permission denied while updating the client files: {0}",
                ["prepare_error"] = "Could not prepare the language: {0}",
                ["client_not_found"] = "Client not found: '{0}'",
                ["client_not_selected"] = "No game client installed. Use the {0} button to select d_mas_noac.exe.",
                ["host_required"] = "Enter the server address.",
                ["starting_game"] = "Starting the game…",
                ["game_already_running"] = "The game is already running. Close the existing instances and try again.",
                ["game_exited_early"] = "The client exited before opening a window (code {0}).",
                ["game_window_timeout"] = "The client did not finish graphics initialization in time. The stuck process from this attempt was closed.",
                ["launch_failed"] = "Could not start the client: {0}",
                ["launch_antivirus"] = "Your antivirus blocked '{0}' from starting (the file is quarantined). Use the button below to allow the game folder and try again. Folder: {1}",
                ["antivirus_fix"] = "ALLOW IN ANTIVIRUS",
                ["antivirus_allow_working"] = "Asking for administrator permission to allow the folder…",
                ["antivirus_allowed"] = "Folder allowed in Windows Defender. Click PLAY NOW again.",
                ["antivirus_allow_cancelled"] = "Administrator permission was denied — the folder is still blocked.",
                ["antivirus_allow_manual"] = "Your antivirus refused the automatic exclusion. Add this folder to its exclusions by hand: {0}",
                ["antivirus_allow_failed"] = "Could not allow the folder ({0}). Add the game folder to your antivirus exclusions by hand.",
                ["diagnostic_button"] = "COLLECT DIAGNOSTICS",
                ["diagnostic_tooltip"] = "Save a diagnostics package to your Desktop, to attach on Discord. Nothing is sent automatically.",
                ["diagnostic_title"] = "Collect diagnostics",
                ["diagnostic_explain"] = "The launcher saves a .zip on your Desktop with the crash files from the game folder (crash dumps, exception.log, deathnote.log) plus a short report naming the launcher version, the installed game version and the checksum of the game executable.",
                ["diagnostic_privacy"] = "Nothing is sent anywhere. The file stays on your Desktop until you attach it on Discord yourself. Your originals are copied, never moved.",
                ["diagnostic_gp2_note"] = "The package usually has no gp2_diag.log — current builds do not write that file. That is normal, not a problem.",
                ["diagnostic_account_label"] = "ACCOUNT NAME (OPTIONAL)",
                ["diagnostic_account_hint"] = "Only filled in if you type it. Leave it empty and nothing about your account goes in.",
                ["diagnostic_cancel"] = "CANCEL",
                ["diagnostic_confirm"] = "SAVE TO DESKTOP",
                ["diagnostic_working"] = "Collecting the diagnostics package…",
                ["diagnostic_done"] = "Saved on your Desktop: {0} ({1} file(s) from the game folder). Attach it on Discord — nothing was sent automatically.",
                ["diagnostic_done_empty"] = "Saved on your Desktop: {0}. The game folder had no crash files, so it only carries the launcher report (versions and checksum). Attach it on Discord — nothing was sent automatically.",
                ["diagnostic_failed"] = "Could not save the diagnostics package: {0}",
                ["create_account"] = "CREATE ACCOUNT",
                ["register_title"] = "Create account",
                ["register_eyebrow"] = "NEW ACCOUNT",
                ["register_headline"] = "Verify your Discord",
                ["register_subhead"] = "Accounts are only granted to members of the Project Metal Discord server.",
                ["register_subhead_role"] = "Accounts are only granted to members of the Project Metal Discord server who have the required role.",
                ["register_verify"] = "VERIFY WITH DISCORD",
                ["register_step_pending"] = "Not verified yet",
                ["register_step_waiting"] = "Waiting for you to authorize in the browser…",
                ["register_step_ok"] = "Verified as {0}",
                ["register_step_denied"] = "Not eligible",
                ["register_invite"] = "Not in the Discord yet? Join at {0}",
                ["register_login_label"] = "ACCOUNT NAME",
                ["register_password_label"] = "PASSWORD",
                ["register_repeat_label"] = "REPEAT PASSWORD",
                ["register_create"] = "CREATE ACCOUNT",
                ["register_opening_browser"] = "Opening Discord in your browser…",
                ["register_choose_credentials"] = "Choose the account name and password you will use in the game.",
                ["register_creating"] = "Creating the account…",
                ["register_done"] = "Account '{0}' created. Use it on the game's login screen.",
                ["register_unavailable"] = "Account creation from the launcher is not available right now.",
                ["register_closed"] = "Account creation is currently closed.",
                ["register_expired"] = "The request expired. Click verify again.",
                ["register_login_size"] = "The account name must be {0} to {1} characters long.",
                ["register_login_charset"] = "The account name only accepts plain letters and numbers.",
                ["register_password_size"] = "The password needs at least {0} characters.",
                ["register_password_mismatch"] = "The two passwords do not match.",
                ["register_network_error"] = "Connection failed: {0}",
                ["register_browser_failed"] = "Could not open the browser: {0}",
            },
            ["zh-CN"] = new Dictionary<string, string>
            {
                ["window_title"] = "Project Metal 启动器",
                ["private_server_launcher"] = "私人服务器启动器",
                ["showcase_caption"] = "随机形象",
                ["showcase_reroll"] = "换一个造型",
                ["discord_tooltip"] = "加入 Project Metal 的 Discord",
                ["wiki_tooltip"] = "打开百科 — 武器、套装与搭配器",
                ["site_tooltip"] = "打开 Project Metal 官网",
                ["hero_title"] = "通往战场的入口。",
                ["hero_description"] = "选择语言并进入游戏。启动器会监控服务器并完成其余工作。",
                ["feature_language"] = "可靠应用游戏语言",
                ["feature_server"] = "自动监控服务器",
                ["feature_login"] = "在游戏内登录",
                ["server_status"] = "服务器状态",
                ["access_center"] = "访问中心",
                ["ready_to_play"] = "准备好了吗？",
                ["server"] = "服务器",
                ["test"] = "测试",
                ["game_language"] = "游戏语言",
                ["local_checking"] = "正在检查本地文件…",
                ["no_download"] = "无需下载",
                ["play_now"] = "开始游戏",
                ["preparing"] = "正在准备…",
                ["login_hint"] = "登录在游戏内完成。新账号在这里通过 Discord 创建。",
                ["client"] = "客户端",
                ["change"] = "更改…",
                ["checking"] = "正在检查…",
                ["server_online"] = "服务器在线",
                ["server_offline"] = "服务器离线",
                ["language_desc_en"] = "国际原版",
                ["language_desc_zh"] = "简体中文",
                ["language_desc_adm"] = "多开窗口 · 游戏为英文",
                ["admin_will_prepare"] = "想开几个窗口都可以 — 每个窗口都会即时准备。",
                ["admin_ready"] = "已准备 {0} 个 ADM 窗口 · 还可以继续打开。",
                ["admin_preparing"] = "正在准备额外窗口（{0}）…",
                ["admin_all_open"] = "已达到 {0} 个 ADM 窗口的上限。",
                ["admin_unsupported"] = "此客户端版本不支持额外窗口（未找到 UDP 端口）。",
                ["admin_build_failed"] = "无法准备额外窗口：{0}",
                ["admin_keep_language"] = "已有窗口在运行 — 保持当前的语言文件。",
                ["client_not_configured"] = "尚未配置客户端",
                ["client_tooltip_missing"] = "请选择游戏可执行文件。",
                ["language_client_missing"] = "请选择游戏可执行文件以验证语言包。",
                ["language_installed"] = "{0}语言包已安装并可用。",
                ["language_bootstrap"] = "首次使用时将保留并准备{0}语言包。",
                ["language_missing"] = "缺少语言包：{0}",
                ["local_files_ready"] = "本地文件已就绪 · 无需下载",
                ["client_updated"] = "客户端已是最新版本",
                ["update_not_configured"] = "尚未配置更新服务器",
                ["update_contacting"] = "正在连接 VPS…",
                ["update_verifying"] = "正在验证完整性：{0}",
                ["update_available"] = "更新 {0} 可用 · {1} 个文件 · {2}",
                ["update_up_to_date"] = "游戏已是最新版本 · {0}",
                ["update_failed"] = "检查更新失败：{0}",
                ["update_and_play"] = "更新并开始游戏",
                ["updating"] = "正在更新…",
                ["download_progress"] = "正在下载 {0} · {1}%",
                ["applying_update"] = "正在应用更新… {0}/{1}",
                ["update_complete"] = "更新 {0} 已安装并验证。",
                ["update_apply_failed"] = "无法安装更新：{0}",
                ["update_disk_space"] = "磁盘空间不足：本次更新需要 {2} 上有 {0} GB 可用空间，目前只有 {1} GB。更新会先完整生成新文件再替换，因此即使下载量很小也需要空间。请清理磁盘后重新更新。游戏文件夹：{3}",
                ["update_antivirus"] = "杀毒软件在下载完成后删除了“{0}”（隔离）。请将游戏文件夹加入杀毒软件排除项后重新更新。文件夹：{1}",
                ["running_from_archive"] = "启动器正在压缩包内部（Windows 临时文件夹）运行。请先将“Project Metal Launcher”文件夹解压到固定位置（例如桌面），再从那里运行启动器。若在此处运行，游戏会被下载到 Windows 会自动删除的文件夹中。",
                ["launcher_update_found"] = "发现新版启动器（{0}）— 正在更新…",
                ["launcher_update_failed"] = "启动器更新失败：{0}",
                ["launcher_update_restart"] = "启动器已更新 — 正在重启…",
                ["launcher_update_restart_failed"] = "启动器已更新，但 Windows 无法自动重新打开。请关闭此窗口，然后在启动器文件夹中重新运行“{0}”。",
                ["vps_channel"] = "VPS · {0}",
                ["language_pending"] = "启动游戏时将应用{0}。",
                ["client_selected"] = "客户端已选择并验证。",
                ["game_started"] = "游戏已使用{0}启动。祝您游戏愉快！启动器将在后台运行，退出游戏后会自动关闭。",
                ["launch_default_error"] = "无法启动游戏。",
                ["dialog_title"] = "选择 Project Metal 客户端",
                ["dialog_filter"] = "游戏客户端 (d_mas*.exe)|d_mas*.exe|可执行文件 (*.exe)|*.exe",
                ["copy_originals"] = "正在创建原始文件的本地副本…",
                ["copy_language"] = "正在复制本地{0}语言包… {1}/{2}",
                ["language_ready"] = "{0}语言已就绪",
                ["english_master_missing"] = "英语主文件缺失且 mas_en.cvf 已被修改；请恢复 {0}。",
                ["original_missing"] = "缺少原始文件：{0}",
                ["chinese_master_missing"] = "切换语言后中文主文件缺失；请恢复 {0}。",
                ["package_not_installed"] = "尚未安装{0}语言包（缺少 {1}）。",
                ["close_game_error"] = "无法切换语言。请关闭游戏后重试。{0}",
                ["permission_error"] = "没有权限更新客户端文件：{0}",
                ["prepare_error"] = "准备语言时失败：{0}",
                ["client_not_found"] = "未找到客户端：'{0}'",
                ["client_not_selected"] = "尚未安装游戏客户端。请使用 {0} 按钮选择 d_mas_noac.exe。",
                ["host_required"] = "请输入服务器地址。",
                ["starting_game"] = "正在启动游戏…",
                ["game_already_running"] = "游戏已在运行。请关闭现有进程后重试。",
                ["game_exited_early"] = "客户端在打开窗口前已退出（代码 {0}）。",
                ["game_window_timeout"] = "客户端已启动但未打开窗口。本次启动中卡住的进程已关闭。",
                ["launch_failed"] = "无法启动客户端：{0}",
                ["launch_antivirus"] = "杀毒软件阻止了“{0}”的启动（文件已被隔离）。请用下面的按钮放行游戏文件夹后重试。文件夹：{1}",
                ["antivirus_fix"] = "在杀毒软件中放行",
                ["antivirus_allow_working"] = "正在请求管理员权限以放行文件夹…",
                ["antivirus_allowed"] = "文件夹已在 Windows Defender 中放行。请再次点击“开始游戏”。",
                ["antivirus_allow_cancelled"] = "管理员权限被拒绝 — 文件夹仍处于拦截状态。",
                ["antivirus_allow_manual"] = "你的杀毒软件不接受自动放行。请手动把这个文件夹加入它的排除项：{0}",
                ["antivirus_allow_failed"] = "无法放行文件夹（{0}）。请手动将游戏文件夹加入杀毒软件排除项。",
                ["diagnostic_button"] = "收集诊断信息",
                ["diagnostic_tooltip"] = "在桌面生成诊断压缩包，供你在 Discord 上传。不会自动上传任何内容。",
                ["diagnostic_title"] = "收集诊断信息",
                ["diagnostic_explain"] = "启动器会在你的桌面上保存一个 .zip，里面是游戏目录中的崩溃文件（崩溃转储、exception.log、deathnote.log），以及一份简短报告，记录启动器版本、已安装的游戏版本和游戏主程序的校验值。",
                ["diagnostic_privacy"] = "不会上传到任何地方。文件会一直留在桌面，直到你自己把它发到 Discord。原始文件只会被复制，绝不会被移动。",
                ["diagnostic_gp2_note"] = "压缩包里通常没有 gp2_diag.log —— 当前版本的客户端不会写这个文件。这是正常的，不是故障。",
                ["diagnostic_account_label"] = "账号名（可选）",
                ["diagnostic_account_hint"] = "只有你自己填写才会写入。留空则不会包含任何账号信息。",
                ["diagnostic_cancel"] = "取消",
                ["diagnostic_confirm"] = "保存到桌面",
                ["diagnostic_working"] = "正在收集诊断信息…",
                ["diagnostic_done"] = "已保存到桌面：{0}（来自游戏目录的 {1} 个文件）。请在 Discord 上传该文件 —— 没有任何内容被自动上传。",
                ["diagnostic_done_empty"] = "已保存到桌面：{0}。游戏目录中没有崩溃文件，因此只包含启动器报告（版本与校验值）。请在 Discord 上传该文件 —— 没有任何内容被自动上传。",
                ["diagnostic_failed"] = "无法保存诊断压缩包：{0}",
                ["create_account"] = "创建账号",
                ["register_title"] = "创建账号",
                ["register_eyebrow"] = "新账号",
                ["register_headline"] = "验证你的 Discord",
                ["register_subhead"] = "只有加入 Project Metal 的 Discord 服务器的人才能创建账号。",
                ["register_subhead_role"] = "只有加入 Project Metal 的 Discord 服务器并拥有所需身份组的人才能创建账号。",
                ["register_verify"] = "用 DISCORD 验证",
                ["register_step_pending"] = "尚未验证",
                ["register_step_waiting"] = "等待你在浏览器中授权…",
                ["register_step_ok"] = "已验证为 {0}",
                ["register_step_denied"] = "不符合条件",
                ["register_invite"] = "还没加入 Discord？请前往 {0}",
                ["register_login_label"] = "账号名",
                ["register_password_label"] = "密码",
                ["register_repeat_label"] = "再输入一次密码",
                ["register_create"] = "创建账号",
                ["register_opening_browser"] = "正在浏览器中打开 Discord…",
                ["register_choose_credentials"] = "请设置你在游戏中使用的账号名和密码。",
                ["register_creating"] = "正在创建账号…",
                ["register_done"] = "账号 '{0}' 已创建。请在游戏登录界面使用它。",
                ["register_unavailable"] = "目前无法通过启动器创建账号。",
                ["register_closed"] = "账号创建目前已关闭。",
                ["register_expired"] = "请求已过期。请再次点击验证。",
                ["register_login_size"] = "账号名长度需为 {0} 到 {1} 个字符。",
                ["register_login_charset"] = "账号名只能使用英文字母和数字。",
                ["register_password_size"] = "密码至少需要 {0} 个字符。",
                ["register_password_mismatch"] = "两次输入的密码不一致。",
                ["register_network_error"] = "连接失败：{0}",
                ["register_browser_failed"] = "无法打开浏览器：{0}",
            }
        };

    /// <summary>
    /// Runs once, before the first access to any static member of I18n, including a call to a
    /// method with an empty body such as ValidateCatalogs. Because the class declares this
    /// constructor explicitly, the check happens at that first touch rather than at an unspecified
    /// earlier time. Any catalog whose key set differs from English stops initialization, so a
    /// translation added without every English key cannot reach the interface.
    /// </summary>
    static I18n()
    {
        // English keys are sorted into an array to serve as the reference list. Sorting both sides
        // with the same default string comparer lets a plain element-by-element comparison decide
        // set equality, because dictionary keys are already unique. The sort order does not matter
        // as long as both sides use it.
        var expected = Catalogs["en-US"].Keys.Order().ToArray();
        // The English catalog is visited as well and matches itself trivially. Each entry is
        // deconstructed into its language tag, used only in the error message, and its dictionary.
        foreach (var (language, catalog) in Catalogs)
        {
            // Sorted the same way as the reference array, so two catalogs with the same keys
            // produce identical arrays whatever their insertion order.
            var actual = catalog.Keys.Order().ToArray();
            // Fails on a missing key, an extra key, or a key that differs only in case. For
            // example, a Chinese catalog lacking "register_expired" yields an array one element
            // shorter than English, and SequenceEqual returns false. An extra "Window_Title"
            // beside "window_title" also fails, because the inner dictionaries treat those as two
            // separate keys.
            if (!expected.SequenceEqual(actual))
            {
                // An exception thrown from a static constructor reaches callers wrapped in a
                // TypeInitializationException. The type then stays unusable for the rest of the
                // process, so every later call to T, LanguageDescription or ValidateCatalogs
                // throws again. The message ends with the tag of the offending catalog.
                throw new InvalidOperationException(
                    "Catálogo de tradução incompleto: " + language);
            }
        }
    }

    /// <summary>
    /// Returns the text for key in the interface language resolved from languageValue. It falls
    /// back to the English catalog when the resolved Id has no catalog of its own. Arguments are
    /// inserted only when at least one is passed. For example, T(lang, "admin_ready", 3) resolving
    /// to English gives "3 ADM window(s) ready · you can open more.", while T(lang, "admin_ready")
    /// returns the template with "{0}" left in place. A template that refers to more slots than the
    /// arguments supplied makes string.Format throw a FormatException. "update_disk_space", for
    /// instance, needs four arguments.
    /// </summary>
    public static string T(string? languageValue, string key, params object[] arguments)
    {
        // Only the Id of whatever Languages.Get returns is used. It selects the catalog, so the
        // raw languageValue never reaches the dictionary directly.
        var ui = Languages.Get(languageValue).Id;
        // Any Id other than "en-US" or "zh-CN", compared without regard to case, falls back to
        // English, so an unrecognised language still shows readable text rather than failing.
        var catalog = Catalogs.TryGetValue(ui, out var translated) ? translated : Catalogs["en-US"];
        // Key lookup is case-sensitive. The constructor has made every catalog share the English
        // key set, so a key missing from the chosen catalog is missing from English too. The
        // English indexer then throws a KeyNotFoundException rather than returning a default. The
        // English fallback here therefore produces a result only for keys that exist in every
        // catalog.
        var text = catalog.TryGetValue(key, out var value) ? value : Catalogs["en-US"][key];
        // Formatting uses the current culture, so numeric arguments follow the user's regional
        // settings. For example, a double of 1.5 passed to "update_disk_space" prints as "1,5"
        // under a culture whose decimal separator is a comma. Skipping string.Format when no
        // arguments are given keeps any braces in the template as they are, instead of treating
        // them as format items.
        return arguments.Length > 0
            ? string.Format(CultureInfo.CurrentCulture, text, arguments)
            : text;
    }

    /// <summary>
    /// Picks one of three description keys for describedLanguage and renders it in the interface
    /// language uiLanguage through T, so catalog selection and fallback are the same as elsewhere.
    /// The switch compares strings exactly and case-sensitively: "en-US" and "adm" get their own
    /// descriptions, and every other value falls to the Simplified Chinese description. For
    /// example, "EN-US" or an empty string would be described as Simplified Chinese, even though
    /// catalog lookup in T ignores case.
    /// </summary>
    public static string LanguageDescription(string? uiLanguage, string describedLanguage) =>
        T(uiLanguage, describedLanguage switch
        {
            "en-US" => "language_desc_en",
            "adm" => "language_desc_adm",
            _ => "language_desc_zh"
        });

    /// <summary>Startup guard: a partial catalog is a programming error.</summary>
    public static void ValidateCatalogs()
    {
        // The static constructor performs the validation exactly once.
    }
}
