using MivaFen.Core;
using NUnit.Framework;
using static MivaFen.Tests.TestEnvironment;

namespace MivaFen.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// The stand-in CDN's manifest passes FetchRemoteManifest's checks. Installing itself needs a
        /// Windows drive path (CheckDirectory) and kernel32 (SetThreadExecutionState), not had under Mono.
        /// </summary>
        [Test]
        public void ManifestFromTheCdnIsAccepted()
        {
            var manifest = GameInstaller.FetchRemoteManifest(Cdn);
            Assert.AreEqual(1, manifest.Parts.Count);
            StringAssert.StartsWith("build-", manifest.Version);
            Assert.IsFalse(GameInstaller.InspectLocalInstall(NewDir("game")).install_complete);
        }
    }
}
