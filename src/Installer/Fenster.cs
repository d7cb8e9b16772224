/*
 * Runs the graphical installer as a three-page wizard inside one form: a start page with terms,
 * target folder and desktop option, then a progress page, then a result page. Each page method
 * first clears the content area and the button bar, then rebuilds them through the small builder
 * helpers, so only the current page's controls are shown. The start page writes the chosen folder
 * and the desktop flag into fields. The progress page copies those fields and passes them to
 * Installer.Installieren on a worker thread, which reports back through BeginInvoke. The fields
 * arbeitet, ergebnisOrdner, fehler and beendet are shared by the thread and the UI, and they
 * decide what the end page shows and whether the window may close.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace HsuPortSetup
{
    /// <summary>
    /// Die Installations-Oberfläche: Schritt für Schritt mit einem Assistenten –
    /// Lizenzbedingungen, Zielordner, Fortschritt, Fertig.
    /// </summary>
    internal class Fenster : Form
    {
        /// <summary>
        /// License terms shown read-only on the start page. The CRLF pairs matter because a
        /// multiline TextBox starts a new line only at \r\n.
        /// </summary>
        private const string Bedingungen =
            "Lizenzbedingungen für HSU-Port\r\n\r\n" +
            "1. HSU-Port kann 14 Tage lang kostenlos und ohne Einschränkung getestet werden. Die Testphase " +
            "beginnt beim ersten Start (einmalig Internetverbindung nötig), gilt einmal je Computer – auch " +
            "nach einer Neuinstallation nicht erneut – und endet automatisch. Dafür übermittelt das Programm " +
            "nur verschlüsselte Prüfsummen dieses Computers, keine Schülerdaten.\r\n\r\n" +
            "2. Eine gekaufte Lizenz berechtigt dazu, die Vollversion auf einem Computer für die gekaufte " +
            "Nutzungsdauer (Schulhalbjahr bis 31.01. bzw. 31.07., Schuljahr bis 31.07.) zu verwenden. Das " +
            "Nutzungsrecht ist nicht übertragbar.\r\n\r\n" +
            "3. Die Nutzungsdauer endet automatisch – eine Kündigung ist nicht nötig, es gibt keine " +
            "automatische Verlängerung. Danach läuft die Vollversion noch 10 Tage weiter; anschließend können " +
            "Sie Ihre Daten weiterhin ansehen, sichern und exportieren. Es werden nie Daten gelöscht.\r\n\r\n" +
            "4. Weitergabe, Vervielfältigung und das Umgehen der Lizenzprüfung sind nicht gestattet.\r\n\r\n" +
            "5. Ihre Daten liegen ausschließlich auf Ihrem Computer; der Anbieter hat keinen Zugriff darauf. " +
            "Für Datensicherungen sind Sie selbst verantwortlich – HSU-Port unterstützt Sie dabei.\r\n\r\n" +
            "6. Im Übrigen gelten die Allgemeinen Geschäftsbedingungen (software-anbieter.example/agb.html). " +
            "HSU-Port enthält Open-Source-Komponenten; deren Lizenzen stehen in LIZENZEN-DRITTANBIETER.txt " +
            "im Programmordner.\r\n\r\n" +
            "Anbieter: Dr. Max Mustermann, Musterstraße 1, 12345 Musterstadt – info@software-anbieter.example";

        /// <summary>
        /// Content area of the current page; every page puts one single-column TableLayoutPanel
        /// into it via Spalte.
        /// </summary>
        private readonly Panel seite;
        /// <summary>
        /// Button bar. With the RightToLeft flow, the first button added by Knopf sits at the right
        /// edge, so Abbrechen ends up to the right of Installieren.
        /// </summary>
        private readonly FlowLayoutPanel unten;
        /// <summary>
        /// Shared by every title label, so the font is created once rather than once per page.
        /// </summary>
        private readonly Font titelSchrift = new Font("Segoe UI Semibold", 14f);

        /// <summary>
        /// Target folder. It stays in step with the start page's text box and is read once when
        /// installation begins.
        /// </summary>
        private string ordner;
        private bool desktop = true;
        /// <summary>
        /// True when Installer.InstallierterOrdner found an existing installation. It only changes
        /// the start page's wording; an update takes the same installation path.
        /// </summary>
        private readonly bool vorhanden;

        /// <summary>
        /// Set by the worker on success. While it is non-null, the cancel question on closing is
        /// skipped.
        /// </summary>
        private string ergebnisOrdner;
        /// <summary>
        /// Message for the end page. The worker sets it on failure, and it is reset to null once
        /// shown so that a retry starts clean.
        /// </summary>
        private string fehler;
        /// <summary>
        /// True while the worker thread runs; FormClosing refuses to close during that time.
        /// </summary>
        private bool arbeitet;
        /// <summary>
        /// Set when the user leaves through an end-page button, so the cancel question is not
        /// asked.
        /// </summary>
        private bool beendet;

        public Fenster()
        {
            Text = "HSU-Port " + Installer.Version + " – Installation";
            Font = new Font("Segoe UI", 9.5f);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(640, 560);
            MinimumSize = new Size(600, 540);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            // Uses the running executable's icon; any failure is ignored and the default form icon
            // stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // An existing installation decides the preselected folder; otherwise the standard
            // folder is proposed.
            var vorhandeneInstallation = Installer.InstallierterOrdner();
            vorhanden = vorhandeneInstallation != null;
            ordner = vorhandeneInstallation ?? Installer.StandardOrdner();

            unten = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(16, 11, 16, 8),
                BackColor = Color.FromArgb(244, 246, 249)
            };
            seite = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 16, 22, 8) };

            // seite is added before unten, so the later-added bottom bar is docked first and the
            // Fill panel gets only the remaining area.
            Controls.Add(seite);
            Controls.Add(unten);

            FormClosing += (s, e) =>
            {
                // Closing is blocked outright while the worker runs, because it still posts
                // updates and the end page to this form.
                if (arbeitet) { e.Cancel = true; return; }
                // Before a successful install, and without an end-page exit, the user must
                // confirm. No is the default button, and any answer other than Yes cancels the
                // close.
                if (ergebnisOrdner == null && !beendet
                    && MessageBox.Show(this, "Möchten Sie die Installation abbrechen?",
                           "Installation abbrechen", MessageBoxButtons.YesNo,
                           MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    e.Cancel = true;
                }
            };

            SeiteStart();
        }

        // --------------------------------------------------------- Bausteine

        private Label Titel(string text)
        {
            return new Label { Text = text, Font = titelSchrift, ForeColor = Color.FromArgb(22, 50, 92),
                AutoSize = true };
        }

        /// <summary>
        /// MaximumSize with height 0 limits only the width. Subtracting 44 matches the 22-pixel
        /// left and right padding of seite, so AutoSize wraps the text inside the page.
        /// </summary>
        private Label Absatz(string text)
        {
            return new Label { Text = text, AutoSize = true,
                MaximumSize = new Size(seite.ClientSize.Width - 44, 0) };
        }

        /// <summary>
        /// Adds the button straight to the bottom bar, so the order of calls decides the on-screen
        /// order from right to left.
        /// </summary>
        private Button Knopf(string text, EventHandler klick)
        {
            var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(110, 32) };
            b.Click += klick;
            b.Margin = new Padding(8, 0, 0, 0);
            unten.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Every page method calls this first, so no controls or buttons from the previous page
        /// remain.
        /// </summary>
        private void Leeren()
        {
            seite.Controls.Clear();
            unten.Controls.Clear();
        }

        private TableLayoutPanel Spalte()
        {
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            seite.Controls.Add(t);
            return t;
        }

        /// <summary>
        /// The RowStyle is added first so that RowStyles.Count - 1 is the index of the new row; for
        /// example, the third call places c in row 2. abstand becomes the top margin.
        /// </summary>
        private void Zeile(TableLayoutPanel t, Control c, SizeType art, float hoehe, int abstand)
        {
            c.Margin = new Padding(0, abstand, 0, 0);
            t.RowStyles.Add(new RowStyle(art, hoehe));
            t.Controls.Add(c, 0, t.RowStyles.Count - 1);
        }

        // -------------------------------------------------------- 1. Willkommen

        private void SeiteStart()
        {
            Leeren();
            var t = Spalte();
            Zeile(t, Titel("HSU-Port " + Installer.Version + " installieren"), SizeType.AutoSize, 0, 0);

            string hinweis = "HSU-Port wird für Ihr Benutzerkonto installiert – Administratorrechte sind nicht " +
                             "nötig. Ihre Daten bleiben bei jeder Installation und Aktualisierung erhalten.";
            if (vorhanden)
            {
                hinweis = "Eine vorhandene HSU-Port-Installation wird aktualisiert. " + hinweis;
            }
            Zeile(t, Absatz(hinweis), SizeType.AutoSize, 0, 6);

            var bedingungen = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White,
                Text = Bedingungen,
                Dock = DockStyle.Fill,
                TabStop = false
            };
            // The terms box is the only percent row, so it takes whatever height the auto-size
            // rows leave.
            Zeile(t, bedingungen, SizeType.Percent, 100f, 10);

            var agb = new LinkLabel { Text = "Allgemeine Geschäftsbedingungen öffnen (software-anbieter.example/agb.html)", AutoSize = true };
            // Opens the terms page in the default browser; a failure is ignored.
            agb.LinkClicked += (s, e) => { try { Process.Start("https://software-anbieter.example/agb.html"); } catch { } };
            Zeile(t, agb, SizeType.AutoSize, 0, 4);

            var ok = new CheckBox { Text = "Ich habe die Lizenzbedingungen und die AGB gelesen und bin einverstanden.",
                AutoSize = true };
            Zeile(t, ok, SizeType.AutoSize, 0, 6);

            var ziel = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Dock = DockStyle.Fill };
            ziel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ziel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            ziel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var zielBezeichnung = new Label { Text = "Zielordner:", AutoSize = true, Anchor = AnchorStyles.Left };
            var zielFeld = new TextBox { Text = ordner, Dock = DockStyle.Fill };
            // Typing updates ordner directly, so SeiteArbeit uses whatever the box holds,
            // including hand-edited text.
            zielFeld.TextChanged += (s, e) => ordner = zielFeld.Text;
            var zielKnopf = new Button { Text = "Ändern …", AutoSize = true };
            zielKnopf.Click += (s, e) =>
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Zielordner wählen (HSU-Port erhält darin einen eigenen Unterordner)";
                    // The dialog opens at the typed folder if it exists, otherwise at the standard
                    // folder.
                    dialog.SelectedPath = Directory.Exists(zielFeld.Text) ? zielFeld.Text : Installer.StandardOrdner();
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // The chosen path goes through Installer.Zielordner first, so the box
                        // holds that method's result rather than the raw selection.
                        zielFeld.Text = Installer.Zielordner(dialog.SelectedPath);
                    }
                }
            };
            ziel.Controls.Add(zielBezeichnung, 0, 0);
            ziel.Controls.Add(zielFeld, 1, 0);
            ziel.Controls.Add(zielKnopf, 2, 0);
            Zeile(t, ziel, SizeType.AutoSize, 0, 10);

            // Initialised from desktop and written back on every change.
            var dk = new CheckBox { Text = "Verknüpfung auf dem Desktop anlegen", AutoSize = true, Checked = desktop };
            dk.CheckedChanged += (s, e) => desktop = dk.Checked;
            Zeile(t, dk, SizeType.AutoSize, 0, 6);

            Knopf("Abbrechen", (s, e) => Close());
            var weiter = Knopf("Installieren", (s, e) => SeiteArbeit());
            // Installing stays disabled until the acceptance box is ticked.
            weiter.Enabled = false;
            ok.CheckedChanged += (s, e) => weiter.Enabled = ok.Checked;
            AcceptButton = weiter;
        }

        // ------------------------------------------------------- 2. Fortschritt

        private void SeiteArbeit()
        {
            Leeren();
            var t = Spalte();
            Zeile(t, Titel("HSU-Port wird installiert …"), SizeType.AutoSize, 0, 0);
            var status = Absatz("Vorbereitung …");
            Zeile(t, status, SizeType.AutoSize, 0, 20);
            // A Maximum of 1000 gives per-mille steps for the installer's fraction; for example,
            // anteil 0.25 becomes 250.
            var balken = new ProgressBar { Maximum = 1000, Dock = DockStyle.Top, Height = 22 };
            Zeile(t, balken, SizeType.AutoSize, 0, 8);

            // Set before the thread starts, so the window cannot be closed in between.
            arbeitet = true;
            // Folder and desktop choice are copied into locals, so the worker reads fixed values
            // on its own thread.
            string ziel = ordner;
            bool dk = desktop;
            // The installation runs off the UI thread so the window keeps responding. IsBackground
            // means the process does not wait for the thread to end.
            var arbeiter = new Thread(() =>
            {
                try
                {
                    // Passes true in the position that the silent mode in Programm turns off with
                    // --ohne-system.
                    ergebnisOrdner = Installer.Installieren(ziel, dk, true, (anteil, text) =>
                    {
                        // Progress arrives on the worker thread, and BeginInvoke posts the update
                        // to the UI thread without blocking the installer.
                        BeginInvoke(new MethodInvoker(() =>
                        {
                            balken.Value = (int)(anteil * balken.Maximum);
                            status.Text = text;
                        }));
                    });
                }
                catch (Abbruch ausnahme)
                {
                    // An Abbruch message is shown as it is. Other exceptions are logged in full
                    // and shown together with the log path.
                    fehler = ausnahme.Message;
                }
                catch (Exception ausnahme)
                {
                    Installer.Protokoll("FEHLER: " + ausnahme);
                    fehler = "Die Installation ist fehlgeschlagen: " + ausnahme.Message +
                             "\r\n\r\nProtokoll: " + Installer.Log;
                }
                // Whatever the outcome, arbeitet is cleared and the end page is built on the UI
                // thread, where the close check also runs.
                BeginInvoke(new MethodInvoker(() => { arbeitet = false; SeiteEnde(); }));
            }) { IsBackground = true };
            arbeiter.Start();
        }

        // ---------------------------------------------------------- 3. Ende

        private void SeiteEnde()
        {
            Leeren();
            var t = Spalte();

            // A failure message leads to the error page. fehler is cleared so that a retry ends on
            // the success page unless it fails again.
            if (fehler != null)
            {
                Zeile(t, Titel("Installation nicht abgeschlossen"), SizeType.AutoSize, 0, 0);
                Zeile(t, Absatz(fehler), SizeType.AutoSize, 0, 12);
                fehler = null;
                // Setting beendet skips the cancel question when closing.
                Knopf("Schließen", (s, e) => { beendet = true; Close(); });
                // Retry runs the worker again with the folder and desktop choice from the start
                // page.
                Knopf("Erneut versuchen", (s, e) => SeiteArbeit());
                return;
            }

            Zeile(t, Titel("HSU-Port ist installiert"), SizeType.AutoSize, 0, 0);
            // The shortcut sentence follows the desktop choice made on the start page.
            Zeile(t, Absatz("Programmordner: " + ergebnisOrdner + "\r\n\r\n" +
                  "Sie finden HSU-Port im Startmenü" + (desktop ? " und auf dem Desktop" : "") + ". " +
                  "Beim ersten Start beginnt Ihre kostenlose 14-tägige Testphase; eine Lizenz tragen Sie " +
                  "im Programm unter „Lizenz“ ein.\r\n\r\n" +
                  "Entfernen können Sie HSU-Port jederzeit unter Einstellungen › Apps – Ihre Daten bleiben dabei erhalten."),
                  SizeType.AutoSize, 0, 12);

            var start = new CheckBox { Text = "HSU-Port jetzt starten", AutoSize = true, Checked = true };
            Zeile(t, start, SizeType.AutoSize, 0, 14);

            var fertig = Knopf("Fertig", (s, e) =>
            {
                if (start.Checked)
                {
                    // A start failure is only logged; the window still closes.
                    try { Installer.Starten(ergebnisOrdner); }
                    catch (Exception ausnahme) { Installer.Protokoll("Start: " + ausnahme.Message); }
                }
                beendet = true;
                Close();
            });
            AcceptButton = fertig;
        }
    }
}
