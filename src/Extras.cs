/*
 * Builds a plain-text problem report and opens a prefilled mail draft, saves snippets and registry
 * settings to a JSON backup file and merges one back, checks signed licence keys and counts down a
 * trial, and records a screen area to MP4. Support reads state from App, Settings, Snippets, Cases
 * and License, and a restore writes back through Snippets and Settings before reloading cases, the
 * licence and the theme. License caches one check in static fields until Reload clears the flag.
 * Recorder shares static fields between the UI thread and one worker thread: Start waits until the
 * encoder opens, and Stop lets a helper thread join the worker before Finished runs back on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TextSnap
{
    // Support: the report for trouble, backup and restore.
    public static class Support
    {
        /// <summary>
        /// Recipient of the mailto link that SendReport opens.
        /// </summary>
        public const string Email = "support@valtatra.com";
        /// <summary>
        /// Backup reads setting values straight from this key under the current user; RestoreFrom
        /// writes them back through Settings.Set instead.
        /// </summary>
        const string RegKey = @"Software\TextSnap";

        /// <summary>
        /// Builds "ProductName DisplayVersion (build N)" from the registry, or falls back to
        /// Environment.OSVersion when the key is missing or anything throws.
        /// </summary>
        static string WindowsName()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key == null) return Environment.OSVersion.VersionString;
                    // Convert.ToString turns a missing value (null) into an empty string, so
                    // absent entries leave gaps instead of throwing.
                    string product = Convert.ToString(key.GetValue("ProductName"));
                    string display = Convert.ToString(key.GetValue("DisplayVersion"));
                    object build = key.GetValue("CurrentBuild");
                    int number;
                    // A CurrentBuild of 22000 or more turns "Windows 10 Pro" into "Windows 11
                    // Pro"; a missing or non-numeric build leaves the name as it is.
                    if (build != null && int.TryParse(build.ToString(), out number) && number >= 22000)
                        product = product.Replace("Windows 10", "Windows 11");   // the product name says 10 either way
                    // Trim removes the stray space left when the product or display value is
                    // empty; a missing build still prints as "(build )".
                    return (product + " " + display + " (build " + build + ")").Trim();
                }
            }
            catch { return Environment.OSVersion.VersionString; }
        }

        // A plain text report for support.
        public static string Report()
        {
            // Each line is built from live state at the moment of the call, so the report shows
            // the app as it is now, not as it was when the problem happened.
            App a = App.Instance;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Valtatra Snap problem report");
            // A fixed en-GB culture keeps the month name and order the same whatever the user's
            // regional settings are.
            sb.AppendLine("Made " + DateTime.Now.ToString("d MMMM yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("en-GB")));
            sb.AppendLine();
            // The licence status text is added after a comma only when it isn't empty.
            sb.AppendLine("Valtatra Snap 2.8.12" + (License.Text().Length > 0 ? ", " + License.Text() : string.Empty));
            sb.AppendLine(WindowsName() + ", " +
                (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + ", " + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
            // When WebView2 isn't in use, the reason is passed through LogScrub.Clean before it
            // goes in, like the log lines below.
            sb.AppendLine(".NET " + Environment.Version + ", window: " +
                (WebUi.Available ? "WebView2" : "plain windows" + (WebUi.Why.Length > 0 ? " (" + LogScrub.Clean(WebUi.Why) + ")" : string.Empty)));
            try
            {
                // Scale is the factor from Native.ScaleFor times 100, rounded, so 1.25 prints as
                // "125%". Any failure while listing screens drops these lines silently.
                foreach (Screen s in Screen.AllScreens)
                    sb.AppendLine("Screen " + s.Bounds.Width + " x " + s.Bounds.Height + ", scale " +
                        Math.Round(Native.ScaleFor(s.Bounds) * 100f) + "%" + (s.Primary ? ", main" : string.Empty));
            }
            catch { }
            // The keyboard culture comes from the current input language and can differ from the
            // OCR language.
            sb.AppendLine("Keyboard " + InputLanguage.CurrentInputLanguage.Culture.Name + ", OCR language " + a.Language);
            sb.AppendLine("Work: " + (Work.Profession.Length > 0 ? Work.Profession : "not chosen") +
                ", theme " + Settings.Str("Theme", "system") + ", pictures " + Settings.Str("PictureAfter", "preview"));
            sb.AppendLine("Kept: " + HistoryStore.Items.Count + " items, " + Snippets.All.Count + " snippets, " +
                Cases.Roots.Count + " case folders with " + Cases.All.Count + " cases, files locked: " + (Vault.Works ? "yes" : "no"));
            sb.AppendLine();
            sb.AppendLine("Shortcuts");
            foreach (Hotkey k in a.Keys)
                sb.AppendLine("  " + k.Label + ": " + k.Text + (HotkeyHost.Failed.Contains(k.Id) ? " (used by another app)" : string.Empty));
            sb.AppendLine();
            sb.AppendLine("Log, last 300 lines (names, paths and email addresses are removed)");
            // A failure to read the log becomes a line in the report instead of an exception, so
            // the report is still returned.
            try
            {
                string logPath = Path.Combine(Native.DataDir, "log.txt");
                if (File.Exists(logPath))
                {
                    string[] lines = File.ReadAllLines(logPath);
                    // The start index keeps only the tail: a 1000-line log starts at index 700, a
                    // 40-line log at 0. Each line is scrubbed before it is added.
                    for (int i = Math.Max(0, lines.Length - 300); i < lines.Length; i++) sb.AppendLine(LogScrub.Clean(lines[i]));
                }
                else sb.AppendLine("(no log yet)");
            }
            catch (Exception e) { sb.AppendLine("(the log couldn't be read: " + e.Message + ")"); }
            return sb.ToString();
        }

        // Documents\TextSnap\TextSnap problem report <date>.txt, then an email addressed
        // to support with the report file to attach. Nothing is sent automatically.
        public static string SendReport(string what)
        {
            // The file is written first, then its folder and the mail draft are opened, and the
            // file path is returned to the caller.
            string report = Report();
            string folder = App.Folder(null);
            Directory.CreateDirectory(folder);
            // The name is precise to the minute, so two reports made in the same minute go to the
            // same path.
            string file = Path.Combine(folder, "TextSnap problem report " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".txt");
            // what must not be null; an empty string leaves out the "What happened" section.
            // Converting CRLF to LF and then LF to CRLF makes every line end in CRLF without
            // doubling any, and UTF8Encoding(true) writes a byte-order mark.
            File.WriteAllText(file, (what.Length > 0 ? "What happened\r\n" + what.Trim() + "\r\n\r\n" : string.Empty) +
                report.Replace("\r\n", "\n").Replace("\n", "\r\n"), new UTF8Encoding(true));

            // With no description the body starts with an empty "What happened:" prompt for the
            // person to fill in.
            string notes = (what.Length > 0 ? what.Trim() + "\n\n" : "What happened:\n\n\n") +
                "The report is in Documents\\TextSnap, called \"" + Path.GetFileName(file) + "\". Please attach it to this email.\n\n" +
                "Valtatra Snap 2.8.12";
            // The body is cut to 1500 characters before escaping, which keeps the mailto URL
            // bounded; the report travels only as the attachment the person adds.
            string url = "mailto:" + Email + "?subject=" + Uri.EscapeDataString("Valtatra Snap 2.8.12: a problem") +
                "&body=" + Uri.EscapeDataString(notes.Length > 1500 ? notes.Substring(0, 1500) : notes);
            Native.ShowInFolder(file);
            Native.Open(url);
            return file;
        }

        // -----------------------------------------------------------------
        // Backup and restore.
        // -----------------------------------------------------------------
        public static string Backup(IWin32Window owner)
        {
            // Returns null when the dialog is cancelled, otherwise the message to show after
            // writing the file.
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "Back up your snippets and settings";
                dlg.Filter = "TextSnap backup (*.textsnap)|*.textsnap";
                dlg.FileName = "TextSnap backup " + DateTime.Now.ToString("yyyy-MM-dd") + ".textsnap";
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dlg.ShowDialog(owner) != DialogResult.OK) return null;

                Dictionary<string, object> doc = new Dictionary<string, object>();
                // RestoreFrom checks only "format"; version, app and made are written for
                // information.
                doc["format"] = "textsnap-backup"; doc["version"] = 1; doc["app"] = "2.8.12";
                doc["made"] = DateTime.Now.ToString("o");
                List<object> items = new List<object>();
                foreach (Snippet s in Snippets.All)
                {
                    Dictionary<string, object> sv = new Dictionary<string, object>();
                    // A null Html is stored as an empty string so every snippet entry has the same
                    // fields.
                    sv["name"] = s.Name; sv["key"] = s.Key; sv["group"] = s.Group; sv["text"] = s.Text; sv["html"] = s.Html ?? string.Empty; sv["uses"] = s.Uses;
                    items.Add(sv);
                }
                doc["snippets"] = items;

                Dictionary<string, object> settings = new Dictionary<string, object>();
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    if (key != null)
                        foreach (string name in key.GetValueNames())
                        {
                            // Names in NotBackedUp are left out here and skipped again on restore.
                            if (Array.IndexOf(NotBackedUp, name) >= 0) continue;   // bookkeeping only
                            object v = key.GetValue(name);
                            // Only DWORD values (int) and strings are kept; other registry value
                            // kinds such as binary or multi-string are dropped.
                            if (v is int || v is string) settings[name] = v;
                        }
                }
                doc["settings"] = settings;

                string text = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(doc);
                // Written as UTF-8 without a byte-order mark; Restore reads it back as UTF-8.
                File.WriteAllText(dlg.FileName, text, new UTF8Encoding(false));
                return "Backed up " + Snippets.All.Count + " snippets and your settings";
            }
        }

        /// <summary>
        /// Returns null when the dialog is cancelled, otherwise the message from RestoreFrom.
        /// </summary>
        public static string Restore(IWin32Window owner)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Restore snippets and settings";
                dlg.Filter = "TextSnap backup (*.textsnap)|*.textsnap|All files|*.*";
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
                return RestoreFrom(File.ReadAllText(dlg.FileName, Encoding.UTF8));
            }
        }

        /// <summary>
        /// Merges a backup into the current data instead of replacing it, and returns the message
        /// to show. Unparsable JSON and a missing or wrong "format" give the same message.
        /// </summary>
        public static string RestoreFrom(string json)
        {
            Dictionary<string, object> doc;
            try
            {
                // MaxJsonLength is raised to 64 MiB (67,108,864 characters) so large snippet
                // collections still parse.
                doc = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }
                    .Deserialize<Dictionary<string, object>>(json);
            }
            catch { return "That file isn't a Valtatra Snap backup"; }
            if (doc == null || !doc.ContainsKey("format") || Convert.ToString(doc["format"]) != "textsnap-backup")
                return "That file isn't a Valtatra Snap backup";

            int snips = 0;
            object raw;
            // JSON arrays come back as a non-generic collection, so the value is tested as
            // IEnumerable rather than as a typed list.
            if (doc.TryGetValue("snippets", out raw) && raw is System.Collections.IEnumerable)
            {
                foreach (object o in (System.Collections.IEnumerable)raw)
                {
                    Dictionary<string, object> sv = o as Dictionary<string, object>;
                    if (sv == null) continue;
                    string name = Get(sv, "name"), text = Get(sv, "text");
                    bool exists = false;
                    // A snippet counts as already there only when both name and text match, so
                    // restoring the same file twice adds nothing the second time, while a
                    // same-named snippet with different text is added as another.
                    foreach (Snippet e in Snippets.All) if (e.Name == name && e.Text == text) { exists = true; break; }
                    // Entries with empty text are skipped and not counted.
                    if (exists || text.Length == 0) continue;
                    Snippet s = Snippets.Add(name, text, Get(sv, "html"), Get(sv, "group"));
                    string key = Get(sv, "key");
                    // The saved key is kept only when it is exactly one character and no snippet
                    // holds it yet; otherwise the restored snippet keeps whatever key Add gave it.
                    if (key.Length == 1 && Snippets.ByKey(key) == null) s.Key = key;
                    snips++;
                }
                // Saved once after the loop, even when nothing was added.
                Snippets.Save();
            }

            int setts = 0;
            if (doc.TryGetValue("settings", out raw) && raw is Dictionary<string, object>)
            {
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)raw)
                {
                    if (Array.IndexOf(NotBackedUp, kv.Key) >= 0) continue;   // this PC's own records
                    // Only whole numbers that fit an int and strings are written back; other
                    // values, such as true/false or larger numbers, are skipped and not counted.
                    if (kv.Value is int) Settings.Set(kv.Key, (int)kv.Value);
                    else if (kv.Value is string) Settings.Set(kv.Key, (string)kv.Value);
                    else continue;
                    setts++;
                }
                // Settings that feed case folders, the licence key and the theme are reloaded so
                // they take effect now; this only happens when the file held a settings object.
                Cases.LoadRoots();
                License.Reload();
                App.Instance.ApplyTheme();
            }
            // Shortcuts aren't re-registered here, which is why the message says they work after a
            // restart.
            return "Restored " + snips + (snips == 1 ? " snippet" : " snippets") + " and " + setts + " settings. " +
                "Restored shortcuts work the next time Valtatra Snap starts.";
        }

        /// <summary>
        /// Reads one field as a string, giving an empty string when it is missing or null.
        /// </summary>
        static string Get(Dictionary<string, object> d, string k)
        {
            object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : string.Empty;
        }

        // Recorded on this PC and means nothing on another.
        static readonly string[] NotBackedUp = new string[]
        {
            "LastVersion", "IntroSeen", "UpdateChecked", "UpdateToldAbout", "UpdatedFrom",
            "TrialStarted", "TrialCheck", "CloseNoteCount", "Welcomed", "SnippetsSeeded", "AgainMoved"
        };
    }

    // Licence keys are signed with ECDSA P-256 and SHA-256; only the public point is kept here.
    //
    //   TS2.<payload>.<signature>
    //
    // The payload holds id|seats|edition|...|name.
    public static class License
    {
        /// <summary>
        /// Public point coordinates; the blob built in Check puts X at offset 8 and Y at 40 in 72
        /// bytes, so each must decode to 32 bytes.
        /// </summary>
        const string PubX = "SwUAfJ+w3/Ffhxmf1FHEgGk4xe9QAtbQZ2MGVb0b77w=";
        const string PubY = "vi1IRWBRThatcS24mwWKNvJAlbAYqvNSomVz6Bp4+Gg=";
        /// <summary>
        /// Length of the trial that DaysLeft counts down from TrialStart.
        /// </summary>
        public const int TrialDays = 14;
        /// <summary>
        /// Opened by the trial-ended toast's buy action and passed to the page in State.
        /// </summary>
        public const string BuyUrl = "https://valtatra.com/textsnap.html#buy";

        /// <summary>
        /// Filled only by Check with apply true, and cleared by Load before each check.
        /// </summary>
        public static string Name = string.Empty, Email = string.Empty, Edition = string.Empty, Id = string.Empty;
        public static int Seats;

        /// <summary>
        /// loaded makes Load verify the stored key once until Reload clears it; valid caches that
        /// result for Licensed.
        /// </summary>
        static bool loaded, valid;

        // Call after the key has changed, so Licensed and the page agree.
        public static void Reload() { loaded = false; Load(); }

        /// <summary>
        /// Fields are cleared before checking, so an empty or failing key leaves no details from an
        /// earlier key behind.
        /// </summary>
        static void Load()
        {
            if (loaded) return;
            loaded = true;
            valid = false;
            Id = Edition = Email = Name = string.Empty; Seats = 0;
            string key = Settings.Str("LicenceKey", string.Empty);
            if (key.Length > 0) valid = Check(key, true);
        }

        /// <summary>
        /// Maps the URL-safe alphabet back to standard Base64 and pads to a multiple of four: a
        /// 6-character segment gets "==". A segment whose length leaves a remainder of 1 stays
        /// invalid and throws, which Check catches.
        /// </summary>
        static byte[] B64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// Verifies a key and, when apply is true, copies its payload into the static fields.
        /// Activate calls it with apply false so a rejected key changes nothing.
        /// </summary>
        public static bool Check(string key, bool apply)
        {
            try
            {
                // All whitespace is stripped first, so a key pasted with line breaks or spaces
                // still checks.
                string k = Regex.Replace(key ?? string.Empty, @"\s+", string.Empty);
                string[] parts = k.Split('.');
                if (parts.Length != 3 || parts[0] != "TS2") return false;
                // The signature covers the prefix and payload exactly as written in the key, as
                // ASCII text, not the decoded payload.
                byte[] data = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                byte[] sig = B64Url(parts[2]);
                // A P-256 signature is r and s, 32 bytes each, placed one after the other.
                if (sig.Length != 64) return false;
                byte[] x = Convert.FromBase64String(PubX), y = Convert.FromBase64String(PubY);
                byte[] blob = new byte[72];
                // The blob starts with two ints in machine byte order, a fixed header value and
                // the coordinate length 32, followed by X and Y.
                BitConverter.GetBytes(827540293).CopyTo(blob, 0);
                BitConverter.GetBytes(32).CopyTo(blob, 4);
                x.CopyTo(blob, 8); y.CopyTo(blob, 40);
                using (CngKey pub = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ecdsa = new ECDsaCng(pub))
                {
                    // With SHA-256 set, VerifyData hashes the data itself before checking the
                    // signature.
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    if (!ecdsa.VerifyData(data, sig)) return false;
                }
                // Splitting into at most five fields keeps any further '|' inside the name:
                // "7|3|f|x|A|B" gives the name "A|B".
                string[] f = Encoding.UTF8.GetString(B64Url(parts[1])).Split(new[] { '|' }, 5);
                // A payload with fewer than five fields or an empty name is rejected even though
                // its signature was valid.
                if (f.Length < 5 || f[4].Length == 0) return false;
                if (apply)
                {
                    Id = "TSL-" + f[0];
                    // A seat count that doesn't parse, such as an empty field, becomes 2.
                    int s; Seats = int.TryParse(f[1], out s) ? s : 2;
                    // "o" maps to owner, "f" to family, and any other value to full.
                    Edition = f[2] == "o" ? "owner" : (f[2] == "f" ? "family" : "full");
                    Name = f[4]; Email = string.Empty;
                }
                return true;
            }
            catch (Exception e) { Native.Log("Licence check: " + e.Message); return false; }
        }

        /// <summary>
        /// Reading this runs Load first, so the stored key is verified on first use and after each
        /// Reload.
        /// </summary>
        public static bool Licensed { get { Load(); return valid; } }

        /// <summary>
        /// Looks in the setting first, then in trial.dat in the data folder, and only when neither
        /// parses starts the trial now, writing it to both places. RoundtripKind keeps the
        /// DateTimeKind written by the "o" format.
        /// </summary>
        static DateTime TrialStart
        {
            get
            {
                string v = Settings.Str("TrialStarted", string.Empty);
                DateTime d;
                if (!DateTime.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out d))
                {
                    string file = Path.Combine(Native.DataDir, "trial.dat");
                    try
                    {
                        // A start date found only in the file is copied back into the setting, so
                        // a cleared setting doesn't restart the trial.
                        if (File.Exists(file) && DateTime.TryParse(File.ReadAllText(file).Trim(), System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.RoundtripKind, out d))
                        { Settings.Set("TrialStarted", d.ToString("o")); return d; }
                    }
                    catch { }
                    // First run: the trial starts now. A failure to write the file is ignored,
                    // since the setting already holds the date.
                    d = DateTime.Now; Settings.Set("TrialStarted", d.ToString("o"));
                    try { File.WriteAllText(file, d.ToString("o")); } catch { }
                }
                return d;
            }
        }

        /// <summary>
        /// Whole days are floored: started 3.7 days ago gives 14 - 3 = 11; started 20 days ago
        /// gives -6, clamped to 0. On the first day the result is 14.
        /// </summary>
        public static int DaysLeft { get { return Math.Max(0, TrialDays - (int)Math.Floor((DateTime.Now - TrialStart).TotalDays)); } }

        /// <summary>
        /// "licensed" wins over the trial; otherwise "trial" while at least one day is left, then
        /// "ended".
        /// </summary>
        public static string Status { get { return Licensed ? "licensed" : (DaysLeft > 0 ? "trial" : "ended"); } }

        public static string Text()
        {
            string s = Status;
            // The licence Id is shown only when Check has filled it.
            if (s == "licensed") return "licensed" + (Id.Length > 0 ? " (" + Id + ")" : string.Empty);
            return s == "trial" ? "trial, " + DaysLeft + " days left" : "trial ended";
        }

        // Returns what to tell the person, whether the key was accepted or not.
        public static string Activate(string key)
        {
            // Checked without applying, so a bad key leaves the current licence alone.
            if (!Check(key, false)) return "That key isn't right. Copy the whole key from the email, from TS2 to the end.";
            // Whitespace is stripped the same way Check does before the key is stored.
            Settings.Set("LicenceKey", Regex.Replace(key, @"\s+", string.Empty));
            // Reload runs Check with apply true, which fills Name for the message below.
            Reload();
            return "Thank you. Valtatra Snap is licensed to " + Name + ".";
        }

        /// <summary>
        /// With an empty key Load skips Check, so Licensed turns false and the fields are cleared.
        /// </summary>
        public static void Remove() { Settings.Set("LicenceKey", string.Empty); Reload(); }

        // Before something is done: false, with a note, once the trial has ended.
        public static bool Allows(string feature)
        {
            // Allows everything while licensed or in the trial; only an ended trial shows the
            // toast and returns false.
            if (Status != "ended") return true;
            string what;
            switch (feature)
            {
                case "paste": what = "Quick paste and snippets"; break;
                case "mode": what = "Tables, scores, contacts and QR codes"; break;
                case "pages": what = "Pages to PDF"; break;
                case "collect": what = "Collecting from several papers"; break;
                // Unknown feature names get a generic "This" in the note.
                default: what = "This"; break;
            }
            Toast.Pop("Your Valtatra Snap trial has ended", what + " need a licence. Text capture, pictures and History still work.", "warn",
                new[] { new ToastAction("Buy Valtatra Snap", true, () => Native.Open(BuyUrl)), new ToastAction("Enter a key", false, () => WebUi.Open("licence")) });
            return false;
        }

        // What the licence form and the page read.
        public static Dictionary<string, object> State()
        {
            // Load runs first so the fields below are filled before they are read.
            Load();
            return HomeWindow.Msg("licence",
                "status", Status, "days", DaysLeft, "trialDays", TrialDays,
                "name", Name, "email", Email, "id", Id, "seats", Seats, "buy", BuyUrl);
        }
    }

    // -------------------------------------------------------------------
    // Records an area of the screen to an MP4 with Media Foundation, copying
    // the screen Fps times a second. Pauses are left out of the video.
    // -------------------------------------------------------------------
    public static class Recorder
    {
        /// <summary>
        /// At 15 fps one frame spans 10,000,000 / 15 = 666,666 units of 100 ns, and the bitrate
        /// also scales with this value.
        /// </summary>
        public const int Fps = 15;
        /// <summary>
        /// A non-null worker is what Running reports; Finished, or a failed Start, sets it back to
        /// null.
        /// </summary>
        static Thread worker;
        /// <summary>
        /// Written on the UI thread and read by the worker loop, hence volatile.
        /// </summary>
        static volatile bool stopping, paused, discard;
        /// <summary>
        /// error is set by the worker when recording fails and read by Finished; path, source and
        /// caseKey are set in Start and used until Finished.
        /// </summary>
        static string path, source, caseKey, error;
        static Rectangle area;
        static RecordControls controls;
        static RecordFrame frame;
        /// <summary>
        /// UI-side clock used only for Elapsed and the length handed on; the worker keeps its own
        /// Stopwatch time.
        /// </summary>
        static DateTime started, stoppedAt, pausedAt;
        static TimeSpan pausedFor;   // time spent paused
        /// <summary>
        /// Captured in Start so Finished can be posted back to the thread that started the
        /// recording.
        /// </summary>
        static SynchronizationContext ui;
        /// <summary>
        /// Set by the worker once setup has succeeded or failed; Start blocks on it.
        /// </summary>
        static ManualResetEvent ready;   // the encoder has or hasn't opened
        /// <summary>
        /// Written by the worker before it sets ready, read by Start after the wait.
        /// </summary>
        static string startError;
        /// <summary>
        /// Cloned by the worker after its loop ends; Finished hands it to the preview or disposes
        /// it.
        /// </summary>
        static Bitmap lastFrame;   // the last thing the recording looked like, for the shot it leaves behind

        public static bool Running { get { return worker != null; } }
        public static bool Paused { get { return paused; } }

        // Returns an error message when it can't start, null when it has.
        public static string Start(Rectangle rect, string src, string key)
        {
            // A second call while recording returns null, the same as a successful start.
            if (Running) return null;
            ui = SynchronizationContext.Current;
            // "& ~1" clears the lowest bit, so a width of 301 becomes 300; anything below 64
            // becomes 64, so a 50-pixel selection records a 64-pixel area.
            area = new Rectangle(rect.X, rect.Y, Math.Max(64, rect.Width & ~1), Math.Max(64, rect.Height & ~1));   // even sizes, which the encoder needs
            source = src ?? string.Empty;
            caseKey = key ?? string.Empty;
            error = null; startError = null;

            CaseInfo ci = Cases.Find(caseKey);
            // Recordings for a case go to its background folder; others go to a Recordings
            // subfolder.
            string dir = ci == null ? Path.Combine(App.Folder(null), "Recordings") : App.BackgroundFolder(ci);
            try { Directory.CreateDirectory(dir); }
            catch (Exception e) { return "Valtatra Snap couldn't make the folder for recordings (" + e.Message + ")"; }
            string baseName = App.ChildFileName(ci, "Screen recording", DateTime.Now);
            path = Path.Combine(dir, baseName + ".mp4");
            // An existing name gets a counter: "name.mp4", then "name (2).mp4", "name (3).mp4" and
            // so on.
            int n = 2; while (File.Exists(path)) path = Path.Combine(dir, baseName + " (" + n++ + ").mp4");

            // Flags are reset before the worker starts, since the worker loop reads them right
            // away.
            stopping = false; paused = false; discard = false; pausedFor = TimeSpan.Zero;
            if (ready != null) ready.Dispose();   // the last recording's, which nothing waits on now
            ready = new ManualResetEvent(false);
            worker = new Thread(Run);
            worker.IsBackground = true;
            // MTA matches the multithreaded CoInitializeEx call in Run.
            worker.SetApartmentState(ApartmentState.MTA);
            worker.Start();
            // Wait for the encoder to open the file, so a failure is reported here
            // instead of showing controls that do nothing.
            if (!ready.WaitOne(8000)) startError = "Windows' video encoder didn't answer";
            // On failure, stopping tells a late-starting worker loop to exit at once, clearing
            // worker makes Running false, and any partly written file is deleted.
            if (startError != null)
            {
                stopping = true; worker = null;
                Native.Log("Recording couldn't start: " + startError);
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                return startError;
            }
            // The UI clock starts only once the encoder is open, so setup time isn't counted in
            // Elapsed.
            started = DateTime.Now;
            try
            {
                // Failure to show the frame or controls is only logged; recording goes on, and the
                // log line below says whether the controls appeared.
                frame = new RecordFrame(area); frame.Show();
                controls = new RecordControls(area);
                controls.StopClicked += delegate { Stop(); };
                controls.PauseClicked += delegate { TogglePause(); };
                controls.DiscardClicked += delegate { discard = true; Stop(); };
                controls.Show();
                Win.OnTop(controls.Handle);   // above the frame
            }
            catch (Exception e) { Native.Log("Recording controls: " + e); }
            // The tray is refreshed so it reflects Running.
            App.Instance.RefreshTray();
            Native.Log("Recording started, " + area.Width + " x " + area.Height + ", controls " +
                (controls != null && controls.Visible ? "shown at " + controls.Bounds : "NOT shown"));
            return null;
        }

        // Recording time, without the pauses (which the video does not contain either).
        public static TimeSpan Elapsed
        {
            // The end point is frozen at stoppedAt while stopping and at pausedAt while paused, so
            // the shown time stops moving. Started at 0 s, paused at 20 s and resumed at 30 s
            // gives 40 s at 50 s; while paused at 25 s it shows 20 s.
            get
            {
                if (!Running) return TimeSpan.Zero;
                DateTime end = stopping ? stoppedAt : (paused ? pausedAt : DateTime.Now);
                TimeSpan t = end - started - pausedFor;
                return t < TimeSpan.Zero ? TimeSpan.Zero : t;
            }
        }

        // Pauses, or carries on after a pause.
        public static void TogglePause()
        {
            // Ignored once Stop has been called.
            if (!Running || stopping) return;
            // Resuming adds the span just paused to pausedFor; pausing only records when it began.
            if (paused) { pausedFor += DateTime.Now - pausedAt; paused = false; }
            else { pausedAt = DateTime.Now; paused = true; }
            if (controls != null) controls.Invalidate();   // the button says which way it goes
            App.Instance.RefreshTray();
        }

        /// <summary>
        /// Ignored when not recording or already stopping, so double clicks are harmless.
        /// </summary>
        public static void Stop()
        {
            if (!Running || stopping) return;
            // An open pause is closed first so pausedFor includes it in the final length.
            if (paused) { pausedFor += DateTime.Now - pausedAt; paused = false; }
            stopping = true;
            stoppedAt = DateTime.Now;
            // Tells the controls to show the saving state, which is told whether the recording is
            // being discarded.
            if (controls != null) controls.ShowSaving(discard);
            // The worker is kept in a local because Finished sets the field to null.
            Thread t = worker;
            // Joining on a helper thread keeps the UI thread free while the encoder finishes;
            // after 15 s Finished runs even if the worker hasn't ended.
            Thread w = new Thread(delegate() { t.Join(15000); Post(Finished); });
            w.IsBackground = true;
            w.Start();
        }

        static void Post(Action a)
        {
            // Posting runs the action later on the captured UI context with exceptions logged;
            // with no context it runs at once on the calling thread.
            if (ui != null) ui.Post(delegate(object x) { try { a(); } catch (Exception e) { Native.Log("Recording: " + e.Message); } }, null);
            else a();
        }

        /// <summary>
        /// Runs on the UI thread after the worker has ended or the join has timed out: it closes
        /// the windows, then deletes the file, reports a failure, or passes the video on.
        /// </summary>
        static void Finished()
        {
            // Video length leaves out pauses: stopped at 60 s after a 15 s pause gives 45 s.
            TimeSpan length = stoppedAt - started - pausedFor;   // the video is that long, not the wall clock
            // Cleared before the windows close so Running is already false when the tray
            // refreshes.
            worker = null;
            if (controls != null) { controls.Close(); controls.Dispose(); controls = null; }
            if (frame != null) { frame.Close(); frame.Dispose(); frame = null; }
            App.Instance.RefreshTray();

            // Discarding deletes whatever was written and drops the last frame.
            if (discard)
            {
                if (lastFrame != null) { lastFrame.Dispose(); lastFrame = null; }
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                Toast.Pop("Recording discarded", null, "ok");
                return;
            }
            // The recording counts as failed when the worker reported an error, the file is
            // missing, or it is under 1000 bytes.
            if (error != null || !File.Exists(path) || new FileInfo(path).Length < 1000)
            {
                Native.Log("Recording failed: " + (error ?? "no file"));
                if (lastFrame != null) { lastFrame.Dispose(); lastFrame = null; }
                Toast.Pop("The recording couldn't be saved", error ?? "Details are in the log, under Settings, About", "warn");
                return;
            }
            string file = path;
            // The app records the finished video with its source, case and length before anything
            // is shown.
            App.Instance.RecordVideo(file, source, caseKey, length);

            CaseInfo info = Cases.Find(caseKey);
            // With a last frame the preview shows it with the video behind it; without one a plain
            // toast offers to open the file or its folder.
            if (lastFrame != null)
            {   // the usual place for a shot to go, with the finished video behind it
                PicturePreview.PopVideo(lastFrame, file, info, source, length);
                lastFrame.Dispose(); lastFrame = null;
            }
            else Toast.Pop("Recording saved" + (info != null ? " in " + info.First + "'s Background folder" : string.Empty),
                Path.GetFileName(file), "ok",
                new[] { new ToastAction("Open", true, delegate { Native.Open(file); }),
                        new ToastAction("Show in folder", false, delegate { Native.ShowInFolder(file); }) });
        }

        // -----------------------------------------------------------------
        // The recording thread. Media Foundation is set up and torn down here.
        // -----------------------------------------------------------------
        static void Run()
        {
            // Sets up COM and Media Foundation on this thread, signals Start through ready, writes
            // frames until stopping is set, then finishes and releases everything in the finally
            // block.
            IntPtr writer = IntPtr.Zero;
            bool foundationUp = false;
            int com = Media.CoInitializeEx(IntPtr.Zero, 0);   // multithreaded
            try
            {
                // ready is set in the finally, on success and on failure alike, so Start never
                // waits out its timeout when setup throws; the early return still passes through
                // the outer finally.
                try
                {
                    Media.Check(Media.MFStartup(0x20070, 0), "start Media Foundation");
                    foundationUp = true;
                    writer = Media.CreateWriter(path, area.Width, area.Height, Fps, Bitrate(area.Width, area.Height));
                }
                catch (Exception e)
                {
                    startError = e.Message;   // the caller is waiting for this
                    return;
                }
                finally { ready.Set(); }
                int width = area.Width, height = area.Height;
                // Sample times and durations are in 100 ns units: 10,000,000 per second.
                long frameSpan = 10000000L / Fps;
                long frames = 0;
                // lastIndex starts at -1 so frame 0 is due at once; pausedOut sums paused time,
                // and pauseStart is -1 when no pause is open.
                long lastIndex = -1, pausedOut = 0, pauseStart = -1;
                using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppRgb))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // Timed against a Stopwatch rather than Environment.TickCount, which wraps.
                    // Waited in small steps so Stop is quick.
                    Stopwatch sw = Stopwatch.StartNew();
                    while (!stopping)
                    {
                        // Stopwatch ticks are converted to 100 ns units, so pause times and frame
                        // times share one scale.
                        long nowTicks = sw.ElapsedTicks * 10000000L / Stopwatch.Frequency;
                        if (paused)   // nothing is written while paused
                        {
                            // A pause is timed from the first loop pass that sees it.
                            if (pauseStart < 0) pauseStart = nowTicks;
                            Thread.Sleep(30); continue;
                        }
                        // On resume the pause span is added to pausedOut, so video time carries on
                        // from where it stopped.
                        if (pauseStart >= 0) { pausedOut += nowTicks - pauseStart; pauseStart = -1; }
                        // Frame N goes out at N * frameSpan of video time, and the clock only
                        // says which frame is due, so a slow copy skips frames rather than
                        // making the video shorter.
                        long due = (nowTicks - pausedOut) / frameSpan;
                        // At 1.0 s of video time the due frame is 15; while lastIndex is 15 the
                        // loop sleeps 4 ms. If a copy is slow and the next due frame is 18, frames
                        // 16 and 17 are never written and frame 18 is stamped at 18 × frameSpan.
                        if (due <= lastIndex) { Thread.Sleep(4); continue; }
                        lastIndex = due;
                        // A failed copy is ignored, so the bitmap's previous contents are written
                        // again for this frame.
                        try { g.CopyFromScreen(area.Location, Point.Empty, area.Size, CopyPixelOperation.SourceCopy); }
                        catch { }
                        if (ShowPointer) Media.DrawCursor(g, area.Location);
                        long s = due * frameSpan;
                        // Each frame is stamped with its own slot's start time and one frame's
                        // duration.
                        Media.WriteFrame(writer, bmp, s, frameSpan);
                        frames++;
                    }
                    // The clone is taken while the bitmap is still alive, before the using blocks
                    // dispose it.
                    try { lastFrame = (Bitmap)bmp.Clone(); } catch { }   // the last thing it showed, for the shot it leaves behind
                }
                // Throwing here skips Finish and sends the message to error through the catch
                // below.
                if (frames == 0) throw new Exception("no frames were recorded");
                Media.Finish(writer);
            }
            catch (Exception e) { error = e.Message; }
            finally
            {
                // The writer's COM reference is released on every path, after Finish or after a
                // failure.
                if (writer != IntPtr.Zero) Marshal.Release(writer);
                // Shut down only if startup succeeded, so each MFStartup is matched.
                if (foundationUp) { try { Media.MFShutdown(); } catch { } }
                // CoInitializeEx returns zero or a positive value when it succeeded or COM was
                // already set up on this thread; both need a matching CoUninitialize.
                if (com >= 0) Media.CoUninitialize();
            }
        }

        // Width x height x Fps / 5 bits a second, kept between 1.5 and 16 Mbit/s.
        static int Bitrate(int w, int h) { long b = (long)w * h * Fps / 5; return (int)Math.Max(1500000, Math.Min(16000000, b)); }

        // Whether the mouse pointer is drawn into the video.
        public static bool ShowPointer = true;
    }
}
