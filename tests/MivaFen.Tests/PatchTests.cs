using MivaFen.Core;
using NUnit.Framework;
using static MivaFen.Tests.TestEnvironment;

namespace MivaFen.Tests
{
    public class PatchTests
    {
        /// <summary>
        /// SyncPatches reads the stand-in's patch manifest through the CDN, falls back to the list
        /// port when an http CDN is down (a manifest from there is not used in place of an https CDN's),
        /// and reports an unreachable server. Under Mono, Path.GetFullPath
        /// turns the '\' root prefix into '/', so every entry is refused and the counts stay 0.
        /// </summary>
        [Test]
        public void SyncReachesTheServerThroughTheCdnOrItsFallback()
        {
            var viaCdn = PatchSync.SyncPatches(NewDir("patch"), Host, ListPort, false, null, Cdn);
            Assert.IsTrue(viaCdn.Reachable);
            Assert.AreEqual(1, viaCdn.Version);
            StringAssert.StartsWith("热更完成（v1）", viaCdn.Message);

            var fallback = PatchSync.SyncPatches(NewDir("patch"), Host, ListPort, true, null, "http://" + Host + ":1");
            Assert.IsTrue(fallback.Reachable);
            StringAssert.StartsWith("校验修复完成（v1）", fallback.Message);

            var notDowngraded = PatchSync.SyncPatches(NewDir("patch"), Host, ListPort, false, null, "https://" + Host + ":1");
            Assert.IsTrue(notDowngraded.Reachable);
            StringAssert.StartsWith("HTTPS 更新服务不可用", notDowngraded.Message);

            var down = PatchSync.SyncPatches(NewDir("patch"), Host, 1, false, null, "");
            Assert.IsFalse(down.Reachable);
            StringAssert.StartsWith("无法连接更新服务", down.Message);
        }

        [Test]
        public void PathsOutsideTheAllowlistAreRefused()
        {
            Assert.IsTrue(PatchSync.IsAllowedPatchPath("lan_client.ps1"));
            Assert.IsTrue(PatchSync.IsAllowedPatchPath("client/documents/configs/a.cfg"));
            Assert.IsFalse(PatchSync.IsAllowedPatchPath("client/bin/a.dll"));
            Assert.IsFalse(PatchSync.IsAllowedPatchPath("LAN_CLIENT.ps1"));
            Assert.IsFalse(PatchSync.IsAllowedPatchPath("/lan_client.ps1"));
            Assert.IsFalse(PatchSync.IsAllowedPatchPath("client/Documents/configs/../../a.dll"));
        }
    }
}
