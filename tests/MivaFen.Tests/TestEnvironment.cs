using System;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;

namespace MivaFen.Tests
{
    /// <summary>Points the launcher's per-user data folder at a fresh temp folder and starts the stand-in server, for the whole run.</summary>
    [SetUpFixture]
    public class TestEnvironment
    {
        public static string Root;

        [OneTimeSetUp]
        public void Start()
        {
            Root = Path.Combine(Path.GetTempPath(), "mivafen-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            // This is set before any test reads LauncherDataDir, so every launcher file from these
            // tests lands under Root.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            StartServer();
        }

        [OneTimeTearDown]
        public void Stop()
        {
            // Errors are swallowed so that a server that has already exited, or a folder that
            // cannot be deleted, does not fail the run.
            if (server != null) { try { server.Kill(); } catch { } }
            try { Directory.Delete(Root, true); } catch { }
        }

        public const string Host = "127.0.0.2";
        public const int ListPort = 18001, GamePort = 14010;
        public static readonly string Cdn = "http://" + Host + ":" + ListPort;
        /// <summary>
        /// Going two levels up from the test output folder is taken as the repo root, where
        /// stubs/server and build are looked up.
        /// </summary>
        public static readonly string RepoDir = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "..", ".."));
        private static Process server;

        /// <summary>Starts stubs/server/server.py on test ports and a fresh data folder.</summary>
        private static void StartServer()
        {
            var info = new ProcessStartInfo("python3", string.Format("-u stubs/server/server.py --host {0} --list-port {1} --game-port {2} --data-dir \"{3}\"",
                Host, ListPort, GamePort, Path.Combine(Root, "server")))
            { WorkingDirectory = RepoDir, UseShellExecute = false, RedirectStandardOutput = true };
            server = Process.Start(info);
            string line;
            // This blocks until the ready line appears; if the process exits first, ReadLine
            // returns null and the assert below fails.
            while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("stand-in server ready")) { }
            Assert.IsNotNull(line, "stand-in server did not start");
            // The remaining output is drained so the server cannot stall on a full pipe; the
            // returned task is not awaited.
            server.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        }

        public static string NewDir(string name)
        {
            // Eight hex characters of a fresh GUID keep repeated names apart, for example
            // "relay-1a2b3c4d".
            string dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
