/*
 * Checks that LauncherConfigStore writes settings to disk and reads them back, and that it refuses
 * bad server and account inputs. The tests rely on TestEnvironment having set XDG_DATA_HOME
 * beforehand, so LauncherDataDir resolves inside the temp root.
 */
using System.IO;
using MivaFen.Core;
using NUnit.Framework;

namespace MivaFen.Tests
{
    public class SettingsTests
    {
        [Test]
        public void SaveThenLoadKeepsEverySetting()
        {
            string root = TestEnvironment.NewDir("root");
            // If LauncherDataDir did not resolve under the temp root, the Save below would write
            // into the real user's data folder.
            StringAssert.StartsWith(TestEnvironment.Root, LauncherConfigStore.LauncherDataDir);
            var cfg = LauncherConfigStore.Load(root);
            cfg.ServerHost = "127.0.0.2";
            cfg.GamePort = 4110;
            cfg.ListPort = 8101;
            cfg.CdnBaseUrl = "http://127.0.0.2:8101";
            cfg.DownloadConcurrency = 3;
            cfg.MonitorIndex = 2;
            cfg.CloseToTray = true;
            cfg.PlayerName = "alice";
            LauncherConfigStore.Save(root, cfg);

            var back = LauncherConfigStore.Load(root);
            Assert.AreEqual("127.0.0.2", back.ServerHost);
            Assert.AreEqual(4110, back.GamePort);
            Assert.AreEqual(8101, back.ListPort);
            Assert.AreEqual("http://127.0.0.2:8101", back.CdnBaseUrl);
            Assert.AreEqual(3, back.DownloadConcurrency);
            Assert.AreEqual(2, back.MonitorIndex);
            Assert.IsTrue(back.CloseToTray);
            // PlayerName is never read back directly; after the reload, "alice" is expected as the
            // first entry of RecentAccounts.
            Assert.AreEqual("alice", back.RecentAccounts[0]);
            // The config file is expected in LauncherDataDir, the per-user folder, whatever root
            // is passed to Save.
            Assert.IsTrue(File.Exists(Path.Combine(LauncherConfigStore.LauncherDataDir, "launcher_config.json")));
        }

        [Test]
        public void BadServerInputsAndAccountNamesAreRefused()
        {
            // A null return means the input was accepted; any returned string is a refusal
            // message.
            Assert.IsNull(LauncherConfigStore.ValidateServerInputs("127.0.0.2", 4010, 8001));
            // " localhost " is refused even with its spaces, and the message names 127.0.0.1.
            StringAssert.Contains("127.0.0.1", LauncherConfigStore.ValidateServerInputs(" localhost ", 4010, 8001));
            // Both equal game and list ports (4010 and 4010) and port 0 must be refused with a
            // message about ports.
            StringAssert.Contains("端口", LauncherConfigStore.ValidateServerInputs("127.0.0.2", 4010, 4010));
            StringAssert.Contains("端口", LauncherConfigStore.ValidateServerInputs("127.0.0.2", 0, 8001));

            // Surrounding spaces are accepted here, while "LOCAL" is refused regardless of case, a
            // slash is refused, and a name of only spaces is refused.
            Assert.IsNull(LauncherConfigStore.ValidateAccountName(" demo "));
            StringAssert.Contains("local", LauncherConfigStore.ValidateAccountName("LOCAL"));
            StringAssert.Contains("特殊符号", LauncherConfigStore.ValidateAccountName("a/b"));
            Assert.IsNotNull(LauncherConfigStore.ValidateAccountName("  "));
        }
    }
}
