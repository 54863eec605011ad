/*
 * The first test fills a runtime root and a game folder with a few log and setting files, exports
 * the diagnostic zip, and checks where it is written and which entries it holds. The second test
 * saves a config, opens the main launcher window on it, and pumps window messages until the status
 * text leaves its in-progress states. It then checks the title, the final status and the texts the
 * controls show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MivaFen.Core;
using NUnit.Framework;
using static MivaFen.Tests.TestEnvironment;

namespace MivaFen.Tests
{
    public class DiagnosticsAndWindowTests
    {
        [Test]
        public void DiagnosticZipHoldsTheLogsAndSettings()
        {
            string root = NewDir("root"), game = NewDir("game");
            // Saving the loaded config puts launcher_config.json in the root, so the export has a
            // settings file to include.
            LauncherConfigStore.Save(root, LauncherConfigStore.Load(root));
            Directory.CreateDirectory(Path.Combine(root, "capture"));
            File.WriteAllText(Path.Combine(root, "capture", "lan_relay.log"), "relay");
            File.WriteAllText(Path.Combine(game, "lan_client.json"), "{}");
            File.WriteAllText(Path.Combine(game, "boot_log.txt"), "boot");

            string zip = DiagnosticsAndUtils.ExportDiagnosticZip(root, game);
            StringAssert.StartsWith(Path.Combine(root, "capture"), zip);
            // AreEquivalent ignores order but needs the exact set, so any extra entry fails the
            // test. boot_log.txt is expected under the name boot_log_tail.txt, and e.Name compares
            // only file names, not folders within the archive.
            using (var archive = ZipFile.OpenRead(zip))
                CollectionAssert.AreEquivalent(new[] { "lan_relay.log", "launcher_config.json", "lan_client.json", "boot_log_tail.txt" }, archive.Entries.Select(e => e.Name));
        }

        /// <summary>
        /// Walks depth first and yields each control before its children, so Last(c is Label) picks
        /// the last label in that order.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        [Test]
        public void MainWindowOpensWithTheSavedSettings()
        {
            string root = NewDir("root"), game = LaunchTests.CopyGame();
            var cfg = LaunchTests.Config();
            cfg.CdnBaseUrl = Cdn;
            cfg.GameInstallDir = game;
            cfg.CloseToTray = false;
            cfg.AutoLogin = false;
            LauncherConfigStore.Save(root, cfg);

            using (var form = new LauncherHostForm(root, "mivafen-test-wake-" + Guid.NewGuid().ToString("N"), "3.1.2"))
            {
                form.Show();
                // Shown starts the sign-in and update checks against the stand-in; their replies reach the status bar.
                var status = All(form).Last(c => c is Label);
                // Runs at most 200 rounds of 50 ms, about 10 s. quiet counts the rounds whose
                // status no longer starts with 正在 or 启动器版本. Those rounds need not be in a row, and
                // ten of them end the loop.
                for (int i = 0, quiet = 0; i < 200 && quiet < 10; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                    if (!status.Text.StartsWith("正在") && !status.Text.StartsWith("启动器版本")) quiet++;
                }
                // Either the sign-in reply or the no-update reply may be the last to reach the
                // status bar.
                Assert.That(status.Text, Does.StartWith("账号系统已开启").Or.EqualTo("没有可用的启动器更新。"));
                // The title carries the version string passed to the constructor.
                Assert.AreEqual("快乐101 启动器 v3.1.2", form.Text);
                var texts = All(form).Select(c => c.Text).ToList();
                // IsSubsetOf allows extra texts. Host and the game path must appear, which shows
                // that the saved settings were loaded into the window.
                CollectionAssert.IsSubsetOf(new[] { "开始游戏", "账号", "游戏安装", "设置", "工具", Host, game, "已安装" }, texts);
                form.Close();
            }
        }
    }
}
