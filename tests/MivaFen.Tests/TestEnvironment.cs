using System;
using System.IO;
using NUnit.Framework;

namespace MivaFen.Tests
{
    /// <summary>Points the launcher's per-user data folder at a fresh temp folder for the whole run.</summary>
    [SetUpFixture]
    public class TestEnvironment
    {
        public static string Root;

        [OneTimeSetUp]
        public void Start()
        {
            Root = Path.Combine(Path.GetTempPath(), "mivafen-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        }

        [OneTimeTearDown]
        public void Stop()
        {
            try { Directory.Delete(Root, true); } catch { }
        }

        public static string NewDir(string name)
        {
            string dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
