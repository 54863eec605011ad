/*
 * Reads a JSON manifest from the CDN and checks every part, segment and path in it. Each pending
 * part is downloaded into a staging folder under the install directory, its SHA-256 is checked, it
 * is unpacked, and its id is recorded in a state file so an interrupted run resumes. Files of 32
 * MiB or more are fetched as four concurrent byte ranges tracked in a sidecar ".ranges" file;
 * smaller files, or servers that refuse ranges, use one appending stream. Both paths share one
 * rate limiter and one progress tracker. Repair removes damaged parts from the state before
 * reinstalling, and further helpers choose, validate, locate and remove an install folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ZstdSharp;

namespace MivaFen.Core {
    internal static class GameInstaller {
        /// <summary>
        /// A missing "parts" list or empty build id is rejected, as is any part with an empty or
        /// duplicate id, a non-positive size, a negative uncompressed size, a bad hash or an unsafe
        /// path. No partially checked manifest is ever returned.
        /// </summary>
        public static GameManifest FetchRemoteManifest(string cdnBaseUrl, int timeoutMs = 8000) {
            // The manifest is fetched from base + "/client/manifest.json" through Url, then
            // decoded as UTF-8 JSON into a plain dictionary.
            var root = Serializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(PatchSync.HttpGetBytes(Url(cdnBaseUrl, "manifest.json"), timeoutMs)));
            // Number yields 0 for a missing or non-numeric key, so a manifest without
            // schema_version fails here as well.
            if (root == null || Number(root, "schema_version") != 1) throw new InvalidDataException("游戏清单版本无效。");
            var m = new GameManifest { SchemaVersion = 1, GameName = Text(root, "game_name"), Version = Text(root, "version"), BuildId = Text(root, "build_id"), UpdatedAt = Text(root, "updated_at"), Notes = Text(root, "notes"), TotalDownloadBytes = Number(root, "total_download_bytes"), TotalInstallBytes = Number(root, "total_install_bytes"), RecommendedFreeBytes = Number(root, "recommended_free_bytes"), PartsBasePath = Text(root, "parts_base_path"), VerifyIndex = Text(root, "verify_index") };
            // Entries are turned into text with Convert.ToString, so a non-string entry becomes
            // its string form rather than being rejected.
            foreach (var f in Array(root, "required_files") ?? new object[0]) m.RequiredFiles.Add(Convert.ToString(f));
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in Array(root, "parts") ?? new object[0]) {
                var d = raw as IDictionary<string, object>;
                if (d == null) throw new InvalidDataException("游戏分卷清单无效。");
                var p = new ManifestPart { Id = Text(d, "id"), File = Text(d, "file"), Size = Number(d, "size"), UncompressedSize = Number(d, "uncompressed_size"), FileCount = (int)Number(d, "file_count"), Sha256 = Text(d, "sha256") };
                // The id set ignores case, so "P1" and "p1" count as duplicates. Other code
                // matches completed ids the same way.
                if (string.IsNullOrWhiteSpace(p.Id) || !ids.Add(p.Id) || p.Size <= 0 || p.UncompressedSize < 0 || !ValidHash(p.Sha256)) throw new InvalidDataException("游戏分卷信息无效。");
                // Used only for its throw; the returned string is ignored.
                SafeRelative(p.File);
                // Segments are optional. A part that lists them is downloaded piece by piece and
                // joined before extraction, and it is then checked against the part's own size and
                // hash.
                foreach (var rawSegment in Array(d, "segments") ?? new object[0]) {
                    var s = rawSegment as IDictionary<string, object>;
                    if (s == null) throw new InvalidDataException("游戏分片信息无效。");
                    var segment = new ManifestSegment { File = Text(s, "file"), Size = Number(s, "size"), Sha256 = Text(s, "sha256") };
                    SafeRelative(segment.File);
                    if (segment.Size <= 0 || !ValidHash(segment.Sha256)) throw new InvalidDataException("游戏分片信息无效。");
                    p.Segments.Add(segment);
                }
                m.Parts.Add(p);
            }
            if (m.Parts.Count == 0 || string.IsNullOrWhiteSpace(m.BuildId)) throw new InvalidDataException("游戏清单缺少分卷或版本号。");
            // Trailing slashes are trimmed only for this check. The base path is joined to file
            // names by plain concatenation when URLs are built, so its stored value may end with
            // '/'.
            if (!string.IsNullOrEmpty(m.PartsBasePath)) SafeRelative(m.PartsBasePath.TrimEnd('/'));
            if (!string.IsNullOrEmpty(m.VerifyIndex)) SafeRelative(m.VerifyIndex);
            return m;
        }
        /// <summary>
        /// Exactly 64 hex digits of either case; the comparison in Matches also ignores case.
        /// </summary>
        private static bool ValidHash(string s) { return s != null && s.Length == 64 && s.All(c => Uri.IsHexDigit(c)); }
        /// <summary>
        /// Four fixed client files decide whether the files are present. With no state file,
        /// presence alone marks the install as installed and complete. With a state file, installed
        /// also needs install_complete. A state file that fails to load is ignored and treated as
        /// absent.
        /// </summary>
        public static LocalInstallState InspectLocalInstall(string gameDir) {
            if (string.IsNullOrWhiteSpace(gameDir) || !Directory.Exists(gameDir)) return new LocalInstallState();
            LocalInstallState existing = null;
            try { existing = LoadState(gameDir); } catch { }
            // Each path goes through UnderRoot, which throws rather than returning false when a
            // path component is a reparse point; that exception reaches the caller.
            var present = new[] { "client/lifeafter.exe", "client/D3DX9_43.dll", "client/D3DCompiler_43.dll", "client/ccmini/msvcr100.dll" }.All(f => File.Exists(UnderRoot(gameDir, f)));
            if (existing == null) return new LocalInstallState { installed = present, install_complete = present };
            existing.installed = present && existing.install_complete;
            // Only a loaded state can report a partial download, which is any state not yet marked
            // complete.
            existing.hasPartialDownload = !existing.install_complete;
            return existing;
        }
        /// <summary>
        /// JSON record kept in the install root that holds the build id, the completed part ids and
        /// the completion flag.
        /// </summary>
        const string StateFile = ".selromex_install_state.json";
        /// <summary>
        /// Accepts only forward-slash relative paths: no leading '/', no backslash and no colon,
        /// which rules out drive prefixes and stream names. Every segment must be non-empty and not
        /// "." or "..", must not end in a dot or space, and must hold no invalid file-name
        /// characters. For example "data/a.bin" passes, while "data/../a.bin", "data//a.bin" and
        /// "data/" all throw.
        /// </summary>
        static string SafeRelative(string s) {
            if (string.IsNullOrWhiteSpace(s) || s.StartsWith("/") || s.Contains("\\") || s.Contains(":")) throw new InvalidDataException("清单路径无效。");
            foreach (var p in s.Split('/')) if (string.IsNullOrEmpty(p) || p == "." || p == ".." || p.EndsWith(".") || p.EndsWith(" ") || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("清单路径无效。");
            return s;
        }
        /// <summary>
        /// Validates the relative path, resolves it under root, and then proves that the result
        /// stays inside root and that no existing directory or file on the way is a reparse point.
        /// The prefix check includes the trailing separator, so root "D:\Game" does not accept a
        /// resolved "D:\Game2\x".
        /// </summary>
        static string UnderRoot(string root, string relative) {
            SafeRelative(relative.Replace('\\', '/'));
            // Example: root "D:\G\" gives fullRoot "D:\G" and prefix "D:\G\", and "client/a.dll"
            // resolves to "D:\G\client\a.dll".
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar), full = Path.GetFullPath(Path.Combine(fullRoot + Path.DirectorySeparatorChar, relative.Replace('/', Path.DirectorySeparatorChar))), prefix = fullRoot + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("文件路径超出安装目录。");
            // Walks from the target up through its parents while they remain under the prefix.
            // Missing components are skipped. Root itself never matches the prefix, so it is
            // checked separately below.
            for (var p = full; p != null && p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase); p = Path.GetDirectoryName(p)) if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("文件路径包含重解析点。");
            if (Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("安装目录是重解析点。");
            return full;
        }
        /// <summary>
        /// The length limit is raised to its maximum so a large manifest or verify index is not
        /// refused by the default limit.
        /// </summary>
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue, RecursionLimit = 100 }; }
        /// <summary>
        /// A missing key or null value yields "", and any other value yields its ToString form.
        /// </summary>
        static string Text(IDictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) && v != null ? v.ToString() : ""; }
        /// <summary>
        /// Anything that does not parse as a whole long, including a missing key, becomes 0.
        /// </summary>
        static long Number(IDictionary<string, object> d, string key) { long v; return long.TryParse(Text(d, key), out v) ? v : 0; }
        /// <summary>
        /// Returns null when the key is missing or the value is not a list; callers replace null
        /// with an empty array.
        /// </summary>
        static IList Array(IDictionary<string, object> d, string key) { object v; return d == null || !d.TryGetValue(key, out v) ? null : v as IList; }
        /// <summary>
        /// Every remote resource sits under "/client/" on the base. For example, base "B/" and
        /// relative "/m.json" give "B/client/m.json".
        /// </summary>
        static string Url(string baseUrl, string relative) { return baseUrl.TrimEnd('/') + "/client/" + relative.TrimStart('/'); }
        /// <summary>
        /// A missing file means a fresh install and returns null. A file that exists but has no
        /// completed_parts list throws instead of silently restarting.
        /// </summary>
        static LocalInstallState LoadState(string dir) { var path = Path.Combine(dir, StateFile); if (!File.Exists(path)) return null; var s = Serializer().Deserialize<LocalInstallState>(File.ReadAllText(path, Encoding.UTF8)); if (s == null || s.completed_parts == null) throw new InvalidDataException("安装记录无效。"); return s; }
        /// <summary>
        /// Writes to a uniquely named temp file, then swaps it in with File.Replace, or File.Move
        /// on first save, so readers never see a half-written state. The finally block removes the
        /// temp file if the swap did not happen. The timestamp uses the UTC round-trip format.
        /// </summary>
        static void SaveState(string dir, LocalInstallState state) {
            state.updated_at = DateTime.UtcNow.ToString("o"); var path = Path.Combine(dir, StateFile); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(temp, Serializer().Serialize(state), new UTF8Encoding(false)); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Fixed, ready drives are ordered by free space. The first one that is not the Windows
        /// drive and has at least 50 GiB free (50L &lt;&lt; 30 = 53,687,091,200 bytes) is
        /// preferred; otherwise the drive with the most free space is used, even if it is the
        /// system drive.
        /// </summary>
        public static string GetDefaultInstallDir() {
            var drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).OrderByDescending(d => d.AvailableFreeSpace).ToList();
            if (drives.Count == 0) throw new IOException("找不到可用的固定磁盘。");
            var systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            var drive = drives.FirstOrDefault(d => !string.Equals(d.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase) && d.AvailableFreeSpace >= (50L << 30)) ?? drives[0];
            return Path.Combine(drive.RootDirectory.FullName, "Ixdalin");
        }
        /// <summary>
        /// Never throws. Every rejection comes back as valid = false with an error text, and
        /// success fills the normalized path, drive space and existing-game flag. The checks run in
        /// order: ASCII only, drive-letter form, allowed characters, no dot segments, not a drive
        /// root, not a protected folder, no reparse point on the nearest existing ancestor.
        /// </summary>
        public static DirectoryCheckInfo CheckDirectory(string path) {
            var info = new DirectoryCheckInfo();
            try {
                if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("请选择完整的安装目录。");
                // Any character above 127 fails, so a folder named in a non-Latin script is
                // refused before the later checks run.
                info.hasNonAscii = path.Any(c => c > 127);
                if (info.hasNonAscii) { info.error = "请选择纯英文安装路径（不能包含中文或特殊字符，避免游戏引擎闪退）。"; return info; }
                // Only "X:\…" or "X:/…" is accepted; UNC paths, relative paths and drive-relative
                // forms such as "D:Games" all fail.
                if (!Path.IsPathRooted(path) || path.StartsWith("\\\\", StringComparison.Ordinal) || path.Length < 3 || !char.IsLetter(path[0]) || path[1] != ':' || (path[2] != '\\' && path[2] != '/')) { info.error = "请避开 C:\\Program Files 等系统受保护目录，建议安装到 D:\\Ixdalin。"; return info; }
                string rest = path.Substring(3);
                // The character set is limited to letters, digits, space, underscore, hyphen, dot
                // and separators. char.IsLetterOrDigit would accept non-ASCII letters, but the
                // ASCII check above has already rejected them.
                for (int i = 0; i < rest.Length; i++) { char c = rest[i]; if (!char.IsLetterOrDigit(c) && c != ' ' && c != '_' && c != '-' && c != '.' && c != '\\' && c != '/') { info.error = "请避开 C:\\Program Files 等系统受保护目录，建议安装到 D:\\Ixdalin。"; return info; } }
                // Runs before GetFullPath so that ".." or trailing dots cannot be normalized away
                // into a different folder.
                if (rest.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Any(c => c == "." || c == ".." || c.EndsWith(".") || c.EndsWith(" "))) { info.error = "请避开 C:\\Program Files 等系统受保护目录，建议安装到 D:\\Ixdalin。"; return info; }
                // For example "D:/Games/" becomes "D:\Games".
                info.path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var root = Path.GetPathRoot(info.path);
                // A bare drive such as "D:\" is refused. That ArgumentException is caught below
                // and shown with the shared message.
                if (string.Equals(info.path.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("不能选择磁盘根目录。");
                // Uses both the folders Windows reports and the same names on the chosen drive, so
                // "E:\Program Files" is blocked even when the real one is on C:. GetFolderPath can
                // return an empty string, and such entries are skipped.
                var blocked = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.Combine(root, "Program Files"), Path.Combine(root, "Program Files (x86)"), Path.Combine(root, "Windows"), Path.Combine(root, "ProgramData") };
                foreach (var b in blocked) {
                    if (string.IsNullOrWhiteSpace(b)) continue;
                    var normalized = Path.GetFullPath(b).TrimEnd('\\', '/');
                    // The match is equality or a prefix that ends in a backslash, so "D:\Windows"
                    // is blocked but "D:\Windows2" is not.
                    if (string.Equals(info.path, normalized, StringComparison.OrdinalIgnoreCase) || info.path.StartsWith(normalized + "\\", StringComparison.OrdinalIgnoreCase)) { info.error = "请避开 C:\\Program Files 等系统受保护目录，建议安装到 D:\\Ixdalin。"; return info; }
                }
                // The target may not exist yet, so the search climbs to the nearest existing
                // ancestor. An unknown drive ends with a null parent and a
                // DirectoryNotFoundException, whose own message is reported.
                var existing = info.path;
                while (!Directory.Exists(existing)) { existing = Path.GetDirectoryName(existing); if (existing == null) throw new DirectoryNotFoundException(); }
                // Every existing ancestor up to the drive root is checked, so a junction anywhere
                // above the target is refused.
                for (string check = existing; check != null; check = Path.GetDirectoryName(check)) {
                    if ((File.GetAttributes(check) & FileAttributes.ReparsePoint) != 0) { info.error = "请避开 C:\\Program Files 等系统受保护目录，建议安装到 D:\\Ixdalin。"; return info; }
                }
                // Free space is read from the drive of the existing ancestor, which is the drive
                // the install will use.
                var drive = new DriveInfo(Path.GetPathRoot(existing));
                info.freeBytes = drive.AvailableFreeSpace; info.totalBytes = drive.TotalSize; info.driveName = drive.Name;
                // Detects a client executable either directly in the folder or under its "client"
                // subfolder.
                info.hasExistingGame = File.Exists(Path.Combine(info.path, "lifeafter.exe")) || File.Exists(Path.Combine(info.path, "client", "lifeafter.exe"));
                info.valid = true;
            } catch (ArgumentException) { info.error = "请避开 C:\\Program Files 等系统受保护目录，建议安装到 D:\\Ixdalin。"; } catch (NotSupportedException) { info.error = "请避开 C:\\Program Files 等系统受保护目录，建议安装到 D:\\Ixdalin。"; } catch (PathTooLongException) { info.error = "请避开 C:\\Program Files 等系统受保护目录，建议安装到 D:\\Ixdalin。"; } catch (Exception ex) { info.error = ex.Message; }
            return info;
        }

        /// <summary>
        /// Searches in three phases and returns the first folder that InspectLocalInstall reports
        /// as installed. First come the app folder, its parent and their "work\1112" subfolders.
        /// Next come fixed folder names on each fixed drive and the first-level folders of Desktop
        /// and Downloads. Last comes a two-level scan of each drive root, capped at 500 ms and 600
        /// directory checks. It returns "" when nothing is found.
        /// </summary>
        public static string TryAutoLocateExistingGame(string appDir) {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var candidates = new List<string>();
            // Normalizes each path and drops duplicates without regard to case. Paths that cannot
            // be normalized are ignored, and insertion order is the order in which candidates are
            // checked.
            Action<string> add = delegate(string p) {
                if (string.IsNullOrWhiteSpace(p)) return;
                try {
                    var full = Path.GetFullPath(p).TrimEnd('\\', '/');
                    if (seen.Add(full)) candidates.Add(full);
                } catch { }
            };
            if (!string.IsNullOrWhiteSpace(appDir)) {
                add(appDir);
                // Trimming first makes "D:\A\B\" yield the parent "D:\A" rather than "D:\A\B".
                var parent = Path.GetDirectoryName(Path.GetFullPath(appDir).TrimEnd('\\', '/'));
                if (parent != null) add(parent);
                add(Path.Combine(appDir, "work", "1112"));
                if (parent != null) add(Path.Combine(parent, "work", "1112"));
            }
            var roots = new List<string>();
            // Querying a drive can throw for drives that are not ready or are inaccessible; such
            // drives are skipped.
            foreach (var drive in DriveInfo.GetDrives()) {
                try {
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    var root = drive.RootDirectory.FullName;
                    roots.Add(root);
                    add(Path.Combine(root, "Ixdalin"));
                    add(Path.Combine(root, "SelromexGames", "LifeAfter"));
                    add(Path.Combine(root, "LifeAfter"));
                    add(Path.Combine(root, "mrzh"));
                    add(Path.Combine(root, "mrzh", "work", "1112"));
                } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // 桌面 / Downloads 常见启动器目录（浅扫一层）
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            foreach (var scanRoot in new[] { desktop, downloads }) {
                try {
                    if (!Directory.Exists(scanRoot)) continue;
                    foreach (var d in Directory.GetDirectories(scanRoot, "*", SearchOption.TopDirectoryOnly)) add(d);
                } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // NormalizeLocatedGameDir lets a candidate that is itself a "client" folder resolve to
            // its parent before inspection.
            foreach (var candidate in candidates) {
                try {
                    if (!Directory.Exists(candidate)) continue;
                    var normalized = NormalizeLocatedGameDir(candidate);
                    if (InspectLocalInstall(normalized).installed) return normalized;
                } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (NotSupportedException) { } catch (InvalidDataException) { }
            }
            // Names are compared without regard to case. System, profile, recovery and tool
            // folders are never descended into.
            var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Windows", "Program Files", "Program Files (x86)", "ProgramData", "Users", "$Recycle.Bin", "System Volume Information", "Recovery", "PerfLogs", "MSOCache", "node_modules", ".git", "r2_stage", "Temp", "tmp", "capture", "decoded" };
            var sw = Stopwatch.StartNew();
            int checks = 0;
            foreach (var rootDir in roots) {
                // Both limits are checked at every loop level. checks counts only directories
                // actually examined, not skipped names.
                if (sw.ElapsedMilliseconds > 500 || checks >= 600) break;
                string[] children;
                try { children = Directory.GetDirectories(rootDir, "*", SearchOption.TopDirectoryOnly); } catch { continue; }
                foreach (var dir in children) {
                    if (sw.ElapsedMilliseconds > 500 || checks >= 600) break;
                    var name = Path.GetFileName(dir);
                    if (string.IsNullOrEmpty(name) || name.StartsWith(".") || skip.Contains(name)) continue;
                    checks++;
                    try {
                        // Reparse-point folders are not examined or entered, so junction loops
                        // cannot extend the scan.
                        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue;
                        // A cheap file-exists test comes before the full inspection, which checks
                        // all four required client files and the state file.
                        if (File.Exists(Path.Combine(dir, "client", "lifeafter.exe")) && InspectLocalInstall(dir).installed) return dir;
                        foreach (var sub in Directory.GetDirectories(dir, "*", SearchOption.TopDirectoryOnly)) {
                            if (sw.ElapsedMilliseconds > 500 || checks >= 600) break;
                            var subName = Path.GetFileName(sub);
                            if (string.IsNullOrEmpty(subName) || subName.StartsWith(".") || skip.Contains(subName)) continue;
                            checks++;
                            if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0 && File.Exists(Path.Combine(sub, "client", "lifeafter.exe")) && InspectLocalInstall(sub).installed) return sub;
                        }
                    } catch { }
                }
            }
            return "";
        }

        /// <summary>
        /// If the user picked the "client" folder that holds the executable, the install root is
        /// its parent. For example "D:\G\client\" becomes "D:\G". Any other folder is returned
        /// normalized and unchanged.
        /// </summary>
        public static string NormalizeLocatedGameDir(string selectedPath) {
            var dir = Path.GetFullPath(selectedPath).TrimEnd('\\', '/');
            if (string.Equals(Path.GetFileName(dir), "client", StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(dir, "lifeafter.exe"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// The length is compared first so that mismatched files are never hashed. BitConverter
        /// gives "AB-CD-…", so the dashes are removed before a case-insensitive comparison with the
        /// manifest hash.
        /// </summary>
        static bool Matches(string path, long size, string hash) {
            if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
            using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create()) return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), hash, StringComparison.OrdinalIgnoreCase);
        }
        sealed class RangeState { public long size; public string sha256; public long[] completed; }
        /// <summary>
        /// Splits size into four nearly equal ranges, and the first size % 4 ranges are one byte
        /// longer. For size 10: 10/4 = 2 and the remainder is 2, so starts are 0, 3, 6, 8 and index
        /// 4 gives 10; the lengths are 3, 3, 2, 2.
        /// </summary>
        static long RangeStart(long size, int index) { return (size / 4) * index + Math.Min(index, size % 4); }
        /// <summary>
        /// Returns null unless both the data file and the sidecar exist and the sidecar matches
        /// this size and hash with exactly four counts. Read or parse failures of the listed types
        /// also give null, so the caller restarts instead of trusting the sidecar.
        /// </summary>
        static RangeState LoadRanges(string path, long size, string hash) {
            var statePath = path + ".ranges";
            if (!File.Exists(statePath) || !File.Exists(path)) return null;
            try {
                var s = Serializer().Deserialize<RangeState>(File.ReadAllText(statePath, Encoding.UTF8));
                if (s == null || s.size != size || !string.Equals(s.sha256, hash, StringComparison.OrdinalIgnoreCase) || s.completed == null || s.completed.Length != 4) return null;
                var fileLength = new FileInfo(path).Length;
                if (fileLength > size) return null;
                for (int i = 0; i < 4; i++) {
                    long start = RangeStart(size, i), length = RangeStart(size, i + 1) - start;
                    // Each count must fit within its range. A non-zero count must also end within
                    // the file's real length. For example, range 1 of size 10 starts at 3, so a
                    // count of 2 needs the file to be at least 5 bytes long.
                    if (s.completed[i] < 0 || s.completed[i] > length || (s.completed[i] > 0 && start + s.completed[i] > fileLength)) return null;
                }
                return s;
            } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; } catch (ArgumentException) { return null; } catch (InvalidOperationException) { return null; }
        }
        /// <summary>
        /// Uses the same temp-and-replace pattern as SaveState. It is called under the shared range
        /// lock after every chunk.
        /// </summary>
        static void SaveRanges(string path, RangeState state) {
            var statePath = path + ".ranges";
            var temp = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(temp, Serializer().Serialize(state), new UTF8Encoding(false)); if (File.Exists(statePath)) File.Replace(temp, statePath, null); else File.Move(temp, statePath); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Seeds the progress counter. Without a sidecar the whole file length counts, whether it
        /// is a single-stream prefix or a finished file. An invalid sidecar counts as 0, and a
        /// valid one counts the sum of its four ranges.
        /// </summary>
        static long DownloadedBytes(string path, long size, string hash) {
            if (!File.Exists(path)) return 0;
            if (!File.Exists(path + ".ranges")) return new FileInfo(path).Length;
            var s = LoadRanges(path, size, hash);
            return s == null ? 0 : s.completed.Sum();
        }
        /// <summary>
        /// Requests only byte 0. Range support is assumed only for a 206 reply whose Content-Range
        /// is exactly "bytes 0-0/&lt;size&gt;", so a server reporting a different total is treated
        /// as lacking support. Cancellation aborts the request.
        /// </summary>
        static async Task<bool> SupportsRanges(string url, long size, CancellationToken ct) {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 15000; req.ReadWriteTimeout = 30000; req.AddRange(0, 0);
            using (ct.Register(req.Abort)) using (var response = (HttpWebResponse)await req.GetResponseAsync().ConfigureAwait(false))
                return response.StatusCode == HttpStatusCode.PartialContent && string.Equals(response.Headers["Content-Range"], "bytes 0-0/" + size, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Downloads what is left of one range, resuming from its saved count. There are up to six
        /// attempts, with waits of 500, 1000, 2000, 4000 and 8000 ms between them. Each attempt
        /// re-reads the count, so bytes saved before a failure are not fetched again.
        /// </summary>
        static async Task DownloadRange(string url, string path, long size, int index, RangeState state, object stateLock, Func<int> getLimit, RateLimiter limiter, Tracker tracker, CancellationToken ct) {
            var start = RangeStart(size, index); var end = RangeStart(size, index + 1) - 1;
            for (int attempt = 0; attempt < 6; attempt++) {
                ct.ThrowIfCancellationRequested();
                long offset; lock (stateLock) offset = state.completed[index];
                // The range is already complete, for example from a resumed sidecar.
                if (start + offset > end) return;
                try {
                    var req = (HttpWebRequest)WebRequest.Create(url); req.Timeout = 15000; req.ReadWriteTimeout = 30000; req.AddRange(start + offset, end);
                    using (ct.Register(req.Abort)) using (var response = (HttpWebResponse)await req.GetResponseAsync().ConfigureAwait(false)) {
                        // The reply must cover exactly the requested span and total. Anything else
                        // is thrown as a retriable error rather than written at the wrong offset.
                        var expected = "bytes " + (start + offset) + "-" + end + "/" + size;
                        if (response.StatusCode != HttpStatusCode.PartialContent || !string.Equals(response.Headers["Content-Range"], expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("服务器返回的分段范围无效。");
                        // The caller has already sized the file. Write sharing lets all four
                        // ranges hold the file open at once, each writing at its own position.
                        using (var input = response.GetResponseStream()) using (var output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 65536, true)) {
                            output.Position = start + offset;
                            var buffer = new byte[65536];
                            while (start + offset <= end) {
                                ct.ThrowIfCancellationRequested();
                                // Never reads past the range end. For range 0-2 with 1 byte done,
                                // at most 3 - 1 = 2 bytes are requested.
                                var max = (int)Math.Min(buffer.Length, end - start - offset + 1);
                                var n = await input.ReadAsync(buffer, 0, max, ct).ConfigureAwait(false);
                                if (n == 0) throw new EndOfStreamException("分段下载意外中断。");
                                await limiter.Wait(n, getLimit, ct).ConfigureAwait(false);
                                await output.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                                // The data is forced to disk before the count is saved, so the
                                // sidecar never claims bytes that a crash could lose.
                                output.Flush(true);
                                offset += n;
                                // One lock guards the shared counts array and serializes sidecar
                                // writes among the four ranges.
                                lock (stateLock) { state.completed[index] = offset; SaveRanges(path, state); }
                                tracker.Add(n);
                            }
                        }
                    }
                    return;
                } catch (Exception) when (!ct.IsCancellationRequested && attempt < 5) {
                    await Task.Delay(Math.Min(16000, 500 * (1 << attempt)), ct).ConfigureAwait(false);
                } catch (WebException) when (ct.IsCancellationRequested) {
                    throw new OperationCanceledException(ct);
                }
            }
        }
        /// <summary>
        /// Files under 32 MiB (33,554,432 bytes) always use one stream. Larger files are probed for
        /// range support. Without support, any ranged leftovers are first turned into a contiguous
        /// prefix for a single-stream resume. With support, four ranges run and the result is
        /// verified, with up to six full tries.
        /// </summary>
        static async Task Download(string url, string path, long size, string hash, Func<int> getLimit, RateLimiter limiter, Tracker tracker, CancellationToken ct) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (size < (32L << 20)) { await DownloadSingle(url, path, size, hash, getLimit, limiter, tracker, ct).ConfigureAwait(false); return; }
            bool ranged;
            // A network failure during the probe counts as no range support, unless it was caused
            // by cancellation.
            try { ranged = await SupportsRanges(url, size, ct).ConfigureAwait(false); } catch (WebException) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); } catch (WebException) { ranged = false; }
            if (!ranged) {
                if (File.Exists(path + ".ranges")) {
                    var partial = LoadRanges(path, size, hash);
                    var before = partial == null ? 0 : partial.completed.Sum();
                    long contiguous = 0;
                    // Adds up completed ranges in order and stops after the first range that is
                    // not full, keeping its partial bytes. For size 100 (ranges of 25) and counts
                    // [25, 25, 10, 5], the sum is 60; the 5 bytes of range 3 are dropped because
                    // they do not join the prefix.
                    if (partial != null) for (var i = 0; i < 4; i++) { contiguous += partial.completed[i]; if (partial.completed[i] != RangeStart(size, i + 1) - RangeStart(size, i)) break; }
                    // Truncating to the prefix lets DownloadSingle append from its end. With no
                    // usable sidecar the prefix is 0 and the file is emptied.
                    if (File.Exists(path)) using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read)) stream.SetLength(contiguous);
                    File.Delete(path + ".ranges");
                    // Progress was seeded with the old sum, so it is reduced by what was dropped.
                    // In the example that is 60 - 65 = -5.
                    tracker.Add(contiguous - before);
                }
                await DownloadSingle(url, path, size, hash, getLimit, limiter, tracker, ct).ConfigureAwait(false);
                return;
            }
            for (int attempt = 0; attempt < 6; attempt++) {
                ct.ThrowIfCancellationRequested();
                // Reloaded on every try. After a failed hash both files are gone, so state comes
                // back null and the file is rebuilt from nothing.
                var state = LoadRanges(path, size, hash);
                if (state == null) {
                    // A sidecar that exists but fails validation leaves the data file's contents
                    // unknown, so both are deleted.
                    if (File.Exists(path + ".ranges")) { File.Delete(path + ".ranges"); if (File.Exists(path)) File.Delete(path); }
                    var length = File.Exists(path) ? new FileInfo(path).Length : 0;
                    // With no sidecar, a full-size file may already be the finished download from
                    // an earlier run.
                    if (length == size && Matches(path, size, hash)) return;
                    // A file at least as long as the target that did not match is discarded, and
                    // its bytes are removed from progress.
                    if (length >= size) { File.Delete(path); tracker.Add(-length); length = 0; }
                    state = new RangeState { size = size, sha256 = hash, completed = new long[4] };
                    // Maps an existing contiguous prefix onto the ranges. For size 10 (starts 0,
                    // 3, 6, 8) and a 5-byte file, the counts become [3, 2, 0, 0].
                    for (int i = 0; i < 4; i++) state.completed[i] = Math.Max(0L, Math.Min(RangeStart(size, i + 1) - RangeStart(size, i), length - RangeStart(size, i)));
                    SaveRanges(path, state);
                }
                // Pre-sizes the file so every range can seek to its start. OpenOrCreate keeps
                // bytes already written.
                using (var allocation = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)) allocation.SetLength(size);
                var stateLock = new object();
                // All four ranges run concurrently. If any range fails after its retries, the
                // whole try fails.
                await Task.WhenAll(Enumerable.Range(0, 4).Select(index => DownloadRange(url, path, size, index, state, stateLock, getLimit, limiter, tracker, ct))).ConfigureAwait(false);
                // With the sidecar removed, a later call treats the file as a full-size candidate
                // and hashes it before downloading anything.
                ct.ThrowIfCancellationRequested(); File.Delete(path + ".ranges");
                tracker.Report("verifying", "正在校验下载文件", true);
                if (Matches(path, size, hash)) return;
                // A failed hash discards the whole file and its progress, then waits 500·2^attempt
                // ms, capped at 16 s. The sixth failure throws.
                File.Delete(path); tracker.Add(-size);
                if (attempt == 5) throw new InvalidDataException("下载文件校验失败。");
                await Task.Delay(Math.Min(16000, 500 * (1 << attempt)), ct).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Resumes by appending from the current file length with an open-ended range request. Each
        /// attempt first cleans up: an oversized file is deleted, a full-size matching file ends
        /// the loop, and a full-size mismatching file is deleted. Failures retry up to six times
        /// with the same backoff as the ranged path.
        /// </summary>
        static async Task DownloadSingle(string url, string path, long size, string hash, Func<int> getLimit, RateLimiter limiter, Tracker tracker, CancellationToken ct) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            for (int attempt = 0; attempt < 6; attempt++) {
                ct.ThrowIfCancellationRequested();
                try {
                    long offset = File.Exists(path) ? new FileInfo(path).Length : 0;
                    if (offset > size) { File.Delete(path); tracker.Add(-offset); offset = 0; }
                    if (offset == size && Matches(path, size, hash)) break;
                    if (offset == size) { File.Delete(path); tracker.Add(-offset); offset = 0; }
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Timeout = 15000;
                    req.ReadWriteTimeout = 30000;
                    if (offset > 0) req.AddRange(offset);
                    using (ct.Register(req.Abort))
                    using (var response = (HttpWebResponse)await req.GetResponseAsync().ConfigureAwait(false)) {
                        // A server that ignores the range and sends the whole file gets it written
                        // from the start, because a zero offset selects FileMode.Create. The
                        // already-counted bytes are removed from progress.
                        if (offset > 0 && response.StatusCode != HttpStatusCode.PartialContent) { tracker.Add(-offset); offset = 0; }
                        // A partial reply must start exactly at the requested offset. Otherwise
                        // the appended bytes would land in the wrong place.
                        if (offset > 0 && !(response.Headers["Content-Range"] ?? "").StartsWith("bytes " + offset + "-", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("服务器返回的续传范围无效。");
                        using (var input = response.GetResponseStream())
                        using (var output = new FileStream(path, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 65536, true)) {
                            var buffer = new byte[64 * 1024];
                            int n;
                            while ((n = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0) {
                                await limiter.Wait(n, getLimit, ct).ConfigureAwait(false);
                                // Guards against a server sending more than the manifest size; the
                                // throw is retried by the filter below.
                                if (output.Length + n > size) throw new InvalidDataException("下载文件超过清单大小。");
                                await output.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                                tracker.Add(n);
                            }
                        }
                    }
                    tracker.Report("verifying", "正在校验下载文件", true);
                    // A finished file with the wrong hash is deleted, its bytes are removed from
                    // progress, and the throw leads to a fresh retry.
                    if (!Matches(path, size, hash)) { var bad = File.Exists(path) ? new FileInfo(path).Length : 0; if (File.Exists(path)) File.Delete(path); tracker.Add(-bad); throw new InvalidDataException("下载文件校验失败。"); }
                    break;
                } catch (Exception) when (!ct.IsCancellationRequested && attempt < 5) {
                    await Task.Delay(Math.Min(16000, 500 * (1 << attempt)), ct).ConfigureAwait(false);
                } catch (WebException) when (ct.IsCancellationRequested) {
                    throw new OperationCanceledException(ct);
                }
            }
        }
        /// <summary>
        /// The format is chosen by file suffix first, then by comparing the first four bytes with a
        /// fixed signature. Anything that is neither is opened as a zip.
        /// </summary>
        static void Extract(string archivePath, string root, CancellationToken ct) {
            var tar = archivePath.EndsWith(".tar.zst", StringComparison.OrdinalIgnoreCase) || archivePath.EndsWith(".tar.zst.part", StringComparison.OrdinalIgnoreCase) || archivePath.EndsWith(".tar.zst.joined", StringComparison.OrdinalIgnoreCase);
            if (!tar) { var magic = new byte[4]; using (var source = File.OpenRead(archivePath)) tar = source.Read(magic, 0, 4) == 4 && magic[0] == 0x28 && magic[1] == 0xB5 && magic[2] == 0x2F && magic[3] == 0xFD; }
            if (tar) ExtractTarZst(archivePath, root, ct); else ExtractZip(archivePath, root, ct);
        }
        /// <summary>
        /// Loops over short reads until exactly count bytes are filled. A stream that ends early is
        /// treated as a truncated archive.
        /// </summary>
        static void ReadTarBytes(Stream input, byte[] buffer, int offset, int count, CancellationToken ct) {
            while (count > 0) {
                ct.ThrowIfCancellationRequested();
                int n = input.Read(buffer, offset, count);
                if (n == 0) throw new InvalidDataException("Tar 文件意外结束。");
                offset += n; count -= n;
            }
        }
        /// <summary>
        /// Reads a NUL-terminated field within its fixed width. The decoder throws on invalid
        /// bytes, so malformed names are rejected instead of being replaced.
        /// </summary>
        static string TarString(byte[] buffer, int offset, int length) {
            int end = offset, limit = offset + length;
            while (end < limit && buffer[end] != 0) end++;
            return new UTF8Encoding(false, true).GetString(buffer, offset, end - offset);
        }
        /// <summary>
        /// Accepts two encodings. If the first byte's high bit is set, the rest is a big-endian
        /// binary number; bit 0x40 marks a negative value, which is rejected. Otherwise the field
        /// holds octal digits, with leading NULs or spaces skipped and the number ending at the
        /// first NUL or space. For example "00000001750 " is 1000. Overflow is checked before every
        /// step.
        /// </summary>
        static long TarSize(byte[] header, int offset, int length) {
            long v = 0; bool started = false;
            if ((header[offset] & 0x80) != 0) {
                if ((header[offset] & 0x40) != 0) throw new InvalidDataException("Tar 文件大小为负数。");
                v = header[offset] & 0x3F;
                for (int i = 1; i < length; i++) { if (v > (long.MaxValue - header[offset + i]) / 256) throw new InvalidDataException("Tar 文件大小超出范围。"); v = v * 256 + header[offset + i]; }
                return v;
            }
            for (int i = 0; i < length; i++) {
                byte b = header[offset + i]; if (b == 0 || b == 32) { if (started) break; continue; }
                if (b < 48 || b > 55 || v > (long.MaxValue - (b - 48)) / 8) throw new InvalidDataException("Tar 文件大小无效。");
                v = v * 8 + b - 48; started = true;
            }
            return v;
        }
        /// <summary>
        /// A null output discards the bytes, which is how entry data and padding are skipped.
        /// </summary>
        static void CopyTarBytes(Stream input, Stream output, long size, CancellationToken ct) {
            var buffer = new byte[65536];
            while (size > 0) { ct.ThrowIfCancellationRequested(); int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, size)); if (n == 0) throw new InvalidDataException("Tar 文件内容不完整。"); if (output != null) output.Write(buffer, 0, n); size -= n; }
        }
        /// <summary>
        /// Entry data is padded to a multiple of 512. Size 1000 needs (512 - 488) % 512 = 24 bytes,
        /// and size 1024 needs 0 thanks to the outer modulo.
        /// </summary>
        static void SkipTarPadding(Stream input, long size, CancellationToken ct) { CopyTarBytes(input, null, (512 - (size % 512)) % 512, ct); }
        /// <summary>
        /// Metadata above 16 MiB is refused so a declared size cannot force a huge allocation. The
        /// checked cast guards the int conversion.
        /// </summary>
        static byte[] ReadTarMetadata(Stream input, long size, CancellationToken ct) {
            if (size > (16L << 20)) throw new InvalidDataException("Tar 扩展头过大。");
            var data = new byte[checked((int)size)]; ReadTarBytes(input, data, 0, data.Length, ct); SkipTarPadding(input, size, ct); return data;
        }
        /// <summary>
        /// Each record has the form "LEN key=value\n", where LEN counts the whole record including
        /// its own digits and the newline. For example "12 path=a/b\n" is 12 bytes. Only "path" and
        /// "size" are used; other keys are parsed and ignored.
        /// </summary>
        static void ParsePax(byte[] data, ref string path, ref long? size) {
            int position = 0;
            while (position < data.Length) {
                int space = position; while (space < data.Length && data[space] >= 48 && data[space] <= 57) space++;
                // The record needs digits, a space, at least one content byte and a closing
                // newline, and must fit in the data; otherwise the whole header is rejected.
                int length; if (space == position || space >= data.Length || data[space] != 32 || !int.TryParse(Encoding.ASCII.GetString(data, position, space - position), out length) || length <= space - position + 2 || length > data.Length - position || data[position + length - 1] != 10) throw new InvalidDataException("PAX 扩展头无效。");
                int recordStart = space + 1, recordEnd = position + length - 1, equals = recordStart;
                while (equals < recordEnd && data[equals] != 61) equals++;
                if (equals == recordEnd) throw new InvalidDataException("PAX 扩展字段无效。");
                var key = Encoding.ASCII.GetString(data, recordStart, equals - recordStart);
                var value = new UTF8Encoding(false, true).GetString(data, equals + 1, recordEnd - equals - 1);
                // The size must be plain decimal digits with no sign, spaces or separators.
                if (key == "path") path = value; else if (key == "size") { long parsed; if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed < 0) throw new InvalidDataException("PAX 文件大小无效。"); size = parsed; }
                position += length;
            }
        }
        /// <summary>
        /// Reads 512-byte headers from the decompressed stream and verifies each header's checksum.
        /// "x" and "L" entries set the name or size of the next entry only; "g" entries are read
        /// and dropped. Only directories and regular files are accepted. Two zero blocks end the
        /// archive; a zero block followed by data is rejected, while a stream that simply ends at a
        /// header boundary stops without error.
        /// </summary>
        static void ExtractTarZst(string archivePath, string root, CancellationToken ct) {
            using (var input = File.OpenRead(archivePath)) using (var decoder = new DecompressionStream(input, 0, true, true)) {
                var header = new byte[512]; string longPath = null; long? paxSize = null; int nulls = 0;
                while (true) {
                    // One Read may return less than a full block, so the rest is filled strictly.
                    // A read of zero at a block boundary means end of stream.
                    ct.ThrowIfCancellationRequested(); int n = decoder.Read(header, 0, header.Length); if (n == 0) break; ReadTarBytes(decoder, header, n, header.Length - n, ct);
                    if (header.All(value => value == 0)) { if (++nulls == 2) return; continue; } if (nulls != 0) throw new InvalidDataException("Tar 结束块无效。");
                    // The checksum is the byte sum of the header with the checksum field itself
                    // counted as eight spaces (32 each).
                    long stored = TarSize(header, 148, 8); long unsigned = 0; for (int i = 0; i < header.Length; i++) unsigned += (i >= 148 && i < 156) ? 32 : header[i];
                    if (unsigned != stored) throw new InvalidDataException("Tar 文件头校验失败。");
                    long fileSize = TarSize(header, 124, 12); char type = (char)header[156];
                    if (type == 'x' || type == 'g' || type == 'L') {
                        // GNU long names may carry trailing NULs or newlines, and these are
                        // trimmed.
                        var meta = ReadTarMetadata(decoder, fileSize, ct); if (type == 'x') ParsePax(meta, ref longPath, ref paxSize); else if (type == 'L') { int end = meta.Length; while (end > 0 && (meta[end - 1] == 0 || meta[end - 1] == 10)) end--; longPath = new UTF8Encoding(false, true).GetString(meta, 0, end); }
                        continue;
                    }
                    string name = TarString(header, 0, 100);
                    // The 155-byte prefix field is used only when the six marker bytes at offset
                    // 257 match; otherwise those bytes may mean something else.
                    string prefix = header[257] == 0x75 && header[258] == 0x73 && header[259] == 0x74 && header[260] == 0x61 && header[261] == 0x72 && header[262] == 0 ? TarString(header, 345, 155) : "";
                    // A name from PAX or a long-name entry replaces the header name and prefix
                    // entirely.
                    if (!string.IsNullOrEmpty(prefix)) name = prefix + "/" + name; if (longPath != null) name = longPath;
                    // The overrides are consumed here so they cannot leak into the next entry.
                    var entrySize = paxSize.GetValueOrDefault(fileSize); longPath = null; paxSize = null;
                    name = name.Replace('\\', '/');
                    while (name.StartsWith("./", StringComparison.Ordinal)) name = name.Substring(2);
                    name = name.TrimEnd('/');
                    // The archive's own top-level "." entry is skipped, but its data and padding
                    // are still consumed to keep the stream aligned.
                    if (type == '5' && (name.Length == 0 || name == ".")) { CopyTarBytes(decoder, null, entrySize, ct); SkipTarPadding(decoder, entrySize, ct); continue; }
                    // Links, devices and other special types stop the whole extraction.
                    if (type != '5' && type != '0' && type != 0) throw new InvalidDataException("Tar 包含不支持的特殊文件。");
                    // Unsafe names and reparse-point components throw here, before anything is
                    // written.
                    var output = UnderRoot(root, name);
                    if (type == '5') { Directory.CreateDirectory(output); CopyTarBytes(decoder, null, entrySize, ct); }
                    else {
                        Directory.CreateDirectory(Path.GetDirectoryName(output)); var temp = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        // Data goes to a fresh temp file first. The existing file is replaced only
                        // after a complete copy, and a cancelled or failed copy leaves it
                        // untouched.
                        try { using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) CopyTarBytes(decoder, file, entrySize, ct); ct.ThrowIfCancellationRequested(); if (File.Exists(output)) File.Replace(temp, output, null); else File.Move(temp, output); } finally { if (File.Exists(temp)) File.Delete(temp); }
                    }
                    SkipTarPadding(decoder, entrySize, ct);
                }
            }
        }
        /// <summary>
        /// Entry names are normalized to '/' and resolved through UnderRoot. Names ending in a
        /// separator become directories. Files are copied to a temp file and then swapped in, so a
        /// cancelled copy leaves any existing file as it was.
        /// </summary>
        static void ExtractZip(string zipPath, string root, CancellationToken ct) { using (var archive = ZipFile.OpenRead(zipPath)) { foreach (var entry in archive.Entries) { ct.ThrowIfCancellationRequested(); var name = entry.FullName.Replace('\\', '/').TrimEnd('/'); if (name.Length == 0) continue; var output = UnderRoot(root, name); if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) Directory.CreateDirectory(output); else { Directory.CreateDirectory(Path.GetDirectoryName(output)); var temp = output + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { using (var s = entry.Open()) using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var b = new byte[65536]; int n; while ((n = s.Read(b, 0, b.Length)) > 0) { ct.ThrowIfCancellationRequested(); f.Write(b, 0, n); } } if (File.Exists(output)) File.Replace(temp, output, null); else File.Move(temp, output); } finally { if (File.Exists(temp)) File.Delete(temp); } } } } }
        /// <summary>
        /// Runs the install while a dedicated background thread keeps the system from sleeping. The
        /// execution state belongs to the thread that sets it, so that thread holds the request and
        /// waits on the event, then clears the request itself. The install starts only after the
        /// request succeeds. The finally block releases the thread and waits for the clear to
        /// finish before returning.
        /// </summary>
        public static async Task InstallOrResumeAsync(string installDir, GameManifest manifest, string cdnBaseUrl, Func<int> getSpeedLimitMBps, int concurrency, CancellationToken ct, Action<InstallProgressSnapshot> onProgress) {
            using (var release = new ManualResetEvent(false)) {
                var started = new TaskCompletionSource<bool>(); var stopped = new TaskCompletionSource<bool>();
                // A return of 0 means the call failed; the error surfaces from the started task as
                // a Win32Exception.
                var thread = new Thread(() => { try { if (SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED) == 0) throw new Win32Exception(Marshal.GetLastWin32Error()); started.TrySetResult(true); try { release.WaitOne(); } finally { SetThreadExecutionState(ES_CONTINUOUS); } stopped.TrySetResult(true); } catch (Exception ex) { started.TrySetException(ex); stopped.TrySetResult(true); } }) { IsBackground = true }; thread.Start();
                try { await started.Task.ConfigureAwait(false); await InstallOrResumeCoreAsync(installDir, manifest, cdnBaseUrl, getSpeedLimitMBps, concurrency, ct, onProgress).ConfigureAwait(false); }
                finally { release.Set(); await stopped.Task.ConfigureAwait(false); }
            }
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint SetThreadExecutionState(uint esFlags);
        /// <summary>
        /// ES_CONTINUOUS with ES_SYSTEM_REQUIRED holds the requirement until cleared, and
        /// ES_CONTINUOUS alone clears it.
        /// </summary>
        const uint ES_CONTINUOUS = 0x80000000;
        const uint ES_SYSTEM_REQUIRED = 0x00000001;

        /// <summary>
        /// Validates the folder, resets progress if the build changed, checks disk space, and marks
        /// the install incomplete. Pending parts then run in parallel: download, join segments if
        /// any, extract, delete the archive, record the id. Only after every part succeeds is the
        /// install marked complete and the staging folder cleaned up.
        /// </summary>
        static async Task InstallOrResumeCoreAsync(string installDir, GameManifest manifest, string cdnBaseUrl, Func<int> getSpeedLimitMBps, int concurrency, CancellationToken ct, Action<InstallProgressSnapshot> onProgress) {
            var check = CheckDirectory(installDir); if (!check.valid) throw new ArgumentException(check.error); installDir = check.path; Directory.CreateDirectory(installDir);
            var state = LoadState(installDir) ?? new LocalInstallState();
            // Progress from another build cannot be reused, so a differing build id starts a fresh
            // record.
            if (!string.Equals(state.build_id, manifest.BuildId, StringComparison.Ordinal)) state = new LocalInstallState { build_id = manifest.BuildId, version = manifest.Version };
            var completed = new HashSet<string>(state.completed_parts, StringComparer.OrdinalIgnoreCase);
            var pending = manifest.Parts.Where(p => !completed.Contains(p.Id)).ToList();
            // Concurrency is clamped to 1 to 8; for example 0 becomes 1 and 20 becomes 8.
            int workers = Math.Max(1, Math.Min(8, concurrency));
            // Up to one archive per worker can exist at once. For 4 workers and pending archives
            // of 3, 2, 2, 1 and 1 GiB, that is 8 GiB.
            long concurrentArchiveBytes = pending.OrderByDescending(p => p.Size).Take(workers).Sum(p => p.Size);
            // Needed space is the extracted size of every pending part plus those archives plus a
            // 256 MiB margin. Free space comes from the earlier folder check.
            long requiredWork = pending.Sum(p => p.UncompressedSize) + concurrentArchiveBytes + (256L << 20);
            if (check.freeBytes < requiredWork) throw new IOException("磁盘可用空间不足。");
            // Saved before any download, so an interruption leaves a record that
            // InspectLocalInstall reads as partial.
            state.install_complete = false; SaveState(installDir, state);
            // Downloads are staged inside the install folder. The path goes through UnderRoot, so
            // it cannot be a reparse point.
            var downloadDir = UnderRoot(installDir, ".selromex_download"); Directory.CreateDirectory(downloadDir);
            // Progress counts archive bytes, not extracted bytes. Finished parts count in full,
            // and partial files are added below so the percentage resumes where it stopped.
            var tracker = new Tracker { Callback = onProgress, Parts = manifest.Parts.Count, Completed = manifest.Parts.Count - pending.Count, Total = manifest.Parts.Sum(p => p.Size) };
            tracker.Downloaded = manifest.Parts.Where(p => completed.Contains(p.Id)).Sum(p => p.Size);
            foreach (var queued in pending) { if (queued.Segments.Count == 0) tracker.Downloaded += DownloadedBytes(UnderRoot(downloadDir, queued.File + ".part"), queued.Size, queued.Sha256); else foreach (var segment in queued.Segments) tracker.Downloaded += DownloadedBytes(UnderRoot(downloadDir, segment.File + ".part"), segment.Size, segment.Sha256); }
            var limiter = new RateLimiter();
            // Every part's task is created at once; the semaphore lets at most the worker count
            // proceed past the wait.
            using (var semaphore = new SemaphoreSlim(workers)) {
                await Task.WhenAll(pending.Select(async part => {
                    await semaphore.WaitAsync(ct).ConfigureAwait(false);
                    try {
                        string archive;
                        if (part.Segments.Count == 0) {
                            archive = UnderRoot(downloadDir, part.File + ".part");
                            // The URL is base + "/client/" + PartsBasePath + file, joined by plain
                            // concatenation.
                            await Download(Url(cdnBaseUrl, manifest.PartsBasePath + part.File), archive, part.Size, part.Sha256, getSpeedLimitMBps, limiter, tracker, ct).ConfigureAwait(false);
                        } else {
                            var segmentPaths = new List<string>();
                            foreach (var segment in part.Segments) {
                                var segmentPath = UnderRoot(downloadDir, segment.File + ".part");
                                segmentPaths.Add(segmentPath);
                                // Segments of one part download one after another. Only separate
                                // parts run in parallel.
                                await Download(Url(cdnBaseUrl, manifest.PartsBasePath + segment.File), segmentPath, segment.Size, segment.Sha256, getSpeedLimitMBps, limiter, tracker, ct).ConfigureAwait(false);
                            }
                            archive = UnderRoot(downloadDir, part.File + ".joined");
                            Directory.CreateDirectory(Path.GetDirectoryName(archive));
                            // Segments are joined in manifest order, and the result is checked
                            // against the part's own size and hash.
                            using (var output = new FileStream(archive, FileMode.Create, FileAccess.Write, FileShare.None)) foreach (var path in segmentPaths) using (var input = File.OpenRead(path)) { ct.ThrowIfCancellationRequested(); input.CopyTo(output); }
                            if (!Matches(archive, part.Size, part.Sha256)) { File.Delete(archive); throw new InvalidDataException("合并的分卷校验失败。"); }
                            // Segments are deleted only after the joined file verifies. If the
                            // join fails they remain on disk, and a later run finds them complete.
                            foreach (var path in segmentPaths) File.Delete(path);
                        }
                        tracker.Report("extracting", "正在解压 " + part.Id, true);
                        // The archive is deleted only after extraction succeeds, so a failed
                        // extraction keeps it for the next run.
                        Extract(archive, installDir, ct);
                        File.Delete(archive);
                        // The static lock serializes updates to the list and writes of the state
                        // file across parallel parts. A part counts as done only after extraction,
                        // so an interruption during extraction redoes that whole part.
                        lock (StateLock) { if (!state.completed_parts.Contains(part.Id)) state.completed_parts.Add(part.Id); SaveState(installDir, state); tracker.Completed = state.completed_parts.Count; }
                        tracker.Report("extracting", "已完成 " + part.Id, true);
                    } finally { semaphore.Release(); }
                })).ConfigureAwait(false); }
            // Reached only when every part task succeeded; any failure propagates from WhenAll
            // first and leaves the record incomplete.
            state.install_complete = true; state.version = manifest.Version; state.build_id = manifest.BuildId; SaveState(installDir, state);
            // Longer paths come first, so children are removed before their parents. Folders that
            // still hold files are kept, and so is the staging root in that case.
            foreach (var directory in Directory.GetDirectories(downloadDir, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length)) if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
            if (!Directory.EnumerateFileSystemEntries(downloadDir).Any()) Directory.Delete(downloadDir);
            tracker.Report("verifying", "游戏安装完成", true);
        }
        /// <summary>
        /// With a verify index, the code fetches a gzip JSON list of [path, size, part id] rows.
        /// Any file that is missing or has the wrong size marks its part damaged; contents are not
        /// hashed. Without an index, one missing required file marks every part damaged. Damaged
        /// parts are removed from the record and the normal install runs again, so only those parts
        /// are downloaded and extracted.
        /// </summary>
        public static async Task VerifyAndRepairAsync(string installDir, GameManifest manifest, string cdnBaseUrl, Func<int> getSpeedLimitMBps, int concurrency, CancellationToken ct, Action<InstallProgressSnapshot> onProgress) {
            var damaged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(manifest.VerifyIndex)) {
                string json;
                // The token passed to Task.Run only stops the fetch from starting, not a fetch
                // already under way.
                var compressed = await Task.Run(() => PatchSync.HttpGetBytes(Url(cdnBaseUrl, manifest.VerifyIndex), 15000), ct).ConfigureAwait(false);
                using (var memory = new MemoryStream(compressed)) using (var gzip = new GZipStream(memory, CompressionMode.Decompress)) using (var reader = new StreamReader(gzip, Encoding.UTF8)) json = reader.ReadToEnd();
                var rows = Serializer().DeserializeObject(json) as IList; if (rows == null) throw new InvalidDataException("校验索引无效。"); var known = new HashSet<string>(manifest.Parts.Select(p => p.Id), StringComparer.OrdinalIgnoreCase);
                // A row with an unknown part id or a bad size rejects the whole index. Each row
                // path goes through UnderRoot before it is checked.
                foreach (var raw in rows) { ct.ThrowIfCancellationRequested(); var row = raw as IList; if (row == null || row.Count < 3) throw new InvalidDataException("校验索引条目无效。"); var rel = Convert.ToString(row[0]); var partId = Convert.ToString(row[2]); long size; if (!known.Contains(partId) || !long.TryParse(Convert.ToString(row[1]), out size) || size < 0) throw new InvalidDataException("校验索引条目无效。"); var path = UnderRoot(installDir, rel); if (!File.Exists(path) || new FileInfo(path).Length != size) damaged.Add(partId); }
            } else {
                foreach (var required in manifest.RequiredFiles) if (!File.Exists(UnderRoot(installDir, required))) { foreach (var p in manifest.Parts) damaged.Add(p.Id); break; }
            }
            // A missing record is taken to mean a complete install of this build. A record from
            // another build marks every part damaged.
            var state = LoadState(installDir) ?? new LocalInstallState { version = manifest.Version, build_id = manifest.BuildId, completed_parts = manifest.Parts.Select(p => p.Id).ToList(), install_complete = true }; if (!string.Equals(state.build_id, manifest.BuildId, StringComparison.Ordinal)) foreach (var p in manifest.Parts) damaged.Add(p.Id);
            // Returns without changes only when nothing is damaged and the record says the install
            // finished.
            if (damaged.Count == 0 && state.install_complete) return;
            // The build id is set to the manifest's, so the install step keeps the remaining
            // completed parts instead of starting over.
            state.completed_parts.RemoveAll(id => damaged.Contains(id)); state.build_id = manifest.BuildId; state.version = manifest.Version; state.install_complete = false; Directory.CreateDirectory(installDir); SaveState(installDir, state); await InstallOrResumeAsync(installDir, manifest, cdnBaseUrl, getSpeedLimitMBps, concurrency, ct, onProgress).ConfigureAwait(false);
        }
        /// <summary>
        /// Removes only fixed install subfolders, the state and patch record files and top-level
        /// .ps1 scripts; the install folder itself and any other content stay. Each path is
        /// resolved through UnderRoot, so a reparse point stops the uninstall before it is deleted.
        /// </summary>
        public static void UninstallGame(string installDir) {
            var check = CheckDirectory(installDir); if (!check.valid) throw new ArgumentException(check.error);
            foreach (var rel in new[] { "client", "base_script", "tools/graphics", ".selromex_download" }) { var p = UnderRoot(check.path, rel); if (Directory.Exists(p)) Directory.Delete(p, true); }
            foreach (var rel in new[] { StateFile, ".mrzh_patch_files.json" }) { var p = UnderRoot(check.path, rel); if (File.Exists(p)) File.Delete(p); }
            // The UnderRoot call only checks that the script path is safe; its result is ignored.
            foreach (var p in Directory.GetFiles(check.path, "*.ps1", SearchOption.TopDirectoryOnly)) { UnderRoot(check.path, Path.GetFileName(p)); File.Delete(p); }
        }

        /// <summary>
        /// Static, so it is shared by every install running in the process.
        /// </summary>
        private static readonly object StateLock = new object();
        /// <summary>
        /// Speed is a moving average: a new sample counts for a quarter of the result. For example,
        /// 10 MB/s followed by a 2 MB/s sample gives 8 MB/s. Unforced reports come at most every
        /// 0.25 s. Negative byte changes produce a rate of 0. ETA is remaining bytes divided by
        /// speed, and the percentage is capped at 100.
        /// </summary>
        class Tracker { public readonly object Gate = new object(); public DateTime Last = DateTime.UtcNow; public long Downloaded, Total, LastBytes; public int Completed, Parts; public double Speed; public Action<InstallProgressSnapshot> Callback;
            public void Report(string stage, string message, bool force = false) { lock (Gate) { var now = DateTime.UtcNow; var elapsed = (now - Last).TotalSeconds; if (!force && elapsed < .25) return; if (elapsed > 0) { var rate = Math.Max(0L, Downloaded - LastBytes) / elapsed; Speed = Speed == 0 ? rate : Speed * .75 + rate * .25; } Last = now; LastBytes = Downloaded; if (Callback != null) Callback(new InstallProgressSnapshot { downloadedBytes = Downloaded, totalBytes = Total, percent = Total > 0 ? Math.Min(100, 100.0 * Downloaded / Total) : 0, speedBytesPerSec = Speed, etaSeconds = Speed > 0 ? (long)(Math.Max(0L, Total - Downloaded) / Speed) : 0, completedParts = Completed, totalParts = Parts, stage = stage, message = message }); } }
            /// <summary>
            /// Negative counts remove the bytes of discarded or truncated files from progress.
            /// </summary>
            public void Add(long n) { lock (Gate) Downloaded += n; Report("downloading", "正在下载游戏文件"); }
        }
        /// <summary>
        /// Schedules each chunk by moving a shared time slot forward by count / (limit MiB per
        /// second) and waiting until that slot. Because one limiter serves every download, the
        /// limit applies to all of them together. For example, at 2 MiB/s a 64 KiB chunk moves the
        /// slot by 31.25 ms. A slot in the past is pulled up to now, so idle time does not allow a
        /// burst. A limit of 0 or less disables limiting and resets the slot. The limit is read on
        /// every call, so changes apply at once.
        /// </summary>
        sealed class RateLimiter { readonly object gate = new object(); DateTime next = DateTime.UtcNow; public async Task Wait(int count, Func<int> getLimit, CancellationToken ct) { int limit = getLimit == null ? 0 : getLimit(); if (limit <= 0) { lock (gate) next = DateTime.UtcNow; return; } TimeSpan delay; lock (gate) { var now = DateTime.UtcNow; if (next < now) next = now; next = next.AddSeconds(count / (limit * 1048576.0)); delay = next - now; } if (delay > TimeSpan.Zero) await Task.Delay(delay, ct).ConfigureAwait(false); } }
    }
}
