/*
 * Entry point of the launcher. It sets process-wide networking defaults, then either runs a self
 * test that writes a report file, or starts the GUI while holding a mutex tied to the install
 * folder. A second launch from the same folder signals a named wake event and exits with 0; a
 * launch with the upgrade argument waits up to 3 s for the old process to release the mutex.
 * Before the window is created, old upgrade leftovers are removed and the embedded runtime loader
 * is installed. The mutex is released when the GUI returns.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MivaFen.Core;

namespace MivaFen
{
    internal static class Program
    {
        /// <summary>
        /// Passed to the runtime loader, where it names the per-version native folder, and written
        /// into the self-test report.
        /// </summary>
        public const string LauncherVersion = "3.1.2";

        [STAThread]
        private static int Main(string[] args)
        {
            // Allows TLS 1.0, 1.1 and 1.2 for outgoing HTTPS and raises the per-host connection
            // limit to 32.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 32;
            // The trailing backslash is removed so the same folder always hashes to the same mutex
            // name.
            string rootDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
            // The self test runs before the mutex is taken, so it also works while a launcher is
            // already open.
            if (args != null && args.Length > 0 && string.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunSelfTest(rootDir);
            }

            int upgradedFromPid;
            // Upgrade mode needs the flag followed by a positive integer process id.
            bool upgraded = args != null && args.Length >= 2
                && string.Equals(args[0], "--upgraded-from", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(args[1], out upgradedFromPid) && upgradedFromPid > 0;

            // 每个安装目录只允许运行一个启动器；第二次启动时唤醒已有窗口
            string rootHash = ComputeRootHash(rootDir);
            // The Local\ prefix puts both objects in the current session's namespace, so each
            // session gets its own single launcher.
            string mutexName = "Local\\Kuaile101Launcher_" + rootHash;
            string wakeEventName = "Local\\Kuaile101Launcher_Wake_" + rootHash;
            using (Mutex mutex = new Mutex(false, mutexName))
            {
                bool acquired;
                try
                {
                    // 自升级场景：等老进程释放互斥体
                    acquired = mutex.WaitOne(upgraded ? 3000 : 0);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex means the previous owner exited without releasing it;
                    // ownership still passes to this thread.
                    acquired = true;
                }

                if (!acquired)
                {
                    try
                    {
                        // If no wake event exists, the failure is swallowed and this instance
                        // still exits with 0.
                        using (EventWaitHandle wake = EventWaitHandle.OpenExisting(wakeEventName))
                        {
                            wake.Set();
                        }
                    }
                    catch { }
                    return 0;
                }

                try
                {
                    SelfUpdater.CleanupOldUpgradeArtifacts(Application.ExecutablePath);
                    EmbeddedRuntimeLoader.Install(LauncherVersion);
                    return RunGui(rootDir, wakeEventName);
                }
                finally
                {
                    // Reached only after a successful acquire, since the path that fails to
                    // acquire returns earlier.
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Because RunGui is not inlined, its references to the form and its libraries stay out of
        /// Main. They are resolved when RunGui is first compiled, which happens after the embedded
        /// assembly resolver is installed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int RunGui(string rootDir, string wakeEventName)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var mainForm = new LauncherHostForm(rootDir, wakeEventName, LauncherVersion))
            {
                Application.Run(mainForm);
            }
            return 0;
        }

        /// <summary>
        /// Lowercasing makes paths that differ only in case share one mutex. The result is the
        /// first 16 hex characters (8 bytes) of the SHA-256 of the UTF-8 path.
        /// </summary>
        private static string ComputeRootHash(string rootDir)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(rootDir.ToLowerInvariant()))).Replace("-", "").Substring(0, 16);
            }
        }

        /// <summary>
        /// 自检：不弹 WebView2 窗口，仅验证配置加载 + 文件存在 + TCP 探测 + 补丁同步，结果写到 capture/self_test.txt
        /// </summary>
        private static int RunSelfTest(string rootDir)
        {
            string captureDir = Path.Combine(rootDir, "capture");
            Directory.CreateDirectory(captureDir);
            string outFile = Path.Combine(captureDir, "self_test.txt");
            var lines = new System.Collections.Generic.List<string>();
            bool allOk = true;
            try
            {
                var config = LauncherConfigStore.Load(rootDir);
                lines.Add("VERSION=" + LauncherVersion);
                lines.Add($"CONFIG host={config.ServerHost} game_port={config.GamePort} list_port={config.ListPort}");
                // Paths are relative to the launcher folder; any missing file fails the test.
                string[] requiredFiles = new[] { "start_backup.ps1", "lan_relay.ps1", "window_position.ps1", @"client\lifeafter.exe" };
                foreach (var rel in requiredFiles)
                {
                    bool exists = File.Exists(Path.Combine(rootDir, rel));
                    lines.Add($"FILE {rel} exists={exists}");
                    if (!exists) allOk = false;
                }
                int listLatencyMs, gameLatencyMs;
                // Each probe has a 3.5 s budget, and a failed probe on either port fails the test.
                bool listOk = PatchSync.ProbeTcp(config.ServerHost, config.ListPort, 3500, out listLatencyMs);
                bool gameOk = PatchSync.ProbeTcp(config.ServerHost, config.GamePort, 3500, out gameLatencyMs);
                lines.Add($"PROBE list({config.ListPort})={listOk} ({listLatencyMs}ms) game({config.GamePort})={gameOk} ({gameLatencyMs}ms)");
                if (!listOk || !gameOk) allOk = false;
                var sync = PatchSync.SyncPatches(rootDir, config.ServerHost, config.ListPort, false, null);
                // Only Reachable affects the verdict; the counts and message are just recorded.
                lines.Add($"PATCH reachable={sync.Reachable} version={sync.Version} updated={sync.UpdatedCount} unchanged={sync.UnchangedCount} msg={sync.Message}");
                if (!sync.Reachable) allOk = false;
            }
            catch (Exception ex)
            {
                // An exception skips the remaining checks, but the report is still written with
                // the exception text and a FAIL verdict.
                allOk = false;
                lines.Add("EXCEPTION: " + ex);
            }
            lines.Add("SELF_TEST=" + (allOk ? "PASS" : "FAIL"));
            // The report is written as UTF-8 without a byte order mark; the exit code is 0 for
            // PASS and 1 for FAIL.
            File.WriteAllLines(outFile, lines.ToArray(), new UTF8Encoding(false));
            return allOk ? 0 : 1;
        }
    }
}
