/*
 * Drives the setup wizard as a user would, on its own STA thread started through the assembly's
 * entry point with no arguments. Every read or change of a control goes through Form.Invoke, so it
 * runs on that UI thread. The test waits for the first open form to have a handle and for its
 * first idle moment. It then checks that "Installieren" is disabled until a folder is typed and
 * the consent box is ticked, clicks it, and waits for the end page's button. Last, it checks the
 * installed files and that the entry point returned 0 after the wizard closed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace HsuPortSetup.Tests
{
    /// <summary>Der Assistent, wie <c>HSU-Port-Setup.exe</c> ohne Argumente ihn startet (unter Xvfb).</summary>
    public class FensterTests
    {
        /// <summary>
        /// Walks the control tree depth first, yielding a match before its own descendants, so the
        /// Single calls below require exactly one match anywhere in the form.
        /// </summary>
        private static IEnumerable<T> Alle<T>(Control eltern) where T : Control
        {
            foreach (Control c in eltern.Controls)
            {
                if (c is T gesucht) yield return gesucht;
                foreach (T darin in Alle<T>(c)) yield return darin;
            }
        }

        /// <summary>
        /// Runs the query on the form's UI thread and casts the result; lambdas that only act
        /// return 0 because Func&lt;T&gt; needs a value.
        /// </summary>
        private static T Auf<T>(Form fenster, System.Func<T> abfrage)
        {
            return (T)fenster.Invoke(abfrage);
        }

        [Fact]
        public void InstalliertNachZustimmungInDenGetipptenOrdner()
        {
            string ordner = Setup.NeuerOrdner();
            object ergebnis = null;
            // An empty string array is the same as starting without arguments; ergebnis receives
            // Main's return value for the final Equal(0, ...).
            var oberflaeche = new Thread(() => ergebnis = typeof(Installer).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            oberflaeche.SetApartmentState(ApartmentState.STA);
            oberflaeche.Start();
            // Requiring IsHandleCreated matters because Invoke needs a window handle; Warten polls
            // 300 times at 100 ms and then throws TimeoutException.
            Form fenster = Setup.Warten(() => Application.OpenForms.Count > 0 && Application.OpenForms[0].IsHandleCreated ? Application.OpenForms[0] : null);

            // Wie ein Nutzer: erst handeln, wenn der Assistent fertig aufgebaut ist und nichts mehr zu tun hat.
            var ruhig = new ManualResetEventSlim();
            Auf(fenster, () =>
            {
                System.EventHandler fertig = null;
                // The handler removes itself, so ruhig is set only once, at the first idle after
                // setup.
                fertig = (s, e) => { Application.Idle -= fertig; ruhig.Set(); };
                Application.Idle += fertig;
                return 0;
            });
            Assert.True(ruhig.Wait(10000));
            Button installieren = Auf(fenster, () => Alle<Button>(fenster).Single(b => b.Text == "Installieren"));
            Assert.False(Auf(fenster, () => installieren.Enabled));
            Auf(fenster, () =>
            {
                // Multi-line text boxes are skipped, leaving the one folder field.
                Alle<TextBox>(fenster).Single(t => !t.Multiline).Text = ordner;
                Alle<CheckBox>(fenster).Single(c => c.Text.StartsWith("Ich habe")).Checked = true;
                return 0;
            });
            Assert.True(Auf(fenster, () => installieren.Enabled));
            Auf(fenster, () => { installieren.PerformClick(); return 0; });

            // Unter Mono scheitern die Verknüpfungen (Windows) – die Endseite kommt trotzdem, mit "Schließen".
            Button ende = Setup.Warten(() => Auf(fenster, () => Alle<Button>(fenster).FirstOrDefault(b => b.Text == "Schließen" || b.Text == "Fertig")));
            // The typed folder gets a HSU-Port subfolder, so the files are checked there.
            Assert.True(File.Exists(Path.Combine(ordner, "HSU-Port", "HSU-Port.exe")));
            Assert.True(File.Exists(Path.Combine(ordner, "HSU-Port", "installiert.json")));
            Auf(fenster, () => { ende.PerformClick(); return 0; });
            // Clicking the end button must close the wizard and end the thread within 10 s.
            Assert.True(oberflaeche.Join(10000));
            Assert.Equal(0, ergebnis);
        }
    }
}
