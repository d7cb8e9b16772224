/*
 * Checks where the web setup gets the program package and how it reports problems. Url is the
 * first line of paket.txt next to the test binaries, and Zip is the reference package. WebSetup
 * copies the web setup into a fresh folder, optionally puts the package beside it, and runs it
 * silently. Server answers every request on that URL's scheme, host and port with the same bytes.
 * The cases cover a package beside the setup, a download, a corrupted download, no server, and a
 * build without any package.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace HsuPortSetup.Tests
{
    /// <summary>Woher das Programmpaket kommt: das Web-Setup liest paket.txt; der Test-Server läuft auf diesem Rechner.</summary>
    public class PaketTests
    {
        /// <summary>
        /// Read once when the class is first used and shared by all cases.
        /// </summary>
        private static readonly string Url = File.ReadAllLines(Path.Combine(Setup.Bin, "paket.txt"))[0];
        private static readonly byte[] Zip = File.ReadAllBytes(Path.Combine(Setup.Bin, "HSU-Port.zip"));

        /// <summary>Eine Kopie des Web-Setups in einem eigenen Ordner, auf Wunsch mit dem Paket daneben.</summary>
        private static int WebSetup(bool paketDaneben, string ordner, out string fehler)
        {
            // A fresh folder per run, so a package left by another case is never beside this copy.
            string setup = Path.Combine(Setup.NeuerOrdner(), "HSU-Port-Setup.exe");
            File.Copy(Path.Combine(Setup.Bin, "web", "HSU-Port-Setup.exe"), setup);
            if (paketDaneben) File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(setup), "HSU-Port.zip"), Zip);
            return Setup.Starten(setup, "--still --ziel \"" + ordner + "\" --ohne-system --kein-start", out fehler);
        }

        private static HttpListener Server(byte[] inhalt)
        {
            var server = new HttpListener();
            server.Prefixes.Add(new Uri(Url).GetLeftPart(UriPartial.Authority) + "/");
            server.Start();
            // A background thread does not keep the test process alive; the loop ends when
            // GetContext throws after the listener is disposed, and that exception is swallowed.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext anfrage = server.GetContext();
                        // The length is set before writing, so the body is sent with a fixed
                        // Content-Length.
                        anfrage.Response.ContentLength64 = inhalt.Length;
                        anfrage.Response.OutputStream.Write(inhalt, 0, inhalt.Length);
                        anfrage.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return server;
        }

        [Fact]
        public void NimmtDasPassendePaketNebenDemSetupOhneDownload()
        {
            string ordner = Setup.NeuerOrdner();
            Assert.Equal(0, WebSetup(true, ordner, out _));
            Assert.True(File.Exists(Path.Combine(ordner, "HSU-Port", "HSU-Port.exe")));
        }

        [Fact]
        public void LaedtDasPaketHerunter()
        {
            string ordner = Setup.NeuerOrdner();
            // The using disposes the listener only after the setup has exited.
            using (Server(Zip))
                Assert.Equal(0, WebSetup(false, ordner, out _));
            Assert.True(File.Exists(Path.Combine(ordner, "HSU-Port", "HSU-Port.exe")));
        }

        [Fact]
        public void VerweigertBeschaedigtenDownload()
        {
            byte[] anders = (byte[])Zip.Clone();
            // XOR with 0xff flips every bit of the middle byte; the size stays the same, so only a
            // content check can notice it.
            anders[anders.Length / 2] ^= 0xff;
            string fehler;
            using (Server(anders))
                Assert.Equal(1, WebSetup(false, Setup.NeuerOrdner(), out fehler));
            // Exit code 1 with this text on standard error.
            Assert.Contains("unvollständig oder beschädigt", fehler);
        }

        [Fact]
        public void MeldetDenUnerreichbarenServer()
        {
            // No server is started here, so nothing answers at Url and the download fails.
            Assert.Equal(1, WebSetup(false, Setup.NeuerOrdner(), out string fehler));
            Assert.Contains("konnte nicht heruntergeladen werden", fehler);
        }

        [Fact]
        public void MeldetDasSetupOhnePaketAlsUnvollstaendig()
        {
            // The build in ohne/ is a setup without a package beside or inside it.
            string ohne = Path.Combine(Setup.Bin, "ohne", "HSU-Port-Setup.exe");
            Assert.Equal(1, Setup.Starten(ohne, "--still --ziel \"" + Setup.NeuerOrdner() + "\" --ohne-system", out string fehler));
            Assert.Contains("Das Setup ist unvollständig", fehler);
        }
    }
}
