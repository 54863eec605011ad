using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MivaFen.Core
{
    // 启动器本体配置（用户数据）。独立于游戏安装目录；启动器更新不会覆盖。
    internal static class LauncherConfigStore
    {
        /// <summary>启动器本体数据目录，与游戏安装目录分离（启动器更新不会覆盖）。</summary>
        public static readonly string LauncherDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelromexGamesLauncher");

        /// <summary>
        /// Defaults that Load applies before reading the file; any stored value that passes its
        /// check overrides them.
        /// </summary>
        public const string DefaultCdnBaseUrl = "https://dl.game-portal.example";
        public const string DefaultHost = "203.0.113.10";
        internal const string PreviousOfficialHost = "203.0.113.20";
        public const int DefaultGamePort = 4010;
        public const int DefaultListPort = 8001;
        public const string DefaultWebsiteUrl = "https://www.game-portal.example";

        /// <summary>将已存的旧门户地址迁移到默认门户地址。</summary>
        public static string MigrateWebsiteUrl(string url)
        {
            if (string.Equals(url.TrimEnd('/'),
                    "https://old-portal.example", StringComparison.OrdinalIgnoreCase))
                return DefaultWebsiteUrl;
            return url;
        }

        /// <summary>
        /// Only replaces the exact historical official tuple. Other hosts, including LAN presets and
        /// servers deliberately configured for 127.0.0.1, retain their entered endpoint.
        /// </summary>
        internal static bool MigrateOfficialEndpoint(LauncherConfig cfg)
        {
            // All three values must match; the previous host with game port 4011, for example, is
            // left untouched and false is returned, so Load does not re-save for it.
            if (cfg.ServerHost != PreviousOfficialHost
                || cfg.GamePort != DefaultGamePort
                || cfg.ListPort != DefaultListPort)
                return false;
            cfg.ServerHost = DefaultHost;
            return true;
        }

        /// <summary>
        /// Same file name in both places: Load falls back to it under rootDir, and Save writes a
        /// copy of it under the game install folder.
        /// </summary>
        public static string ConfigPath(string rootDir)
        {
            return Path.Combine(rootDir, "lan_client.json");
        }

        public static LauncherConfig Load(string rootDir)
        {
            // The endpoint defaults are set before reading so that a missing, empty or corrupt
            // file still yields a usable host and port pair.
            var cfg = new LauncherConfig();
            cfg.ServerHost = DefaultHost;
            cfg.GamePort = DefaultGamePort;
            cfg.ListPort = DefaultListPort;

            // 主数据位置：LocalAppData\SelromexGamesLauncher（启动器更新不覆盖但可手工读写）
            string mainPath = Path.Combine(LauncherDataDir, "launcher_config.json");
            // The per-user file wins whenever it exists; otherwise the copy in rootDir is read, if
            // there is one.
            string configPath = File.Exists(mainPath) ? mainPath : ConfigPath(rootDir);
            // Remembered before reading so that, after a successful fallback read, Load can write
            // the per-user file once and later runs take the main path.
            bool freshMain = !File.Exists(mainPath);
            // Any exception while reading or parsing stops the remaining fields, but keeps the
            // ones already assigned on top of the defaults.
            try
            {
                if (File.Exists(configPath))
                {
                    string json = File.ReadAllText(configPath, Encoding.UTF8);
                    var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                    // Every value is re-parsed from ToString(), so both 4010 and "4010" are
                    // accepted, and the serializer's "True" and "False" pass bool.TryParse.
                    var doc = ser.Deserialize<Dictionary<string, object>>(json);
                    if (doc != null)
                    {
                        object v;
                        if (doc.TryGetValue("game_install_dir", out v) && v != null)
                            cfg.GameInstallDir = v.ToString();
                        if (doc.TryGetValue("cdn_base_url", out v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                            cfg.CdnBaseUrl = v.ToString().Trim();
                        int spd;
                        // Zero is accepted here; only negative or non-numeric values leave the
                        // current setting unchanged.
                        if (doc.TryGetValue("download_speed_limit_mbps", out v) && v != null &&
                            int.TryParse(v.ToString(), out spd) && spd >= 0)
                            cfg.DownloadSpeedLimitMBps = spd;
                        int n;
                        // Values above 8 are capped, so a stored 20 becomes 8; zero or a negative
                        // value keeps the default.
                        if (doc.TryGetValue("download_concurrency", out v) && v != null && int.TryParse(v.ToString(), out n) && n > 0)
                            cfg.DownloadConcurrency = Math.Min(8, n);
                        if (doc.TryGetValue("server_host", out v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                            cfg.ServerHost = v.ToString().Trim();
                        if (doc.TryGetValue("player_name", out v) && v != null)
                            cfg.PlayerName = v.ToString().Trim();
                        if (doc.TryGetValue("eid", out v) && v != null)
                            cfg.Eid = v.ToString().Trim();
                        // Ports outside 1..65535 are ignored and the default set above stays, e.g.
                        // a stored 70000 leaves DefaultGamePort.
                        if (doc.TryGetValue("game_port", out v) && v != null && int.TryParse(v.ToString(), out n) && n >= 1 && n <= 65535)
                            cfg.GamePort = n;
                        if (doc.TryGetValue("list_port", out v) && v != null && int.TryParse(v.ToString(), out n) && n >= 1 && n <= 65535)
                            cfg.ListPort = n;
                        // Monitor index must lie in 0..16; anything else keeps the existing value.
                        if (doc.TryGetValue("monitor_index", out v) && v != null && int.TryParse(v.ToString(), out n) && n >= 0 && n <= 16)
                            cfg.MonitorIndex = n;
                        bool b;
                        if (doc.TryGetValue("prefer_high_performance_gpu", out v) && v != null && bool.TryParse(v.ToString(), out b))
                            cfg.PreferHighPerformanceGpu = b;
                        if (doc.TryGetValue("minimize_to_tray_on_launch", out v) && v != null && bool.TryParse(v.ToString(), out b))
                            cfg.MinimizeToTrayOnLaunch = b;
                        if (doc.TryGetValue("auto_stop_relay_on_game_exit", out v) && v != null && bool.TryParse(v.ToString(), out b))
                            cfg.AutoStopRelayOnGameExit = b;
                        if (doc.TryGetValue("close_to_tray", out v) && v != null && bool.TryParse(v.ToString(), out b))
                            cfg.CloseToTray = b;
                        if (doc.TryGetValue("video_bg_enabled", out v) && v != null && bool.TryParse(v.ToString(), out b))
                            cfg.VideoBgEnabled = b;
                        int iv;
                        // video_muted is read only when a valid audio_defaults_version of at least
                        // 1 is also present; files without that marker keep the default mute
                        // setting.
                        if (doc.TryGetValue("audio_defaults_version", out v) && v != null && int.TryParse(v.ToString(), out iv) && iv >= 1)
                        {
                            cfg.AudioDefaultsVersion = iv;
                            if (doc.TryGetValue("video_muted", out v) && v != null && bool.TryParse(v.ToString(), out b))
                                cfg.VideoMuted = b;
                        }
                        // Clamped rather than rejected: 150 becomes 100 and -5 becomes 0.
                        if (doc.TryGetValue("video_volume", out v) && v != null && int.TryParse(v.ToString(), out iv))
                            cfg.VideoVolume = Math.Max(0, Math.Min(100, iv));
                        if (doc.TryGetValue("ui_sound_enabled", out v) && v != null && bool.TryParse(v.ToString(), out b))
                            cfg.UiSoundEnabled = b;
                        if (doc.TryGetValue("auto_login", out v) && v != null && bool.TryParse(v.ToString(), out b))
                            cfg.AutoLogin = b;
                        if (doc.TryGetValue("bg_theme", out v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                            cfg.BgTheme = v.ToString().Trim();
                        if (doc.TryGetValue("website_url", out v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                            cfg.WebsiteUrl = MigrateWebsiteUrl(v.ToString().Trim());
                        // Only a JSON array arrives as an ArrayList; null, blank and exact
                        // duplicate entries are skipped, and the file order is kept.
                        if (doc.TryGetValue("recent_accounts", out v) && v is ArrayList)
                        {
                            foreach (object item in (ArrayList)v)
                            {
                                if (item == null) continue;
                                string acc = item.ToString().Trim();
                                if (!string.IsNullOrEmpty(acc) && !cfg.RecentAccounts.Contains(acc))
                                    cfg.RecentAccounts.Add(acc);
                            }
                        }
                    }
                }
            }
            catch { /* 缺失或损坏时使用默认值 */ }

            // Moves the current player to the front of the recent list, even when it came from a
            // separate key.
            if (!string.IsNullOrEmpty(cfg.PlayerName))
                RememberAccount(cfg, cfg.PlayerName);

            // 若配置里没有安装路径，但启动器目录下有客户端，则默认就是启动器目录
            if (string.IsNullOrWhiteSpace(cfg.GameInstallDir)
                && File.Exists(Path.Combine(rootDir, "client", "lifeafter.exe")))
                cfg.GameInstallDir = rootDir;

            // MigrateOfficialEndpoint runs first and always, and saving also happens when this run
            // read the fallback file instead of the per-user one. Save is outside the try, so an
            // I/O exception from it reaches the caller.
            if (MigrateOfficialEndpoint(cfg) || (freshMain && File.Exists(configPath)))
                Save(rootDir, cfg);   // 迁移旧目录配置
            return cfg;
        }

        /// <summary>
        /// Keeps a most-recent-first list of at most 8 names, with an exact-case match. Example:
        /// ["b","a"] plus "a" gives ["a","b"], and a ninth new name pushes the oldest off the end.
        /// </summary>
        public static void RememberAccount(LauncherConfig cfg, string account)
        {
            if (cfg == null || string.IsNullOrWhiteSpace(account)) return;
            string clean = account.Trim();
            cfg.RecentAccounts.RemoveAll(delegate(string a) { return string.Equals(a, clean, StringComparison.Ordinal); });
            cfg.RecentAccounts.Insert(0, clean);
            if (cfg.RecentAccounts.Count > 8) cfg.RecentAccounts.RemoveRange(8, cfg.RecentAccounts.Count - 8);
        }

        /// <summary>
        /// Keys mirror those read by Load, so a save followed by a load round-trips every setting;
        /// updated_at is written but never read back.
        /// </summary>
        public static void Save(string rootDir, LauncherConfig cfg)
        {
            if (!string.IsNullOrWhiteSpace(cfg.PlayerName))
                RememberAccount(cfg, cfg.PlayerName);
            var obj = new Dictionary<string, object>();
            obj["game_install_dir"] = cfg.GameInstallDir;
            obj["cdn_base_url"] = cfg.CdnBaseUrl;
            obj["download_speed_limit_mbps"] = cfg.DownloadSpeedLimitMBps;
            obj["download_concurrency"] = cfg.DownloadConcurrency;
            obj["server_host"] = cfg.ServerHost;
            obj["player_name"] = cfg.PlayerName;
            obj["eid"] = cfg.Eid;
            obj["game_port"] = cfg.GamePort;
            obj["list_port"] = cfg.ListPort;
            // Written as an array so the serializer emits a JSON array, which Load later receives
            // as an ArrayList.
            obj["recent_accounts"] = cfg.RecentAccounts.ToArray();
            obj["monitor_index"] = cfg.MonitorIndex;
            obj["prefer_high_performance_gpu"] = cfg.PreferHighPerformanceGpu;
            obj["minimize_to_tray_on_launch"] = cfg.MinimizeToTrayOnLaunch;
            obj["auto_stop_relay_on_game_exit"] = cfg.AutoStopRelayOnGameExit;
            obj["close_to_tray"] = cfg.CloseToTray;
            obj["video_bg_enabled"] = cfg.VideoBgEnabled;
            obj["video_muted"] = cfg.VideoMuted;
            obj["video_volume"] = cfg.VideoVolume;
            obj["ui_sound_enabled"] = cfg.UiSoundEnabled;
            obj["audio_defaults_version"] = cfg.AudioDefaultsVersion;
            obj["bg_theme"] = cfg.BgTheme;
            obj["website_url"] = cfg.WebsiteUrl;
            obj["auto_login"] = cfg.AutoLogin;
            // Round-trip "o" format with the local offset; it is informational only.
            obj["updated_at"] = DateTime.Now.ToString("o");
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            string json = FormatJsonPretty(ser.Serialize(obj));
            // 主数据路径（LocalAppData\SelromexGamesLauncher）
            Directory.CreateDirectory(LauncherDataDir);
            // The per-user copy is always written, and its folder is created first; the
            // game-folder copy is written only when that folder already exists.
            WriteAtomic(Path.Combine(LauncherDataDir, "launcher_config.json"), json);
            // 游戏目录副本
            if (!string.IsNullOrWhiteSpace(cfg.GameInstallDir) && Directory.Exists(cfg.GameInstallDir))
                WriteAtomic(ConfigPath(cfg.GameInstallDir), json);
        }

        /// <summary>
        /// Writes the whole text to a uniquely named temp file beside the target, then swaps it in
        /// with File.Replace, or File.Move when the target is new. A reader therefore sees either
        /// the old file or the complete new one. UTF-8 is written without a BOM. If the swap
        /// throws, the finally block removes the leftover temp file and the exception propagates.
        /// </summary>
        private static void WriteAtomic(string path, string json)
        {
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                if (File.Exists(path))
                    File.Replace(tmp, path, null);
                else
                    File.Move(tmp, path);
            }
            finally
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
        }

        /// <summary>校验账号名：拒绝空值、旧版公共测试账号与特殊字符。</summary>
        public static string ValidateAccountName(string name)
        {
            // Returns null when the name passes; every other outcome is a message ready to show
            // the user.
            if (string.IsNullOrWhiteSpace(name)) return "请先登录你的星川游戏账号。";
            string n = name.Trim();
            // "local" is matched case-insensitively, so "LOCAL" is rejected too, while "0" must
            // match exactly after trimming.
            if (string.Equals(n, "local", StringComparison.OrdinalIgnoreCase) || string.Equals(n, "0", StringComparison.Ordinal))
                return "“local”和“0”是旧版公共测试账号，请使用你自己的专属星川游戏账号。";
            foreach (char c in n)
            {
                // Checks each character of the trimmed name; the first control character or any of
                // < > " \ / rejects the whole name.
                if (char.IsControl(c) || c == '<' || c == '>' || c == '"' || c == '\\' || c == '/')
                    return "账号名不能包含特殊符号 < > \" / \\ 或控制字符。";
            }
            return null;
        }

        /// <summary>校验服务器输入：地址不能为空或本机，端口有效且互不相同。</summary>
        public static string ValidateServerInputs(string host, int gamePort, int listPort)
        {
            // Only the two literal forms are rejected, compared after trimming; no address parsing
            // happens here, so other text passes on to the port checks.
            if (string.IsNullOrWhiteSpace(host) || string.Equals(host.Trim(), "127.0.0.1", StringComparison.OrdinalIgnoreCase) || string.Equals(host.Trim(), "localhost", StringComparison.OrdinalIgnoreCase))
                return "请填写有效的云服务器 IP（不能填 127.0.0.1）。";
            // Both ports must be in 1..65535 and differ, e.g. 4010 and 8001 pass while 4010 and
            // 4010 fail.
            if (gamePort < 1 || gamePort > 65535 || listPort < 1 || listPort > 65535 || gamePort == listPort)
                return "游戏端口与列表端口必须为 1~65535 且互不相同。";
            return null;
        }

        /// <summary>
        /// Re-indents compact serializer output by two spaces per nesting level, scanning it one
        /// character at a time. String contents pass through untouched, so braces, commas and
        /// colons inside values are not reformatted. Example: {"a":1} becomes "{", "  \"a\": 1",
        /// "}" on three lines plus a final newline. Whitespace outside strings is copied as is, so
        /// the input is expected to be compact.
        /// </summary>
        public static string FormatJsonPretty(string compact)
        {
            var sb = new StringBuilder();
            bool inString = false;
            bool escaped = false;
            int indent = 0;
            for (int i = 0; i < compact.Length; i++)
            {
                char ch = compact[i];
                // The character after a backslash inside a string is copied verbatim, so \" does
                // not end the string.
                if (escaped) { sb.Append(ch); escaped = false; continue; }
                if (ch == '\\' && inString) { sb.Append(ch); escaped = true; continue; }
                if (ch == '"') { inString = !inString; sb.Append(ch); continue; }
                if (inString) { sb.Append(ch); continue; }

                // An opening bracket starts a new line one level deeper; an empty {} therefore
                // yields an indented blank line before the closing brace.
                if (ch == '{' || ch == '[')
                {
                    sb.Append(ch);
                    sb.AppendLine();
                    indent += 2;
                    sb.Append(' ', indent);
                    continue;
                }
                if (ch == '}' || ch == ']')
                {
                    sb.AppendLine();
                    // Math.Max keeps the indent from going negative on unbalanced input.
                    indent = Math.Max(0, indent - 2);
                    sb.Append(' ', indent);
                    sb.Append(ch);
                    continue;
                }
                if (ch == ',')
                {
                    sb.Append(ch);
                    sb.AppendLine();
                    sb.Append(' ', indent);
                    continue;
                }
                if (ch == ':')
                {
                    sb.Append(": ");
                    continue;
                }
                sb.Append(ch);
            }
            sb.AppendLine();
            return sb.ToString();
        }
    }

    // ============================================================
    // 原生局域网中继（替代 PowerShell lan_relay.ps1）
    // 在 127.0.0.1 上监听游戏端口（TCP/UDP）与列表端口（TCP），转发到配置的服务器。
    // ============================================================
    internal sealed class NativeRelay : IDisposable
    {
        /// <summary>
        /// Holds the capture folder for the log and pid file, and the location of the legacy script
        /// that KillLegacyRelayProcesses looks for.
        /// </summary>
        private readonly string rootDir;
        private readonly string logPath;
        /// <summary>
        /// Read without a lock by the accept, UDP and pump threads; clearing it, then closing the
        /// sockets, is how they are told to exit.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// Serializes Start and Stop; StopInternal relies on the caller holding it.
        /// </summary>
        private readonly object stateLock = new object();
        private int gamePort;
        private int listPort;
        /// <summary>
        /// Changed only through Interlocked while the activePairs lock is held, and read with
        /// Volatile.Read in GetStats.
        /// </summary>
        private int activeTcpCount;
        private TcpListener listListener;
        private TcpListener gameListener;
        private UdpClient udpListener;
        private readonly List<RelayPair> activePairs = new List<RelayPair>();
        /// <summary>
        /// Keyed by the local sender's "address:port"; the dictionary object is also the lock for
        /// every access to it.
        /// </summary>
        private readonly Dictionary<string, UdpSession> udpSessions = new Dictionary<string, UdpSession>();
        private string targetHost = "";
        private readonly object logLock = new object();
        /// <summary>
        /// Trimmed to the newest 120 lines by WriteLog.
        /// </summary>
        private readonly Queue<string> recentLogs = new Queue<string>(150);
        private string lastError = "";
        private System.Threading.Timer udpCleanupTimer;

        public event Action<string> LogAdded;
        public event Action<RelayStats> StatsChanged;

        /// <summary>
        /// Creates the capture folder up front, so a folder that cannot be created makes the
        /// constructor throw.
        /// </summary>
        public NativeRelay(string root)
        {
            rootDir = root;
            Directory.CreateDirectory(Path.Combine(rootDir, "capture"));
            logPath = Path.Combine(rootDir, "capture", "lan_relay.log");
        }

        public bool IsRunning { get { return running; } }

        /// <summary>
        /// Builds a fresh snapshot each call; only the UDP count is taken under a lock, and
        /// Math.Max keeps the TCP count from showing below zero.
        /// </summary>
        public RelayStats GetStats()
        {
            int udpCount;
            lock (udpSessions) { udpCount = udpSessions.Count; }
            return new RelayStats {
                Running = running,
                TargetHost = targetHost,
                GamePort = gamePort,
                ListPort = listPort,
                ActiveTcp = Math.Max(0, Volatile.Read(ref activeTcpCount)),
                ActiveUdp = udpCount,
                LastError = lastError ?? "",
            };
        }

        public string[] GetRecentLogs()
        {
            lock (logLock) { return recentLogs.ToArray(); }
        }

        /// <summary>
        /// The queue update and the file append share logLock, so lines from different threads
        /// never interleave. File errors are swallowed, and LogAdded fires outside the lock on the
        /// calling thread.
        /// </summary>
        public void WriteLog(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message;
            lock (logLock)
            {
                recentLogs.Enqueue(line);
                while (recentLogs.Count > 120) recentLogs.Dequeue();
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                    File.AppendAllText(logPath, line + Environment.NewLine, new UTF8Encoding(false));
                }
                catch { }
            }
            // Copying the delegate first keeps an unsubscribe on another thread from nulling it
            // between the check and the call.
            var h = LogAdded;
            if (h != null) h(line);
        }

        private void EmitStats()
        {
            var h = StatsChanged;
            if (h != null) h(GetStats());
        }

        /// <summary>结束仍在运行的旧版 PowerShell 中继（按 lan_relay.ps1 命令行或 pid 文件查找）。</summary>
        public int KillLegacyRelayProcesses()
        {
            int killed = 0;
            string ps1Path = Path.Combine(rootDir, "lan_relay.ps1");
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'powershell.exe'"))
                using (var procs = searcher.Get())
                {
                    foreach (ManagementBaseObject obj in procs)
                    {
                        try
                        {
                            string cl = obj["CommandLine"] as string;
                            if (string.IsNullOrEmpty(cl) || cl.IndexOf(ps1Path, StringComparison.OrdinalIgnoreCase) < 0)
                                continue;
                            // WMI returns ProcessId as an unsigned value, hence the conversion;
                            // failure on any single process only skips that one.
                            int pid = Convert.ToInt32(obj["ProcessId"]);
                            using (var p = Process.GetProcessById(pid))
                            {
                                p.Kill();
                                killed++;
                                WriteLog("Stopped legacy PowerShell relay PID " + pid);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            string pidPath = Path.Combine(rootDir, "capture", "lan_relay.pid");
            if (File.Exists(pidPath))
            {
                try
                {
                    int pid;
                    if (int.TryParse(File.ReadAllText(pidPath).Trim(), out pid) && pid > 0
                        && pid != Process.GetCurrentProcess().Id)
                    {
                        try
                        {
                            using (var p = Process.GetProcessById(pid))
                            {
                                if (p.ProcessName.IndexOf("powershell", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    p.Kill();
                                    killed++;
                                    WriteLog("Stopped legacy relay PID from pidfile: " + pid);
                                }
                            }
                        }
                        catch { }
                    }
                    // Once the pid file has been read, it is deleted whether or not a matching
                    // process was found.
                    try { File.Delete(pidPath); } catch { }
                }
                catch { }
            }

            return killed;
        }

        /// <summary>
        /// A call with the same host (case-insensitive) and ports while already running does
        /// nothing. Any change stops the current relay, clears lastError, and binds the list TCP,
        /// game TCP and game UDP sockets in that order. If one of them fails, the sockets already
        /// bound are released, the message stays in lastError and the exception is rethrown.
        /// </summary>
        public void Start(string host, int gp, int lp)
        {
            lock (stateLock)
            {
                if (running && string.Equals(targetHost, host, StringComparison.OrdinalIgnoreCase) && gamePort == gp && listPort == lp)
                    return;

                // Previous listeners must be released before rebinding the same ports, and legacy
                // relays may still hold those ports too.
                StopInternal();
                KillLegacyRelayProcesses();
                targetHost = host;
                gamePort = gp;
                listPort = lp;
                lastError = "";

                try
                {
                    IPAddress loopback = IPAddress.Parse("127.0.0.1");
                    listListener = new TcpListener(loopback, listPort);
                    listListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listListener.Start();

                    gameListener = new TcpListener(loopback, gamePort);
                    gameListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    gameListener.Start();

                    // Uses the same port number as the game TCP listener; UDP and TCP bindings do
                    // not collide.
                    udpListener = new UdpClient(new IPEndPoint(loopback, gamePort));
                    // Set only after every bind has succeeded and before the worker threads start,
                    // so their while (running) loops do not exit at once.
                    running = true;

                    WriteLog(string.Format("Native relay started: 127.0.0.1 (game={0}, list={1}) -> {2}", gamePort, listPort, targetHost));
                    StartTcpAcceptLoop(listListener, listPort);
                    StartTcpAcceptLoop(gameListener, gamePort);
                    StartUdpLoop();
                    // First cleanup runs 15 s after start, then every 15 s.
                    udpCleanupTimer = new System.Threading.Timer(delegate { CleanStaleUdpSessions(); }, null, 15000, 15000);
                    EmitStats();
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    WriteLog("ERROR starting native relay: " + ex.Message);
                    StopInternal();
                    throw;
                }
            }
        }

        public void Stop()
        {
            lock (stateLock)
            {
                StopInternal();
            }
        }

        // 调用方必须已持有 stateLock
        private void StopInternal()
        {
            bool wasRunning = running;
            running = false;

            if (udpCleanupTimer != null) { try { udpCleanupTimer.Dispose(); } catch { } udpCleanupTimer = null; }
            if (listListener != null) { try { listListener.Stop(); } catch { } listListener = null; }
            if (gameListener != null) { try { gameListener.Stop(); } catch { } gameListener = null; }
            if (udpListener != null) { try { udpListener.Close(); } catch { } udpListener = null; }

            RelayPair[] pairs;
            lock (activePairs)
            {
                // The pairs are copied and removed before closing, and the counter is reset. When
                // each Close calls OnPairClosed, Remove finds nothing, so the count is not
                // decremented twice.
                pairs = activePairs.ToArray();
                activePairs.Clear();
                Interlocked.Exchange(ref activeTcpCount, 0);
            }
            foreach (var pair in pairs)
                pair.Close();

            lock (udpSessions)
            {
                foreach (var s in udpSessions.Values)
                {
                    // Closing each backend socket makes its UdpBackLoop's Receive throw, which
                    // ends that loop.
                    try { s.Client.Close(); } catch { }
                }
                udpSessions.Clear();
            }

            // Only a real running-to-stopped transition logs and raises stats, so the StopInternal
            // at the start of Start stays quiet.
            if (wasRunning)
            {
                WriteLog("Native relay stopped");
                EmitStats();
            }
        }

        /// <summary>
        /// Owns both sockets of one relayed connection. Close may be called from either pump, from
        /// StopInternal or from an error path; the Interlocked exchange lets only the first call
        /// close both sockets and notify the owner.
        /// </summary>
        private sealed class RelayPair
        {
            private readonly TcpClient a;
            private readonly TcpClient b;
            private readonly NativeRelay owner;
            private int _closed;

            public bool Closed { get { return Volatile.Read(ref _closed) != 0; } }

            public RelayPair(TcpClient first, TcpClient second, int remotePort, NativeRelay relay)
            {
                a = first;
                b = second;
                owner = relay;
            }

            public void Close()
            {
                if (Interlocked.Exchange(ref _closed, 1) != 0) return;
                try { a.Close(); } catch { }
                try { b.Close(); } catch { }
                owner.OnPairClosed(this);
            }
        }

        /// <summary>
        /// One dedicated background thread per listener accepts connections, and each client is
        /// handed to the thread pool. The remote connection uses the same port number as the local
        /// listener.
        /// </summary>
        private void StartTcpAcceptLoop(TcpListener listener, int remotePort)
        {
            var thread = new Thread(delegate() {
                while (running)
                {
                    try
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(delegate(object state) {
                            HandleTcp((TcpClient)state, remotePort);
                        }, client);
                    }
                    catch (SocketException)
                    {
                        // While running, a socket error is treated as transient and accepting
                        // continues; after Stop it ends the thread.
                        if (!running) break;
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (running) WriteLog("tcp:" + remotePort + " accept error: " + ex.Message);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Name = "RelayTcpAccept-" + remotePort;
            thread.Start();
        }

        /// <summary>
        /// Connects synchronously to the target on the same port, registers the pair, then pumps
        /// both directions. The pool thread stays busy for the whole connection.
        /// </summary>
        private void HandleTcp(TcpClient client, int remotePort)
        {
            TcpClient server = null;
            RelayPair pair = null;
            try
            {
                server = new TcpClient();
                server.Connect(targetHost, remotePort);
                client.NoDelay = true;
                server.NoDelay = true;
                NetworkStream clientStream = client.GetStream();
                NetworkStream serverStream = server.GetStream();

                pair = new RelayPair(client, server, remotePort, this);
                bool shouldRun;
                // The running check and the registration happen under the same lock StopInternal
                // uses to snapshot the pairs. A concurrent stop therefore either closes this pair
                // or is seen here as running being false.
                lock (activePairs)
                {
                    shouldRun = running;
                    if (shouldRun)
                    {
                        activePairs.Add(pair);
                        Interlocked.Increment(ref activeTcpCount);
                    }
                }
                if (!shouldRun || !running || pair.Closed)
                {
                    pair.Close();
                    return;
                }

                EmitStats();

                // Client-to-server runs on another pool thread, so each connection holds two pool
                // threads until one side closes.
                ThreadPool.QueueUserWorkItem(delegate {
                    Pump(clientStream, serverStream, pair);
                });
                // 业务线程做服务器→客户端方向
                Pump(serverStream, clientStream, pair);
            }
            catch (Exception ex)
            {
                if (running) WriteLog("tcp:" + remotePort + " forward error: " + ex.Message);
                if (pair != null) pair.Close();
                else
                {
                    try { client.Close(); } catch { }
                    try { if (server != null) server.Close(); } catch { }
                }
            }
        }

        /// <summary>
        /// Copies through a 64 KB buffer until Read returns 0 (peer closed), an exception occurs,
        /// running drops, or the pair is closed. Closing the pair at the end unblocks the opposite
        /// direction's Read.
        /// </summary>
        private void Pump(NetworkStream from, NetworkStream to, RelayPair pair)
        {
            byte[] buf = new byte[65536];
            try
            {
                while (running && !pair.Closed)
                {
                    int n = from.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    to.Write(buf, 0, n);
                    to.Flush();
                }
            }
            catch { }
            pair.Close();
        }

        /// <summary>
        /// The Remove check guards the counter, so a pair already dropped by StopInternal is not
        /// counted twice; stats are raised either way.
        /// </summary>
        private void OnPairClosed(RelayPair pair)
        {
            lock (activePairs)
            {
                if (activePairs.Remove(pair))
                    Interlocked.Decrement(ref activeTcpCount);
            }
            EmitStats();
        }

        private void StartUdpLoop()
        {
            var thread = new Thread(delegate() {
                while (running)
                {
                    try
                    {
                        // Re-read each pass because StopInternal nulls the field; a null ends the
                        // loop.
                        UdpClient loopback = udpListener;
                        if (loopback == null) break;
                        IPEndPoint sender = null;
                        byte[] data = loopback.Receive(ref sender);
                        UdpSession session = GetOrCreateUdpSession(sender);
                        if (session != null)
                        {
                            try
                            {
                                session.Client.Send(data, data.Length);
                            }
                            catch (Exception ex)
                            {
                                // A failed send drops the session; the next datagram from the same
                                // sender creates a fresh backend socket.
                                RemoveUdpSession(session);
                                if (running) WriteLog("udp forward error: " + ex.Message);
                            }
                        }
                    }
                    catch (SocketException)
                    {
                        if (!running) break;
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (running) WriteLog("udp forward error: " + ex.Message);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Name = "RelayUdpLoop";
            thread.Start();
        }

        /// <summary>
        /// Looks up or creates the backend socket for one local sender, connected to
        /// targetHost:gamePort so that Send needs no address. Creation happens under the dictionary
        /// lock, after a running check, so no session is added once StopInternal has emptied the
        /// dictionary. If Connect fails, or the back loop cannot be queued, the partial session is
        /// undone and the exception goes to the UDP loop's handlers.
        /// </summary>
        private UdpSession GetOrCreateUdpSession(IPEndPoint source)
        {
            string key = (source.Address != null ? source.Address.ToString() : "") + ":" + source.Port;
            bool emitStats = false;
            UdpSession session;
            lock (udpSessions)
            {
                if (!running) return null;
                if (!udpSessions.TryGetValue(key, out session))
                {
                    UdpClient backend = new UdpClient();
                    try
                    {
                        backend.Connect(targetHost, gamePort);
                        session = new UdpSession { Key = key, Client = backend, Source = source, LastSeen = DateTime.UtcNow };
                        udpSessions[key] = session;
                        if (!ThreadPool.QueueUserWorkItem(delegate(object state) {
                            UdpBackLoop((UdpSession)state);
                        }, session))
                            throw new InvalidOperationException("Could not queue UDP relay session.");
                        emitStats = true;
                    }
                    catch
                    {
                        udpSessions.Remove(key);
                        try { backend.Close(); } catch { }
                        throw;
                    }
                }
                // Refreshed on every outbound datagram, which is what keeps an active session from
                // being reaped.
                session.LastSeen = DateTime.UtcNow;
            }
            if (emitStats) EmitStats();
            return session;
        }

        private void UdpBackLoop(UdpSession session)
        {
            IPEndPoint any = new IPEndPoint(IPAddress.Any, 0);
            while (running)
            {
                try
                {
                    byte[] data = session.Client.Receive(ref any);
                    session.LastSeen = DateTime.UtcNow;
                    UdpClient loopback = udpListener;
                    if (loopback != null)
                        loopback.Send(data, data.Length, session.Source);
                }
                catch
                {
                    break;
                }
            }
            RemoveUdpSession(session);
        }

        private void RemoveUdpSession(UdpSession session)
        {
            try { session.Client.Close(); } catch { }
            bool removed = false;
            lock (udpSessions)
            {
                UdpSession current;
                // The reference check keeps an old session from removing a newer one that was
                // later created under the same key.
                if (udpSessions.TryGetValue(session.Key, out current)
                    && ReferenceEquals(current, session))
                {
                    udpSessions.Remove(session.Key);
                    removed = true;
                }
            }
            if (removed) EmitStats();
        }

        /// <summary>
        /// Sessions idle for more than 300 s are closed and removed. With the 15 s timer, a session
        /// can live up to about 315 s without traffic. Closing it also ends its back loop, whose
        /// RemoveUdpSession then finds nothing to remove.
        /// </summary>
        private void CleanStaleUdpSessions()
        {
            if (!running) return;
            bool removedAny = false;
            lock (udpSessions)
            {
                List<string> remove = new List<string>();
                foreach (var kv in udpSessions)
                {
                    if ((DateTime.UtcNow - kv.Value.LastSeen).TotalSeconds > 300)
                        remove.Add(kv.Key);
                }
                foreach (string k in remove)
                {
                    try { udpSessions[k].Client.Close(); } catch { }
                    udpSessions.Remove(k);
                    removedAny = true;
                }
            }
            if (removedAny) EmitStats();
        }

        private sealed class UdpSession
        {
            public string Key;
            public UdpClient Client;
            public IPEndPoint Source;
            public DateTime LastSeen;
        }

        /// <summary>
        /// Stopping is the whole of disposal; the instance keeps no other resources.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
