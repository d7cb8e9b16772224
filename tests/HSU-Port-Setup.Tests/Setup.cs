using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using HsuPortSetup;
using Xunit;

// Die Fälle teilen sich die Registry, das Protokoll und die Prozessliste: einer nach dem anderen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HsuPortSetup.Tests
{
    /// <summary>Startet die gebauten Setups so, wie ein Nutzer sie startet: <c>mono HSU-Port-Setup.exe …</c>.</summary>
    internal static class Setup
    {
        /// <summary>Hier liegen auch web/ (Setup mit paket.txt) und ohne/ (Setup ohne Paket).</summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>Das Setup mit eingebettetem HSU-Port.zip.</summary>
        public static readonly string Offline = Path.Combine(Bin, "HSU-Port-Setup.exe");

        /// <param name="vorweg">Ein Befehl, der mono seinerseits startet (etwa setpriv mit seinen Optionen).</param>
        public static int Starten(string exe, string argumente, out string fehler, string vorweg = null)
        {
            // The first word is the executable and the rest are arguments, so vorweg must not have
            // a program path that contains spaces.
            string aufruf = (vorweg == null ? "" : vorweg + " ") + "mono \"" + exe + "\" " + argumente;
            int leer = aufruf.IndexOf(' ');
            var info = new ProcessStartInfo(aufruf.Substring(0, leer), aufruf.Substring(leer + 1))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (Process setup = Process.Start(info))
            {
                // stderr is read to the end before waiting, so a full pipe cannot block the child
                // process.
                fehler = setup.StandardError.ReadToEnd();
                setup.WaitForExit();
                return setup.ExitCode;
            }
        }

        public static string NeuerOrdner()
        {
            // Every call gets a unique folder. Folders are never deleted.
            string ordner = Path.Combine(Path.GetTempPath(), "hsu-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            return ordner;
        }

        public static T Warten<T>(Func<T> wert) where T : class
        {
            // 300 × 100 ms is about 30 s before a TimeoutException.
            for (int i = 0; i < 300; i++)
            {
                T ergebnis = wert();
                if (ergebnis != null) return ergebnis;
                Thread.Sleep(100);
            }
            throw new TimeoutException();
        }
    }
}
