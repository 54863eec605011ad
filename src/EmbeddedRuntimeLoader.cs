/*
 * Install has to run before any code touches types from the bundled assemblies. It hooks assembly
 * resolution once for the whole process, then writes the native loader to disk and loads it into
 * the process. Managed assemblies are read from resources into memory and cached by resource name.
 * The native library goes to a per-version, per-architecture folder under local application data
 * and is reused when its size matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MivaFen.Core
{
    /// <summary>
    /// 嵌入资源：托管 DLL 走 AppDomain.AssemblyResolve；WebView2Loader 需先落盘并 LoadLibrary
    /// </summary>
    internal static class EmbeddedRuntimeLoader
    {
        /// <summary>
        /// Makes Install a one-time operation; later calls return at once.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Maps resource name to loaded assembly; every access is made under a lock on this
        /// dictionary.
        /// </summary>
        private static readonly Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        public static void Install(string launcherVersion)
        {
            if (installed)
            {
                return;
            }
            installed = true;

            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args)
            {
                AssemblyName name = new AssemblyName(args.Name);
                // Only the simple name is used, so the version, culture and key in the request are
                // ignored.
                string resName = "EmbeddedDlls." + name.Name + ".dll";
                Assembly cached;
                lock (loaded)
                {
                    if (loaded.TryGetValue(resName, out cached)) return cached;
                }
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
                {
                    if (stream == null)
                    {
                        // Returning null lets the runtime report the assembly as not found.
                        return null;
                    }
                    byte[] bytes = new byte[stream.Length];
                    int offset = 0;
                    // Stream.Read may return fewer bytes than requested, so reading loops until
                    // the buffer is full or the stream ends.
                    while (offset < bytes.Length)
                    {
                        int n = stream.Read(bytes, offset, bytes.Length - offset);
                        if (n <= 0) break;
                        offset += n;
                    }
                    cached = Assembly.Load(bytes);
                    lock (loaded)
                    {
                        // 同名程序集只加载一份，否则各份类型互不相等
                        if (!loaded.ContainsKey(resName)) loaded[resName] = cached;
                        return loaded[resName];
                    }
                }
            };

            ExtractAndLoadWebView2Loader(launcherVersion);
        }

        private static void ExtractAndLoadWebView2Loader(string launcherVersion)
        {
            // An 8-byte pointer means a 64-bit process, which needs the x64 build of the native
            // library.
            string arch = IntPtr.Size == 8 ? "x64" : "x86";
            string resName = "EmbeddedNative." + arch + ".WebView2Loader.dll";
            using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
            {
                if (src == null)
                {
                    return;
                }
                byte[] raw = new byte[src.Length];
                int offset = 0;
                while (offset < raw.Length)
                {
                    int n = src.Read(raw, offset, raw.Length - offset);
                    if (n <= 0) break;
                    offset += n;
                }
                string baseDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Kuaile101Launcher", "native", launcherVersion, arch);
                Directory.CreateDirectory(baseDir);
                string target = Path.Combine(baseDir, "WebView2Loader.dll");
                bool needWrite = true;
                if (File.Exists(target))
                {
                    try
                    {
                        var fi = new FileInfo(target);
                        // Only the length is compared; an existing file of the same size is kept
                        // as is.
                        if (fi.Length == raw.Length) needWrite = false;
                    }
                    catch { }
                }
                if (needWrite)
                {
                    // Write failures are ignored, for example when another process has the file
                    // loaded, and any copy already on disk is used.
                    try { File.WriteAllBytes(target, raw); } catch { }
                }
                if (File.Exists(target))
                {
                    // Once loaded by full path, the module is already in the process when the DLL
                    // is later requested by bare name; the returned handle is not checked.
                    LoadLibrary(target);
                }
            }
        }
    }
}
