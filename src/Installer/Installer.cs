/*
 * Installs a zipped program package for the current user without administrator rights.
 * Installieren refuses if the program is running or the drive has too little space, then gets the
 * package from Paket: an embedded zip, a file beside the setup checked against size and SHA-256,
 * or a verified download. It extracts into a scratch subfolder and lets Austauschen swap in the
 * executable and _internal, parking the previous ones and restoring them on failure. Progress
 * reaches the Melder callback as fractions, and problems meant for the user surface as Abbruch.
 * Version is a settable static read by the log, user agent, JSON file and registry entry, so
 * callers set it before Installieren.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace HsuPortSetup {
  /// <summary>Betriebsfehler, deren Meldung der Nutzer lesen soll.</summary>
  class Abbruch : Exception { public Abbruch(string text) : base(text) { } }

  /// <summary>
  /// Installiert das Programmpaket für den aktuellen Nutzer.
  /// </summary>
  static class Installer {
    public const string App = "HSU-Port";
    public const string Exe = App + ".exe";
    /// <summary>Nimmt den Stand 0…1 und den Text für die aktuelle Arbeit.</summary>
    public delegate void Melder(double anteil, string text);

    public const string Herausgeber = "Dr. Jonas Feldmann";
    public const string Website = "https://hsu-port.example";
    public const string AgbUrl = Website + "/agb.html";
    /// <summary>
    /// Per-user entry in the Windows list of installed programs; Registrieren writes it and
    /// InstallierterOrdner reads InstallLocation back from it.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + App;
    /// <summary>
    /// Folder inside the target where Austauschen parks the previous executable and _internal;
    /// Installieren deletes it once the swap has succeeded.
    /// </summary>
    const string Alt = "_vorherige-version";
    /// <summary>Mindestens nötiger freier Platz auf dem Ziellaufwerk in MB.</summary>
    const long PlatzMb = 450;
    /// <summary>
    /// Stays "?" unless the caller assigns the real version.
    /// </summary>
    public static string Version = "?";
    public static string Log = Path.Combine(Path.GetTempPath(), "HSU-Port-Setup.log");

    public static void Protokoll(string text) {
      // Every error is swallowed so logging can never stop an installation; the "s" format gives
      // sortable timestamps.
      try { File.AppendAllText(Log, DateTime.Now.ToString("s") + " " + text + Environment.NewLine, Encoding.UTF8); } catch { }
    }

    static string LocalAppData() { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }

    /// <summary>Standardziel: ohne Administratorrechte schreibbar.</summary>
    public static string StandardOrdner() { return Path.Combine(LocalAppData(), "Programs", App); }

    /// <summary>Was der Nutzer im Ordnerdialog gewählt hat, um den Programmordner ergänzt – außer er heißt schon <c>HSU-Port</c>,
    /// sonst entstünde ein <c>HSU-Port\HSU-Port</c>.</summary>
    public static string Zielordner(string gewaehlt) {
      // Trailing separators are stripped so GetFileName returns the last folder name: "D:\Apps\"
      // becomes "D:\Apps" and then "D:\Apps\" plus App, while a choice already ending in App (any
      // case) is kept.
      string pfad = Path.GetFullPath(gewaehlt.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
      return string.Equals(Path.GetFileName(pfad), App, StringComparison.OrdinalIgnoreCase) ? pfad : Path.Combine(pfad, App);
    }

    /// <summary>Das im Setup gewählte Verzeichnis einer vorhandenen Installation; <c>null</c>, wenn keine registriert ist.</summary>
    public static string InstallierterOrdner() {
      // A missing key, a missing or empty value, or any registry exception all yield null.
      try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) { string wert = key == null ? null : key.GetValue("InstallLocation") as string; return string.IsNullOrEmpty(wert) ? null : wert; } }
      catch { return null; }
    }

    public static bool Laeuft() {
      // Matches by process name equal to App and skips the current process, so a setup with that
      // name does not count itself.
      foreach (Process p in Process.GetProcessesByName(App)) if (p.Id != Process.GetCurrentProcess().Id) return true;
      return false;
    }

    /// <summary>
    /// Das Programmpaket: eingebettet, sonst laut <c>paket.txt</c> eine Datei neben dem Setup oder ein Download –
    /// beide werden gegen die dort hinterlegte Größe und Prüfsumme geprüft.
    /// </summary>
    static Stream Paket(Melder melde) {
      var asm = Assembly.GetExecutingAssembly();
      Stream eingebettet = asm.GetManifestResourceStream("HSU-Port.zip");
      // An embedded zip is returned as is, with no size or hash check.
      if (eingebettet != null) return eingebettet;
      Stream info = asm.GetManifestResourceStream("paket.txt");
      if (info == null) throw new Abbruch("Das Setup ist unvollständig. Bitte laden Sie es erneut herunter.");
      string[] zeilen;
      // paket.txt holds the URL, file name, size in bytes and SHA-256 hex on lines one to four;
      // Trim drops the '\r' left by CRLF endings, and the hash is lowercased to match Hex.
      using (var reader = new StreamReader(info, Encoding.UTF8)) zeilen = reader.ReadToEnd().Split(new[] { '\n' });
      string url = zeilen[0].Trim(), datei = zeilen[1].Trim(), sha = zeilen[3].Trim().ToLowerInvariant();
      long bytes = long.Parse(zeilen[2].Trim());

      string neben = Path.Combine(Path.GetDirectoryName(asm.Location), datei);
      // The cheap size test runs before hashing; if the hash differs, control falls through to the
      // download.
      if (File.Exists(neben) && new FileInfo(neben).Length == bytes) {
        melde(0.03, "Programmpaket wird geprüft …");
        using (FileStream f = File.OpenRead(neben))
        using (SHA256 sha256 = SHA256.Create())
          if (Hex(sha256.ComputeHash(f)) == sha) { Protokoll("Paket neben dem Setup: " + neben); return File.OpenRead(neben); }
      }

      string ziel = Path.Combine(Path.GetTempPath(), "HSU-Port-Setup-" + datei + ".part");
      Protokoll("Download " + url);
      try {
        // The |= keeps already enabled protocols; if adding TLS 1.3 raises NotSupportedException,
        // only TLS 1.2 is added.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
        catch (NotSupportedException) { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
        var anfrage = (HttpWebRequest)WebRequest.Create(url);
        anfrage.UserAgent = "HSU-Port-Setup/" + Version;
        anfrage.Timeout = 30000; anfrage.ReadWriteTimeout = 60000;
        // Lets an authenticating proxy receive the logged-on user's credentials.
        if (anfrage.Proxy != null) anfrage.Proxy.Credentials = CredentialCache.DefaultCredentials;
        using (var antwort = anfrage.GetResponse())
        using (Stream strom = antwort.GetResponseStream())
        using (FileStream zwischendatei = File.Create(ziel))
        using (SHA256 sha256 = SHA256.Create()) {
          var puffer = new byte[65536];
          long gelesen = 0, gemeldet = 0; int n;
          while ((n = strom.Read(puffer, 0, puffer.Length)) > 0) {
            zwischendatei.Write(puffer, 0, n); sha256.TransformBlock(puffer, 0, n, null, 0);
            gelesen += n;
            // Stops reading as soon as more bytes arrive than expected; the length comparison
            // after the loop then rejects the download.
            if (gelesen > bytes) break;
            // Reports at most once per MiB and at the exact end, mapping the download onto 0.02 to
            // 0.45: 50 of 200 MB gives 0.02 + 0.43 × 0.25 = 0.1275.
            if (gelesen - gemeldet > (1 << 20) || gelesen == bytes) {
              gemeldet = gelesen; melde(0.02 + 0.43 * gelesen / bytes, "Programm wird heruntergeladen … " + (gelesen >> 20) + " von " + (bytes >> 20) + " MB");
            }
          }
          // Finishing with an empty block completes the incremental hash so sha256.Hash can be
          // read.
          sha256.TransformFinalBlock(puffer, 0, 0);
          if (gelesen != bytes || Hex(sha256.Hash) != sha) throw new Abbruch("Der Download ist unvollständig oder beschädigt. Bitte versuchen Sie es erneut.");
        }
      }
      catch (WebException fehler) {
        // The partial temp file is removed before the user-facing Abbruch replaces the
        // WebException.
        Protokoll("Download fehlgeschlagen: " + fehler); try { File.Delete(ziel); } catch { }
        throw new Abbruch("Das Programm konnte nicht heruntergeladen werden. Bitte prüfen Sie die Internetverbindung und versuchen Sie es erneut.\r\n\r\n(" + fehler.Message + ")");
      }
      catch (Abbruch) { try { File.Delete(ziel); } catch { } throw; }
      // Die Zwischendatei verschwindet, sobald das Paket geschlossen wird.
      return new FileStream(ziel, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.DeleteOnClose);
    }

    /// <summary>
    /// Two lowercase hex digits per byte, the form compared against paket.txt.
    /// </summary>
    static string Hex(byte[] bytes) {
      var text = new StringBuilder(bytes.Length * 2);
      foreach (byte b in bytes) text.Append(b.ToString("x2"));
      return text.ToString();
    }

    public static string Installieren(string gewaehlt, bool desktop, bool system, Melder melde) {
      string ziel = Zielordner(gewaehlt);
      Protokoll("Installation " + Version + " nach " + ziel);
      // Checked before anything on disk changes.
      if (Laeuft()) throw new Abbruch("HSU-Port ist noch geöffnet. Bitte schließen Sie das Programm und versuchen Sie es erneut.");
      Directory.CreateDirectory(ziel);
      // Free space in MiB via >> 20; with 300 MiB free against 450 the install stops here.
      long frei = new DriveInfo(Path.GetPathRoot(ziel)).AvailableFreeSpace >> 20;
      if (frei < PlatzMb) throw new Abbruch("Zu wenig freier Speicherplatz (" + frei + " MB frei, " + PlatzMb + " MB nötig).");

      // In einen leeren Nebenordner entpacken – alles noch unverändert, falls der Vorgang scheitert.
      string neu = Path.Combine(ziel, "_setup-neu");
      // Clears leftovers of an earlier aborted run so only this package's files are extracted.
      Loeschen(neu);
      // The trailing separator keeps the prefix test from accepting a sibling such as
      // "_setup-neu2".
      string anfang = Path.GetFullPath(neu) + Path.DirectorySeparatorChar;
      using (Stream paket = Paket(melde))
      using (var archiv = new ZipArchive(paket, ZipArchiveMode.Read)) {
        int i = 0, gesamt = archiv.Entries.Count;
        foreach (ZipArchiveEntry eintrag in archiv.Entries) {
          // An entry whose resolved path leaves the scratch folder, for example one containing
          // "..", aborts the whole install.
          string abs = Path.GetFullPath(Path.Combine(neu, eintrag.FullName));
          if (!abs.StartsWith(anfang, StringComparison.OrdinalIgnoreCase)) throw new Abbruch("Das Programmpaket ist ungültig. Bitte laden Sie das Setup erneut herunter.");
          // Names ending in a slash are directory entries and get no file.
          if (eintrag.FullName.EndsWith("/") || eintrag.FullName.EndsWith("\\")) Directory.CreateDirectory(abs);
          else { Directory.CreateDirectory(Path.GetDirectoryName(abs)); using (Stream inhalt = eintrag.Open()) using (FileStream datei = File.Create(abs)) inhalt.CopyTo(datei); }
          // Extraction covers 0.45 to 0.80, reported every 40 entries and at the last: entry 80 of
          // 200 gives 0.45 + 0.35 × 0.4 = 0.59.
          i++; if (i % 40 == 0 || i == gesamt) melde(0.45 + 0.35 * i / gesamt, "Dateien werden entpackt …");
        }
      }

      // Im Paket den Ordner suchen, der die Programmdatei samt _internal enthält.
      string quelle = null;
      // Takes the first executable found that has an _internal folder beside it, so the package
      // may nest the program in any subfolder.
      foreach (string exe in Directory.GetFiles(neu, Exe, SearchOption.AllDirectories))
        if (Directory.Exists(Path.Combine(Path.GetDirectoryName(exe), "_internal"))) { quelle = Path.GetDirectoryName(exe); break; }
      if (quelle == null) throw new Abbruch("Das Programmpaket ist unvollständig. Bitte laden Sie das Setup erneut herunter.");

      melde(0.82, "Programm wird eingerichtet …");
      // Only the executable and _internal are replaced; other files already in the target stay
      // untouched.
      Austauschen(quelle, ziel);
      // Liste der Drittanbieter-Lizenzen des Bündels mitnehmen.
      string liste = Path.Combine(quelle, "LIZENZEN-DRITTANBIETER.txt");
      if (File.Exists(liste)) File.Copy(liste, Path.Combine(ziel, "LIZENZEN-DRITTANBIETER.txt"), true);
      // After the swap the scratch folder and the parked old version go; Loeschen only logs
      // failures, so leftovers never fail the install.
      Loeschen(neu);
      Loeschen(Path.Combine(ziel, Alt));
      // Written as UTF-8 without a byte order mark.
      File.WriteAllText(Path.Combine(ziel, "installiert.json"),
        "{\n \"programm\": \"" + App + "\",\n \"version\": \"" + Version + "\",\n \"installiert\": \"" + DateTime.Now.ToString("s") + "\"\n}",
        new UTF8Encoding(false));
      // Shortcuts and registration happen only when system is true; desktop matters only inside
      // this branch.
      if (system) {
        melde(0.90, "Verknüpfungen werden angelegt …");
        Verknuepfung(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), App + ".lnk"), ziel);
        if (desktop) Verknuepfung(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), App + ".lnk"), ziel);
        Registrieren(ziel);
      }
      // The returned folder is what Starten expects.
      melde(1.0, "Fertig"); Protokoll("Installation abgeschlossen"); return ziel;
    }

    /// <summary>
    /// Tauscht Programmdatei und <c>_internal</c> gegen die neue Version; die bisherigen wandern nach
    /// <c>_vorherige-version</c>. Scheitert ein Schritt, kommt die vorhandene Version zurück.
    /// </summary>
    static void Austauschen(string quelle, string ziel) {
      string[] teile = { Exe, "_internal" };
      string alt = Path.Combine(ziel, Alt);
      Loeschen(alt);
      // The parking folder is emptied first so moves into it do not collide with an older copy.
      Directory.CreateDirectory(alt);
      var beiseite = new System.Collections.Generic.List<string>();
      bool getauscht = false;
      try {
        foreach (string teil in teile) {
          string vorhanden = Path.Combine(ziel, teil);
          // Only parts actually moved are recorded, so the rollback returns exactly those; retries
          // cover files still locked by a just-closed instance.
          if (File.Exists(vorhanden)) { MitWiederholung(delegate { File.Move(vorhanden, Path.Combine(alt, teil)); }); beiseite.Add(teil); }
          else if (Directory.Exists(vorhanden)) { MitWiederholung(delegate { Directory.Move(vorhanden, Path.Combine(alt, teil)); }); beiseite.Add(teil); }
        }
        // From here on, anything in the target under these names belongs to the new version.
        getauscht = true;
        // _internal moves before the executable, and neither move is retried.
        Directory.Move(Path.Combine(quelle, "_internal"), Path.Combine(ziel, "_internal"));
        File.Move(Path.Combine(quelle, Exe), Path.Combine(ziel, Exe));
      } catch (Exception fehler) {
        Protokoll("Austausch fehlgeschlagen, alte Version wird wiederhergestellt: " + fehler);
        // Erst wenn alles Alte beiseite ist, kann im Ziel Neues liegen; davor wäre es die vorhandene Version.
        if (getauscht) foreach (string neuerStand in teile) Loeschen(Path.Combine(ziel, neuerStand));
        // Each parked part returns to the target, then the original exception is rethrown with its
        // stack intact.
        foreach (string teil in beiseite) {
          string herkunft = Path.Combine(alt, teil), zurueck = Path.Combine(ziel, teil);
          if (File.Exists(herkunft)) File.Move(herkunft, zurueck); else Directory.Move(herkunft, zurueck);
        }
        throw;
      }
    }

    /// <summary>
    /// Dateien aus einer gerade beendeten Version sind noch kurz gesperrt (Virenprüfung, Nachlaufen des Prozesses).
    /// </summary>
    static void MitWiederholung(ThreadStart aktion) {
      // Up to 31 attempts with one-second pauses, roughly 30 seconds; exception types other than
      // the two caught propagate at once.
      for (int versuch = 0; ; versuch++) {
        try { aktion(); return; }
        catch (IOException) { if (versuch >= 30) throw; Thread.Sleep(1000); }
        catch (UnauthorizedAccessException) { if (versuch >= 30) throw; Thread.Sleep(1000); }
      }
    }

    /// <summary>
    /// Never throws; a path that does not exist is a no-op.
    /// </summary>
    static void Loeschen(string pfad) {
      try {
        if (Directory.Exists(pfad)) Directory.Delete(pfad, true);
        else if (File.Exists(pfad)) File.Delete(pfad);
      } catch (Exception fehler) { Protokoll("Konnte nicht löschen: " + pfad + " – " + fehler.Message); }
    }

    /// <summary>Verknüpfung über den Shell-COM-Dienst, ohne externe Werkzeuge.</summary>
    static void Verknuepfung(string link, string ordner) {
      // The Start menu or desktop folder is created if missing; the shell object is driven
      // late-bound through InvokeMember.
      Directory.CreateDirectory(Path.GetDirectoryName(link));
      Type typ = Type.GetTypeFromProgID("WScript.Shell");
      object shell = Activator.CreateInstance(typ);
      try {
        object verknuepfung = typ.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
        Type t = verknuepfung.GetType();
        string exe = Path.Combine(ordner, Exe);
        t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, verknuepfung, new object[] { exe });
        t.InvokeMember("Arguments", BindingFlags.SetProperty, null, verknuepfung, new object[] { "" });
        t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, verknuepfung, new object[] { ordner });
        // ",0" selects the first icon inside the executable.
        t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, verknuepfung, new object[] { exe + ",0" });
        t.InvokeMember("Description", BindingFlags.SetProperty, null, verknuepfung, new object[] { "HSU-Port – Verwaltung für den Herkunftssprachlichen Unterricht" });
        t.InvokeMember("Save", BindingFlags.InvokeMethod, null, verknuepfung, null);
        // Releases the shortcut object; the finally block releases the shell even when a call
        // throws.
        Marshal.FinalReleaseComObject(verknuepfung);
      } finally { Marshal.FinalReleaseComObject(shell); }
    }

    static long GroesseKb(string ordner) {
      // Sums sizes in KiB and skips files that cannot be read, for the EstimatedSize value.
      long bytes = 0; foreach (string datei in Directory.GetFiles(ordner, "*", SearchOption.AllDirectories)) { try { bytes += new FileInfo(datei).Length; } catch { } }
      return bytes >> 10;
    }

    static void Registrieren(string ordner) {
      string exe = Path.Combine(ordner, Exe);
      // CreateSubKey opens or creates the key, so a reinstall overwrites the previous values.
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
        key.SetValue("DisplayName", App);
        key.SetValue("DisplayVersion", Version);
        key.SetValue("Publisher", Herausgeber);
        key.SetValue("DisplayIcon", "\"" + exe + "\",0");
        key.SetValue("InstallLocation", ordner);
        // Uninstalling launches the installed executable with the uninstall flag; the quiet form
        // adds --still.
        key.SetValue("UninstallString", "\"" + exe + "\" --hsu-deinstallieren");
        key.SetValue("QuietUninstallString", "\"" + exe + "\" --hsu-deinstallieren --still");
        key.SetValue("URLInfoAbout", Website); key.SetValue("HelpLink", Website);
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        // Setting these to 1 hides the modify and repair options in the Windows program list.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Clamped to int.MaxValue because the value is stored as a DWORD.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, GroesseKb(ordner)), RegistryValueKind.DWord);
      }
    }

    /// <summary>
    /// Starts through the shell with the install folder as working directory.
    /// </summary>
    public static void Starten(string ordner) { Process.Start(new ProcessStartInfo(Path.Combine(ordner, Exe)) { WorkingDirectory = ordner, UseShellExecute = true }); }
  }
}
