/*
 * Tests two MivaFen.Core pieces against the server process that TestEnvironment starts:
 * NativeRelay, which forwards TCP and UDP on GamePort, and SelfUpdater's update check and download
 * path. The relay test sends a payload and expects the same payload back through the relay, then
 * checks the relay's counters and that the port closes after Stop. The update test first expects
 * no update for a fresh exe. It then hands DownloadAndRestart a hand-built manifest and checks
 * that the exe file is left unchanged.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MivaFen.Core;
using NUnit.Framework;
using static MivaFen.Tests.TestEnvironment;

namespace MivaFen.Tests
{
    public class RelayAndUpdateTests
    {
        [Test]
        public void RelayCarriesTcpAndUdpToTheServerAndStops()
        {
            using (var relay = new NativeRelay(NewDir("relay")))
            {
                relay.Start(Host, GamePort, ListPort);
                Assert.IsTrue(relay.GetStats().Running);
                using (var tcp = new TcpClient("127.0.0.1", GamePort))
                {
                    var stream = tcp.GetStream();
                    stream.Write(Encoding.ASCII.GetBytes("hello\n"), 0, 6);
                    Assert.AreEqual("hello", new StreamReader(stream).ReadLine());
                    // ActiveTcp is read while the client is still connected inside this using
                    // block, so the expected count is exactly this one connection.
                    Assert.AreEqual(1, relay.GetStats().ActiveTcp);
                }
                using (var udp = new UdpClient())
                {
                    udp.Client.ReceiveTimeout = 5000;
                    udp.Send(Encoding.ASCII.GetBytes("ping"), 4, "127.0.0.1", GamePort);
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    Assert.AreEqual("ping", Encoding.ASCII.GetString(udp.Receive(ref from)));
                    // UDP has no connection, so this count of 1 comes from the single datagram
                    // exchange above and not from any handshake.
                    Assert.AreEqual(1, relay.GetStats().ActiveUdp);
                }
                relay.Stop();
                Assert.IsFalse(relay.GetStats().Running);
                // Once Stop has run, nothing listens on GamePort, so the TcpClient constructor's
                // connect attempt must throw SocketException.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", GamePort));
            }
        }

        [Test]
        public void UnsignedOrAlteredManifestIsRefused()
        {
            string exe = Path.Combine(NewDir("update"), "MivaFen.exe");
            File.WriteAllText(exe, "old");
            // An exe containing only "old", checked against the test server, must get no update
            // and an empty DownloadUrl rather than null.
            var info = SelfUpdater.CheckForUpdate(Host, ListPort, exe, Cdn);
            Assert.IsFalse(info.Available);
            Assert.AreEqual("", info.DownloadUrl);

            // The manifest has a hash of 64 'a' characters and a Base64 signature of 256 zero
            // bytes.
            var forged = new LauncherUpdateInfo { Available = true, Version = "9.9.9-standin", File = "MivaFen-standin.exe", Size = 119,
                Sha256 = new string('a', 64), Signature = Convert.ToBase64String(new byte[256]),
                DownloadUrl = Cdn + "/launcher/MivaFen-standin.exe" };
            // DownloadAndRestart must throw before it replaces anything; the next assert confirms
            // that the exe still holds "old".
            Assert.Throws<InvalidOperationException>(() => SelfUpdater.DownloadAndRestart(forged, exe, Path.GetDirectoryName(exe), null, null));
            Assert.AreEqual("old", File.ReadAllText(exe));
        }
    }
}
