/*
 * Fetches a signed launcher manifest, first from a download-server base URL and otherwise from
 * /patch/launcher/ on the game server, and reports an update when the signed SHA-256 differs from
 * the running executable's hash. DownloadAndRestart checks the signature again on the info it is
 * given, then downloads into a .newtmp file beside the exe. It makes up to six attempts, resuming
 * through HTTP ranges, and checks the hash. It then renames the running exe to a timestamped .old
 * backup, moves the new file into place and starts it with the old process id.
 * CleanupOldUpgradeArtifacts deletes those backups on a later start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace MivaFen.Core
{
    /// <summary>
    /// 启动器自身更新模块：
    /// 通过一个独立的 launcher 版本清单 (manifest.json) 检查更新，
    /// 若发现新版本则下载 exe，校验后把旧 exe 改名备份、新 exe 移到原位，再启动新版。
    /// </summary>
    internal static class SelfUpdater
    {
        // 用于校验 launcher/manifest.json 签名的 RSA 公钥；任一密钥验证通过即视为有效，
        // 便于新旧密钥平滑切换。
        private static readonly string[] LauncherUpdatePublicKeysXml = new[]
        {
            // 当前发布密钥
            "<RSAKeyValue><Modulus>uoGczmhSlnRtS63p1cwUkCbFSvXd9v3JLHQfuxnefNGI5JrvOqzOurE97K9azVfNxD0Aid1RtAJ3k2Fn6Tngj04pANWvl18wcD8oYc8mTMRLBgwqSRBsjoA+RYkYkgqm0zL76WRmnrSPtzPkLYtXIptmN07p65BF6K5Y66Jve/PsH0caypaxn6Mg3KUsq4NIayY+Oz6saoVwvIaqdlnE6dHZjhVs9Fc/Uc49uR2tDWZdR/DdkW4NHqph/+zgi3hePeF7LA1e/M3kJg0p595iHNVGUgC66T4f2GE4lXlucVBfrji6ixEjyu1cW0M+MiZC1mkLWUGiV2YetCtwLKL87w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
            // 仍受信任的旧密钥
            "<RSAKeyValue><Modulus>1Cml3SplhPJ6oGkkMJLmV+b1dDUqJ2vvgTIwtrRcZylRlG1NpDEIbLCZa+n928VNoRgr3pSfnYgu7oOQgZc3GmyG+4WX3BiO71s7c2+0wJfzwENNEU8IZ7p40cIFLW9215h9S9P6DCLWE/XdqAxbFvErjRpzpU0thC9TcqMKhs14rpbByylGkJSa9NZHexzCLfNmWHP0MaBHfACGC0ODoiSfQobSHBtfMivCSUBGuDzmqjxbAr3GMVpSAe+321nNuFiAie8jJcSOdjgaveX/E/RhQt0WYL53dUcd/zlm/7sKzFQgoTs6zv1gSE0JMtf6VQup6PrqZ360oVBg6uiYuQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"
        };

        /// <summary>
        /// Returns true only when the size is positive, the trimmed and lowercased hash is 64 hex
        /// characters, the signature decodes to exactly 256 bytes, and a listed key verifies an RSA
        /// SHA-256 signature over the canonical text. Bad base64 and crypto errors give false
        /// rather than throwing.
        /// </summary>
        private static bool VerifyManifestSignature(
            string version, string file, long size, string sha256, string signatureBase64)
        {
            // A missing signature, a non-positive size or a null hash is rejected before any
            // crypto work.
            if (string.IsNullOrWhiteSpace(signatureBase64) || size <= 0 || sha256 == null)
            {
                return false;
            }
            // Lowercasing here lets an uppercase manifest hash still verify, because the canonical
            // text always uses the lowercase form.
            string h = sha256.Trim().ToLowerInvariant();
            if (h.Length != 64)
            {
                return false;
            }
            foreach (char ch in h)
            {
                if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f')))
                {
                    return false;
                }
            }

            // For example, version "1.2", file "L.exe", size 1024 and hash h give
            // "v1\n1.2\nL.exe\n1024\nh\n". The signer must produce byte-identical text, including
            // trimmed fields and the trailing newline. A null version or file becomes an empty
            // line.
            string canon = string.Format(
                CultureInfo.InvariantCulture,
                "v1\n{0}\n{1}\n{2}\n{3}\n",
                (version ?? "").Trim(),
                (file ?? "").Trim(),
                size,
                h);
            byte[] data = Encoding.UTF8.GetBytes(canon);

            try
            {
                byte[] sig = Convert.FromBase64String(signatureBase64);
                // 256 bytes is the signature length for a 2048-bit RSA key, so other lengths are
                // rejected before any key is tried.
                if (sig.Length != 256)
                {
                    return false;
                }
                // With this OID, RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5
                // signature over the SHA-256 of the data.
                string oid = CryptoConfig.MapNameToOID("SHA256");
                // 使用临时密钥，不在系统中留下密钥容器。
                foreach (string xml in LauncherUpdatePublicKeysXml)
                {
                    // The first key that verifies returns true; if no key verifies, the method
                    // falls through to false.
                    var ephemeralCsp = new CspParameters(24); // PROV_RSA_AES
                    ephemeralCsp.Flags = CspProviderFlags.CreateEphemeralKey;
                    using (var rsa = new RSACryptoServiceProvider(ephemeralCsp))
                    {
                        rsa.FromXmlString(xml);
                        if (rsa.VerifyData(data, oid, sig))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// 读取 launcher/manifest.json 并与当前 exe 的 sha256 对比。发现新版则返回 Available=true。
        /// 这里不做"版本号单调递增"硬校验（只比 sha256），是为了让运维在灰度回滚时
        /// 可以愿意下钻到某个历史 exe（版本号相同但内容不同，也会被检测为"需要更新"）。
        /// </summary>
        public static LauncherUpdateInfo CheckForUpdate(string serverHost, int listPort, string currentExePath)
        {
            return CheckForUpdate(serverHost, listPort, currentExePath, "https://dl.launcher.example");
        }

        /// <summary>
        /// Returns an empty info, with Available false, for a bad host or port, an unsafe file name
        /// or a failed signature. Exceptions from the fallback fetch or from JSON parsing are not
        /// caught here and reach the caller.
        /// </summary>
        public static LauncherUpdateInfo CheckForUpdate(string serverHost, int listPort, string currentExePath, string cdnBaseUrl)
        {
            var result = new LauncherUpdateInfo();
            if (string.IsNullOrWhiteSpace(serverHost) || listPort < 1 || listPort > 65535)
            {
                return result;
            }

            // 统一把 host 收敛为纯主机名，方便 https/http 两种方案组装 base，
            // 避免调用方错误地把 serverHost 填成带 scheme 的完整 URL 造成 /patch 二次拼接。
            string normalized = serverHost.Trim();
            bool useHttps = listPort == 443
                            || normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            if (normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                // A scheme-prefixed value that does not parse as an absolute URI, or has no host,
                // gives the empty result.
                if (!Uri.TryCreate(normalized, UriKind.Absolute, out var urlParsed) || string.IsNullOrEmpty(urlParsed.Host)) return result;
                normalized = urlParsed.Host;
            }

            // 优先从 CDN 获取 manifest，回退到自托管服务器
            Uri baseUri = new UriBuilder(useHttps ? "https" : "http", normalized, listPort, "/patch/launcher/").Uri;
            byte[] manifestBytes;
            try
            {
                // Any failure on the download-server path, including an empty base URL, drops into
                // the catch and fetches from the game server instead. baseUri is replaced only
                // when this fetch succeeds, so the download URL comes from the same source as the
                // manifest.
                if (string.IsNullOrWhiteSpace(cdnBaseUrl)) throw new InvalidOperationException("CDN URL is empty");
                Uri cdnBase = new Uri(cdnBaseUrl.TrimEnd('/') + "/launcher/");
                Uri cdnManifestUri = new Uri(cdnBase, "manifest.json");
                manifestBytes = PatchSync.HttpGetBytes(cdnManifestUri.AbsoluteUri, 4000);
                baseUri = cdnBase; // CDN 上启动器文件在 /launcher/ 下
            }
            catch
            {
                // 回退：自托管补丁服务器
                Uri manifestUri = new Uri(baseUri, "manifest.json");
                manifestBytes = PatchSync.HttpGetBytes(manifestUri.AbsoluteUri, 4000);
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Missing or null keys become empty strings. A size that is not an integer stays 0,
            // and signature verification then rejects it.
            Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(manifestBytes));
            if (data == null) return result;

            string remoteVersion = data.ContainsKey("version") && data["version"] != null ? data["version"].ToString().Trim() : "";
            string remoteFile = data.ContainsKey("file") && data["file"] != null ? data["file"].ToString().Trim() : "";
            string remoteSha = data.ContainsKey("sha256") && data["sha256"] != null ? data["sha256"].ToString().Trim().ToLowerInvariant() : "";
            string remoteNotes = data.ContainsKey("notes") && data["notes"] != null ? data["notes"].ToString().Trim() : "";
            string remoteUpdated = data.ContainsKey("updated_at") && data["updated_at"] != null ? data["updated_at"].ToString().Trim() : "";
            // A signature that is not a JSON string becomes null, which verification rejects.
            string remoteSignature = data.ContainsKey("signature") ? data["signature"] as string : null;
            long remoteSize = 0;
            if (data.ContainsKey("size") && data["size"] != null)
            {
                long.TryParse(data["size"].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out remoteSize);
            }

            // The file name must be one plain name with no separators, no "..", and no invalid
            // characters, because it is appended to the base URI.
            if (string.IsNullOrEmpty(remoteFile) || remoteFile == "."
                || remoteFile.Contains("/") || remoteFile.Contains("\\")
                || remoteFile.Contains("..")
                || remoteFile.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return result;
            }

            if (!VerifyManifestSignature(remoteVersion, remoteFile, remoteSize, remoteSha, remoteSignature))
            {
                return result;
            }

            // A missing current exe hashes as empty, so any validly signed manifest marks an
            // update as available.
            string currentSha = File.Exists(currentExePath)
                ? PatchSync.ComputeSha256(currentExePath)
                : "";

            result.Version = remoteVersion;
            result.File = remoteFile;
            result.Sha256 = remoteSha;
            result.Signature = remoteSignature;
            result.Size = remoteSize;
            result.UpdatedAt = remoteUpdated;
            result.Notes = remoteNotes;
            // Escaping stops characters such as space or '#' from changing the URL. For example,
            // "My L.exe" becomes .../launcher/My%20L.exe.
            result.DownloadUrl = new Uri(baseUri, Uri.EscapeDataString(remoteFile)).AbsoluteUri;
            // Only the hashes decide availability; the version string takes no part in this
            // comparison.
            result.Available = !string.Equals(currentSha, remoteSha, StringComparison.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// 下载新版 exe -> 校验 sha256 -> 旧 exe 改名备份、新 exe 移到原位 -> 启动新版。
        /// 调用后当前进程应通过 <paramref name="beforeLaunchExit"/> 或正常关闭窗口退出。
        /// 若下载或校验失败会回抛异常，原 exe 保持不变。
        /// </summary>
        public static void DownloadAndRestart(
            LauncherUpdateInfo update,
            string currentExePath,
            string rootDir,
            Action<int, string> onProgress,
            Action beforeLaunchExit)
        {
            // The signature is checked again on the info passed in, so any field changed since
            // CheckForUpdate makes this throw InvalidOperationException.
            if (update == null || string.IsNullOrEmpty(update.DownloadUrl)
                || !VerifyManifestSignature(
                    update.Version, update.File, update.Size, update.Sha256, update.Signature))
            {
                throw new InvalidOperationException("更新清单无效。");
            }

            string currentDir = Path.GetDirectoryName(currentExePath);
            // rootDir 保留以保持调用签名稳定；临时文件与备份都放在当前 exe 旁边。
            string tmpPath = currentExePath + ".newtmp";
            // The backup name uses local time to the second. An existing file with the same name
            // is deleted before the rename.
            string oldPath = currentExePath + ".old." + DateTime.Now.ToString("yyyyMMddHHmmss");

            onProgress?.Invoke(5, "正在连接更新服务器...");

            // Retryable WebExceptions start the next attempt at once, up to six attempts in all,
            // and keep the partial file so the next attempt resumes. Non-retryable web errors and
            // any other exception delete it and rethrow. After the last retryable failure the
            // partial file stays on disk.
            const int maxAttempts = 6;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    DownloadAttempt(update, tmpPath, onProgress);
                    break;
                }
                catch (WebException ex)
                {
                    bool retryable = IsRetryableDownloadError(ex);
                    // The response is disposed only after classification, because
                    // IsRetryableDownloadError reads its status code.
                    ex.Response?.Dispose();
                    if (!retryable)
                    {
                        DeletePartialDownload(tmpPath);
                    }
                    if (retryable && attempt + 1 < maxAttempts)
                    {
                        continue;
                    }
                    throw;
                }
                catch
                {
                    DeletePartialDownload(tmpPath);
                    throw;
                }
            }

            onProgress?.Invoke(94, "正在校验文件完整性 (SHA-256)...");
            string tmpSha = PatchSync.ComputeSha256(tmpPath);
            // On a mismatch the temp file is deleted, so the next run downloads from byte zero
            // instead of resuming bad data.
            if (!string.Equals(tmpSha, update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                DeletePartialDownload(tmpPath);
                throw new InvalidOperationException("下载文件 SHA-256 校验失败，已中止替换。");
            }

            onProgress?.Invoke(98, "正在应用更新并重启...");

            if (File.Exists(oldPath))
            {
                File.Delete(oldPath);
            }

            // 当前进程占用着自身 exe，无法覆写，但可以改名：
            // 先把旧 exe 改名为备份，再把新 exe 移到原位；移动失败时尽量把备份改回原名。
            File.Move(currentExePath, oldPath);
            try
            {
                File.Move(tmpPath, currentExePath);
            }
            catch
            {
                // The backup is moved back only when nothing now occupies the original path. A
                // failed restore is ignored so that the original move error is the one rethrown.
                try
                {
                    if (!File.Exists(currentExePath) && File.Exists(oldPath))
                    {
                        File.Move(oldPath, currentExePath);
                    }
                }
                catch { }
                throw;
            }

            // Runs after the new exe is in place and before it is started. An exception here
            // leaves the new exe installed but not launched.
            beforeLaunchExit?.Invoke();
            // 启动新版启动器，并传入当前进程 PID
            Process.Start(new ProcessStartInfo
            {
                FileName = currentExePath,
                WorkingDirectory = currentDir,
                Arguments = "--upgraded-from " + Process.GetCurrentProcess().Id,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Resumes from the temp file's length. For example, with size 1000 and 400 bytes on disk,
        /// it sends Range bytes=400- and expects 206 with Content-Range "bytes 400-999/1000". A 200
        /// reply rewrites the file from zero.
        /// </summary>
        private static void DownloadAttempt(
            LauncherUpdateInfo update, string tmpPath, Action<int, string> onProgress)
        {
            long received = File.Exists(tmpPath) ? new FileInfo(tmpPath).Length : 0;
            // A file already at full size returns without a request; the caller's hash check then
            // decides whether it is good.
            if (received == update.Size)
            {
                return;
            }
            // A file longer than the manifest size is downloaded again from zero; FileMode.Create
            // then truncates it.
            if (received > update.Size)
            {
                received = 0;
            }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(update.DownloadUrl);
            req.Method = "GET";
            req.Timeout = 10000;
            req.ReadWriteTimeout = 20000;
            req.Headers["Cache-Control"] = "no-cache";
            if (received > 0)
            {
                req.AddRange(received);
            }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                // 200 means the server sent the whole file, so the write starts over from the
                // beginning.
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    received = 0;
                }
                else if (resp.StatusCode == HttpStatusCode.PartialContent && received > 0)
                {
                    // The Content-Range must match exactly. An InvalidDataException is not a
                    // WebException, so the caller deletes the partial file and does not retry.
                    if (!string.Equals(
                        resp.Headers[HttpResponseHeader.ContentRange],
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "bytes {0}-{1}/{2}",
                            received,
                            update.Size - 1,
                            update.Size),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("更新服务器返回的续传范围无效。");
                    }
                }
                else
                {
                    // Any other status is rejected here, including 206 when no range was
                    // requested.
                    throw new InvalidDataException("更新服务器返回了无效的下载响应。");
                }

                long downloaded = received;
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = new FileStream(
                    tmpPath,
                    received > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                {
                    byte[] buffer = new byte[65536];
                    int lastPct = -1;
                    while (true)
                    {
                        int n;
                        try
                        {
                            n = src.Read(buffer, 0, buffer.Length);
                        }
                        catch (IOException ex)
                        {
                            // Turning a read IOException into ReceiveFailure makes a dropped
                            // connection retryable, so the next attempt resumes from what is on
                            // disk.
                            throw new WebException(
                                "更新下载连接中断。",
                                ex,
                                WebExceptionStatus.ReceiveFailure,
                                null);
                        }
                        if (n == 0)
                        {
                            break;
                        }
                        // This check runs before the write, so the file never grows past the
                        // manifest size.
                        if (n > update.Size - downloaded)
                        {
                            throw new InvalidDataException("更新文件超过清单中的大小。");
                        }
                        dst.Write(buffer, 0, n);
                        downloaded += n;

                        // Maps download progress onto 5..90; for example, 500 of 1000 bytes gives
                        // 5 + 42 = 47. Size is positive because the signature check passed, so
                        // there is no division by zero.
                        int pct = 5 + (int)(85.0 * downloaded / update.Size);
                        if (pct != lastPct && onProgress != null)
                        {
                            onProgress(
                                pct,
                                string.Format("正在下载新版本 ({0}/{1} KB)...",
                                    downloaded / 1024, update.Size / 1024));
                        }
                        lastPct = pct;
                    }
                }
                // A stream that ends early becomes a retryable ReceiveFailure, and the next
                // attempt resumes from the bytes already written.
                if (downloaded < update.Size)
                {
                    throw new WebException(
                        "更新下载提前结束。",
                        WebExceptionStatus.ReceiveFailure);
                }
            }
        }

        /// <summary>
        /// When an HTTP response is present, only 408, 429 and 5xx retry, so 404 fails at once.
        /// Without a response, only the listed transport statuses retry.
        /// </summary>
        private static bool IsRetryableDownloadError(WebException error)
        {
            var response = error.Response as HttpWebResponse;
            if (response != null)
            {
                return response.StatusCode == HttpStatusCode.RequestTimeout
                       || response.StatusCode == (HttpStatusCode)429
                       || (int)response.StatusCode >= 500;
            }
            return error.Status == WebExceptionStatus.Timeout
                || error.Status == WebExceptionStatus.ConnectFailure
                || error.Status == WebExceptionStatus.ConnectionClosed
                || error.Status == WebExceptionStatus.KeepAliveFailure
                || error.Status == WebExceptionStatus.ReceiveFailure
                || error.Status == WebExceptionStatus.SendFailure
                || error.Status == WebExceptionStatus.NameResolutionFailure;
        }

        /// <summary>
        /// Deletion errors are ignored so cleanup never replaces the exception being rethrown.
        /// </summary>
        private static void DeletePartialDownload(string tmpPath)
        {
            try
            {
                File.Delete(tmpPath);
            }
            catch { }
        }

        /// <summary>
        /// 启动时删除上一次更新留下的全部 .old 备份文件。
        /// </summary>
        public static void CleanupOldUpgradeArtifacts(string currentExePath)
        {
            // Matches files named after the exe plus ".old." in its directory. A file that cannot
            // be deleted is skipped and stays for a later start, and a failed directory lookup is
            // ignored.
            try
            {
                string exeDir = Path.GetDirectoryName(currentExePath);
                string exeName = Path.GetFileName(currentExePath);
                foreach (string p in Directory.GetFiles(exeDir, exeName + ".old.*"))
                {
                    try { File.Delete(p); } catch { }
                }
            }
            catch { }
        }

    }
}
