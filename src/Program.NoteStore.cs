using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace TextSnap
{
    /// <summary>
    /// Notes the user keeps for themselves. One line per note in a tab separated
    /// file: id, title, body, created, updated, pinned, guid, deleted, synced-at. Title and body are base64
    /// so newlines and tabs in the text can't break the format. Kept in the app's data folder.
    /// </summary>
    public static class NoteStore
    {
        /// <summary>
        /// In-memory list of every note, deleted ones included, in file order; Save writes it back
        /// in that order.
        /// </summary>
        public static List<NoteRec> All = new List<NoteRec>();
        /// <summary>
        /// Next id to hand out. Load raises it past the highest id it reads, so new notes never
        /// reuse an id.
        /// </summary>
        static long next = 1;

        static string FilePath { get { return Path.Combine(Native.DataDir, "notes.dat"); } }

        static string ToBase64(string s) { return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s ?? string.Empty)); }
        /// <summary>
        /// A column that isn't valid base64 reads as empty text rather than failing the whole load.
        /// </summary>
        static string FromBase64(string s) { try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s)); } catch { return string.Empty; } }

        public static void Load()
        {
            All.Clear();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in Vault.ReadLines(FilePath))
                {
                    // Split on tab without trimming spaces, because base64 never contains tabs and
                    // the other columns are plain numbers or flags.
                    string[] f = line.TrimEnd('\r').Split('\t');
                    // Older notes had 6 columns; sync added guid, deleted and synced-at.
                    if (f.Length < 6) continue;
                    NoteRec n = new NoteRec();
                    long.TryParse(f[0], out n.Id); n.Title = FromBase64(f[1]); n.Body = FromBase64(f[2]);
                    long ticks;
                    // Zero or unreadable ticks leave the default date rather than a year-one
                    // timestamp taken from the file.
                    if (long.TryParse(f[3], out ticks) && ticks > 0) n.Created = new DateTime(ticks);
                    if (long.TryParse(f[4], out ticks) && ticks > 0) n.Updated = new DateTime(ticks);
                    n.Pinned = f[5] == "1";
                    if (f.Length >= 9)
                    {
                        // An empty guid column leaves whatever NoteRec gives by default.
                        if (f[6].Length > 0) n.Guid = f[6];
                        n.Deleted = f[7] == "1";
                        long.TryParse(f[8], out n.SyncedAt);
                    }
                    // A missing or non-positive id takes the next free one; the line below then
                    // moves next past it.
                    if (n.Id <= 0) n.Id = next;
                    if (n.Id >= next) next = n.Id + 1;
                    // A note in the Bin for more than 30 days since its last change loses its
                    // words on load but keeps its record, so the deletion can still be synced.
                    if (n.Deleted && n.Body.Length > 0 && (DateTime.Now - n.Updated).TotalDays > 30) { n.Title = string.Empty; n.Body = string.Empty; }
                    All.Add(n);
                }
            }
            catch (Exception ex)
            {
                Native.Log("Notes load: " + ex.Message);
                Vault.SetAside(FilePath);   // so the next save doesn't write over the notes it holds
            }
        }

        public static void Save()
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (NoteRec n in All)
                    sb.Append(n.Id).Append('\t').Append(ToBase64(n.Title)).Append('\t').Append(ToBase64(n.Body)).Append('\t')
                      .Append(n.Created.Ticks).Append('\t').Append(n.Updated.Ticks).Append('\t')
                      .Append(n.Pinned ? "1" : "0").Append('\t')
                      .Append(n.Guid).Append('\t').Append(n.Deleted ? "1" : "0").Append('\t').Append(n.SyncedAt).Append('\n');
                // Every note is written on each save, deleted ones too, so sync state and Bin
                // entries survive a restart.
                Vault.WriteText(FilePath, sb.ToString());
            }
            catch (Exception ex) { Native.Log("Notes save: " + ex.Message); }
            // The UI refresh and the sync nudge run even if writing failed, so the screen shows
            // the in-memory notes.
            WebUi.Push("notes");
            NoteSync.Soon();
        }

        /// <summary>
        /// Deleted notes are invisible here, so Put with the id of a binned note creates a new note
        /// instead of editing it.
        /// </summary>
        public static NoteRec Find(long id) { foreach (NoteRec n in All) if (n.Id == id && !n.Deleted) return n; return null; }
        /// <summary>
        /// Matches deleted notes too, because sync must find a binned note to apply or send its
        /// deletion.
        /// </summary>
        public static NoteRec ByGuid(string g) { foreach (NoteRec n in All) if (n.Guid == g) return n; return null; }
        /// <summary>
        /// Adds a blank note with a fresh id and no save; the caller fills it and saves.
        /// </summary>
        public static NoteRec AddFromSync() { NoteRec n = new NoteRec(); n.Id = next++; All.Add(n); return n; }

        /// <summary>Create or replace a note. Returns the saved note.</summary>
        public static NoteRec Put(long id, string title, string body)
        {
            // Zero, a negative id, or an id that isn't found all create a new note.
            NoteRec n = id > 0 ? Find(id) : null;
            if (n == null) { n = new NoteRec(); n.Id = next++; n.Created = DateTime.Now; All.Add(n); }
            n.Title = (title ?? string.Empty).Trim();
            n.Body = body ?? string.Empty;
            n.Updated = DateTime.Now;
            Save();
            ToCaseFolders(n);
            return n;
        }

        /// <summary>Move a note to the Bin. Sync keeps the deletion so other computers follow it.</summary>
        public static void Delete(long id)
        {
            NoteRec n = Find(id);
            if (n == null) return;
            n.Deleted = true;
            n.Updated = DateTime.Now;
            Save();
            // Passing null as the keep list deletes every case copy of this note.
            RemoveCaseCopies(n.Id, null);
        }

        static NoteRec AnyById(long id) { foreach (NoteRec n in All) if (n.Id == id) return n; return null; }
        public static void Restore(long id)
        {
            NoteRec n = AnyById(id);
            // A purged note has an empty body and can't come back from the Bin.
            if (n == null || !n.Deleted || n.Body.Length == 0) return;
            n.Deleted = false;
            n.Updated = DateTime.Now;
            Save();
            ToCaseFolders(n);
        }
        public static void Purge(long id)
        {
            NoteRec n = AnyById(id);
            if (n == null || !n.Deleted) return;
            // Keep the record so the deletion still reaches other computers, but drop the words.
            n.Title = string.Empty;
            n.Body = string.Empty;
            n.Updated = DateTime.Now;
            Save();
        }
        public static List<object> BinState()
        {
            List<object> list = new List<object>();
            foreach (NoteRec n in All)
            {
                // Purged notes, those with no body, are hidden from the Bin though their records
                // remain.
                if (!n.Deleted || n.Body.Length == 0) continue;
                var d = new Dictionary<string, object>();
                d["id"] = n.Id; d["title"] = n.Title; d["body"] = n.Body;
                d["deleted"] = n.Updated.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                // Days left before the 30-day clean-up in Load; for example a note binned 12.5
                // days ago shows 18, and it never goes below 0.
                d["left"] = Math.Max(0, 30 - (int)(DateTime.Now - n.Updated).TotalDays);
                list.Add(d);
            }
            return list;
        }

        /// <summary>A file and folder name made from the note's title, so case copies look tidy.</summary>
        public static string Slug(string s)
        {
            // Runs of anything but letters and digits become one dash, with outer dashes dropped:
            // "Smith v. Jones" gives "smith-v-jones".
            return Regex.Replace((s ?? string.Empty).ToLowerInvariant(), @"[^\p{L}\p{Nd}]+", "-").Trim('-');
        }

        /// <summary>Which of your cases this note mentions with #cases/name.</summary>
        static List<CaseInfo> CasesOf(NoteRec n)
        {
            var list = new List<CaseInfo>();
            if (n.Deleted) return list;
            // The tag must start the body or follow whitespace, so "a#cases/x" is not a tag. The
            // name is compared to the case's slug, so "#cases/Smith-v-Jones" matches a case named
            // "Smith v. Jones".
            foreach (Match m in Regex.Matches(n.Body ?? string.Empty, @"(?:^|\s)#cases/([\p{L}\p{Nd}_-]+)", RegexOptions.IgnoreCase))
            {
                string name = m.Groups[1].Value.ToLowerInvariant();
                foreach (CaseInfo c in Cases.All)
                    if (Slug(c.Name) == name && !list.Contains(c)) list.Add(c);
            }
            return list;
        }

        // Copies are named "TextSnap note {id} - {title}.md" so a note's own copies can be found later.
        static string FilePrefix(long id) { return "TextSnap note " + id + " - "; }

        /// <summary>
        /// With a keep list, only copies not in it are removed; this clears old file names after a
        /// title change.
        /// </summary>
        static void RemoveCaseCopies(long id, List<string> keep)
        {
            try
            {
                foreach (CaseInfo c in Cases.All)
                {
                    string dir = Path.Combine(c.Folder, "TextSnap notes");
                    if (!Directory.Exists(dir)) continue;
                    // The prefix ends in " - ", so note 1's pattern doesn't also match copies of
                    // note 12.
                    foreach (string f in Directory.GetFiles(dir, FilePrefix(id) + "*.md"))
                        if (keep == null || !keep.Contains(f)) File.Delete(f);
                }
            }
            catch (Exception ex) { Native.Log("Notes, case copies: " + ex.Message); }
        }

        /// <summary>
        /// Keep a markdown copy of the note in every case folder it tags, under
        /// "TextSnap notes". It is a plain .md file the user can open in anything.
        /// </summary>
        public static void ToCaseFolders(NoteRec n)
        {
            // When the setting is off, no copies are written and old ones are left in place.
            if (!Settings.Bool("NotesToCase", false)) return;
            List<string> made = new List<string>();
            try
            {
                // Characters Windows forbids in file names become spaces, and the name is cut to
                // 60 characters.
                string name = Regex.Replace(n.Title.Length > 0 ? n.Title : "Untitled", @"[\\/:*?""<>|]+", " ").Trim();
                if (name.Length > 60) name = name.Substring(0, 60).Trim();
                foreach (CaseInfo c in CasesOf(n))
                {
                    // Case folders that are missing are skipped, and none are created.
                    if (!Directory.Exists(c.Folder)) continue;
                    string dir = Path.Combine(c.Folder, "TextSnap notes");
                    Directory.CreateDirectory(dir);
                    string file = Path.Combine(dir, FilePrefix(n.Id) + name + ".md");
                    // The capture: links only work inside TextSnap, so the copy carries the words
                    // but not the links, and pictures get copied next to it.
                    string text = Expand(n.Body);
                    foreach (string pic in NotePics.In(n.Body))
                    {
                        byte[] b = NotePics.Read(pic);
                        if (b == null) continue;
                        string pd = Path.Combine(dir, "pictures"); Directory.CreateDirectory(pd);
                        string pf = Path.Combine(pd, pic);
                        // An existing picture file is not overwritten, so one picture shared by
                        // notes is written once.
                        if (!File.Exists(pf)) File.WriteAllBytes(pf, b);
                        text = text.Replace("(notepic:" + pic + ")", "(pictures/" + pic + ")");
                    }
                    // Line endings are normalised to CRLF and the file is written as UTF-8 with no
                    // byte-order mark.
                    File.WriteAllText(file, "# " + (n.Title.Length > 0 ? n.Title : "Untitled") + "\r\n\r\n" + text.Replace("\r\n", "\n").Replace("\n", "\r\n"), new System.Text.UTF8Encoding(false));
                    made.Add(file);
                }
            }
            // After a failed write nothing is tidied, since the folders not reached hold copies
            // that were not recorded as kept.
            catch (Exception ex) { Native.Log("Notes, case copy: " + ex.Message); return; }
            // Tidy up copies of this note that are no longer needed (renamed, removed, or retagged).
            RemoveCaseCopies(n.Id, made);
        }

        static string Expand(string body)
        {
            // [label](capture:5) becomes just the label in the copy - links don't work outside TextSnap.
            return Regex.Replace(body ?? string.Empty, @"\[([^\]]*)\]\(capture:\d+\)", "$1");
        }

        /// <summary>
        /// The list of live notes sent to the UI. Binned notes come from BinState instead.
        /// </summary>
        public static List<object> State()
        {
            List<object> list = new List<object>();
            foreach (NoteRec n in All)
            {
                if (n.Deleted) continue;
                var d = new Dictionary<string, object>();
                d["id"] = n.Id; d["title"] = n.Title; d["body"] = n.Body; d["pinned"] = n.Pinned;
                d["created"] = n.Created.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                d["updated"] = n.Updated.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                list.Add(d);
            }
            return list;
        }
    }
}
