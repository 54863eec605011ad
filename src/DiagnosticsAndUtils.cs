/*
 * Desktop helpers: checking and opening web links, listing monitors for a display choice, creating
 * a desktop shortcut through a one-line PowerShell script, and packing logs and config files into
 * a diagnostic zip. The zip export stages copies in a temporary folder, includes only the tail of
 * the boot log, and removes the staging folder whether packing succeeds or fails. The shortcut
 * helper reports a timeout or a nonzero exit code as an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace MivaFen.Core
{
    /// <summary>
    /// 显示器选项
    /// </summary>
    internal sealed class DisplayOption
    {
        /// <summary>
        /// 0 means the automatic choice; 1 and up follow the sorted screen order from
        /// GetDisplayOptions.
        /// </summary>
        public int index;
        public string label = "";
    }

    /// <summary>
    /// 诊断导出、桌面快捷方式、显示器枚举等小工具
    /// </summary>
    internal static class DiagnosticsAndUtils
    {
        public const string DesktopShortcutName = "lorlavia·快乐101.lnk";

        /// <summary>
        /// Accepts only absolute http or https links that have a host and no user-info part, after
        /// trimming. Links starting with ftp:, bare host names and links with user@ before the host
        /// all return false.
        /// </summary>
        public static bool TryGetHttpUrl(string value, out Uri uri)
        {
            uri = null;
            string trimmed = (value ?? "").Trim();
            if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out uri))
            {
                return false;
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }
            if (string.IsNullOrEmpty(uri.Host))
            {
                return false;
            }
            return string.IsNullOrEmpty(uri.UserInfo);
        }

        public static void OpenHttpUrl(string value)
        {
            Uri uri;
            if (!TryGetHttpUrl(value, out uri))
            {
                throw new ArgumentException("网址须以 http:// 或 https:// 开头。");
            }
            // Shell execution hands the link to the system's default handler.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }

        public static List<DisplayOption> GetDisplayOptions()
        {
            List<DisplayOption> items = new List<DisplayOption>();
            items.Add(new DisplayOption { index = 0, label = "自动（记忆上次位置）" });
            // Sorting a copy leaves the array from Screen.AllScreens in its original order.
            Screen[] screens = (Screen[])Screen.AllScreens.Clone();
            Array.Sort(screens, delegate(Screen a, Screen b)
            {
                // Primary screen first, then device names in case-insensitive ordinal order, so
                // the primary screen is always option 1.
                if (a.Primary != b.Primary) return a.Primary ? -1 : 1;
                return string.Compare(a.DeviceName, b.DeviceName, StringComparison.OrdinalIgnoreCase);
            });
            for (int i = 0; i < screens.Length; i++)
            {
                Screen s = screens[i];
                string primary = s.Primary ? " · 主屏" : "";
                items.Add(new DisplayOption { index = i + 1, label = string.Format("显示器 {0} ({1}×{2}{3})", i + 1, s.Bounds.Width, s.Bounds.Height, primary) });
            }
            return items;
        }

        /// <summary>
        /// A non-blank workingDirectory replaces rootDir as the shortcut's working directory.
        /// </summary>
        public static void CreateDesktopShortcut(string rootDir, string exePath, string workingDirectory = null)
        {
            if (!string.IsNullOrWhiteSpace(workingDirectory))
            {
                rootDir = workingDirectory;
            }
            string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), DesktopShortcutName);
            // Paths go inside PowerShell single-quoted strings, where a quote must be written
            // twice; the icon is the first one in the executable.
            string script = string.Format(
                "$ws = New-Object -ComObject WScript.Shell; $s = $ws.CreateShortcut('{0}'); " +
                "$s.TargetPath = '{1}'; $s.WorkingDirectory = '{2}'; $s.IconLocation = '{1},0'; $s.Save()",
                shortcutPath.Replace("'", "''"), exePath.Replace("'", "''"), rootDir.Replace("'", "''"));
            // Double quotes are backslash-escaped because the whole script is passed as one quoted
            // -Command argument.
            ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (Process process = Process.Start(psi))
            {
                // After 8 s the process is killed, ignoring kill errors, and a TimeoutException is
                // thrown; a nonzero exit code becomes InvalidOperationException.
                if (!process.WaitForExit(8000))
                {
                    try { process.Kill(); } catch { }
                    throw new TimeoutException("创建桌面快捷方式超时。");
                }
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("ExitCode=" + process.ExitCode);
                }
            }
        }

        /// <summary>
        /// Looks for logs under gameDir when it is given, else under launcherDataDir. Writes the
        /// zip to the capture folder of launcherDataDir with a timestamp, to the second, in its
        /// name, and returns that path.
        /// </summary>
        public static string ExportDiagnosticZip(string launcherDataDir, string gameDir = null)
        {
            string root = string.IsNullOrWhiteSpace(gameDir) ? launcherDataDir : gameDir;
            string captureDir = Path.Combine(launcherDataDir, "capture");
            Directory.CreateDirectory(captureDir);
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string tempDir = Path.Combine(Path.GetTempPath(), "kuaile101-diag-" + stamp);
            string zipPath = Path.Combine(captureDir, "kuaile101-diag-" + stamp + ".zip");
            Directory.CreateDirectory(tempDir);
            try
            {
                string[] candidates = new string[]
                {
                    Path.Combine(captureDir, "launcher_gui.log"),
                    Path.Combine(captureDir, "lan_relay.log"),
                    Path.Combine(captureDir, "launcher_upgrade.log"),
                    Path.Combine(captureDir, "self_test.txt"),
                    Path.Combine(LauncherConfigStore.LauncherDataDir, "launcher_config.json"),
                    Path.Combine(root, "launcher.log"),
                    LauncherConfigStore.ConfigPath(root),
                    Path.Combine(root, "lan_config.json"),
                };
                int copied = 0;
                // Copies are stored by bare file name, so a later candidate with the same name
                // replaces an earlier one.
                foreach (string src in candidates)
                {
                    if (File.Exists(src))
                    {
                        File.Copy(src, Path.Combine(tempDir, Path.GetFileName(src)), true);
                        copied++;
                    }
                }
                string bootLog = Path.Combine(root, "boot_log.txt");
                if (File.Exists(bootLog))
                {
                    // Only the last 512 KiB (524,288 bytes) of the boot log is copied.
                    CopyTail(bootLog, Path.Combine(tempDir, "boot_log_tail.txt"), 512 * 1024);
                    copied++;
                }
                if (copied == 0)
                {
                    // A placeholder note is written when nothing was found, so the archive always
                    // contains at least one file.
                    File.WriteAllText(Path.Combine(tempDir, "info.txt"), "暂无可收集的日志文件。", new UTF8Encoding(false));
                }
                // CreateFromDirectory throws if the target exists, so a zip left from the same
                // second is removed first.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                ZipFile.CreateFromDirectory(tempDir, zipPath, CompressionLevel.Optimal, false);
                return zipPath;
            }
            finally
            {
                // Cleanup errors are ignored so they never replace the returned path or the
                // original exception.
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }

        private static void CopyTail(string srcPath, string dstPath, int maxBytes)
        {
            // FileShare.ReadWrite allows reading a log that another process still has open for
            // writing.
            using (FileStream src = new FileStream(srcPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long len = src.Length;
                // For a 2,000,000-byte file with maxBytes 524,288, copying starts at byte
                // 1,475,712; shorter files are copied whole.
                long start = Math.Max(0, len - maxBytes);
                src.Seek(start, SeekOrigin.Begin);
                using (FileStream dst = File.Create(dstPath))
                {
                    byte[] buffer = new byte[64 * 1024];
                    int n;
                    while ((n = src.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        dst.Write(buffer, 0, n);
                    }
                }
            }
        }

        public static void OpenFolder(string path)
        {
            // Creating the folder first means Explorer can open it even if it did not exist yet.
            Directory.CreateDirectory(path);
            Process.Start("explorer.exe", path);
        }

        public static void RevealFileInExplorer(string filePath)
        {
            // The /select switch opens the containing folder with the file highlighted.
            Process.Start("explorer.exe", "/select,\"" + filePath + "\"");
        }
    }
}
