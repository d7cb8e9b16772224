using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace HsuPortSetup.Tests
{
    public class InstallationTests
    {
        /// <summary>
        /// "/schule" gains "/HSU-Port"; an existing ending in any letter case is not doubled; a
        /// trailing slash and surrounding spaces are removed.
        /// </summary>
        [Theory]
        [InlineData("/schule", "/schule/HSU-Port")]
        [InlineData("/schule/hsu-port/", "/schule/hsu-port")]
        [InlineData(" /schule/HSU-Port ", "/schule/HSU-Port")]
        public void ZielordnerErgaenztHsuPortGenauEinmal(string gewaehlt, string ziel)
        {
            Assert.Equal(ziel, Installer.Zielordner(gewaehlt));
        }

        [Fact]
        public void StillInstalliertUndStartet()
        {
            string ordner = Path.Combine(Setup.NeuerOrdner(), "HSU-Port");

            // Without --kein-start the setup launches the installed program afterwards.
            Assert.Equal(0, Setup.Starten(Setup.Offline, "--still --ziel \"" + ordner + "\" --ohne-system", out _));

            Assert.True(File.Exists(Path.Combine(ordner, "HSU-Port.exe")));
            Assert.True(Directory.Exists(Path.Combine(ordner, "_internal")));
            Assert.True(File.Exists(Path.Combine(ordner, "LIZENZEN-DRITTANBIETER.txt")));
            Assert.Contains("\"version\": \"" + typeof(Installer).Assembly.GetName().Version.ToString(3) + "\"",
                File.ReadAllText(Path.Combine(ordner, "installiert.json")));
            string gestartet = Path.Combine(ordner, "gestartet.txt");
            // The program starts asynchronously, so this polls for its file for up to about 30 s.
            Setup.Warten(() => File.Exists(gestartet) ? gestartet : null);
            Assert.Contains(ordner, File.ReadAllText(gestartet));
        }

        [Fact]
        public void AktualisiertDieRegistrierteInstallationUndBehaeltDaten()
        {
            string ordner = Path.Combine(Setup.NeuerOrdner(), "HSU-Port");
            // Builds an old installation: program file, an extra file in _internal and a user data
            // file.
            Directory.CreateDirectory(Path.Combine(ordner, "_internal"));
            File.WriteAllText(Path.Combine(ordner, "HSU-Port.exe"), "alt");
            File.WriteAllText(Path.Combine(ordner, "_internal", "alt.txt"), "alt");
            File.WriteAllText(Path.Combine(ordner, "daten.txt"), "Schülerdaten");

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\HSU-Port"))
            {
                // The previous value is kept so the finally block can restore the key as it was.
                object vorher = key.GetValue("InstallLocation");
                key.SetValue("InstallLocation", ordner);
                key.Flush();
                try
                {
                    // No --ziel is given, so the setup must take the folder from InstallLocation.
                    Assert.Equal(0, Setup.Starten(Setup.Offline, "--still --ohne-system --kein-start", out _));
                }
                finally
                {
                    // DeleteValue when there was none before, so no value is left behind.
                    if (vorher == null) key.DeleteValue("InstallLocation");
                    else key.SetValue("InstallLocation", vorher);
                }
            }

            Assert.NotEqual("alt", File.ReadAllText(Path.Combine(ordner, "HSU-Port.exe")));
            // _internal is replaced as a whole, not merged, so the old extra file is gone.
            Assert.False(File.Exists(Path.Combine(ordner, "_internal", "alt.txt")));
            // Files outside the program parts survive the update.
            Assert.Equal("Schülerdaten", File.ReadAllText(Path.Combine(ordner, "daten.txt")));
            // After success no working folders with these names remain.
            Assert.False(Directory.Exists(Path.Combine(ordner, "_vorherige-version")));
            Assert.False(Directory.Exists(Path.Combine(ordner, "_setup-neu")));
        }

        [Fact]
        public void ScheitertDerAustauschKommtDieAlteVersionZurueck()
        {
            // Ein _internal, das sich nicht verschieben lässt (unter Windows: eine gesperrte Datei darin). Verschieben
            // in einen anderen Ordner braucht Schreibrecht auf den Ordner selbst; root verliert dafür dac_override.
            string ordner = Path.Combine(Setup.NeuerOrdner(), "HSU-Port");
            string alt = Path.Combine(ordner, "_internal");
            Directory.CreateDirectory(alt);
            File.WriteAllText(Path.Combine(ordner, "HSU-Port.exe"), "alt");
            // chmod 555 takes write permission from _internal itself, so it cannot be moved
            // elsewhere.
            Process.Start("chmod", "555 \"" + alt + "\"").WaitForExit();

            // Exit code 2; as root, setpriv is put in front through vorweg so that the permission
            // check applies.
            Assert.Equal(2, Setup.Starten(Setup.Offline, "--still --ziel \"" + ordner + "\" --ohne-system --kein-start", out _,
                Environment.UserName == "root" ? "setpriv --bounding-set -dac_override" : null));

            // The old program file and _internal are back in place.
            Assert.Equal("alt", File.ReadAllText(Path.Combine(ordner, "HSU-Port.exe")));
            Assert.True(Directory.Exists(alt));
        }

        [Fact]
        public void VerweigertWaehrendHsuPortLaeuft()
        {
            // Mono findet einen Prozess nur am Namen seiner Programmdatei.
            string programm = Path.Combine(Setup.NeuerOrdner(), "HSU-Port");
            // A copy of /bin/sleep named HSU-Port gives a process with the searched name.
            File.Copy("/bin/sleep", programm);
            // sleep 60 keeps it alive for the whole check; finally kills it even on failure.
            using (Process laeuft = Process.Start(programm, "60"))
            {
                try
                {
                    string ordner = Setup.NeuerOrdner();
                    // Refusal means exit code 1 with the message on standard error.
                    Assert.Equal(1, Setup.Starten(Setup.Offline, "--still --ziel \"" + ordner + "\" --ohne-system --kein-start", out string fehler));
                    Assert.Contains("noch geöffnet", fehler);
                    // Nothing is installed while the program runs.
                    Assert.False(File.Exists(Path.Combine(ordner, "HSU-Port", "HSU-Port.exe")));
                }
                finally { laeuft.Kill(); }
            }
        }
    }
}
