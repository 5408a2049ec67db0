/*
 * Searches the files under every case folder for all words of a query on a background thread, and
 * reports up to twelve result messages. Find snapshots the case list, walks each folder through
 * Walk and asks Get for an Entry per file. Get extracts text only from .docx files (through
 * DocxText and ZipEntry) and .txt files. The cache, guarded by gate, and the searchId counter are
 * shared by all searches, and a newer Find makes older walks stop without reporting. Allowed
 * separately tests whether a path lies under some case folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TextSnap
{
    public static class FileSearch
    {
        /// <summary>
        /// Files with any other extension are skipped before Get. Only .docx and .txt give body
        /// text, so the rest can match by file name alone.
        /// </summary>
        static readonly string[] kinds = { ".docx", ".pdf", ".doc", ".txt", ".rtf", ".xlsx", ".pptx", ".png", ".jpg",
                                           ".jpeg", ".mp4", ".odt" };

        /// <summary>
        /// Each Find increments this, and a walk whose captured number no longer equals it stops
        /// without calling done.
        /// </summary>
        static int searchId;

        // Only a path inside one of the cases' own folders is allowed.
        public static bool Allowed(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string full;
            // A path that GetFullPath rejects counts as not allowed instead of throwing.
            try { full = Path.GetFullPath(path); } catch { return false; }
            foreach (CaseInfo c in Cases.All)
            {
                if (string.IsNullOrEmpty(c.Folder)) continue;
                // The separator is appended so that a sibling with a longer name fails: with
                // folder C:\Cases\A, C:\Cases\AB\x.txt fails and C:\Cases\A\x.txt passes. The
                // folder path itself fails too.
                if (full.StartsWith(c.Folder.TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // The extractor cache: by path, with when the file was last written and
        // the words in it.
        static readonly Dictionary<string, Entry> cache = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The lock is held only around dictionary access and never during extraction.
        /// </summary>
        static readonly object gate = new object();

        /// <summary>
        /// Stamp is the file's UTC last-write time, Where is the subfolder below the case folder,
        /// and Text stays empty for any type Get does not extract.
        /// </summary>
        class Entry { public string Path, Name, Ext, Case, Where, Text; public DateTime Stamp; }

        public static void Find(string q, Action<List<object>> done)
        {
            // A new keystroke abandons the last walk: the panel only wants the
            // newest query's answer, and a slow card must not overwrite it.
            int me = Interlocked.Increment(ref searchId);
            // The list is copied on the caller's thread, so the walk iterates a fixed list.
            var cases = new List<CaseInfo>(Cases.All);
            var t = new Thread(delegate ()
            {
                var hits = new List<object>();
                try
                {
                    // The query is lowercased and split on spaces only, so a query of nothing but
                    // spaces reports an empty list at once.
                    string[] words = q.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0) { done(hits); return; }
                    int seen = 0;
                    foreach (CaseInfo c in cases)
                    {
                        // Returning here skips the final done, so a superseded search reports
                        // nothing.
                        if (me != searchId) return;
                        if (string.IsNullOrEmpty(c.Folder) || !Directory.Exists(c.Folder)) continue;
                        foreach (string path in Walk(c.Folder, 4))
                        {
                            // At most 4000 files are examined per search, counted across all
                            // cases. A newer search breaks this loop, and the outer check then
                            // ends the thread.
                            if (++seen > 4000 || me != searchId) break;
                            string ext = Path.GetExtension(path).ToLowerInvariant();
                            if (Array.IndexOf(kinds, ext) < 0) continue;
                            Entry e = Get(path, c, ext);
                            if (e == null) continue;
                            // Every word must occur as a substring, in any order, in either the
                            // name or the text.
                            string hay = (e.Name + " " + e.Text).ToLowerInvariant();
                            bool all = true;
                            foreach (string w in words)
                                if (hay.IndexOf(w, StringComparison.Ordinal) < 0) { all = false; break; }
                            if (!all) continue;
                            // A few words either side of the first one it matched,
                            // so the card says why it is there.
                            string snip = string.Empty;
                            if (!string.IsNullOrEmpty(e.Text))
                            {
                                // The snippet follows only the first word and starts up to 50
                                // characters before it. A match at index 200 gives 140 characters
                                // from index 150, and a match at 30 starts at 0. A word found only
                                // in the name leaves the snippet empty.
                                int i = e.Text.ToLowerInvariant().IndexOf(words[0], StringComparison.Ordinal);
                                if (i >= 0)
                                {
                                    int a = Math.Max(0, i - 50);
                                    snip = e.Text.Substring(a, Math.Min(140, e.Text.Length - a)).Trim();
                                }
                            }
                            hits.Add(HomeWindow.Msg("f",
                                "path", e.Path, "name", e.Name, "ext", ext.TrimStart('.').ToUpperInvariant(),
                                "case", e.Case, "where", e.Where, "snip", snip));
                            if (hits.Count >= 12) break;
                        }
                        if (hits.Count >= 12) break;
                    }
                }
                catch (Exception ex) { Native.Log("File search: " + ex.Message); }
                // This is also reached after a caught exception, so a current search still reports
                // the hits it found.
                if (me == searchId) done(hits);
            });
            t.IsBackground = true;
            t.Start();
        }

        // Depth-limited, and never into a dot folder or a `TextSnap` folder.
        static IEnumerable<string> Walk(string root, int depth)
        {
            string[] here = new string[0], subs = new string[0];
            try { here = Directory.GetFiles(root); } catch { }
            foreach (string f in here) yield return f;
            // Depth counts folder levels below root, and Find passes 4. A folder's files come
            // before its subfolders.
            if (depth <= 0) yield break;
            try { subs = Directory.GetDirectories(root); } catch { }
            foreach (string d in subs)
            {
                string n = Path.GetFileName(d);
                if (n.StartsWith(".") || n.Equals("TextSnap", StringComparison.OrdinalIgnoreCase)) continue;
                // The iterator is lazy, so once Find stops iterating no further folders are
                // listed.
                foreach (string f in Walk(d, depth - 1)) yield return f;
            }
        }

        static Entry Get(string path, CaseInfo c, string ext)
        {
            DateTime stamp;
            try { stamp = File.GetLastWriteTimeUtc(path); } catch { return null; }
            // A cached entry is reused only while the write time is unchanged, and any edit forces
            // a fresh extraction.
            lock (gate) { Entry e; if (cache.TryGetValue(path, out e) && e.Stamp == stamp) return e; }
            var entry = new Entry { Path = path, Name = Path.GetFileName(path), Ext = ext, Case = c.Name, Stamp = stamp, Text = string.Empty };
            // Which subfolder the file sits in, shown so two files of the same
            // name read as two files.
            string dir = Path.GetDirectoryName(path);
            // With case folder C:\Cases\A, a file in C:\Cases\A\Letters\2 gets Letters\2, and a
            // file directly in the folder gets an empty string.
            entry.Where = dir.Length > c.Folder.Length ? dir.Substring(c.Folder.Length).TrimStart('\\') : string.Empty;
            try
            {
                var fi = new FileInfo(path);
                // The size caps are 25 MiB for .docx and 2 MiB for .txt. Larger or unreadable
                // files keep empty Text but are still cached.
                if (ext == ".docx" && fi.Length < 26214400L) entry.Text = DocxText(path);
                else if (ext == ".txt" && fi.Length < 2097152L) entry.Text = File.ReadAllText(path);
            }
            catch (Exception ex) { Native.Log("Read " + entry.Name + ": " + ex.Message); }
            if (entry.Text.Length > 200000) entry.Text = entry.Text.Substring(0, 200000);
            lock (gate) { cache[path] = entry; }
            return entry;
        }

        // A .docx's `word/document.xml` is deflated; find it in the zip's own
        // directory and take the words out of it.
        public static string DocxText(string path)
        {
            byte[] raw = File.ReadAllBytes(path);
            byte[] xml = ZipEntry(raw, "word/document.xml");
            if (xml == null) return string.Empty;
            string s = Encoding.UTF8.GetString(xml);
            // Entities are decoded only after the tags are stripped, so an encoded angle bracket
            // in the text is never taken for a tag.
            s = Regex.Replace(s, @"</w:p>", "\n");
            s = Regex.Replace(s, @"<w:tab/>", " ");
            s = Regex.Replace(s, @"<[^>]+>", string.Empty);
            s = WebUtility.HtmlDecode(s);
            return Regex.Replace(s, @"[ \t]+", " ");
        }

        // The central directory, found by walking back to the end-of-central-
        // directory record. Only Stored and Deflate are read.
        static byte[] ZipEntry(byte[] z, string name)
        {
            int eocd = -1;
            // The scan runs backwards from the last offset where the 22-byte end record fits,
            // allowing for up to 65535 bytes of archive comment. A file shorter than 22 bytes
            // gives null.
            for (int i = z.Length - 22; i >= Math.Max(0, z.Length - 65557); i--)
                if (z[i] == 0x50 && z[i + 1] == 0x4b && z[i + 2] == 0x05 && z[i + 3] == 0x06) { eocd = i; break; }
            if (eocd < 0) return null;
            int count = BitConverter.ToUInt16(z, eocd + 10);
            int p = (int)BitConverter.ToUInt32(z, eocd + 16);
            // The loop stops when the next 46-byte central header would not fit in the array.
            for (int n = 0; n < count && p + 46 <= z.Length; n++)
            {
                if (BitConverter.ToUInt32(z, p) != 0x02014b50u) return null;
                int method = BitConverter.ToUInt16(z, p + 10);
                int csize = (int)BitConverter.ToUInt32(z, p + 20);
                int nlen = BitConverter.ToUInt16(z, p + 28), xlen = BitConverter.ToUInt16(z, p + 30), clen = BitConverter.ToUInt16(z, p + 32);
                int off = (int)BitConverter.ToUInt32(z, p + 42);
                string entry = Encoding.UTF8.GetString(z, p + 46, nlen);
                // Names are compared exactly and case-sensitively.
                if (entry == name)
                {
                    // Data starts after the 30-byte local header and that header's own name and
                    // extra lengths, which can differ from the central ones.
                    int start = off + 30 + BitConverter.ToUInt16(z, off + 26) + BitConverter.ToUInt16(z, off + 28);
                    // Method 0 is stored and is copied as is. Method 8 is raw deflate. Any other
                    // method gives null.
                    if (method == 0) { var raw = new byte[csize]; Buffer.BlockCopy(z, start, raw, 0, csize); return raw; }
                    if (method != 8) return null;
                    using (var ms = new MemoryStream(z, start, csize))
                    using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
                    using (var outMs = new MemoryStream())
                    {
                        ds.CopyTo(outMs);
                        return outMs.ToArray();
                    }
                }
                p += 46 + nlen + xlen + clen;
            }
            return null;
        }
    }
}
