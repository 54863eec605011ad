/*
 * Installs script and config files listed in a remote manifest, checks each by SHA-256, and
 * deletes files it installed earlier that the manifest no longer lists. SyncPatches gets the
 * manifest from a CDN base or the server's HTTP /patch endpoint. Every path passes
 * IsAllowedPatchPath and ResolvePatchPath, and files whose hash already matches are skipped.
 * Others are downloaded to a temp file, verified, and swapped in with a backup. A JSON record of
 * installed paths and hashes is saved after each install, so cleanup deletes only unchanged files
 * it installed. ProbeTcp is a separate latency check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace MivaFen.Core {
    internal static class PatchSync {
        /// <summary>
        /// Prefixes match case-insensitively, while root files below must match exactly, including
        /// case.
        /// </summary>
        private static readonly string[] AllowedPrefixes = new string[] {
            "client/Documents/script/",
            "client/Documents/configs/"
        };
        private static readonly string[] AllowedRootFiles = new string[] {
            "lan_client.ps1",
            "lan_relay.ps1",
            "sync_client_patches.ps1",
            "window_position.ps1"
        };

        /// <summary>
        /// Connects asynchronously and waits up to timeoutMs. On success latency is at least 1 ms,
        /// so 0 never appears; on failure it stays -1. A timeout disposes the client and abandons
        /// the pending connect.
        /// </summary>
        public static bool ProbeTcp(string host, int port, int timeoutMs, out int latencyMs) {
            latencyMs = -1;
            if (string.IsNullOrWhiteSpace(host) || port < 1 || port > 65535) {
                return false;
            }

            var timer = System.Diagnostics.Stopwatch.StartNew();
            using (var client = new TcpClient()) {
                try {
                    IAsyncResult ar = client.BeginConnect(host, port, null, null);
                    if (ar.AsyncWaitHandle.WaitOne(timeoutMs) && client.Connected) {
                        client.EndConnect(ar);
                        timer.Stop();
                        latencyMs = (int)Math.Max(1L, timer.ElapsedMilliseconds);
                        return true;
                    }
                } catch {
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts only relative forward-slash paths that are one of the listed root files or lie
        /// under a listed prefix. For example, "client/Documents/script/a.lua" passes, while
        /// "client/Documents/script/../x" fails because ".." ends with a dot.
        /// </summary>
        public static bool IsAllowedPatchPath(string rel) {
            if (string.IsNullOrWhiteSpace(rel)) {
                return false;
            }
            if (rel.StartsWith("/") || rel.Contains("\\") || rel.Contains(":")) {
                return false;
            }

            foreach (string segment in rel.Split('/')) {
                // Empty segments reject "//" and trailing slashes. Trailing dots and spaces are
                // rejected because Windows drops them from names, which would let two paths reach
                // one file.
                if (string.IsNullOrEmpty(segment) || segment.EndsWith(".", StringComparison.Ordinal) || segment.EndsWith(" ", StringComparison.Ordinal)) {
                    return false;
                }
                if (segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                    return false;
                }
            }

            foreach (string f in AllowedRootFiles) {
                if (string.Equals(rel, f, StringComparison.Ordinal)) {
                    return true;
                }
            }
            foreach (string p in AllowedPrefixes) {
                if (rel.StartsWith(p, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, the same form as the manifest hashes after
        /// normalizing; FileShare.ReadWrite allows hashing a file that another process has open.
        /// </summary>
        public static string ComputeSha256(string path) {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
                    byte[] hash = sha.ComputeHash(fs);
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        /// <summary>
        /// Timeout limits both the response wait and each stream read. GetResponse throws
        /// WebException on an error status, and the whole body is buffered in memory.
        /// </summary>
        public static byte[] HttpGetBytes(string url, int timeoutMs) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Headers["Cache-Control"] = "no-cache";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                using (var stream = resp.GetResponseStream()) {
                    using (var ms = new MemoryStream()) {
                        byte[] chunk = new byte[65536];
                        int read;
                        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0) {
                            ms.Write(chunk, 0, read);
                        }
                        return ms.ToArray();
                    }
                }
            }
        }

        public static SyncResult SyncPatches(string rootDir, string serverHost, int listPort, bool forceVerifyAll, Action<int, int, string> onProgress) {
            return SyncPatches(rootDir, serverHost, listPort, forceVerifyAll, onProgress, "https://dl.launcher.example");
        }

        /// <summary>
        /// Reachable is false only when the manifest cannot be fetched or parsed, and then no files
        /// are touched. IO or hash failures during install throw to the caller.
        /// </summary>
        public static SyncResult SyncPatches(string rootDir, string serverHost, int listPort, bool forceVerifyAll, Action<int, int, string> onProgress, string cdnBaseUrl) {
            SyncResult result = new SyncResult();
            string patchBase = string.Format("http://{0}:{1}/patch", serverHost, listPort);
            // A blank CDN base makes the server's own HTTP endpoint the first and only source.
            string preferredBase = string.IsNullOrWhiteSpace(cdnBaseUrl) ? patchBase : cdnBaseUrl.TrimEnd('/') + "/patch";

            string manifestUrl = preferredBase + "/manifest.json";
            Dictionary<string, object> manifest;
            bool downgradedFromHttps = false;
            try {
                byte[] manifestBytes;
                try {
                    manifestBytes = HttpGetBytes(manifestUrl, 4000);
                }
                catch (Exception) when (!string.Equals(preferredBase, patchBase, StringComparison.Ordinal)) {
                    downgradedFromHttps = preferredBase.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                    preferredBase = patchBase;
                    manifestUrl = preferredBase + "/manifest.json";
                    manifestBytes = HttpGetBytes(manifestUrl, 4000);
                }
                manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(manifestBytes));
                result.Reachable = true;
            }
            catch (Exception ex) {
                result.Reachable = false;
                result.Message = "无法连接更新服务，跳过热更 (" + ex.Message + ")";
                return result;
            }

            int remoteVersion;
            if (manifest != null && manifest.ContainsKey("version") && manifest["version"] != null && int.TryParse(manifest["version"].ToString(), out remoteVersion)) {
                result.Version = remoteVersion;
            }
            // After a fallback from HTTPS, the version is still reported, but nothing is installed
            // from the plain-HTTP manifest.
            if (downgradedFromHttps) {
                result.Message = "HTTPS 更新服务不可用，明文 HTTP 回退的热更清单无法验证，跳过热更";
                return result;
            }
            IList files = manifest != null && manifest.ContainsKey("files") ? manifest["files"] as IList : null;
            if (files == null) {
                result.Message = "服务端热更清单无效，跳过热更";
                return result;
            }

            // The trailing backslash stops prefix checks from matching a sibling folder, such as
            // "C:\game2" for root "C:\game".
            string rootPrefix = Path.GetFullPath(rootDir).TrimEnd('\\') + "\\";
            string managedFilesPath = Path.Combine(rootPrefix, ".mrzh_patch_files.json");
            // Throws instead of skipping, so no state is read or written through a redirected
            // record file.
            if (HasReparsePoint(managedFilesPath, rootPrefix)) {
                throw new InvalidOperationException("热更安装记录路径包含重解析点。");
            }

            JavaScriptSerializer stateSerializer = new JavaScriptSerializer();
            Dictionary<string, string> managed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(managedFilesPath)) {
                Dictionary<string, string> loaded = stateSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(managedFilesPath));
                // A JSON null record throws here; malformed JSON already throws inside
                // Deserialize.
                if (loaded == null) {
                    throw new InvalidDataException("热更安装记录无效。");
                }
                foreach (KeyValuePair<string, string> item in loaded) {
                    managed[item.Key] = item.Value;
                }
            }

            HashSet<string> remoteRelPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Any rejected or duplicate entry clears this flag, which turns off the deletion pass,
            // so a partly bad manifest never deletes files.
            bool manifestTrusted = true;
            // One timestamped folder per run holds the originals of every file replaced in that
            // run.
            string backupRoot = Path.Combine(rootDir, "capture", "auto-patch-backup", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            int totalFiles = files.Count;
            int current = 0;
            foreach (object item in files) {
                current++;
                Dictionary<string, object> entry = item as Dictionary<string, object>;
                if (entry == null) {
                    manifestTrusted = false;
                    continue;
                }
                string rel = entry.ContainsKey("path") && entry["path"] != null ? entry["path"].ToString() : "";
                string expectedSha = entry.ContainsKey("sha256") && entry["sha256"] != null ? entry["sha256"].ToString().Trim().ToLowerInvariant() : "";
                string localPath = ResolvePatchPath(rootPrefix, rel);
                // Because of short-circuiting, a path enters remoteRelPaths only if it resolved
                // and its hash is 64 characters long; a second copy of the same path marks the
                // manifest untrusted.
                if (localPath == null || expectedSha.Length != 64 || !remoteRelPaths.Add(rel)) {
                    manifestTrusted = false;
                    continue;
                }

                string backupRelative = rel.Replace('/', '\\');
                bool existed = File.Exists(localPath);
                if (existed && string.Equals(ComputeSha256(localPath), expectedSha, StringComparison.Ordinal)) {
                    result.UnchangedCount++;
                    if (onProgress != null) {
                        onProgress(current, totalFiles, (forceVerifyAll ? "校验通过: " : "已校验: ") + rel);
                    }
                    continue;
                }

                if (onProgress != null) {
                    onProgress(current, totalFiles, (existed && forceVerifyAll ? "正在修复: " : "正在下载热更: ") + rel);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                // The temp file sits beside the target so Replace or Move stays on one volume; the
                // GUID keeps names unique.
                string tempPath = localPath + "." + Guid.NewGuid().ToString("N") + ".patchtmp";
                try {
                    byte[] bytes;
                    try {
                        bytes = HttpGetBytes(preferredBase + "/files/" + rel, 15000);
                    }
                    catch (Exception) when (!string.Equals(preferredBase, patchBase, StringComparison.Ordinal)) {
                        bytes = HttpGetBytes(patchBase + "/files/" + rel, 15000);
                    }
                    File.WriteAllBytes(tempPath, bytes);
                    // Verification happens before the target is touched, so a bad download never
                    // replaces a good file.
                    if (!string.Equals(ComputeSha256(tempPath), expectedSha, StringComparison.Ordinal)) {
                        throw new InvalidOperationException("SHA-256 校验失败: " + rel);
                    }

                    if (existed) {
                        string backupPath = Path.Combine(backupRoot, backupRelative);
                        Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
                        try {
                            // Replace moves the old file into the backup path while installing the
                            // new one.
                            File.Replace(tempPath, localPath, backupPath);
                        }
                        catch {
                            // If Replace failed after moving the original out, the backup is put
                            // back before rethrowing.
                            if (!File.Exists(localPath) && File.Exists(backupPath)) {
                                File.Move(backupPath, localPath);
                            }
                            throw;
                        }
                        // RepairedCount grows only in verify mode, while UpdatedCount below counts
                        // every install.
                        if (forceVerifyAll) {
                            result.RepairedCount++;
                        }
                    }
                    else {
                        File.Move(tempPath, localPath);
                    }

                    managed[rel] = expectedSha;
                    // Saving after each file keeps the record matching the disk if a later file
                    // fails.
                    SaveManagedFiles(managedFilesPath, stateSerializer, managed);
                    result.UpdatedCount++;
                }
                catch {
                    try {
                        if (File.Exists(tempPath)) File.Delete(tempPath);
                    } catch { }
                    throw;
                }
            }

            if (manifestTrusted) {
                bool stateChanged = false;
                foreach (string previousRel in new List<string>(managed.Keys)) {
                    if (remoteRelPaths.Contains(previousRel)) {
                        continue;
                    }
                    string previousPath = ResolvePatchPath(rootPrefix, previousRel);
                    // A recorded path that no longer passes validation is left alone, and its
                    // record entry is kept.
                    if (previousPath == null) {
                        continue;
                    }
                    if (File.Exists(previousPath)) {
                        // A file whose hash differs from the recorded one was changed locally, so
                        // both the file and its record entry are kept.
                        if (!string.Equals(ComputeSha256(previousPath), managed[previousRel], StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }
                        File.Delete(previousPath);
                    }
                    // A recorded file that is already missing only loses its record entry.
                    managed.Remove(previousRel);
                    stateChanged = true;
                }
                if (stateChanged) {
                    SaveManagedFiles(managedFilesPath, stateSerializer, managed);
                }
            }

            // In verify mode, the updated count includes both newly installed and repaired files.
            if (forceVerifyAll) {
                result.Message = string.Format("校验修复完成（v{0}）：完好 {1} 个，更新/修复 {2} 个", result.Version, result.UnchangedCount, result.UpdatedCount);
            } else {
                result.Message = string.Format("热更完成（v{0}）：更新 {1} 个，无变化 {2} 个", result.Version, result.UpdatedCount, result.UnchangedCount);
            }
            return result;
        }

        /// <summary>
        /// Returns the full local path, or null when the path fails the whitelist, resolves outside
        /// the root, or passes through a reparse point.
        /// </summary>
        private static string ResolvePatchPath(string rootPrefix, string rel) {
            if (!IsAllowedPatchPath(rel)) {
                return null;
            }
            string localPath = Path.GetFullPath(Path.Combine(rootPrefix, rel.Replace('/', '\\')));
            if (!localPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) || HasReparsePoint(localPath, rootPrefix)) {
                return null;
            }
            return localPath;
        }

        /// <summary>
        /// Walks from the path up through its parents to the root, checking each one. Missing parts
        /// are skipped, while other errors such as access denied propagate.
        /// </summary>
        private static bool HasReparsePoint(string path, string rootPrefix) {
            string root = rootPrefix.TrimEnd('\\');
            for (string cursor = path; cursor != null; cursor = Path.GetDirectoryName(cursor)) {
                try {
                    FileAttributes attrs = File.GetAttributes(cursor);
                    if ((attrs & FileAttributes.ReparsePoint) != 0) {
                        return true;
                    }
                }
                catch (FileNotFoundException) {
                }
                catch (DirectoryNotFoundException) {
                }
                // Stops at the root, so reparse points above the game folder are not checked.
                if (string.Equals(cursor.TrimEnd('\\'), root, StringComparison.OrdinalIgnoreCase)) {
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes to a uniquely named temp file, then replaces or creates the record. The finally
        /// block removes a temp file left over after a failure; after success the temp file is
        /// already gone.
        /// </summary>
        private static void SaveManagedFiles(string statePath, JavaScriptSerializer serializer, Dictionary<string, string> managed) {
            string tempStatePath = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(tempStatePath, serializer.Serialize(managed), System.Text.Encoding.UTF8);
                if (File.Exists(statePath)) {
                    File.Replace(tempStatePath, statePath, null);
                }
                else {
                    File.Move(tempStatePath, statePath);
                }
            }
            finally {
                try {
                    File.Delete(tempStatePath);
                }
                catch {
                }
            }
        }
    }
}
