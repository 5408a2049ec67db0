/*
 * Keeps notes in step between computers through a shared folder, where each note, each machine's
 * check-in and each picture is a separate file, encrypted and tagged with a 64-byte key stretched
 * from a passphrase. Join derives that key, or checks it against sync.json, and stores it. Start
 * then runs a one-minute timer and a five-second quiet timer, which NoteStore.Save restarts
 * through Soon. Run reads and decrypts the folder on a pool thread, then hands the records to
 * Merge on the UI thread. Merge applies newer remote notes, writes out local changes and swaps
 * pictures. A note's SyncedAt holds the update time last agreed with the folder, and comparing it
 * with both sides' update times decides who changed what.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TextSnap
{
    /// <summary>
    /// Keeps notes in step across computers through a shared folder (OneDrive, Google Drive, Dropbox, a
    /// network share). Nothing is sent anywhere: each note is encrypted with a key derived from a
    /// passphrase on each machine, so the cloud only ever holds unreadable files.
    ///
    /// Layout inside <Folder>\TextSnap sync:
    ///   sync.json        the folder's name and a check that the passphrase is right
    ///   {guid}.tsn       one note, encrypted
    ///   {machine}.tsd    which machines have synced, and when
    ///
    /// Merging is by whole note and last change wins. Two people editing the same note at the same
    /// moment produce a second copy rather than one quietly overwriting the other.
    /// </summary>
    public static class NoteSync
    {
        public static string Folder { get { return Settings.Str("NotesSyncFolder", string.Empty); } }
        /// <summary>
        /// Sync counts as on only when a folder is set and a usable 64-byte key can be had, so
        /// clearing either setting turns off Start, Soon and Run together.
        /// </summary>
        public static bool On { get { return Folder.Length > 0 && Key() != null; } }
        public static string Status = string.Empty;
        public static string LastError = string.Empty;
        public static DateTime LastSync = DateTime.MinValue;
        public static List<object> Devices = new List<object>();

        /// <summary>
        /// Cached key, filled by Join or lazily by Key(), and cleared by Leave; the first 32 bytes
        /// are for AES and the last 32 for HMAC.
        /// </summary>
        static byte[] key;
        /// <summary>
        /// Every encrypted file starts with these four bytes, so Unlock can reject other files
        /// before doing any hashing.
        /// </summary>
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("TSN1");
        /// <summary>
        /// PBKDF2 iteration count used for every derivation; Join also writes it into sync.json.
        /// </summary>
        const int Rounds = 210000;
        static System.Windows.Forms.Timer every;
        static System.Windows.Forms.Timer soon;
        /// <summary>
        /// Set when a pass starts and cleared only in the UI callback, so timer ticks that land
        /// during a pass return at once instead of overlapping it.
        /// </summary>
        static bool running;

        static string Dir { get { return Path.Combine(Folder, "TextSnap sync"); } }

        static string MachineId
        {
            get
            {
                // Made once and kept in settings, so this machine always writes the same {id}.tsd
                // file across passes and restarts.
                string m = Settings.Str("SyncMachineId", string.Empty);
                if (m.Length == 0) { m = Guid.NewGuid().ToString("N"); Settings.Set("SyncMachineId", m); }
                return m;
            }
        }

        static byte[] Key()
        {
            // Returns the cached key when there is one; otherwise it unlocks the stored one once
            // and caches the result.
            if (key != null) return key;
            try
            {
                string saved = Settings.Str("NotesSyncKey", string.Empty);
                if (saved.Length == 0) return null;
                key = Vault.Unlock(Convert.FromBase64String(saved));
                // Anything other than 64 bytes can't be split into the two 32-byte halves that
                // Lock and Unlock need, so it counts as no key.
                if (key != null && key.Length != 64) key = null;
            }
            catch { key = null; }
            return key;
        }

        static byte[] Derive(string pass, byte[] salt)
        {
            // Same passphrase and salt give the same 64 bytes on every machine, which is how
            // computers that share only sync.json end up with one key.
            using (Rfc2898DeriveBytes d = new Rfc2898DeriveBytes(pass, salt, Rounds, HashAlgorithmName.SHA256))
                return d.GetBytes(64);
        }

        // The 64-byte key is split: the first half encrypts with AES, the second half signs with HMAC.
        static byte[] Lock(byte[] plain, byte[] k)
        {
            // Layout built below: magic (4) + IV (16) + AES-CBC ciphertext + HMAC-SHA256 tag (32)
            // over everything before it. For the 14-byte check phrase, PKCS7 pads the ciphertext
            // to 16 bytes, so the file is 4+16+16+32 = 68 bytes.
            byte[] ek = new byte[32], mk = new byte[32];
            Array.Copy(k, 0, ek, 0, 32); Array.Copy(k, 32, mk, 0, 32);
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                // A fresh random IV for each call means the same note locked twice gives different
                // bytes.
                aes.Key = ek; aes.GenerateIV(); aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                byte[] body;
                using (ICryptoTransform t = aes.CreateEncryptor()) body = t.TransformFinalBlock(plain, 0, plain.Length);
                MemoryStream ms = new MemoryStream();
                ms.Write(Magic, 0, 4); ms.Write(aes.IV, 0, 16); ms.Write(body, 0, body.Length);
                // The tag is computed over the header and ciphertext only, then appended, so
                // Unlock can hash everything except the last 32 bytes.
                byte[] head = ms.ToArray(), tag;
                using (HMACSHA256 h = new HMACSHA256(mk)) tag = h.ComputeHash(head);
                ms.Write(tag, 0, 32);
                return ms.ToArray();
            }
        }

        static byte[] Unlock(byte[] data, byte[] k)
        {
            // 68 bytes is the smallest valid file: header, one cipher block and a tag.
            if (data == null || data.Length < 4 + 16 + 16 + 32) return null;
            for (int i = 0; i < 4; i++) if (data[i] != Magic[i]) return null;
            byte[] ek = new byte[32], mk = new byte[32];
            Array.Copy(k, 0, ek, 0, 32); Array.Copy(k, 32, mk, 0, 32);
            // Check the tag before decrypting, so a damaged or foreign file is never fed to AES.
            byte[] tag;
            using (HMACSHA256 h = new HMACSHA256(mk)) tag = h.ComputeHash(data, 0, data.Length - 32);
            int diff = 0;
            // All 32 bytes are compared by OR-ing their differences, so the loop runs to the end
            // whatever bytes differ.
            for (int i = 0; i < 32; i++) diff |= tag[i] ^ data[data.Length - 32 + i];
            if (diff != 0) return null; // wrong passphrase, or a file that isn't ours
            byte[] iv = new byte[16]; Array.Copy(data, 4, iv, 0, 16);
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                // The ciphertext starts after the 20-byte header and ends before the 32-byte tag;
                // that is why the offset is 20 and the length is data.Length - 52.
                aes.Key = ek; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform t = aes.CreateDecryptor())
                    return t.TransformFinalBlock(data, 20, data.Length - 52);
            }
        }

        static JavaScriptSerializer Json()
        {
            // The larger limit lets notes with long bodies deserialize, where the serializer's
            // smaller default limit would make them fail.
            return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        }

        // ---- joining and leaving -----------------------------------------------------------------

        /// <summary>
        /// First machine in: create sync.json. Later machines: check the passphrase against it.
        /// The returned error, if any, goes straight on screen.
        /// </summary>
        public static string Join(string folder, string pass)
        {
            // Returns an empty string on success; any other text is a message for the user.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return "That folder isn't there.";
            if ((pass ?? string.Empty).Length < 8) return "Use a passphrase of at least 8 characters. A short sentence is easiest to remember.";
            string dir = Path.Combine(folder, "TextSnap sync");
            string ctl = Path.Combine(dir, "sync.json");
            try
            {
                Directory.CreateDirectory(dir);
                byte[] salt, k;
                // An existing sync.json means another machine joined first, so its salt is reused
                // and the passphrase is accepted only if it opens the stored check phrase.
                if (File.Exists(ctl))
                {
                    var info = Json().Deserialize<Dictionary<string, object>>(File.ReadAllText(ctl));
                    salt = Convert.FromBase64String((string)info["salt"]);
                    k = Derive(pass, salt);
                    byte[] check = Unlock(Convert.FromBase64String((string)info["check"]), k);
                    if (check == null || Encoding.UTF8.GetString(check) != "TextSnap notes")
                        return "That passphrase doesn't open the notes in this folder. Use the one you chose on your other computer.";
                }
                else
                {
                    // First machine in: a random 16-byte salt is made here and published in
                    // sync.json for the other machines to derive the same key.
                    salt = new byte[16]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
                    k = Derive(pass, salt);
                    var info = new Dictionary<string, object>();
                    info["what"] = "TextSnap notes, locked. Each .tsn file is one note, readable only with the passphrase.";
                    info["version"] = 1;
                    info["rounds"] = Rounds;
                    info["salt"] = Convert.ToBase64String(salt);
                    info["check"] = Convert.ToBase64String(Lock(Encoding.UTF8.GetBytes("TextSnap notes"), k));
                    File.WriteAllText(ctl, Json().Serialize(info));
                }
                key = k;
                // The key is saved through Vault.Lock, and Key() reverses that on later starts, so
                // the passphrase itself is never stored.
                Settings.Set("NotesSyncKey", Convert.ToBase64String(Vault.Lock(k)));
                Settings.Set("NotesSyncFolder", folder);
                // Send everything; the other machine keeps whatever is newer when it gets there.
                foreach (NoteRec n in NoteStore.All) n.SyncedAt = 0;
                // Start already runs a pass, so the Run that follows finds running set and returns
                // at once.
                Start();
                Run();
                return string.Empty;
            }
            catch (Exception ex) { Native.Log("Sync join: " + ex.Message); return "TextSnap couldn't use that folder: " + ex.Message; }
        }

        public static void Leave()
        {
            // Clearing folder and key makes On false, which also turns Soon and Run into no-ops;
            // the timers are kept for a later Start.
            Settings.Set("NotesSyncFolder", string.Empty);
            Settings.Set("NotesSyncKey", string.Empty);
            key = null; Status = string.Empty; LastError = string.Empty;
            if (every != null) every.Stop();
            WebUi.Push("meta");
        }

        public static void Start()
        {
            if (!On) return;
            // Both timers are made once and reused. WinForms timers tick on the UI thread, which
            // Run relies on when it reads NoteStore.All.
            if (every == null) { every = new System.Windows.Forms.Timer { Interval = 60000 }; every.Tick += delegate { Run(); }; }
            every.Start();
            // The quiet timer is one-shot: it stops itself before running, so it fires only when
            // restarted.
            if (soon == null) { soon = new System.Windows.Forms.Timer { Interval = 5000 }; soon.Tick += delegate { soon.Stop(); Run(); }; }
            Run();
        }

        /// <summary>A note just changed: push it after a few quiet seconds, not on every keystroke.</summary>
        public static void Soon()
        {
            if (!On || soon == null) return;
            // Restarting pushes the pass back, so typing that saves every second runs a single
            // sync five seconds after the last save.
            soon.Stop(); soon.Start();
        }

        // ---- the round trip ----------------------------------------------------------------------

        public static void Run()
        {
            // Folder and key are read once here and captured, so the worker and the merge use the
            // same values even if Leave runs meanwhile.
            if (running || !On) return;
            string dir = Dir; byte[] k = Key();
            if (!Directory.Exists(Folder))
            {
                LastError = "The sync folder isn't there. Is OneDrive, Google Drive or Dropbox running?";
                WebUi.Push("meta");
                return;
            }
            running = true;
            // Read and decrypt the folder on a worker thread; the notes themselves are only touched on the UI thread.
            List<NoteRec> mine = new List<NoteRec>(NoteStore.All);
            // Only file reading and decryption happen on the pool thread. Results go back through
            // OnUi, where Merge changes the notes.
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<Dictionary<string, object>> theirs = new List<Dictionary<string, object>>();
                string err = string.Empty; int sent = 0;
                Dictionary<string, object> devices = new Dictionary<string, object>();
                try
                {
                    Directory.CreateDirectory(dir);
                    JavaScriptSerializer js = Json();
                    foreach (string path in Directory.GetFiles(dir, "*.tsn"))
                    {
                        byte[] plain = null;
                        // A file that fails to read or decrypt, such as one half-synced or locked
                        // with another key, is skipped instead of stopping the pass.
                        try { plain = Unlock(File.ReadAllBytes(path), k); } catch { }
                        if (plain == null) continue;
                        Dictionary<string, object> r = js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(plain));
                        theirs.Add(r);
                    }
                    foreach (string path in Directory.GetFiles(dir, "*.tsd"))
                    {
                        try
                        {
                            byte[] plain = Unlock(File.ReadAllBytes(path), k);
                            // Check-ins are keyed by file name, which is the writing machine's id,
                            // so each machine appears once.
                            if (plain != null) devices[Path.GetFileNameWithoutExtension(path)] = js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(plain));
                        }
                        catch { }
                    }
                }
                catch (Exception ex) { err = ex.Message; }
                // An error on the worker is carried over as text and rethrown here, so both
                // failure paths set LastError the same way.
                OnUi(delegate
                {
                    try
                    {
                        if (err.Length > 0) throw new Exception(err);
                        sent = Merge(theirs, dir, k);
                        // Say we were here.
                        var mark = new Dictionary<string, object>();
                        mark["name"] = Environment.MachineName;
                        mark["at"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                        mark["notes"] = NoteStore.State().Count;
                        // This machine's check-in is written on every successful pass, with the
                        // time and its count of notes not in the bin.
                        WriteFile(Path.Combine(dir, MachineId + ".tsd"), Json().Serialize(mark), k);
                        devices[MachineId] = mark;
                        List<object> list = new List<object>();
                        foreach (var pair in devices)
                        {
                            Dictionary<string, object> dv = pair.Value as Dictionary<string, object>;
                            if (dv == null) continue;
                            Dictionary<string, object> copy = new Dictionary<string, object>(dv);
                            // Marks this machine's entry so the screen can tell it apart from the
                            // others.
                            copy["me"] = pair.Key == MachineId;
                            list.Add(copy);
                        }
                        Devices = list;
                        LastSync = DateTime.Now;
                        LastError = string.Empty;
                    }
                    catch (Exception ex) { LastError = "Sync didn't finish: " + ex.Message; Native.Log("Sync: " + ex.Message); }
                    // Cleared after the catch, so a failed pass still lets the next timer tick
                    // run.
                    running = false;
                    WebUi.Push("meta");
                });
            });
        }

        static void OnUi(Action a)
        {
            Control c = App.Instance == null ? null : App.Instance.UiControl;
            // With no UI handle the action runs right away on the calling thread instead of being
            // queued.
            if (c != null && c.IsHandleCreated) c.BeginInvoke(a); else a();
        }

        static void WriteFile(string path, string json, byte[] k)
        {
            // The whole encrypted file is written under .tmp and then moved into place, so the
            // final name never holds a partly written file.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, Lock(Encoding.UTF8.GetBytes(json), k));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Times go out as tick strings, and Ticks() parses them back through ToString, so either a
        /// string or a number in the JSON reads correctly.
        /// </summary>
        static Dictionary<string, object> Rec(NoteRec n)
        {
            return new Dictionary<string, object>
            {
                { "guid", n.Guid }, { "title", n.Title }, { "body", n.Body }, { "pinned", n.Pinned },
                { "deleted", n.Deleted }, { "created", n.Created.Ticks.ToString() },
                { "updated", n.Updated.Ticks.ToString() }, { "by", Environment.MachineName }
            };
        }

        static long Ticks(Dictionary<string, object> r, string k)
        {
            object v; long n;
            // A missing, null or unreadable value gives 0, which Take treats as keeping the local
            // time.
            return r.TryGetValue(k, out v) && v != null && long.TryParse(v.ToString(), out n) ? n : 0;
        }

        static string Str(Dictionary<string, object> r, string k) { object v; return r.TryGetValue(k, out v) && v != null ? v.ToString() : string.Empty; }
        /// <summary>
        /// Only a real JSON true counts; a missing key, a string or a number reads as false.
        /// </summary>
        static bool Bool(Dictionary<string, object> r, string k) { object v; return r.TryGetValue(k, out v) && v is bool && (bool)v; }

        // Returns how many of our own notes were written out, so the caller knows whether to say so.
        static int Merge(List<Dictionary<string, object>> theirs, string dir, byte[] k)
        {
            bool changed = false;
            int sent = 0;

            // Folder records indexed by guid for the outgoing pass; if two records share a guid,
            // the later one wins.
            Dictionary<string, Dictionary<string, object>> byGuid = new Dictionary<string, Dictionary<string, object>>();
            foreach (Dictionary<string, object> r in theirs) { string g = Str(r, "guid"); if (g.Length > 0) byGuid[g] = r; }

            // Theirs: take it if it is new or if they changed it since we last had a say in it.
            foreach (Dictionary<string, object> r in theirs)
            {
                string guid = Str(r, "guid");
                long uw = Ticks(r, "updated");
                NoteRec mine = NoteStore.ByGuid(guid);
                if (mine == null)
                {
                    // A remote note that is already deleted and unknown here is not brought back.
                    if (Bool(r, "deleted")) continue;
                    mine = NoteStore.AddFromSync(); mine.Guid = guid; Take(mine, r); mine.SyncedAt = uw; changed = true;
                    continue;
                }
                // Equal update times mean both sides hold the same version, so only the sync mark
                // moves.
                if (uw == mine.Updated.Ticks) { mine.SyncedAt = uw; continue; }
                // Example: SyncedAt 100, local Updated 120, remote 150: both changed since the
                // last sync. With local Updated 100, only theirs changed and it is taken as is.
                bool myChange = mine.Updated.Ticks > mine.SyncedAt;
                bool theirChange = uw > mine.SyncedAt;
                if (theirChange && !myChange)
                {
                    Take(mine, r); mine.SyncedAt = uw; changed = true;
                }
                else if (theirChange && myChange && !mine.Deleted && !Bool(r, "deleted") && Str(r, "body") != mine.Body)
                {
                    // Both sides changed the same note: keep both rather than losing either.
                    NoteRec copy = NoteStore.AddFromSync(); Take(copy, r);
                    // The conflict copy gets a new guid and SyncedAt 0, so the outgoing pass sends
                    // it as a new note.
                    copy.Guid = Guid.NewGuid().ToString("N");
                    copy.Title = (copy.Title.Length > 0 ? copy.Title : "Untitled") + " (from " + Str(r, "by") + ")";
                    // The copy's first line is replaced with a heading that carries the new title.
                    string[] ls = copy.Body.Split('\n'); ls[0] = "# " + copy.Title; copy.Body = string.Join("\n", ls);
                    copy.Updated = DateTime.Now; copy.SyncedAt = 0;
                    // Ours is marked newer than theirs, so it goes out too and the other side takes
                    // it, even when their edit carries the later time.
                    mine.Updated = new DateTime(Math.Max(copy.Updated.Ticks, uw + 1)); mine.SyncedAt = uw; changed = true;
                }
                else if (theirChange && myChange && Bool(r, "deleted") && !mine.Deleted)
                {
                    // They deleted it; we edited it since. Keep it here.
                    mine.SyncedAt = uw;
                }
                else if (theirChange && myChange)
                {
                    // Covers the remaining both-changed cases, such as the same body on both sides
                    // or a note deleted here; the later update time wins.
                    if (uw > mine.Updated.Ticks) Take(mine, r);
                    mine.SyncedAt = uw; changed = true;
                }
            }

            // Ours: write out anything that isn't what the folder already holds.
            foreach (NoteRec n in NoteStore.All)
            {
                // A note the folder already holds at the same update time is left alone.
                Dictionary<string, object> r; bool there = byGuid.TryGetValue(n.Guid, out r);
                if (there && Ticks(r, "updated") == n.Updated.Ticks) continue;
                // A note deleted here that the folder never had has nothing to tell other
                // machines.
                if (!there && n.Deleted) continue;
                if (n.Updated.Ticks > n.SyncedAt || !there)
                {
                    // Written when changed since the last sync, or when the folder lacks it;
                    // SyncedAt then matches Updated, so the next pass skips it.
                    WriteFile(Path.Combine(dir, n.Guid + ".tsn"), Json().Serialize(Rec(n)), k);
                    n.SyncedAt = n.Updated.Ticks; sent++; changed = true;
                }
            }

            // Pictures travel too, so a note keeps its screenshots on the other computer.
            // A picture already in the folder is not sent again.
            foreach (NoteRec n in NoteStore.All)
            {
                if (n.Deleted) continue;
                foreach (string pic in NotePics.In(n.Body))
                {
                    try
                    {
                        // Pictures are stored under their own file name with a .tsp extension, so
                        // each machine finds the same file.
                        string sp = Path.Combine(dir, Path.GetFileNameWithoutExtension(pic) + ".tsp");
                        string lp = NotePics.PathOf(pic);
                        // Upload when only this machine has the picture, download when only the
                        // folder has it; when both or neither have it, nothing happens.
                        bool here = lp != null && File.Exists(lp), inFolder = File.Exists(sp);
                        if (here && !inFolder)
                        {
                            byte[] pb = NotePics.Read(pic);
                            if (pb != null) { string tmp = sp + ".tmp"; File.WriteAllBytes(tmp, Lock(pb, k)); File.Move(tmp, sp); }
                        }
                        else if (!here && inFolder && lp != null)
                        {
                            byte[] pb = Unlock(File.ReadAllBytes(sp), k);
                            // A downloaded picture counts as a change, so SaveQuiet runs and case
                            // copies pick it up.
                            if (pb != null) { Vault.WriteBytes(lp, pb); changed = true; }
                        }
                    }
                    catch (Exception ex) { Native.Log("Sync picture: " + ex.Message); }
                }
            }

            // Saved only when something changed, so a quiet pass writes nothing locally.
            if (changed) SaveQuiet();
            return sent;
        }

        static void Take(NoteRec n, Dictionary<string, object> r)
        {
            n.Title = Str(r, "title"); n.Body = Str(r, "body"); n.Pinned = Bool(r, "pinned"); n.Deleted = Bool(r, "deleted");
            long c = Ticks(r, "created"), u = Ticks(r, "updated");
            // A zero time from the record leaves the local Created or Updated unchanged.
            if (c > 0) n.Created = new DateTime(c); if (u > 0) n.Updated = new DateTime(u);
        }

        // Saving writes the file and would start another sync pass, so this saves without the chain.
        static void SaveQuiet()
        {
            // NoteStore.Save calls Soon, which starts the quiet timer. If the timer was idle
            // before, it is stopped again so the merge's own save doesn't start another pass; a
            // pending user edit keeps its timer.
            bool was = soon != null && soon.Enabled;
            NoteStore.Save();
            if (soon != null && !was) soon.Stop();
            // Case copies use the note's own title, so pictures pasted this round need re-copying too.
            foreach (NoteRec n in NoteStore.All) if (!n.Deleted) NoteStore.ToCaseFolders(n);
        }

        public static Dictionary<string, object> State()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["on"] = On;
            d["folder"] = Folder;
            d["error"] = LastError;
            // Empty until the first pass finishes.
            d["last"] = LastSync == DateTime.MinValue ? string.Empty : LastSync.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            d["devices"] = Devices;
            d["me"] = Environment.MachineName;
            // Common shared folders, found automatically, so joining is no more work than this.
            List<object> places = new List<object>();
            Action<string, string> add = delegate(string name, string path)
            {
                // Skips places that don't exist, and any path already listed, so one folder named
                // by several variables shows once.
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
                foreach (object x in places)
                    if (((Dictionary<string, object>)x)["path"].ToString() == path) return;
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["name"] = name; p["path"] = path; places.Add(p);
            };
            add("OneDrive (work or school)", Environment.GetEnvironmentVariable("OneDriveCommercial"));
            add("OneDrive", Environment.GetEnvironmentVariable("OneDriveConsumer"));
            add("OneDrive", Environment.GetEnvironmentVariable("OneDrive"));
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            add("Dropbox", Path.Combine(profile, "Dropbox"));
            foreach (DriveInfo dr in DriveInfo.GetDrives())
            {
                // Every ready drive is checked for a My Drive folder at its root; a drive that
                // throws is skipped.
                try { if (dr.IsReady) add("Google Drive", Path.Combine(dr.RootDirectory.FullName, "My Drive")); }
                catch { }
            }
            add("Google Drive", Path.Combine(profile, "Google Drive"));
            d["places"] = places;
            return d;
        }
    }
}
