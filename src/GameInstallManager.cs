/*
 * Data shapes for installing the game client: a manifest that splits the download into parts and
 * segments, each with its own size and SHA-256 hash; the saved local install state; the result of
 * checking a target folder; and a progress snapshot. Every string and list field starts empty
 * rather than null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace MivaFen.Core
{
    /// <summary>
    /// 客户端分段 manifest
    /// </summary>
    internal sealed class GameManifest
    {
        public int SchemaVersion;
        public string GameName = "";
        public string Version = "";
        public string BuildId = "";
        public long TotalDownloadBytes;
        public long TotalInstallBytes;
        public long RecommendedFreeBytes;
        public string UpdatedAt = "";
        public string Notes = "";
        public string PartsBasePath = "";
        public List<ManifestPart> Parts = new List<ManifestPart>();
        public string VerifyIndex = "";
        public List<string> RequiredFiles = new List<string>();
    }

    internal sealed class ManifestPart
    {
        public string Id = "";
        public string File = "";
        public long Size;
        public string Sha256 = "";
        /// <summary>
        /// Each segment listed here has its own size and hash, separate from the part's totals.
        /// </summary>
        public List<ManifestSegment> Segments = new List<ManifestSegment>();
        public long UncompressedSize;
        public int FileCount;
    }

    internal sealed class ManifestSegment
    {
        public string File = "";
        public long Size;
        public string Sha256 = "";
    }

    /// <summary>
    /// 本地安装状态
    /// </summary>
    internal sealed class LocalInstallState
    {
        /// <summary>
        /// The lowercase snake_case names are the JSON keys when JavaScriptSerializer writes or
        /// reads this object.
        /// </summary>
        public string version = "";
        public string build_id = "";
        public string updated_at = "";
        public bool install_complete;
        public List<string> completed_parts = new List<string>();
        /// <summary>
        /// ScriptIgnore keeps installed and hasPartialDownload out of the serialized state, so they
        /// are not saved and read back as false.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public bool installed;
        [System.Web.Script.Serialization.ScriptIgnore]
        public bool hasPartialDownload;
    }

    /// <summary>
    /// 安装目录检查结果
    /// </summary>
    internal sealed class DirectoryCheckInfo
    {
        public bool valid;
        public string path = "";
        public long freeBytes;
        public long totalBytes;
        public bool hasNonAscii;
        public bool hasExistingGame;
        public string driveName = "";
        public string error = "";
    }

    /// <summary>
    /// 安装进度快照（含速度与剩余时间）
    /// </summary>
    internal sealed class InstallProgressSnapshot
    {
        public long downloadedBytes;
        public long totalBytes;
        public double percent;
        public double speedBytesPerSec;
        public long etaSeconds;
        public int completedParts;
        public int totalParts;
        public string stage = "";
        public string message = "";
    }
}
