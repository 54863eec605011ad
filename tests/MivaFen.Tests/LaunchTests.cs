using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MivaFen.Core;
using NUnit.Framework;
using static MivaFen.Tests.TestEnvironment;

namespace MivaFen.Tests
{
    public class LaunchTests
    {
        internal static string CopyGame()
        {
            string game = NewDir("game");
            string source = Path.Combine(RepoDir, "build", "game");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // The relative path is made by cutting the source folder and one separator off the
                // front. This relies on GetFiles returning paths that begin with source exactly as
                // it was given.
                string target = Path.Combine(game, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return game;
        }

        internal static LauncherConfig Config()
        {
            // Starts from the defaults loaded from a new root and then sets only the server
            // fields. The config is returned without being saved.
            var cfg = LauncherConfigStore.Load(NewDir("root"));
            cfg.ServerHost = Host;
            cfg.GamePort = GamePort;
            cfg.ListPort = ListPort;
            cfg.PlayerName = "demo";
            return cfg;
        }

        [Test]
        public void LaunchStartsTheClientThroughTheRelay()
        {
            string game = CopyGame();
            int last = 0;
            using (var relay = new NativeRelay(NewDir("relay")))
            {
                // The progress callback keeps only the last value, which must be 100 once Launch
                // returns.
                var result = GameLauncher.Launch(game, Config(), true, "ticket-123", relay, (p, m) => last = p);
                try
                {
                    Assert.AreEqual(100, last);
                    Assert.IsFalse(result.ReusedExisting);
                    string log = Path.Combine(game, "client", "standin_client.log");
                    for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("RESULT")); i++)
                        Thread.Sleep(200);
                    string text = File.ReadAllText(log);
                    StringAssert.Contains("TICKET ticket-123", text);
                    StringAssert.Contains("ACCOUNT demo", text);
                    StringAssert.Contains("INIT_PY GAME_PORT = " + GamePort, text);
                    StringAssert.Contains("RESULT tcp=echo ok udp=echo ok", text);
                    Assert.AreEqual(1, relay.GetStats().ActiveUdp);
                }
                finally
                {
                    try { Process.GetProcessById(result.ClientPid).Kill(); } catch { }
                }
            }
        }

        [Test]
        public void MissingClientFileThrowsBeforeTheRelayStarts()
        {
            string game = CopyGame();
            File.Delete(Path.Combine(game, "client", "D3DX9_43.dll"));
            using (var relay = new NativeRelay(NewDir("relay")))
            {
                var ex = Assert.Throws<FileNotFoundException>(() => GameLauncher.Launch(game, Config(), false, "", relay, null));
                StringAssert.Contains("D3DX9_43.dll", ex.Message);
                // Nothing may have been started or written: the relay is not running and the game
                // folder has no lan_config.json.
                Assert.IsFalse(relay.GetStats().Running);
                Assert.IsFalse(File.Exists(Path.Combine(game, "lan_config.json")));
            }
        }
    }
}
