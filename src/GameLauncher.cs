/*
 * Prepares a local game client install and starts it, or hands back an already running copy.
 * Launch first maps the install root to an ASCII-only runtime root, which is a directory junction
 * under <drive>\LA when the path has non-ASCII characters. It then verifies the required client
 * files and rewrites the script template, relay JSON, shim allowlist and account config under that
 * root. Next it applies a per-exe GPU preference through GpuPreferenceHelper, starts the relay and
 * probes both loopback ports. Only then does it focus an existing client window or start a new
 * client with a tailored environment, followed by optional window-placement and graphics helper
 * processes. GpuPreferenceHelper also classifies video adapters through WMI and caches the result
 * in a lock-guarded static field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace MivaFen.Core
{
    /// <summary>
    /// Result handed back by Launch: the client process id, and whether that process was already
    /// running rather than started by this call.
    /// </summary>
    internal sealed class GameLaunchResult
    {
        public int ClientPid;
        public bool ReusedExisting;
    }

    /// <summary>启动游戏客户端，或切回已在运行的客户端窗口</summary>
    internal static class GameLauncher
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        /// <summary>
        /// Show-window command passed to ShowWindow so a minimized window is restored before it is
        /// focused.
        /// </summary>
        private const int SW_RESTORE = 9;

        /// <summary>仅匹配路径为 rootDir（或其 ASCII 联接目录）\client\lifeafter.exe 的进程</summary>
        public static Process FindRunningClientProcess(string rootDir)
        {
            // Two candidate paths are matched. One goes through the junction, looked up without
            // creating it, so it falls back to the normalized root when no junction exists. The
            // other is the path under rootDir as given. A client started from either location
            // counts as running.
            string want = Path.GetFullPath(Path.Combine(ResolveRuntimeRoot(rootDir, false), "client", "lifeafter.exe"));
            string wantSource = Path.GetFullPath(Path.Combine(rootDir, "client", "lifeafter.exe"));
            // Only processes with this image name are scanned, and the name alone is not enough:
            // the full executable path must equal one of the candidates, ignoring case.
            foreach (Process p in Process.GetProcessesByName("lifeafter"))
            {
                try
                {
                    // Reading MainModule throws for processes the launcher cannot inspect or that
                    // exited meanwhile; the catch skips those instead of aborting the search.
                    string path = p.MainModule != null ? Path.GetFullPath(p.MainModule.FileName) : "";
                    if (string.Equals(path, want, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(path, wantSource, StringComparison.OrdinalIgnoreCase))
                        return p;
                }
                catch { /* 权限或已退出 */ }
                // Every non-matching or unreadable process is disposed here; the matched one is
                // returned undisposed, and the caller owns it.
                p.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Returns false when proc is null, has no main window, or any call throws; otherwise it
        /// returns SetForegroundWindow's result, which Windows may refuse.
        /// </summary>
        public static bool BringProcessToFront(Process proc)
        {
            if (proc == null)
                return false;
            try
            {
                // Refresh drops cached process data so MainWindowHandle is re-read; without it, a
                // zero handle cached before the window appeared would stick.
                proc.Refresh();
                IntPtr hwnd = proc.MainWindowHandle;
                if (hwnd == IntPtr.Zero)
                    return false;
                // A minimized window is restored first, because focusing it alone would leave it
                // iconic.
                if (IsIconic(hwnd))
                    ShowWindow(hwnd, SW_RESTORE);
                return SetForegroundWindow(hwnd);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks each UTF-16 code unit and returns on the first one above 127; an empty string
        /// returns false.
        /// </summary>
        private static bool ContainsNonAscii(string value)
        {
            foreach (char c in value)
                if (c > 127)
                    return true;
            return false;
        }

        /// <summary>
        /// An ASCII root is returned as is. Otherwise the junction name is the first 12 hex digits
        /// of the SHA-256 of the root's UTF-8 bytes, so one install always maps to the same
        /// &lt;drive&gt;\LA\&lt;token&gt;. With createJunctionIfNeeded false, nothing is created,
        /// and the normalized root is returned when that junction is missing.
        /// </summary>
        private static string ResolveRuntimeRoot(string rootDir, bool createJunctionIfNeeded)
        {
            // Trailing backslashes are trimmed so a root written with or without one gives the
            // same hash token and the same comparisons.
            string normalizedRoot = Path.GetFullPath(rootDir).TrimEnd('\\');
            if (!ContainsNonAscii(normalizedRoot))
                return normalizedRoot;

            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalizedRoot));
            }

            // BitConverter gives text like "1F-A0-3C-…"; removing the dashes and keeping 12
            // characters yields the first 6 hash bytes as upper-case hex, here "1FA03C…".
            string token = BitConverter.ToString(hash).Replace("-", "").Substring(0, 12);
            // GetPathRoot returns the drive or UNC share; if that root itself has non-ASCII
            // characters, no ASCII mount point can be built, so the call fails.
            string driveRoot = Path.GetPathRoot(normalizedRoot);
            string mountRoot = Path.Combine(driveRoot, "LA");
            if (ContainsNonAscii(mountRoot))
                throw new InvalidOperationException("需要 ASCII 路径挂载点（例如 C:\\LA）。");

            string junctionDir = Path.Combine(mountRoot, token);
            // Lookup-only mode, used by FindRunningClientProcess, so a process search never
            // creates directories or junctions.
            if (!createJunctionIfNeeded)
                return Directory.Exists(junctionDir) ? junctionDir : normalizedRoot;

            Directory.CreateDirectory(mountRoot);
            if (!Directory.Exists(junctionDir))
            {
                // mklink is a cmd built-in, so it runs through cmd.exe /c; /J makes a directory
                // junction, which unlike a symbolic link needs no elevation.
                ProcessStartInfo psi = new ProcessStartInfo(
                    "cmd.exe",
                    string.Format("/c mklink /J \"{0}\" \"{1}\"", junctionDir, normalizedRoot));
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // Success requires both a zero exit code and the junction directory actually
                    // existing afterwards.
                    p.WaitForExit(5000);
                    if (p.ExitCode != 0 || !Directory.Exists(junctionDir))
                        throw new InvalidOperationException("创建 ASCII 目录联接失败: " + junctionDir);
                }
            }
            return junctionDir;
        }

        public static GameLaunchResult Launch(
            string rootDir,
            LauncherConfig cfg,
            bool resetIdentity,
            string launchTicket,
            NativeRelay relay,
            Action<int, string> onProgress)
        {
            // Three preconditions hold here. onProgress may be null, but relay is used without a
            // null check for Start and logging, so callers must pass one. Progress is reported at
            // 65, 72, 80, 90 and 100. A missing file or an unready port throws before any client
            // is started.
            string normalizedRoot = Path.GetFullPath(rootDir).TrimEnd('\\');
            string runtimeRoot = ResolveRuntimeRoot(normalizedRoot, true);
            // File checks and the client process use the real install folder, while generated
            // files are written through the ASCII runtime root. Because the junction points back
            // at the install, both reach the same client directory.
            string clientLaunchRoot = Path.Combine(normalizedRoot, "client");
            string clientRuntimeDir = Path.Combine(runtimeRoot, "client");
            // Ensures a capture folder exists under the runtime root before the client starts.
            Directory.CreateDirectory(Path.Combine(runtimeRoot, "capture"));

            if (onProgress != null)
                onProgress(65, "正在校验本地客户端文件...");

            // Each file is checked under the real client folder. The first missing one throws
            // FileNotFoundException with its full path, before any config is written or the relay
            // is started.
            string[] requiredClientFiles = { "lifeafter.exe", "D3DX9_43.dll", "D3DCompiler_43.dll", "ccmini\\msvcr100.dll" };
            foreach (string f in requiredClientFiles)
            {
                string p = Path.Combine(clientLaunchRoot, f);
                if (!File.Exists(p))
                    throw new FileNotFoundException("缺少必要的客户端文件：" + f + "（可能被 Windows Defender / 360 误隔离，请将游戏目录加入白名单后在设置中点击「完整校验与修复」一键补回）", p);
            }

            if (onProgress != null)
                onProgress(72, "正在生成连接配置与账号身份...");
            // The connection files and identity are all regenerated before the relay starts, so
            // the client reads current ports and account data from the ASCII paths.
            RenderInitPy(runtimeRoot, clientRuntimeDir, cfg.GamePort, cfg.ListPort);
            WriteLanConfig(runtimeRoot, cfg);
            UpdateLanShimAllowlist(Path.Combine(clientRuntimeDir, "Documents", "script"));
            UpdateClientConfig(clientRuntimeDir, cfg.PlayerName, cfg.Eid, resetIdentity, relay);
            SyncCustomSplashLogo(clientLaunchRoot, relay);
            // The GPU preference is set for both the install exe path and the junction exe path,
            // because Windows keys this setting by the exact exe path a client runs from.
            GpuPreferenceHelper.ApplyGameGpuPreference(
                normalizedRoot,
                runtimeRoot,
                cfg.PreferHighPerformanceGpu,
                relay != null ? new Action<string>(relay.WriteLog) : null);

            if (onProgress != null)
                onProgress(80, "正在启动内置网络中继...");
            // The relay must be listening before the client starts. Each port gets a loopback
            // connect probe with a 3000 timeout value, list port first, and a failure on either
            // aborts the launch.
            relay.Start(cfg.ServerHost, cfg.GamePort, cfg.ListPort);
            int probeCode;
            if (!PatchSync.ProbeTcp("127.0.0.1", cfg.ListPort, 3000, out probeCode) ||
                !PatchSync.ProbeTcp("127.0.0.1", cfg.GamePort, 3000, out probeCode))
                throw new InvalidOperationException("内置中继本地端口未能就绪，请检查端口是否被占用。");

            if (onProgress != null)
                onProgress(90, "正在拉起《明日之后》客户端...");

            // The running-client check comes after configs and relay are set up, so a reused
            // client also gets a freshly started relay. Its PID then feeds the helper processes
            // exactly as a new one would.
            Process existing = FindRunningClientProcess(normalizedRoot);
            bool reusedExisting = existing != null;
            int clientPid;
            if (existing != null)
            {
                clientPid = existing.Id;
                reusedExisting = true;
                BringProcessToFront(existing);
                relay.WriteLog("Reusing running client PID " + clientPid);
                // Disposing releases only the launcher's handle; the client process keeps running.
                existing.Dispose();
            }
            else
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = Path.Combine(clientLaunchRoot, "lifeafter.exe");
                psi.WorkingDirectory = clientLaunchRoot;
                // UseShellExecute must be false for EnvironmentVariables to apply; the child
                // inherits the launcher's environment with the overrides below.
                psi.UseShellExecute = false;

                string oldPath = Environment.GetEnvironmentVariable("PATH") ?? "";
                // The client folder and its ccmini and cclive_bin subfolders are added to the
                // front of PATH, with the launcher's existing PATH kept last.
                psi.EnvironmentVariables["PATH"] = string.Join(";", new[]
                {
                    clientLaunchRoot,
                    Path.Combine(clientLaunchRoot, "ccmini"),
                    Path.Combine(clientLaunchRoot, "cclive_bin"),
                    oldPath
                });
                psi.EnvironmentVariables["MRZH_BACKUP_ROOT"] = runtimeRoot;
                psi.EnvironmentVariables["MRZH_RC4_MODE"] = "continuous";
                psi.EnvironmentVariables["MRZH_PROTO_TRACE"] = "0";
                psi.EnvironmentVariables["MRZH_WIRE_TRACE"] = "0";
                psi.EnvironmentVariables["MRZH_AUTO_LOGIN"] = "0";
                psi.EnvironmentVariables["MRZH_AUTO_SELECT_SERVER"] = "0";
                // This empty value feeds the socket shim patched by UpdateLanShimAllowlist, so it
                // adds no extra hosts and leaves the allowlist at loopback only.
                psi.EnvironmentVariables["MRZH_LAN_HOST"] = "";

                // __COMPAT_LAYER holds space-separated compatibility flags, and HIGHDPIAWARE is
                // appended to any inherited value rather than replacing it. For example,
                // "RUNASINVOKER" becomes "RUNASINVOKER HIGHDPIAWARE".
                string oldCompat = Environment.GetEnvironmentVariable("__COMPAT_LAYER") ?? "";
                psi.EnvironmentVariables["__COMPAT_LAYER"] = string.IsNullOrWhiteSpace(oldCompat)
                    ? "HIGHDPIAWARE"
                    : oldCompat.Trim() + " HIGHDPIAWARE";

                // The name is sent as Base64 of its UTF-8 bytes so non-ASCII names pass through
                // the environment intact; "ab" becomes "YWI=". When the name is blank, any
                // inherited value passes through unchanged.
                if (!string.IsNullOrWhiteSpace(cfg.PlayerName))
                {
                    psi.EnvironmentVariables["MRZH_ACCOUNT_B64"] =
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(cfg.PlayerName));
                }
                // The ticket is trimmed and set only when non-blank; otherwise any inherited
                // MRZH_LAUNCH_TICKET reaches the client as is.
                if (!string.IsNullOrWhiteSpace(launchTicket))
                {
                    psi.EnvironmentVariables["MRZH_LAUNCH_TICKET"] = launchTicket.Trim();
                }

                Process clientProcess = Process.Start(psi);
                // Process.Start returns null when no new process was started, and that is treated
                // as a launch failure.
                if (clientProcess == null) throw new InvalidOperationException("启动 lifeafter.exe 失败。");
                clientPid = clientProcess.Id;
                relay.WriteLog("Client launched PID " + clientPid);
                clientProcess.Dispose();
            }

            // Both helpers start without being waited on, after the PID is known, and are skipped
            // silently when their files are absent.
            LaunchWindowPositionHelper(runtimeRoot, clientRuntimeDir, clientPid, cfg.MonitorIndex, reusedExisting);
            LaunchGraphicsCompanionIfPresent(runtimeRoot, clientLaunchRoot, clientPid);

            if (onProgress != null)
                onProgress(100, reusedExisting ? "游戏已在运行，已为你切回窗口" : "游戏已启动！");
            return new GameLaunchResult { ClientPid = clientPid, ReusedExisting = reusedExisting };
        }

        /// <summary>
        /// Regenerates init.py on every launch from the .portable_template beside it, so manual
        /// edits to init.py are overwritten. Without a template, the existing init.py is left
        /// alone.
        /// </summary>
        private static void RenderInitPy(string runtimeRoot, string clientRuntimeDir, int gamePort, int listPort)
        {
            string initPath = Path.Combine(clientRuntimeDir, "Documents", "script", "init.py");
            string templatePath = initPath + ".portable_template";
            if (!File.Exists(templatePath)) return;

            string content = File.ReadAllText(templatePath, Encoding.UTF8);
            // Placeholders become absolute paths under the runtime root, so the client script sees
            // only ASCII paths.
            content = content.Replace("__MRZH_BASE_SCRIPT__", Path.Combine(runtimeRoot, "base_script"));
            content = content.Replace("__MRZH_CLIENT_SCRIPT__", Path.Combine(clientRuntimeDir, "Documents", "script"));
            content = content.Replace("__MRZH_BOOT_LOG__", Path.Combine(runtimeRoot, "boot_log.txt"));
            content = content.Replace("__MRZH_S3_SCRIPT__", Path.Combine(clientRuntimeDir, "s3_script"));
            // The \b anchors match whole numbers only. With gamePort 5010 and listPort 9001,
            // ":4010" becomes ":5010" and "8001" becomes "9001", while "14010" is untouched.
            content = System.Text.RegularExpressions.Regex.Replace(
                content,
                @"\b(4010|8001)\b",
                delegate(System.Text.RegularExpressions.Match m)
                {
                    return m.Value == "4010" ? gamePort.ToString() : listPort.ToString();
                });

            // Written as UTF-8 without a byte-order mark, so the file starts directly with the
            // script text.
            File.WriteAllText(initPath, content, new UTF8Encoding(false));
        }

        /// <summary>
        /// Rebuilds lan_config.json at the runtime root from scratch each launch. It records the
        /// remote host, the loopback listen address, both ports, fixed client-only flags and an ISO
        /// 8601 local timestamp.
        /// </summary>
        private static void WriteLanConfig(string runtimeRoot, LauncherConfig cfg)
        {
            Dictionary<string, object> obj = new Dictionary<string, object>();
            obj["server_host"] = cfg.ServerHost;
            obj["relay_listen"] = "127.0.0.1";
            obj["game_port"] = cfg.GamePort;
            obj["list_port"] = cfg.ListPort;
            obj["client_only"] = true;
            obj["bind_lan"] = false;
            obj["generated_at"] = DateTime.Now.ToString("o");

            JavaScriptSerializer ser = new JavaScriptSerializer();
            string json = LauncherConfigStore.FormatJsonPretty(ser.Serialize(obj));
            File.WriteAllText(Path.Combine(runtimeRoot, "lan_config.json"), json, new UTF8Encoding(false));
        }

        /// <summary>
        /// 历史镜像里的 socket/urllib2 shim 默认只放行 127.0.0.1。
        /// 对现有文件做一次运行时白名单升级。
        /// </summary>
        private static void UpdateLanShimAllowlist(string scriptDir)
        {
            // A missing script folder is not an error; nothing is patched.
            if (!Directory.Exists(scriptDir)) return;

            string socketPath = Path.Combine(scriptDir, "socket.py");
            if (File.Exists(socketPath))
            {
                string socketText = File.ReadAllText(socketPath, Encoding.UTF8);
                // The "MRZH LANALLOW" marker makes the patch idempotent, so later launches skip an
                // already patched file. A file whose allowlist line differs from this exact text
                // is also left unchanged.
                if (!socketText.Contains("MRZH LANALLOW") &&
                    socketText.Contains("_LOCAL_HOSTS = ('127.0.0.1', 'localhost')"))
                {
                    // The replacement keeps both loopback names, adds "::1", and appends hosts
                    // from MRZH_LAN_HOST split on commas or semicolons, trimmed and de-duplicated.
                    // For example, "a;b, a" yields ('a', 'b'). Lines are joined with CRLF.
                    string helper = string.Join("\r\n", new[]
                    {
                        "# MRZH LANALLOW v1: loopback plus the LAN server host from MRZH_LAN_HOST.",
                        "def _mrzh_extra_hosts():",
                        "    try:",
                        "        import os",
                        "        raw = os.environ.get('MRZH_LAN_HOST') or ''",
                        "    except Exception:",
                        "        return ()",
                        "    hosts = []",
                        "    for item in str(raw).replace(';', ',').split(','):",
                        "        item = item.strip()",
                        "        if item and item not in hosts:",
                        "            hosts.append(item)",
                        "    return tuple(hosts)",
                        "",
                        "",
                        "_LOCAL_HOSTS = ('127.0.0.1', 'localhost', '::1') + _mrzh_extra_hosts()"
                    });
                    socketText = socketText.Replace(
                        "_LOCAL_HOSTS = ('127.0.0.1', 'localhost')",
                        helper);
                    File.WriteAllText(socketPath, socketText, new UTF8Encoding(false));
                }
            }

            string urlPath = Path.Combine(scriptDir, "urllib2.py");
            if (File.Exists(urlPath))
            {
                string urlText = File.ReadAllText(urlPath, Encoding.UTF8);
                // urllib2.py is patched only when it imports socket as _socket, because the new
                // line reads _LOCAL_HOSTS from that module and falls back to the old two-host
                // tuple if the attribute is absent.
                if (!urlText.Contains("MRZH LANALLOW") &&
                    urlText.Contains("_LOCAL_HOSTS = ('127.0.0.1', 'localhost')") &&
                    urlText.Contains("import socket as _socket"))
                {
                    urlText = urlText.Replace(
                        "_LOCAL_HOSTS = ('127.0.0.1', 'localhost')",
                        "# MRZH LANALLOW: reuse the socket shim allowlist (loopback + MRZH_LAN_HOST)\r\n" +
                        "_LOCAL_HOSTS = getattr(_socket, '_LOCAL_HOSTS', ('127.0.0.1', 'localhost'))");
                    File.WriteAllText(urlPath, urlText, new UTF8Encoding(false));
                }
            }
        }

        /// <summary>
        /// 服务器按 EID 区分账号。启动前按当前启动器账号重建客户端配置，
        /// 并清掉上次的登录缓存。
        /// </summary>
        private static void UpdateClientConfig(string clientRuntimeDir, string playerName, string eid, bool resetIdentity, NativeRelay relay)
        {
            // With no reset requested and neither name nor EID given, the existing clientconfig is
            // left exactly as it is.
            if (!resetIdentity && string.IsNullOrWhiteSpace(eid) && string.IsNullOrWhiteSpace(playerName))
                return;

            try
            {
                string configPath = Path.Combine(clientRuntimeDir, "Documents", "configs", "clientconfig");
                Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> cfg = null;
                if (File.Exists(configPath))
                {
                    // An unreadable or non-JSON file is treated as empty, so the rewrite starts
                    // from a fresh dictionary and drops its other keys.
                    try { cfg = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(configPath, Encoding.UTF8)); }
                    catch { cfg = null; }
                }
                if (cfg == null) cfg = new Dictionary<string, object>();

                // When the stored name differs and no EID is supplied, the stored EID is blanked
                // so the previous account's identity does not follow the new name. The same name
                // keeps its stored EID. Login cache keys are cleared whenever a name is given.
                if (!string.IsNullOrWhiteSpace(playerName))
                {
                    string oldAccount = cfg.ContainsKey("last_username") && cfg["last_username"] != null
                        ? cfg["last_username"].ToString() : "";
                    if (!string.Equals(oldAccount, playerName, StringComparison.Ordinal) &&
                        string.IsNullOrWhiteSpace(eid))
                    {
                        cfg["eid"] = "";
                    }
                    cfg["last_username"] = playerName;
                    cfg["last_login_info"] = new Dictionary<string, object>();
                    cfg["server_accounts"] = new object[0];
                }

                // An explicit EID takes precedence over resetIdentity. A reset generates a new EID
                // only when none is supplied: 12 random bytes Base64-encode to exactly 16
                // characters with no padding.
                if (!string.IsNullOrWhiteSpace(eid))
                {
                    cfg["eid"] = eid;
                    cfg["last_login_info"] = new Dictionary<string, object>();
                    cfg["server_accounts"] = new object[0];
                }
                else if (resetIdentity)
                {
                    byte[] raw = new byte[12];
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(raw); }
                    cfg["eid"] = Convert.ToBase64String(raw);
                    cfg["last_login_info"] = new Dictionary<string, object>();
                    cfg["server_accounts"] = new object[0];
                }

                string json = serializer.Serialize(cfg);
                json = EscapeNonAscii(json);
                File.WriteAllText(configPath, json, new UTF8Encoding(false));
                relay.WriteLog("Updated clientconfig for account=" + playerName);
            }
            catch (Exception ex)
            {
                relay.WriteLog("WARNING: failed to update clientconfig: " + ex.Message);
            }
        }

        /// <summary>
        /// Escapes per UTF-16 code unit with four lower-case hex digits. A character outside the
        /// basic plane becomes two escapes (its surrogate pair), which JSON readers combine back.
        /// </summary>
        private static string EscapeNonAscii(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c > 127)
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        private static void LaunchWindowPositionHelper(
            string runtimeRoot, string clientRuntimeDir, int clientPid, int monitorIndex, bool existing)
        {
            // Runs window_position.ps1 from the runtime root only if it exists, passing the client
            // PID, the state file path, the monitor index and -Existing for a reused client. The
            // started PowerShell process is neither awaited nor kept.
            string helperPath = Path.Combine(runtimeRoot, "window_position.ps1");
            if (!File.Exists(helperPath)) return;

            try
            {
                string statePath = Path.Combine(
                    clientRuntimeDir,
                    "Documents",
                    "configs",
                    "window_position.json");
                // For PID 1234 on monitor 0 with a reused client, the tail reads "-ClientPid 1234
                // -StatePath "…\window_position.json" -Monitor 0 -Existing".
                string arguments = string.Format(
                    "-NoProfile -ExecutionPolicy Bypass -File \"{0}\" -ClientPid {1} -StatePath \"{2}\" -Monitor {3}{4}",
                    helperPath,
                    clientPid,
                    statePath,
                    monitorIndex,
                    existing ? " -Existing" : "");

                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", arguments);
                psi.WorkingDirectory = runtimeRoot;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                Process.Start(psi);
            }
            catch
            {
                // Window placement is a convenience feature, never a launch prerequisite.
            }
        }

        private static void SyncCustomSplashLogo(string clientLaunchRoot, NativeRelay relay)
        {
            try
            {
                // Copies an optional user image from Documents\configs\splash_init.png over
                // res\init.png in the install folder. Errors are logged when relay is given and
                // never stop the launch.
                string customPath = Path.Combine(
                    clientLaunchRoot,
                    "Documents",
                    "configs",
                    "splash_init.png");
                if (!File.Exists(customPath))
                    return;

                string targetPath = Path.Combine(clientLaunchRoot, "res", "init.png");
                // The copy is skipped when the target already has the same length and SHA-256, so
                // it runs only after the custom image changes. Lengths are compared first, so
                // hashes are computed only for same-size files.
                if (File.Exists(targetPath))
                {
                    FileInfo source = new FileInfo(customPath);
                    FileInfo target = new FileInfo(targetPath);
                    if (source.Length == target.Length &&
                        string.Equals(
                            PatchSync.ComputeSha256(customPath),
                            PatchSync.ComputeSha256(targetPath),
                            StringComparison.Ordinal))
                    {
                        return;
                    }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                // Copying to a temp name tagged with the launcher PID first leaves init.png intact
                // if the copy fails. The old file is deleted before the move because File.Move
                // does not overwrite on .NET Framework.
                string tempPath = targetPath + "." + Process.GetCurrentProcess().Id + ".tmp";
                try
                {
                    File.Copy(customPath, tempPath, true);
                    if (File.Exists(targetPath))
                        File.Delete(targetPath);
                    File.Move(tempPath, targetPath);
                    if (relay != null)
                        relay.WriteLog("Synced custom splash logo: client/res/init.png");
                }
                finally
                {
                    // Removes the temp file whenever the move did not complete.
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                    catch { /* best-effort cleanup */ }
                }
            }
            catch (Exception ex)
            {
                if (relay != null)
                    relay.WriteLog("WARNING: failed to sync custom splash logo: " + ex.Message);
            }
        }

        private static void LaunchGraphicsCompanionIfPresent(string runtimeRoot, string clientLaunchRoot, int clientPid)
        {
            // Runs the optional companion script through py.exe in the Windows folder, where "-3"
            // asks for a Python 3 interpreter. The script is read from the runtime root, but the
            // client exe and qualityconfig paths come from the real install folder. Either file
            // missing skips it silently.
            string companionPath = Path.Combine(
                runtimeRoot,
                "tools",
                "graphics",
                "frame_timer_companion.py");
            if (!File.Exists(companionPath)) return;

            try
            {
                string py = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "py.exe");
                if (!File.Exists(py)) return;

                string clientPath = Path.Combine(clientLaunchRoot, "lifeafter.exe");
                string configPath = Path.Combine(
                    clientLaunchRoot,
                    "Documents",
                    "configs",
                    "qualityconfig");
                string arguments = string.Format(
                    "-3 \"{0}\" --pid {1} --client \"{2}\" --config \"{3}\"",
                    companionPath,
                    clientPid,
                    clientPath,
                    configPath);
                ProcessStartInfo psi = new ProcessStartInfo(py, arguments);
                psi.WorkingDirectory = runtimeRoot;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                Process.Start(psi);
            }
            catch
            {
                // The graphics companion is optional; missing Python must not block play.
            }
        }
    }

    /// <summary>
    /// Holds the adapter summary. Empty strings mean no discrete or integrated match, and isHybrid
    /// is true only when both lists were non-empty.
    /// </summary>
    internal sealed class GpuSummary
    {
        public bool isHybrid;
        public string[] adapters = new string[0];
        public string discreteGpu = "";      // 独显
        public string integratedGpu = "";    // 集显（与独显同时存在时判为「混合显卡」）
    }

    /// <summary>
    /// 读取/写入 Windows 图形设置里的「每应用显卡偏好」。
    /// 0 = 系统默认, 1 = 节能/集显, 2 = 高性能/独显。
    /// </summary>
    internal static class GpuPreferenceHelper
    {
        /// <summary>
        /// Per-user registry key whose value names are full exe paths and whose data is a
        /// semicolon-terminated option list such as "GpuPreference=2;".
        /// </summary>
        private const string UserGpuPreferencesSubKey =
            @"Software\Microsoft\DirectX\UserGpuPreferences";

        private static readonly object CacheLock = new object();
        /// <summary>
        /// Read and set only under CacheLock; stays null until the first completed detection.
        /// </summary>
        private static GpuSummary cachedSummary;

        /// <summary>
        /// Lower-case substrings matched against "name vendor"; any hit drops the adapter from
        /// every list of the summary.
        /// </summary>
        private static readonly string[] VirtualAdapterKeywords =
        {
            "microsoft basic", "microsoft remote", "remote desktop", "rdp",
            "parsec", "oray", "sunlogin", "virtual display", "iddsample",
            "luminoncore", "citrix", "vmware", "virtualbox", "spacedesk",
            "todesk", "anydesk", "displaylink", "meta virtual"
        };

        /// <summary>AMD 核显型号关键词</summary>
        private static readonly string[] AmdIntegratedKeywords =
        {
            "radeon(tm) graphics", "radeon graphics", "radeon(tm) vega",
            "vega 3", "vega 6", "vega 7", "vega 8", "vega 9", "vega 10", "vega 11",
            "610m", "660m", "680m", "740m", "760m", "780m", "860m", "880m", "890m"
        };

        /// <summary>
        /// Matched against the name padded with a space on both ends, so " rx " needs RX as its own
        /// word. A name ending in "rx 6600" hits, but a word such as "prx" does not.
        /// </summary>
        private static readonly string[] AmdDiscreteKeywords =
        {
            " rx ", " r9 ", " r7 ", " r5 ", "radeon pro", "firepro",
            "radeon vii", "radeon hd ", "radeon r", " xt", " xtx", " gre"
        };

        /// <summary>检测机器上的 GPU 列表并推导出独显/集显。</summary>
        public static GpuSummary DetectGpuSummary()
        {
            // The WMI probe runs outside the lock, so two first callers may both probe, but only
            // the first stored result is kept and returned to both. Once set, the summary is never
            // refreshed for the life of the process.
            lock (CacheLock)
            {
                if (cachedSummary != null) return cachedSummary;
            }
            GpuSummary result = ProbeGpuSummary();
            lock (CacheLock)
            {
                if (cachedSummary == null) cachedSummary = result;
                return cachedSummary;
            }
        }

        private static GpuSummary ProbeGpuSummary()
        {
            List<string> allNames = new List<string>();
            List<string> discrete = new List<string>();
            List<string> integrated = new List<string>();

            try
            {
                // Enumerates every Win32_VideoController. Any WMI failure is swallowed and leaves
                // whatever was collected so far, possibly an empty summary.
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT Name, AdapterCompatibility, PNPDeviceID FROM Win32_VideoController"))
                using (var collection = searcher.Get())
                {
                    foreach (System.Management.ManagementBaseObject obj in collection)
                    {
                        string name = (obj["Name"] as string ?? "").Trim();
                        string vendor = (obj["AdapterCompatibility"] as string ?? "").Trim();
                        string pnp = (obj["PNPDeviceID"] as string ?? "").Trim();
                        // Unnamed and excluded adapters are dropped before classification. Names
                        // are de-duplicated ignoring case, so two identical cards count once.
                        if (string.IsNullOrEmpty(name)) continue;
                        if (IsVirtualAdapter(name, vendor)) continue;
                        if (!ContainsIgnoreCase(allNames, name)) allNames.Add(name);

                        int kind = ClassifyGpu(name, vendor, pnp);
                        if (kind > 0)
                        {
                            if (!ContainsIgnoreCase(discrete, name)) discrete.Add(name);
                        }
                        else if (kind < 0)
                        {
                            if (!ContainsIgnoreCase(integrated, name)) integrated.Add(name);
                        }
                        // 未知 GPU：既不算独显也不算集显。
                    }
                }
            }
            catch { }

            GpuSummary s = new GpuSummary();
            s.adapters = allNames.ToArray();
            // Only the first discrete and first integrated names are kept, in WMI enumeration
            // order.
            s.discreteGpu = discrete.Count > 0 ? discrete[0] : "";
            s.integratedGpu = integrated.Count > 0 ? integrated[0] : "";
            s.isHybrid = discrete.Count > 0 && integrated.Count > 0;
            return s;
        }

        private static bool IsVirtualAdapter(string name, string vendor)
        {
            string nameAndVendor = (name + " " + vendor).ToLowerInvariant();
            foreach (string k in VirtualAdapterKeywords)
            {
                if (nameAndVendor.Contains(k)) return true;
            }
            return false;
        }

        /// <summary>
        /// 对显卡名/厂商进行分类：1=独显, -1=集显(Intel 核显 / AMD 核显), 0=未知。
        /// AMD 先按独显关键词判断，再按核显关键词判断。
        /// </summary>
        internal static int ClassifyGpu(string name, string vendor, string pnpDeviceId)
        {
            // Inputs are lower-cased, the PNP ID upper-cased, and nulls turned into empty strings,
            // so every check below is a plain Contains.
            string n = (name ?? "").ToLowerInvariant();
            string v = (vendor ?? "").ToLowerInvariant();
            string p = (pnpDeviceId ?? "").ToUpperInvariant();

            // The first vendor branch is tested first and any hit returns discrete, so it outranks
            // the later branches. The name substrings "rtx" and "gtx" also land here whatever the
            // vendor.
            if (p.Contains("VEN_10DE") || v.Contains("nvidia") ||
                n.Contains("nvidia") || n.Contains("geforce") || n.Contains("quadro") ||
                n.Contains("rtx") || n.Contains("gtx"))
                return 1;

            if (p.Contains("VEN_1002") || v.Contains("amd") ||
                v.Contains("advanced micro devices") || v.StartsWith("ati ", StringComparison.Ordinal) || v.Equals("ati", StringComparison.Ordinal) ||
                n.Contains("amd ") || n.Contains("radeon"))
            {
                // Order matters within this branch. A name containing " rx " returns 1. One
                // containing "radeon(tm) graphics" returns -1, as does one containing "780m" with
                // no discrete keyword. A name matching neither list returns 1 unless it contains
                // "graphics".
                string padded = " " + n + " ";
                foreach (string k in AmdDiscreteKeywords)
                {
                    if (padded.Contains(k)) return 1;
                }
                foreach (string k in AmdIntegratedKeywords)
                {
                    if (n.Contains(k)) return -1;
                }
                if (!n.Contains("graphics")) return 1;
                return -1;
            }

            if (p.Contains("VEN_8086") || v.Contains("intel") || n.Contains("intel"))
            {
                // In the third branch every adapter is integrated except names with "arc" plus one
                // of a3, a5, a7, b5 or b7. A name with "arc" and "a770" therefore returns 1.
                if (n.Contains("arc"))
                {
                    if (n.Contains("a3") || n.Contains("a5") || n.Contains("a7") ||
                        n.Contains("b5") || n.Contains("b7"))
                        return 1;
                }
                return -1;
            }

            // Unrecognized vendors return 0; they are still listed in adapters but counted as
            // neither discrete nor integrated.
            return 0;
        }

        internal static string FormatPreferenceValue(string existing, bool preferHighPerformance)
        {
            // Keeps every other option in order and drops any existing GpuPreference entry. For
            // example, "X=1;GpuPreference=1;" becomes "X=1;GpuPreference=2;" with high performance
            // and "X=1;" without it.
            List<string> entries = new List<string>();
            if (!string.IsNullOrWhiteSpace(existing))
            {
                foreach (string raw in existing.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string t = raw.Trim();
                    if (string.IsNullOrEmpty(t)) continue;
                    if (t.StartsWith("GpuPreference=", StringComparison.OrdinalIgnoreCase))
                        continue;
                    entries.Add(t);
                }
            }
            // - preferHighPerformance=true  -> 显式 GpuPreference=2（独显）
            // - preferHighPerformance=false -> 不写这一项（与 Windows 图形设置里
            //   选「系统默认」一致）
            if (preferHighPerformance) entries.Add("GpuPreference=2");
            // Null tells the caller nothing is left and the registry value should be deleted
            // rather than written as empty.
            if (entries.Count == 0) return null;
            return string.Join(";", entries.ToArray()) + ";";
        }

        /// <summary>
        /// 高性能时为客户端 exe 写 GpuPreference=2(独显)；
        /// 否则去掉 GpuPreference，交给系统默认。
        /// </summary>
        public static int ApplyGameGpuPreference(
            string gameRootDir,
            string runtimeRootDir,
            bool preferHighPerformance,
            Action<string> log = null)
        {
            // Only existing exe files are touched; without a junction both roots resolve to one
            // path, which is handled once.
            List<string> exePaths = CollectClientExePaths(gameRootDir, runtimeRootDir);
            if (exePaths.Count == 0) return 0;

            int changedCount = 0;
            try
            {
                // CreateSubKey opens the key or creates it, so a first-time user still gets a
                // value written.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UserGpuPreferencesSubKey))
                {
                    if (key == null) return 0;
                    foreach (string exePath in exePaths)
                    {
                        string existing = key.GetValue(exePath) as string;
                        string value = FormatPreferenceValue(existing, preferHighPerformance);
                        // Each exe ends in one of three outcomes: the value is deleted when
                        // nothing remains, written when it differs, or left alone. changedCount
                        // counts only real deletes and writes, so repeated launches with an
                        // unchanged setting return 0.
                        if (value == null)
                        {
                            if (existing != null)
                            {
                                // The false argument makes a value that has already vanished a
                                // no-op instead of an exception.
                                key.DeleteValue(exePath, false);
                                changedCount++;
                                if (log != null)
                                    log("Cleared Windows GPU preference for " + exePath + " (system default)");
                            }
                        }
                        else if (!string.Equals(existing, value, StringComparison.Ordinal))
                        {
                            key.SetValue(exePath, value, Microsoft.Win32.RegistryValueKind.String);
                            changedCount++;
                            if (log != null)
                                log("Applied Windows high-performance GPU preference (" + value + ") for " + exePath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Registry errors are logged, and the count of changes made before the failure is
                // still returned.
                if (log != null) log("WARNING: failed to update Windows GPU preference: " + ex.Message);
            }
            return changedCount;
        }

        private static List<string> CollectClientExePaths(string gameRootDir, string runtimeRootDir)
        {
            List<string> exePaths = new List<string>();
            AddClientExeCandidate(exePaths, gameRootDir);
            AddClientExeCandidate(exePaths, runtimeRootDir);
            return exePaths;
        }

        private static void AddClientExeCandidate(List<string> list, string rootDir)
        {
            if (string.IsNullOrWhiteSpace(rootDir)) return;
            try
            {
                // Builds root plus client\lifeafter.exe as a full path. A root that makes
                // GetFullPath throw is ignored by the empty catch.
                string exePath = Path.GetFullPath(Path.Combine(
                    rootDir.Trim().TrimEnd('\\'), "client", "lifeafter.exe"));
                if (!File.Exists(exePath)) return;
                // Missing files and case-insensitive duplicates are skipped, so the list holds at
                // most two distinct existing paths.
                if (!ContainsIgnoreCase(list, exePath)) list.Add(exePath);
            }
            catch
            {
            }
        }

        private static bool ContainsIgnoreCase(List<string> list, string value)
        {
            // Linear ordinal case-insensitive scan over short lists of adapter names or exe paths.
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], value, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }

    /// <summary>启动器本地配置</summary>
    internal sealed class LauncherConfig
    {
        /// <summary>
        /// These field initializers are the defaults for a fresh config.
        /// </summary>
        public string GameInstallDir = "";
        public string CdnBaseUrl = "https://dl.gamehub.example";
        public int DownloadConcurrency = 4;
        public int DownloadSpeedLimitMBps = 0;
        public string ServerHost = LauncherConfigStore.DefaultHost;
        public string PlayerName = "";
        public string Eid = "";
        /// <summary>
        /// These default ports equal the stock numbers RenderInitPy replaces, so defaults leave the
        /// ports in init.py unchanged.
        /// </summary>
        public int GamePort = LauncherConfigStore.DefaultGamePort;
        public int ListPort = LauncherConfigStore.DefaultListPort;
        public List<string> RecentAccounts = new List<string>();
        /// <summary>
        /// True writes GpuPreference=2 for the client exe; false removes any GpuPreference entry
        /// rather than writing an energy-saving value.
        /// </summary>
        public bool PreferHighPerformanceGpu = true;
        /// <summary>
        /// Passed unchanged to window_position.ps1 as its -Monitor argument.
        /// </summary>
        public int MonitorIndex = 0;
        public bool CloseToTray = false;
        public bool MinimizeToTrayOnLaunch = true;
        public bool AutoStopRelayOnGameExit = true;
        public bool VideoBgEnabled = true;
        public int VideoVolume = 65;
        public bool VideoMuted = false;
        public bool UiSoundEnabled = true;
        public int AudioDefaultsVersion = 1;
        public string BgTheme = "cg";
        public string WebsiteUrl = "https://gamehub.example";
        public bool AutoLogin = true;
    }
}
