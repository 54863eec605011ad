/*
 * Runs the built launcher under mono with --self-test and checks the report it writes. The first
 * run points the settings at the test server and the second at ports shifted by 7. Each run gets
 * its own XDG_DATA_HOME folder with a launcher_config.json inside, so the launcher takes its host
 * and ports from that file. Both runs write build/capture/self_test.txt, so the second report
 * overwrites the first.
 */
using System.Diagnostics;
using System.IO;
using NUnit.Framework;
using static MivaFen.Tests.TestEnvironment;

namespace MivaFen.Tests
{
    public class SelfTestTests
    {
        /// <summary>Runs build/MivaFen.exe --self-test with its own settings folder; returns capture/self_test.txt.</summary>
        private static string RunSelfTest(int listPort, int gamePort, out int exitCode)
        {
            string data = NewDir("selftest-data");
            Directory.CreateDirectory(Path.Combine(data, "SelromexGamesLauncher"));
            // The JSON is built by concatenation, and cdn_base_url reuses the list port, so
            // shifting listPort also moves the patch check.
            File.WriteAllText(Path.Combine(data, "SelromexGamesLauncher", "launcher_config.json"),
                "{\"server_host\":\"" + Host + "\",\"list_port\":" + listPort + ",\"game_port\":" + gamePort + ",\"cdn_base_url\":\"http://" + Host + ":" + listPort + "\"}");
            var info = new ProcessStartInfo("mono", "MivaFen.exe --self-test") { WorkingDirectory = Path.Combine(RepoDir, "build"), UseShellExecute = false };
            info.EnvironmentVariables["XDG_DATA_HOME"] = data;
            using (var p = Process.Start(info))
            {
                // If the launcher takes longer than 60000 ms, the assert fails and the exit code
                // and report are never read.
                Assert.IsTrue(p.WaitForExit(60000));
                exitCode = p.ExitCode;
            }
            return File.ReadAllText(Path.Combine(RepoDir, "build", "capture", "self_test.txt"));
        }

        [Test]
        public void PassesAgainstTheServerAndFailsWithoutIt()
        {
            int code;
            string report = RunSelfTest(ListPort, GamePort, out code);
            StringAssert.Contains("PROBE list(" + ListPort + ")=True", report);
            StringAssert.Contains("PATCH reachable=True version=1", report);
            StringAssert.EndsWith("SELF_TEST=PASS\n", report);
            Assert.AreEqual(0, code);

            // Adding 7 gives ports 18008 and 14017, where the test server does not listen, so the
            // patch check fails and the exit code must be 1.
            report = RunSelfTest(ListPort + 7, GamePort + 7, out code);
            StringAssert.Contains("PATCH reachable=False", report);
            StringAssert.EndsWith("SELF_TEST=FAIL\n", report);
            Assert.AreEqual(1, code);
        }
    }
}
