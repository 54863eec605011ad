/*
 * Holds the fields that describe one launcher update: its version, file, size, hash, signature,
 * notes and download URL.
 */
using System;

namespace MivaFen.Core {
    internal sealed class LauncherUpdateInfo {
        public bool Available;
        public long Size;
        public string Version = "";
        public string File = "";
        public string Sha256 = "";
        public string Signature = "";
        public string UpdatedAt = "";
        public string Notes = "";
        public string DownloadUrl = "";
    }
}
