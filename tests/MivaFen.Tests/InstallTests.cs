using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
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

        /// <summary>
        /// The verify index finds the deleted file and its part is taken off the install record; the
        /// repair download that follows stops at kernel32 under Mono.
        /// </summary>
        [Test]
        public void VerifyTakesTheDamagedPartOffTheRecord()
        {
            var manifest = GameInstaller.FetchRemoteManifest(Cdn);
            string game = LaunchTests.CopyGame();
            Func<Task> verify = () => GameInstaller.VerifyAndRepairAsync(game, manifest, Cdn, null, 1, CancellationToken.None, null);
            // The first run is on the untouched copy and must pass and leave the game marked
            // installed.
            verify().Wait();
            Assert.IsTrue(GameInstaller.InspectLocalInstall(game).installed);

            // Overwriting the DLL with five bytes makes it differ from what the verify index
            // expects.
            File.WriteAllText(Path.Combine(game, "client", "D3DX9_43.dll"), "short");
            // Assert.Catch takes any exception, such as the AggregateException that Wait throws
            // around the repair's failure.
            Assert.Catch(() => verify().Wait());
            var state = GameInstaller.InspectLocalInstall(game);
            // After the failed repair, the record shows a partial download of the same build with
            // no completed parts, so the manifest's only part was taken off.
            Assert.IsTrue(state.hasPartialDownload);
            Assert.AreEqual(manifest.BuildId, state.build_id);
            CollectionAssert.IsEmpty(state.completed_parts);
        }

        /// <summary>A candidate whose client folder is a link is skipped, not an error that ends the search.</summary>
        [Test]
        public void AutoLocateSkipsAGameWhoseClientFolderIsALink()
        {
            string app = NewDir("locate");
            // Makes the link with the ln command, so this test needs a system that has ln. Both
            // paths are quoted in case they contain spaces.
            using (var ln = System.Diagnostics.Process.Start("ln", "-s \"" + Path.Combine(LaunchTests.CopyGame(), "client") + "\" \"" + Path.Combine(app, "client") + "\""))
            {
                ln.WaitForExit();
            }
            string found = null;
            Assert.DoesNotThrow(() => found = GameInstaller.TryAutoLocateExistingGame(app));
            // The search must neither throw nor return the folder that holds the linked client.
            Assert.AreNotEqual(app, found);
        }

        /// <summary>Calls the installer's private Download and returns the bytes it counted as fetched.</summary>
        private static long Download(string url, string path, long size, string hash)
        {
            // The true argument lets Activator use the nested type's non-public constructor.
            Func<string, object> make = name => Activator.CreateInstance(typeof(GameInstaller).GetNestedType(name, BindingFlags.NonPublic), true);
            object tracker = make("Tracker");
            var download = typeof(GameInstaller).GetMethod("Download", BindingFlags.NonPublic | BindingFlags.Static);
            ((Task)download.Invoke(null, new object[] { url, path, size, hash, null, make("RateLimiter"), tracker, CancellationToken.None })).Wait();
            // Reads the public Downloaded field of the Tracker instance made above.
            return (long)tracker.GetType().GetField("Downloaded").GetValue(tracker);
        }

        [Test]
        public void DownloadResumesAPrefixAndReplacesAForeignFile()
        {
            var part = GameInstaller.FetchRemoteManifest(Cdn).Parts[0];
            string url = Cdn + "/client/parts/" + part.File;
            byte[] whole = new WebClient().DownloadData(url);
            string path = Path.Combine(NewDir("download"), part.File + ".part");

            File.WriteAllBytes(path, whole.Take(100).ToArray());
            // Worked case: the file holds the first 100 real bytes, so Download must count Size −
            // 100 bytes, which shows it resumed from the prefix rather than starting over. The
            // file must then match a full download byte for byte.
            Assert.AreEqual(part.Size - 100, Download(url, path, part.Size, part.Sha256));
            CollectionAssert.AreEqual(whole, File.ReadAllBytes(path));

            File.WriteAllBytes(path, new byte[part.Size]);
            // A file of the right size but all zero bytes: the test expects 0 counted bytes and
            // the real content afterwards.
            Assert.AreEqual(0, Download(url, path, part.Size, part.Sha256));
            CollectionAssert.AreEqual(whole, File.ReadAllBytes(path));
        }

        /// <summary>Serves the stand-in's manifest with one change from a local listener and expects FetchRemoteManifest to refuse it.</summary>
        private static void AssertRefused(Action<Dictionary<string, object>, IDictionary<string, object>> change)
        {
            var json = new JavaScriptSerializer();
            var manifest = json.Deserialize<Dictionary<string, object>>(new WebClient { Encoding = Encoding.UTF8 }.DownloadString(Cdn + "/client/manifest.json"));
            // The change gets both the whole manifest and its first part, so it can edit either
            // one.
            change(manifest, (IDictionary<string, object>)((IList)manifest["parts"])[0]);
            using (var listener = new HttpListener())
            {
                // The listener uses ListPort + 1 on Host, so that port must be free during the
                // test.
                string cdn = "http://" + Host + ":" + (ListPort + 1);
                listener.Prefixes.Add(cdn + "/");
                listener.Start();
                // Only one request is answered, which is enough for the single manifest fetch made
                // below.
                listener.BeginGetContext(ar =>
                {
                    var context = listener.EndGetContext(ar);
                    byte[] body = Encoding.UTF8.GetBytes(json.Serialize(manifest));
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }, null);
                // The refusal must be an InvalidDataException, not any other error.
                Assert.Throws<InvalidDataException>(() => GameInstaller.FetchRemoteManifest(cdn));
            }
        }

        [Test]
        public void ManifestWithAnUnsafePathBadHashOrRepeatedPartIsRefused()
        {
            // Four separate refusals: a part path that climbs out with ../, a verify index at an
            // absolute drive path, a sha256 that is not a hash, and a second part whose id differs
            // from the first only in letter case.
            AssertRefused((m, part) => part["file"] = "../" + part["file"]);
            AssertRefused((m, part) => m["verify_index"] = "C:/verify_index.json.gz");
            AssertRefused((m, part) => part["sha256"] = "not-a-hash");
            AssertRefused((m, part) => ((IList)m["parts"]).Add(new Dictionary<string, object>(part) { ["id"] = part["id"].ToString().ToUpperInvariant() }));
        }
    }
}
