/*
 * Entry point of the setup. It sets Installer.Version from the assembly, then either installs
 * without a window when --still is given or shows the wizard form. In silent mode, the options
 * switch off the desktop shortcut, the step controlled by the third argument of Installieren, and
 * the start afterwards. The exit code reports the result: 0 for success, 1 for an Abbruch, 2 for
 * any other exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace HsuPortSetup
{
    internal static class Programm
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Installer.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            var optionen = new List<string>(args);

            // Unbeaufsichtigte Installation (für Tests und schnelle Aktualisierung):
            //   HSU-Port-Setup --still [--ziel Ordner] [--ohne-system] [--kein-desktop] [--kein-start]
            if (optionen.Contains("--still"))
            {
                // The word after --ziel is the folder. If --ziel is missing or is the last
                // argument, an existing installation or the standard folder is used.
                int position = optionen.IndexOf("--ziel");
                string ziel = (position >= 0 && position + 1 < optionen.Count)
                    ? optionen[position + 1]
                    : (Installer.InstallierterOrdner() ?? Installer.StandardOrdner());
                try
                {
                    string ordner = Installer.Installieren(ziel,
                        !optionen.Contains("--kein-desktop"), !optionen.Contains("--ohne-system"),
                        (anteil, text) => { });
                    if (!optionen.Contains("--kein-start"))
                    {
                        Installer.Starten(ordner);
                    }
                    return 0;
                }
                catch (Abbruch ausnahme)
                {
                    Installer.Protokoll("Abbruch: " + ausnahme.Message);
                    Console.Error.WriteLine(ausnahme.Message);
                    return 1;
                }
                catch (Exception ausnahme)
                {
                    Installer.Protokoll("FEHLER: " + ausnahme);
                    Console.Error.WriteLine(ausnahme.Message);
                    return 2;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Fenster());
            // Without --still, the exit code is 0 once the window closes, whatever the wizard's
            // outcome.
            return 0;
        }
    }
}
