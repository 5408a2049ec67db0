using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TextSnap
{
    // Turns on encryption for the files TextSnap writes. The save functions call this, so every
    // caller benefits without being changed. If a machine can't protect files this way, it falls
    // back to saving them unlocked and notes it, exactly once.
    public static class Vault
    {
        // Marks a locked file. A normal .png starts with byte 137, so there's no way to confuse the two.
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("TSV1");
        /// <summary>
        /// This value is mixed into every protection call. If it changes, files already locked can
        /// no longer be unlocked.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TextSnap by Valtatra");
        static bool warned;
        // True until something says protection isn't working. Checked before writing pictures.
        public static bool Works = true;

        public static bool IsLocked(byte[] data)
        {
            // Anything shorter than the marker counts as not locked.
            if (data == null || data.Length < Magic.Length) return false;
            for (int i = 0; i < Magic.Length; i++) if (data[i] != Magic[i]) return false;
            return true;
        }

        public static byte[] Lock(byte[] plain)
        {
            try
            {
                byte[] c = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                byte[] r = new byte[Magic.Length + c.Length];
                Buffer.BlockCopy(Magic, 0, r, 0, Magic.Length);
                Buffer.BlockCopy(c, 0, r, Magic.Length, c.Length);
                return r;
            }
            catch (Exception ex)
            {
                Works = false;
                // Works stays false after the first failure, and only that first failure is
                // logged.
                if (!warned) { warned = true; Native.Log("Data protection unavailable, files kept unlocked: " + ex.Message); }
                // The caller still gets data to write, but it is written as it came in.
                return plain;
            }
        }

        // Old files stay readable. Only TextSnap's own files are locked, and only on one account.
        public static byte[] Unlock(byte[] data)
        {
            // Data without the marker is returned unchanged, so older plain files still load.
            if (!IsLocked(data)) return data;
            byte[] c = new byte[data.Length - Magic.Length];
            Buffer.BlockCopy(data, Magic.Length, c, 0, c.Length);
            // This throws if the data was protected under another account or has been changed.
            // Callers see that exception.
            return ProtectedData.Unprotect(c, Entropy, DataProtectionScope.CurrentUser);
        }

        public static byte[] ReadBytes(string path)
        {
            return Unlock(File.ReadAllBytes(path));
        }

        public static string[] ReadLines(string path)
        {
            string s = Encoding.UTF8.GetString(ReadBytes(path));
            // A leading byte order mark is removed so it doesn't become part of the first line.
            if (s.Length > 0 && s[0] == '\uFEFF') s = s.Substring(1);
            // Blank lines are dropped. Lines ending in \r\n keep the \r.
            return s.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // A file that couldn't be read is moved aside whole, under a name of its own, so the next
        // save doesn't write over what it still holds.
        public static void SetAside(string path)
        {
            try { File.Move(path, path + "." + DateTime.Now.Ticks + ".unread"); } catch { }
        }

        public static bool WasLocked(string path)
        {
            try
            {
                using (FileStream f = File.OpenRead(path))
                {
                    byte[] m = new byte[Magic.Length];
                    // A file shorter than the marker, or a file that can't be opened, counts as
                    // not locked.
                    return f.Read(m, 0, m.Length) == m.Length && IsLocked(m);
                }
            }
            catch { return false; }
        }

        public static void WriteText(string path, string text)
        {
            WriteBytes(path, Encoding.UTF8.GetBytes(text));
        }

        public static void WriteBytes(string path, byte[] plain)
        {
            // Write to a temp name first so a crash can't leave a half-written, unreadable file.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, Lock(plain));
            // File.Move fails when the target exists, so the old file is removed first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        public static void SaveImage(System.Drawing.Bitmap b, string path)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                b.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                WriteBytes(path, ms.ToArray());
            }
        }

        public static System.Drawing.Bitmap LoadBitmap(string path)
        {
            byte[] data = ReadBytes(path);
            using (var ms = new MemoryStream(data))
            using (var src = new System.Drawing.Bitmap(ms))
                return new System.Drawing.Bitmap(src); // copy, so the stream can close
        }

        // Windows apps can't open an encrypted file, so anything handed to an editor goes through
        // unlocked first. Only ever reading, never changing the original.
        public static string TempFolder { get { return Path.Combine(Path.GetTempPath(), "TextSnap open"); } }

        public static string OpenableCopy(string path)
        {
            if (!WasLocked(path)) return path;
            Directory.CreateDirectory(TempFolder);
            // Only the file name is kept, so files with the same name from different folders share
            // one copy, and the last one written wins.
            string dest = Path.Combine(TempFolder, Path.GetFileName(path));
            File.WriteAllBytes(dest, ReadBytes(path));
            return dest;
        }

        public static void ClearTemp()
        {
            try { if (Directory.Exists(TempFolder)) Directory.Delete(TempFolder, true); } catch { }
        }

        // Picks up pictures saved by an earlier version so they aren't left exposed.
        public static void LockOldFiles()
        {
            if (!Works) return;
            int done = 0;
            foreach (string dir in new string[] { "clips", "pictures" })
            {
                string d = Path.Combine(Native.DataDir, dir);
                if (!Directory.Exists(d)) continue;
                foreach (string f in Directory.GetFiles(d, "*.png"))
                {
                    try
                    {
                        byte[] data = File.ReadAllBytes(f);
                        // Files that are already locked are skipped, so running this again changes
                        // nothing.
                        if (IsLocked(data)) continue;
                        WriteBytes(f, data);
                        done++;
                        // This stops as soon as locking falls back to plain writes, so the rest
                        // aren't rewritten for nothing.
                        if (!Works) return;
                    }
                    catch (Exception ex) { Native.Log("Lock old picture: " + ex.Message); }
                }
            }
            if (done > 0) Native.Log("Locked " + done + " pictures from an earlier version");
        }
    }

    // Keeps personal details out of the error log. The diagnostics only need the error type and
    // where the program stopped, not what was being worked on when it happened.
    public static class LogScrub
    {
        static readonly System.Text.RegularExpressions.Regex DrivePath =
            new System.Text.RegularExpressions.Regex(@"[A-Za-z]:\\[^""'<>|\r\n]*", System.Text.RegularExpressions.RegexOptions.Compiled);
        static readonly System.Text.RegularExpressions.Regex UncPath =
            new System.Text.RegularExpressions.Regex(@"\\\\[^\\\s""']+\\[^""'<>|\r\n]*", System.Text.RegularExpressions.RegexOptions.Compiled);
        // Only widely used Unix folders, so version numbers and fractions aren't caught.
        static readonly System.Text.RegularExpressions.Regex UnixPath =
            new System.Text.RegularExpressions.Regex(@"(?<![\w.])/(?:home|Users|tmp|root|mnt)/[^""'<>|\r\n]*", System.Text.RegularExpressions.RegexOptions.Compiled);
        static readonly System.Text.RegularExpressions.Regex Email =
            new System.Text.RegularExpressions.Regex(@"[\w.+-]+@[\w-]+\.[\w.-]+", System.Text.RegularExpressions.RegexOptions.Compiled);

        public static string Clean(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return msg;
            // Drive and network paths are replaced before the Unix pattern, and email addresses
            // last. An address inside a path is already gone by then.
            string s = DrivePath.Replace(msg, PathWord);
            s = UncPath.Replace(s, PathWord);
            s = UnixPath.Replace(s, PathWord);
            s = Email.Replace(s, "[email]");
            return s;
        }

        // The file type is kept, because it helps to say which kind of file failed.
        static string PathWord(System.Text.RegularExpressions.Match m)
        {
            string ext = string.Empty;
            // Trailing punctuation is trimmed first, so "report.pdf)." still yields ".pdf".
            try { ext = Path.GetExtension(m.Value.TrimEnd(' ', '.', ',', ')')); } catch { }
            // The extension's length includes its dot, so ".docx" gives "[a docx file path]".
            // Anything longer than six characters is left out.
            return "[a " + (ext.Length > 0 && ext.Length <= 6 ? ext.TrimStart('.') + " " : string.Empty) + "file path]";
        }
    }

    public static class Updater
    {
        public const string ManifestUrl = "https://valtatra.com/downloads/textsnap.json";
        const string AllowedHost = "valtatra.com";
        public static string Status = "idle"; // idle, checking, current, available, downloading, ready, error
        public static string Latest = string.Empty;
        public static string Error = string.Empty;
        public static string Url = string.Empty, Sha = string.Empty, Date = string.Empty;
        public static long Size;
        public static int Progress;
        public static DateTime Checked = DateTime.MinValue;
        public static List<object> Notes = new List<object>();
        static string downloaded;
        static bool retried;
        static bool mismatched;
        static bool downloadAfterCheck;
        static SynchronizationContext ui;
        static System.Windows.Forms.Timer timer;
        public static bool Auto { get { return Settings.Bool("CheckUpdates", true); } }

        public static void Start()
        {
            ui = SynchronizationContext.Current;
            // The time of the last check is kept so the page can show it.
            string saved = Settings.Str("UpdateChecked", string.Empty);
            DateTime dt;
            // The time is read back in the round-trip format it was saved in.
            if (DateTime.TryParse(saved, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out dt)) Checked = dt;
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 45000;
            // The first check runs 45 seconds after start, and every 12 hours after that.
            timer.Tick += delegate { timer.Interval = 12 * 60 * 60 * 1000; if (Auto) Check(true); };
            timer.Start();
        }

        // Every state change touches the toast list and asks the parent window to redraw,
        // so it has to run on the thread that owns this app.
        static void OnUi(Action a)
        {
            // An exception inside a posted action is logged here instead of reaching the message
            // loop.
            if (ui != null) ui.Post(delegate { try { a(); } catch (Exception e) { Native.Log("Updater: " + e.Message); } }, null);
            else a();
        }

        // Tells the page that the update state has changed.
        static void Changed() { WebUi.Push("meta"); }

        static System.Net.WebClient Client()
        {
            // OR-ing the flag adds TLS 1.2 without switching off protocols that were already
            // enabled.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; }
            catch { }
            // cache-control only reaches the server that answers, not our cached copy of the old answer
            var c = new System.Net.WebClient();
            c.Headers[System.Net.HttpRequestHeader.UserAgent] = "TextSnap/2.8.12 (Windows)";
            c.Headers[System.Net.HttpRequestHeader.CacheControl] = "no-cache";
            try { c.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore); }
            catch { }
            c.Encoding = Encoding.UTF8;
            return c;
        }

        // Compares "2.8.11" and "2.8.9" the way a build does, not as text,
        // because "2.8.11" < "2.8.9" is true as text.
        public static int Compare(string a, string b)
        {
            Version va, vb;
            // An invalid first value always compares as older, even when the second is invalid
            // too.
            if (!TryVersion(a, out va)) return -1;
            if (!TryVersion(b, out vb)) return 1;
            return va.CompareTo(vb);
        }

        static bool TryVersion(string s, out Version v)
        {
            v = null;
            if (string.IsNullOrEmpty(s)) return false;
            string[] p = s.Trim().Split('.');
            int[] n = new int[3];
            for (int i = 0; i < 3; i++)
                if (i < p.Length && !int.TryParse(p[i], out n[i])) return false;
            v = new Version(n[0], n[1], n[2]);
            return true;
        }

        // A file taken from the manifest gets run, so it has to come from valtatra.com itself,
        // not just any HTTPS address.
        public static bool SafeUrl(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme != Uri.UriSchemeHttps) return false;
            string h = u.Host.ToLowerInvariant();
            // The host must be the domain itself or end in a dot followed by it. A host that only
            // ends with the same letters is not accepted.
            return h == AllowedHost || h.EndsWith("." + AllowedHost);
        }

        public static string Parse(string json)
        {
            Dictionary<string, object> d;
            try { d = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json); }
            catch { return "The update information couldn't be read"; }
            if (d == null || !d.ContainsKey("version")) return "The update information couldn't be read";
            Latest = Convert.ToString(d["version"]);
            Url = d.ContainsKey("url") ? Convert.ToString(d["url"]) : string.Empty;
            Sha = d.ContainsKey("sha256") ? Convert.ToString(d["sha256"]).Trim().ToLowerInvariant() : string.Empty;
            Date = d.ContainsKey("date") ? Convert.ToString(d["date"]) : string.Empty;
            // The size is only used to estimate progress when the server doesn't send a length.
            Size = d.ContainsKey("size") ? Convert.ToInt64(d["size"]) : 0;
            Notes = new List<object>();
            object rel;
            if (d.TryGetValue("releases", out rel) && rel is System.Collections.IEnumerable)
                foreach (object o in (System.Collections.IEnumerable)rel)
                {
                    var r = o as Dictionary<string, object>;
                    if (r == null || !r.ContainsKey("version")) continue;
                    // Only notes for releases newer than the running version are kept.
                    if (Compare(Convert.ToString(r["version"]), "2.8.12") > 0) Notes.Add(r);
                }
            // When nothing newer is offered, the address and checksum are not checked at all.
            if (Compare(Latest, "2.8.12") <= 0) return null;
            if (!SafeUrl(Url)) return "The download address isn't on valtatra.com";
            // Without a checksum the download can't be verified, so it is refused.
            if (Sha.Length != 64) return "The update has no checksum, so Valtatra Snap won't install it";
            return null;
        }

        public static void Check(bool quiet)
        {
            // This stops a second check, or a check during a download, from running alongside the
            // first.
            if (Status == "checking" || Status == "downloading") return;
            string before = Status;
            Status = "checking";
            Error = string.Empty;
            if (!quiet) Changed();
            // The request runs off the UI thread so the page doesn't sit still for a second.
            var t = new Thread(delegate ()
            {
                string json = null, err = null;
                bool noneYet = false;
                try { using (var c = Client()) json = c.DownloadString(Updater.ManifestUrl + "?v=2.8.12"); }
                catch (System.Net.WebException we)
                {
                    // Before any version is published this file doesn't exist yet, and that's the
                    // answer a team using TextSnap sees, not a fault
                    var resp = we.Response as System.Net.HttpWebResponse;
                    if (resp != null && resp.StatusCode == System.Net.HttpStatusCode.NotFound) noneYet = true;
                    else { err = "TextSnap couldn't reach valtatra.com. Check the internet connection and try again."; Native.Log("Update check: " + we.Message); }
                }
                catch (Exception e) { err = "TextSnap couldn't reach valtatra.com. Check the internet connection and try again."; Native.Log("Update check: " + e.Message); }
                // The manifest is handed on to ThinkPack as well.
                if (json != null) ThinkPack.FetchIfNewer(json);
                OnUi(delegate ()
                {
                    // Parse sets the shared update fields, so it runs here on the UI thread rather
                    // than on the worker.
                    if (err == null && !noneYet) err = Parse(json);
                    // A missing manifest (404) counts as being on the newest version.
                    if (noneYet) { Latest = "2.8.12"; Notes = new List<object>(); }
                    Checked = DateTime.Now;
                    Settings.Set("UpdateChecked", Checked.ToString("o"));
                    // A quiet check that fails keeps "available" or "ready", so a background
                    // network blip doesn't hide an update that is already known. Only a check the
                    // user asked for shows "error".
                    if (err != null) { Status = quiet ? (before == "available" || before == "ready" ? before : "idle") : "error"; Error = err; }
                    else if (Compare(Latest, "2.8.12") > 0)
                    {
                        // "ready" is kept so a later check doesn't send a finished download back
                        // to "available".
                        Status = before == "ready" ? before : "available";
                        // Only lets someone know once per release, so the same toast doesn't appear every check
                        if (quiet && Settings.Str("UpdateToldAbout", string.Empty) != Latest)
                        {
                            Settings.Set("UpdateToldAbout", Latest);
                            Toast.Pop("Valtatra Snap " + Latest + " is ready", "See what's new, then update in one click", "ok",
                                new ToastAction("What's new", true, delegate { WebUi.Open("whatsnew"); }));
                        }
                    }
                    else Status = "current";
                    if (!quiet)
                    {
                        if (Status == "current") Toast.Pop("No new updates", "You have the latest version, Valtatra Snap 2.8.12", "ok");
                        else if (Status == "error") Toast.Pop("Couldn't check for updates", Error, "warn");
                        else if (Status == "available" || Status == "ready")
                            Toast.Pop("Valtatra Snap " + Latest + " is ready", "Open Updates to install it", "ok",
                                new ToastAction("Update now", true, delegate { WebUi.Open("updates"); }));
                    }
                    App.Instance.RefreshTray();
                    Changed();
                    // This is set by Download when it needs a fresh manifest, and is cleared
                    // before use so it acts only once.
                    if (downloadAfterCheck)
                    {
                        downloadAfterCheck = false;
                        if (Status == "available") Download();
                        else if (Status != "current")
                        {
                            // Saying so, instead of the Update button doing nothing at all
                            Status = "error";
                            if (Error.Length == 0) Error = "Valtatra Snap couldn't reach valtatra.com. Check the internet connection and try again.";
                            Changed();
                        }
                    }
                });
            });
            t.IsBackground = true;
            t.Start();
        }

        // The address and checksum come from the last check, and the file is verified
        // against the checksum before it is run.
        public static void Download()
        {
            if (Status != "available" && Status != "error") return;
            // A file that didn't match last time is probably just a manifest that was
            // read while the upload was still finishing. Checking again clears that up,
            // and clears the retry so a genuine problem is still reported.
            if (Status == "error" || mismatched)
            {
                mismatched = false;
                downloadAfterCheck = true;
                Status = "idle";
                Check(true);
                return;
            }
            // A missing or wrong address or checksum leads to a visible check instead of a
            // download.
            if (!SafeUrl(Url) || Sha.Length != 64) { Check(false); return; }
            Status = "downloading";
            Progress = 0;
            Error = string.Empty;
            Changed();
            string dir = Path.Combine(Path.GetTempPath(), "TextSnap update");
            // The install runs against this exact name for the version being installed, so a
            // download from an earlier version has to make way for it rather than being kept
            string file = Path.Combine(dir, "TextSnap-Setup-" + Latest + ".exe");
            // A leftover file with the same name is removed before the download starts.
            try { Directory.CreateDirectory(dir); if (File.Exists(file)) File.Delete(file); }
            catch (Exception e) { Fail("Valtatra Snap couldn't make room for the download", e); return; }
            var wc = Client();
            int lastShown = -1;
            wc.DownloadProgressChanged += delegate (object s, System.Net.DownloadProgressChangedEventArgs e)
            {
                // If the server sends no length, the size from the manifest is used instead. With
                // neither, progress stays at 0 until completion sets it to 100.
                long total = e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : Size;
                int p = total > 0 ? (int)((e.BytesReceived * 100) / total) : 0;
                // The page can't tell it apart between one percent and the next, so it
                // only gets an update every few percent rather than flooding the UI thread
                if (p / 5 != lastShown / 5) { lastShown = p; OnUi(delegate { Progress = p; Changed(); }); }
            };
            wc.DownloadFileCompleted += delegate (object s, System.ComponentModel.AsyncCompletedEventArgs e)
            {
                // The client is disposed here because the download is asynchronous. Disposing it
                // after DownloadFileAsync returned would cut the transfer short.
                wc.Dispose();
                if (e.Error != null || e.Cancelled) { OnUi(delegate { Fail("The download stopped. Check the internet connection and try again", e.Error); }); return; }
                // The hash of a few MB file shouldn't be computed on the UI thread
                string got = Hash(file);
                OnUi(delegate
                {
                    if (got != Sha)
                    {
                        // It's often the download that's wrong rather than the server, but the
                        // file isn't something to keep. One silent retry first, then the message.
                        try { File.Delete(file); } catch { }
                        Native.Log("Update: sha256 " + got + " expected " + Sha);
                        // The first mismatch deletes the file, runs a quiet check and downloads
                        // again. A mismatch after that sets mismatched, and the next Download call
                        // goes through a check first.
                        if (!retried) { retried = true; downloadAfterCheck = true; Status = "idle"; Check(true); return; }
                        mismatched = true;
                        Fail("The download didn't match what valtatra.com expected, so it was deleted", new Exception("sha256 " + got + " expected " + Sha));
                        return;
                    }
                    downloaded = file;
                    Status = "ready";
                    Progress = 100;
                    Changed();
                    Install();
                });
            };
            // Busting the cache, and noting the exact version being asked for
            string url = Url + (Url.IndexOf('?') >= 0 ? "&" : "?") + "v=" + Uri.EscapeDataString(Latest);
            try { wc.DownloadFileAsync(new Uri(url), file); }
            catch (Exception e) { wc.Dispose(); Fail("The download couldn't start", e); }
        }

        static string Hash(string file)
        {
            try
            {
                using (var s = File.OpenRead(file))
                using (var h = SHA256.Create())
                {
                    byte[] b = h.ComputeHash(s);
                    var sb = new StringBuilder();
                    foreach (byte x in b) sb.Append(x.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return string.Empty; }
        }

        static void Fail(string message, Exception ex)
        {
            Status = "error";
            Error = message;
            if (ex != null) Native.Log("Update: " + ex.Message);
            Changed();
        }

        public static void Install()
        {
            // If the downloaded file has gone, the state falls back to "available" so the download
            // can run again.
            if (downloaded == null || !File.Exists(downloaded)) { Status = "available"; Changed(); return; }
            // The version being updated from is recorded before the installer starts, so the
            // next start can tell that an update happened.
            Settings.Set("UpdatedFrom", "2.8.12");
            try
            {
                // The "/S" argument is passed straight to the installer.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(downloaded, "/S") { UseShellExecute = true });
                Toast.Pop("Updating Valtatra Snap", "It closes for a moment and opens again", "ok");
            }
            catch (Exception e) { Fail("Windows didn't let the installer start", e); }
        }

        public static Dictionary<string, object> State()
        {
            string when = string.Empty;
            if (Checked != DateTime.MinValue)
            {
                // Checks from today or yesterday are shown in words. Older ones show the day and
                // month name, such as "3 March at 14:05".
                when = Checked.Date == DateTime.Today ? "today at " : Checked.Date == DateTime.Today.AddDays(-1) ? "yesterday at " : Checked.ToString("d MMMM") + " at ";
                when += Checked.ToString("HH:mm");
            }
            return HomeWindow.Msg("update",
                "status", Status, "latest", Latest, "progress", Progress, "error", Error,
                "checked", when, "auto", Auto, "notes", Notes, "size", Size,
                "updatedFrom", Settings.Str("UpdatedFrom", string.Empty));
        }
    }
    // Notices when the UI thread stops responding and writes it to the log. This doesn't save
    // anything, it only reports that something has stopped responding.
    public static class Watchdog
    {
        static Thread ui;
        static SynchronizationContext ctx;
        static long lastBeat;
        static bool reported;
        static string step = "starting";
        static long stepAt;
        public static void Start()
        {
            ui = Thread.CurrentThread;
            ctx = SynchronizationContext.Current;
            // Without a synchronization context there is no message loop to post beats to, so the
            // watchdog never starts.
            if (ctx == null) return;
            lastBeat = DateTime.UtcNow.Ticks;
            var t = new Thread(Run);
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Start();
        }
        static void Run()
        {
            while (true)
            {
                Thread.Sleep(2000);
                // The beat is posted to the UI thread and only runs when that thread pumps
                // messages, so while it is blocked lastBeat stops moving and the gap grows by
                // about two seconds per loop.
                try { ctx.Post(delegate { Interlocked.Exchange(ref lastBeat, DateTime.UtcNow.Ticks); }, null); }
                catch { }
                double gap = (DateTime.UtcNow.Ticks - Interlocked.Read(ref lastBeat)) / (double)TimeSpan.TicksPerSecond;
                // A stall is reported once when the gap passes 6 seconds, and reported again only
                // after the gap has dropped below 3 seconds. Between 3 and 6 seconds the flag is
                // left as it is, so one long freeze never writes several lines.
                if (gap > 6 && !reported) { reported = true; Report(gap); }
                else if (gap < 3) reported = false;
            }
        }
        // Called as it gets things up, so the log records where startup was when it stopped
        public static void Step(string what) { step = what; Interlocked.Exchange(ref stepAt, DateTime.UtcNow.Ticks); }
        static void Report(double seconds)
        {
            // Only the seconds and the last step are logged, nothing about the machine or account.
            double since = (DateTime.UtcNow.Ticks - Interlocked.Read(ref stepAt)) / (double)TimeSpan.TicksPerSecond;
            // Both figures are cut down to whole seconds, so a 6.9 second gap is logged as 6.
            Native.Log("TextSnap stopped responding for " + (int)seconds + " seconds. Last step: " + step + " (" + (int)since + " s ago)");
        }
    }

    // Adapts the app to the profession of the person using it and the word they use for those they work with.
    public static class Work
    {
        public static readonly string[] Professions = new string[] { "ep", "slt", "ot", "other" };
        public static readonly string[] Words = new string[] { "child", "client", "pupil" };

        public static string Profession
        {
            // A saved value that isn't on the list reads as an empty profession.
            get { string p = Settings.Str("Profession", string.Empty); return Array.IndexOf(Work.Professions, p) >= 0 ? p : string.Empty; }
        }
        public static string Word
        {
            get { string w = Settings.Str("ClientWord", "child"); return Array.IndexOf(Work.Words, w) >= 0 ? w : "child"; }
        }
        public static string Title(string p)
        {
            switch (p) { case "ep": return "Educational Psychologist"; case "slt": return "Speech and Language Therapist"; case "ot": return "Occupational Therapist"; default: return string.Empty; }
        }
        public static void Set(string profession, string word)
        {
            if (Array.IndexOf(Work.Professions, profession) >= 0) Settings.Set("Profession", profession);
            if (Array.IndexOf(Work.Words, word) >= 0) Settings.Set("ClientWord", word);
        }

        // Example snippets suited to the chosen profession. They're added once and left
        // alone after that, so they can be edited or deleted without coming back.
        class Starter { public string Name, Key, Group, Text; public Starter(string n, string k, string g, string t) { Name = n; Key = k; Group = g; Text = t; } }
        static List<Starter> StartersFor(string p)
        {
            string title = Title(p);
            var list = new List<Starter>();
            list.Add(new Starter("Sign-off", "S", "Signatures", "Kind regards,\n\n**{assessor}**" + (title.Length > 0 ? "\n" + title : string.Empty)));
            list.Add(new Starter("Report attached", "E", "Emails", "Dear {cursor},\n\nPlease find attached my report for {first}. I'm happy to talk it through if that would help.\n\nKind regards,\n\n{assessor}"));
            list.Add(new Starter("Appointment confirmed", "A", "Emails", "Dear {cursor},\n\nThank you for booking an appointment for {first}. I look forward to meeting you on [day and time] at [place or video link].\n\nKind regards,\n\n{assessor}"));
            list.Add(new Starter("Age at assessment", "G", "Report phrases", "{first} was {age} at the time of the assessment."));
            if (p == "ep")
            {
                list.Add(new Starter("Background opening", "B", "Report phrases", "{first} is {age} and is in {year} at {school}. {cursor}"));
                list.Add(new Starter("Standard score line", "R", "Report phrases", "On {cursor}, {first} achieved a standard score of [score] (percentile [rank]). Scores from 85 to 115 are within the range expected for {first}'s age."));
            }
            else if (p == "slt")
            {
                list.Add(new Starter("Language assessment", "L", "Report phrases", "{first}'s language was assessed using {cursor}. Standard scores have an average of 100, and scores from 85 to 115 are within the range expected for {first}'s age."));
                list.Add(new Starter("Speech sounds", "H", "Report phrases", "{first}'s speech sounds were checked using {cursor}. {first} said most sounds accurately in single words, and [sounds] were replaced by [sounds]."));
            }
            else if (p == "ot")
            {
                list.Add(new Starter("Motor assessment", "M", "Report phrases", "{first}'s motor skills were assessed using {cursor}. Scaled scores have an average of 10, and scores from 7 to 13 are within the range expected for {first}'s age."));
                list.Add(new Starter("Handwriting", "W", "Report phrases", "{first} wrote [number] words a minute when copying, which is [below/within] the range expected for {first}'s age. {cursor}"));
            }
            else
            {
                list.Add(new Starter("Session note", "O", "Report phrases", "Session with {first} on {date}. {cursor}"));
            }
            return list;
        }

        // Returns how many were added, and records which profession they were added for.
        public static int AddStarters(string p)
        {
            int changed = 0;
            foreach (var s in StartersFor(p))
            {
                bool exists = false;
                // Starters are matched by name regardless of case, so a renamed or removed one is
                // added again, while one that has been edited under the same name is left alone.
                foreach (var x in Snippets.All) if (string.Equals(x.Name, s.Name, StringComparison.OrdinalIgnoreCase)) exists = true;
                if (exists) continue;
                // Added with its suggested key, and only if that key isn't already someone else's,
                // otherwise it's added without one rather than taking or doubling it
                var sn = Snippets.Add(s.Name, s.Text, string.Empty, s.Group);
                // The key is given only when no other snippet already has it.
                if (Snippets.ByKey(s.Key) == null) { sn.Key = s.Key; Snippets.Save(); }
                changed++;
            }
            Settings.Set("StartersFor", p);
            return changed;
        }

        // Years and months, the way a report describes someone, not an exact day count
        public static string Age(DateTime dob, DateTime on)
        {
            // A birth date after the assessment date gives an empty string rather than a negative
            // age.
            if (dob > on) return string.Empty;
            int months = (on.Year - dob.Year) * 12 + on.Month - dob.Month;
            // A month only counts once its day has been reached. Born 20 March 2015, assessed 10
            // March 2023: 8 × 12 + 0 = 96 months, minus 1 gives 95, which is 7 years 11 months.
            if (on.Day < dob.Day) months--;
            int years = months / 12;
            int m = months % 12;
            string ys = years + (years == 1 ? " year" : " years");
            // Under two years the months are always shown, so 12 months reads "1 year 0 months"
            // and 5 months reads "0 months" only after the year part is dropped: "5 months". From
            // two years on, whole years show alone, so 24 months reads "2 years".
            return years < 2 || m > 0 ? (years > 0 ? ys + " " : string.Empty) + m + (m == 1 ? " month" : " months") : ys;
        }
    }
}
