/*
 * Runs a minimal HTTP/1.1 server on a loopback port that serves note, capture, pin and case data
 * as JSON. Start makes a new random token, binds the first free port in a small range, writes the
 * port and token to an info file, and starts a background accept loop. Each connection is handled
 * on the thread pool in order: parse the head, check Host, then the token, parse the query string
 * and any JSON body, and finally call Add for POST or Answer for GET on the UI thread. Stop closes
 * the listener and deletes the info file, which also ends the loop. The listener, token and Port
 * are shared static state.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Net;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;

namespace TextSnap
{
    // A small local bridge for Valtatra's own apps. It listens only on this computer and checks
    // every request against a key that is made fresh at each start and written to snap-bridge.json.
    public static class SnapBridge
    {
        /// <summary>
        /// Doubles as the running flag: Loop exits once this field is null or holds a different
        /// listener.
        /// </summary>
        static TcpListener listener;
        /// <summary>
        /// Empty until Start runs; Same rejects an empty expected value, so no request passes
        /// before a token exists.
        /// </summary>
        static string token = string.Empty;
        public static int Port;
        /// <summary>
        /// LastUse and LastApp change only for requests that passed the Host, token and body
        /// checks.
        /// </summary>
        public static DateTime LastUse = DateTime.MinValue;
        public static string LastApp = string.Empty;

        public static bool On
        {
            get { return Settings.Bool("SnapBridge", true); }
        }

        static string InfoPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "Valtatra", "snap-bridge.json");
            }
        }

        /// <summary>
        /// Start calls Stop first, so a restart removes the old info file and listener before the
        /// new token is written.
        /// </summary>
        public static void Start()
        {
            Stop();
            if (!On) return;
            try
            {
                // 32 random bytes become 64 lowercase hex characters.
                byte[] rand = new byte[32];
                using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(rand);
                token = BitConverter.ToString(rand).Replace("-", string.Empty).ToLowerInvariant();

                // Tries ports 47821 through 47840; a busy port throws in Start and is skipped, and
                // the first one that binds wins.
                for (int port = 47821; port < 47841 && listener == null; port++)
                {
                    try
                    {
                        TcpListener l = new TcpListener(IPAddress.Loopback, port);
                        l.Start();
                        listener = l;
                        Port = port;
                    }
                    catch { }
                }
                if (listener == null) { Native.Log("Snap bridge: no free port"); return; }

                Directory.CreateDirectory(Path.GetDirectoryName(InfoPath));
                // The JSON is built by hand; port and token are only digits and hex, so nothing
                // needs escaping. Clients read the port and token from this file, and the token
                // changes on every Start.
                File.WriteAllText(InfoPath, "{\"app\":\"Valtatra Snap\",\"version\":\"" + "2.8.12" +
                    "\",\"port\":" + Port + ",\"token\":\"" + token +
                    "\",\"base\":\"http://127.0.0.1:" + Port + "/v1/\"}");

                // Background thread, so it does not keep the process alive on exit.
                Thread t = new Thread(Loop);
                t.IsBackground = true; t.Name = "Snap bridge";
                t.Start();
            }
            catch (Exception ex) { Native.Log("Snap bridge: " + ex.Message); }
        }

        public static void Stop()
        {
            // Stopping makes a blocked AcceptTcpClient throw, which breaks the loop.
            try { if (listener != null) listener.Stop(); } catch { }
            listener = null;
            try { if (File.Exists(InfoPath)) File.Delete(InfoPath); } catch { }
        }

        static void Loop()
        {
            // Captures its own listener, so after a restart the old loop exits and the new loop
            // serves the new listener.
            TcpListener l = listener;
            while (l != null && l == listener)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch { break; }
                // Every accepted client is closed in finally, whether Handle returns, fails or
                // throws.
                ThreadPool.QueueUserWorkItem(delegate(object o)
                {
                    try { Handle(c); }
                    catch (Exception ex) { Native.Log("Snap bridge request: " + ex.Message); }
                    finally { try { c.Close(); } catch { } }
                });
            }
        }

        // HTTP stays deliberately modest: method, path, headers and, for POST, a small JSON body.
        static void Handle(TcpClient c)
        {
            // A client that stalls for 5 seconds makes Read or Write throw; the error is logged by
            // Loop.
            c.ReceiveTimeout = 5000; c.SendTimeout = 5000;
            NetworkStream s = c.GetStream();

            // Reads one byte at a time so it stops exactly at the end of the head and leaves the
            // POST body unread on the stream; the head is capped at 16384 bytes.
            MemoryStream head = new MemoryStream();
            int m = 0, b;
            byte[] one = new byte[1];
            while (head.Length < 16384 && (b = s.Read(one, 0, 1)) > 0)
            {
                head.WriteByte(one[0]);
                // Shifting by 8 drops the oldest byte off the int, so m always holds the last four
                // bytes read.
                m = (m << 8) | one[0];
                if (m == 218762506) break; // CRLFCRLF
            }
            string text = Encoding.ASCII.GetString(head.ToArray());
            string[] lines = text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0) return;
            // "GET /v1/hello?x=1 HTTP/1.1" gives method "GET" and target "/v1/hello?x=1".
            string[] first = lines[0].Split(' ');
            if (first.Length < 2) return;
            string method = first[0], target = first[1];

            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int k = lines[i].IndexOf(':');
                // Splits at the first colon; lines without one are ignored, and a repeated header
                // keeps its last value.
                if (k > 0) headers[lines[i].Substring(0, k).Trim()] = lines[i].Substring(k + 1).Trim();
            }

            string host = headers.ContainsKey("Host") ? headers["Host"] : string.Empty;
            if (host != "127.0.0.1:" + Port && host != "localhost:" + Port)
            {
                Send(s, 421, "{\"error\":\"wrong host\"}"); return;
            }

            // OPTIONS is answered before the token check, because browsers send CORS preflights
            // without custom headers.
            if (method == "OPTIONS") { Send(s, 204, string.Empty); return; }
            if (method != "GET" && method != "POST") { Send(s, 405, "{\"error\":\"only GET and POST\"}"); return; }

            string got = headers.ContainsKey("X-Snap-Token") ? headers["X-Snap-Token"] : string.Empty;
            // Wrong or missing tokens get 401; the message tells clients to read the info file
            // again, since Start replaces the token.
            if (!Same(got, token)) { Send(s, 401, "{\"error\":\"the key is missing or old; read snap-bridge.json again\"}"); return; }

            string path = target, q = string.Empty;
            int qm = target.IndexOf('?');
            if (qm >= 0) { path = target.Substring(0, qm); q = target.Substring(qm + 1); }
            Dictionary<string, string> qs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in q.Split('&'))
            {
                if (pair.Length == 0) continue;
                int e = pair.IndexOf('=');
                // Turns '+' into a space before unescaping, so "q=red+car%21" gives q = "red
                // car!". A pair without '=' gets an empty value, and a repeated name keeps its
                // last value.
                string name = Uri.UnescapeDataString((e < 0 ? pair : pair.Substring(0, e)).Replace('+', ' '));
                string value = e < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(e + 1).Replace('+', ' '));
                qs[name] = value;
            }

            Dictionary<string, object> posted = null;
            if (method == "POST")
            {
                int len = 0;
                if (headers.ContainsKey("Content-Length")) int.TryParse(headers["Content-Length"], out len);
                // A missing or unparsable Content-Length leaves len at 0, so POST needs a length
                // from 1 byte to 1 MiB or gets 413.
                if (len <= 0 || len > 1024 * 1024) { Send(s, 413, "{\"error\":\"the words are missing or too long\"}"); return; }
                byte[] body = new byte[len];
                int read = 0, g;
                while (read < len && (g = s.Read(body, read, len - read)) > 0) read += g;
                try
                {
                    JavaScriptSerializer parser = new JavaScriptSerializer();
                    parser.MaxJsonLength = int.MaxValue;
                    posted = parser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body, 0, read));
                }
                catch { Send(s, 400, "{\"error\":\"not JSON\"}"); return; }
                // A body of JSON null deserializes to null and is refused the same way.
                if (posted == null) { Send(s, 400, "{\"error\":\"not JSON\"}"); return; }
            }

            LastUse = DateTime.Now;
            // X-Snap-App is cut to 40 characters.
            LastApp = headers.ContainsKey("X-Snap-App") ? headers["X-Snap-App"].Substring(0, Math.Min(40, headers["X-Snap-App"].Length)) : "Another Valtatra app";
            object result = null;
            string err = null;
            try
            {
                // A parsed POST body goes to Add; GET goes to Answer with the query values.
                Func<object> go = delegate
                {
                    return posted != null ? Add(path, posted) : Answer(path, qs);
                };
                Control ui = App.Instance != null ? App.Instance.UiControl : null;
                // Runs on the UI control's thread when one exists and Invoke is required; with no
                // App instance or control, it runs on this pool thread.
                result = (ui != null && ui.InvokeRequired) ? ui.Invoke(go) : go();
            }
            catch (Exception ex) { err = ex.Message; }

            // A null result without an exception means the path or id was not found (404). An
            // exception gives 500, with its message as the error, written by the serializer so
            // the JSON stays valid.
            if (result == null) { Send(s, err == null ? 404 : 500, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "error", err ?? "not found" } })); return; }

            // The length limit is raised because the serializer's default limit would throw on
            // large notes.
            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = int.MaxValue;
            Send(s, 200, js.Serialize(result));
        }

        static bool Same(string a, string b)
        {
            // Refuses null, a length mismatch or an empty token. After that, every character is
            // XORed and ORed in, and the loop never stops early.
            if (a == null || b == null || a.Length != b.Length || b.Length == 0) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        static void Send(Stream s, int code, string body)
        {
            // Any code not listed, such as 500, gets the reason text "Error".
            string status = code == 200 ? "OK" : code == 204 ? "No Content" : code == 401 ? "Unauthorized" :
                            code == 404 ? "Not Found" : code == 405 ? "Method Not Allowed" :
                            code == 421 ? "Misdirected Request" : code == 400 ? "Bad Request" : code == 413 ? "Payload Too Large" : "Error";
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            // Each connection carries one request. The CORS headers let any origin call the
            // bridge, but the X-Snap-Token header is still required.
            string head = "HTTP/1.1 " + code + " " + status + "\r\n" +
                          "Content-Type: application/json; charset=utf-8\r\n" +
                          "Content-Length: " + bytes.Length + "\r\n" +
                          "Access-Control-Allow-Origin: *\r\n" +
                          "Access-Control-Allow-Headers: X-Snap-Token, X-Snap-App, Content-Type\r\n" +
                          "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                          "Access-Control-Max-Age: 600\r\n" +
                          "Cache-Control: no-store\r\n" +
                          "Connection: close\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(head);
            s.Write(hb, 0, hb.Length);
            // A 204 answer has an empty body, so only the head is written.
            if (bytes.Length > 0) s.Write(bytes, 0, bytes.Length);
            s.Flush();
        }

        // ------------------------------------------------------------------------ the API

        // POST /v1/note/add. Words arrive as markdown the helper already shaped; Snap saves
        // them as one note.
        static object Add(string path, Dictionary<string, object> d)
        {
            // Any other POST path returns null, which Handle answers with 404.
            if (path != "/v1/note/add") return null;
            // Missing keys become empty strings, and values are converted with the invariant
            // culture.
            string markdown = Convert.ToString(d.ContainsKey("markdown") ? d["markdown"] : string.Empty, CultureInfo.InvariantCulture) ?? string.Empty;
            // A thrown exception reaches Handle as a 500 with this message.
            if (markdown.Trim().Length == 0) throw new Exception("no words to add");
            string title = Convert.ToString(d.ContainsKey("title") ? d["title"] : string.Empty, CultureInfo.InvariantCulture) ?? string.Empty;
            string csn = Convert.ToString(d.ContainsKey("case") ? d["case"] : string.Empty, CultureInfo.InvariantCulture) ?? string.Empty;
            long appendTo = 0;
            // A missing or non-numeric append leaves appendTo at 0, which creates a new note. When
            // appending, title and case are ignored.
            if (d.ContainsKey("append") && d["append"] != null) long.TryParse(Convert.ToString(d["append"], CultureInfo.InvariantCulture), out appendTo);

            // Adding to an existing note: the new words go in above its trailing tag, reminder
            // and blank lines, which stay at the end.
            if (appendTo > 0)
            {
                NoteRec old = NoteStore.Find(appendTo);
                if (old == null) throw new Exception("that note is not there any more");
                // keep > 1 always keeps the first line. For "Intro\ntext\n#a #b\n[remind: later]",
                // keep stops at "text", and the new body is "Intro\ntext\n\n<markdown>\n\n#a
                // #b\n[remind: later]\n".
                string[] lines = (old.Body ?? string.Empty).TrimEnd().Split('\n');
                int keep = lines.Length;
                while (keep > 1 && (Regex.IsMatch(lines[keep - 1].Trim(), @"^(#[^\s#]+\s*)+$") || Regex.IsMatch(lines[keep - 1].Trim(), @"^\[remind: [^\]]+\]$") || lines[keep - 1].Trim().Length == 0)) keep--;
                string layoutPart = string.Join("\n", lines, 0, keep).TrimEnd();
                string keepWords = string.Join("\n", lines, keep, lines.Length - keep).Trim();
                NoteRec updated = NoteStore.Put(old.Id, old.Title, layoutPart + "\n\n" + markdown.Trim() + "\n" + (keepWords.Length > 0 ? "\n" + keepWords + "\n" : string.Empty));
                // Add calls this after every note it writes.
                WebUi.Push("notes");
                return NoteOut(updated, false);
            }

            // A case name becomes a trailing "#cases/" tag built with NoteStore.Slug, on new notes
            // only.
            string tag = csn.Trim().Length > 0 ? "#cases/" + NoteStore.Slug(csn) : string.Empty;
            // With no title, the first line is used: "# Visit notes" becomes "Visit notes", cut to
            // 60 characters.
            if (title.Trim().Length == 0) title = Cut(markdown.Trim().Split('\n')[0].TrimStart(new char[] { '#', ' ', '>' }), 60);
            NoteRec n = NoteStore.Put(0, title, markdown.Trim() + (tag.Length > 0 ? "\n\n" + tag : string.Empty) + "\n");
            WebUi.Push("notes");
            return NoteOut(n, false);
        }

        static object Answer(string path, Dictionary<string, string> qs)
        {
            if (path == "/v1/hello")
            {
                // Status counts taken from the note, capture and pin stores.
                return new Dictionary<string, object>
                {
                    { "app", "Valtatra Snap" }, { "version", "2.8.12" },
                    { "notes", NoteStore.State().Count }, { "captures", HistoryStore.Items.Count }, { "pins", Snippets.All.Count }
                };
            }

            if (path == "/v1/search" || path == "/v1/recent")
            {
                string q = Get(qs, "q"), kinds = Get(qs, "kinds"), csn = Get(qs, "case");
                // The limit defaults to 40, and Search clamps it.
                double limit = Num(Get(qs, "limit"), 40);
                return Search(q, kinds, csn, limit);
            }

            if (path == "/v1/note")
            {
                // A missing or bad id becomes 0; deleted notes give null and therefore 404.
                long id = (long)Num(Get(qs, "id"), 0);
                foreach (NoteRec n in NoteStore.All)
                    if (n.Id == id && !n.Deleted) return NoteOut(n, true);
                return null;
            }

            if (path == "/v1/item")
            {
                long id = (long)Num(Get(qs, "id"), 0);
                // Captures are matched by id alone, with no deleted check.
                foreach (CaptureItem it in HistoryStore.Items)
                    if (it.Id == id) return ItemOut(it, true);
                return null;
            }

            if (path == "/v1/cases")
            {
                List<object> list = new List<object>();
                foreach (CaseInfo c in Cases.All)
                    list.Add(new Dictionary<string, object> { { "name", c.Name }, { "ref", c.Ref ?? string.Empty }, { "school", c.Group ?? string.Empty } });
                return list;
            }
            return null;
        }

        static string Get(Dictionary<string, string> qs, string k)
        {
            string v;
            return qs.TryGetValue(k, out v) ? v : string.Empty;
        }

        static double Num(string s, double fallback)
        {
            double v;
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        static List<object> Search(string q, string kinds, string caseName, double limitD)
        {
            // Clamps to 1..200, so limit=500 gives 200 and limit=0 gives 1.
            int limit = Math.Max(1, Math.Min(200, (int)limitD));
            // Every word must appear as a case-insensitive substring; an empty q matches
            // everything.
            string[] words = (q ?? string.Empty).ToLowerInvariant().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            bool all = string.IsNullOrEmpty(kinds);
            // Commas wrap both sides so whole names match: kinds "note,pin" becomes ",note,pin,",
            // which contains ",pin," but not ",notes,".
            Func<string, bool> wants = delegate(string k) { return all || ("," + kinds + ",").Contains("," + k + ","); };
            string want = (caseName ?? string.Empty).Trim().ToLowerInvariant();

            List<KeyValuePair<DateTime, object>> hits = new List<KeyValuePair<DateTime, object>>();
            Func<string, bool> match = delegate(string hay)
            {
                hay = (hay ?? string.Empty).ToLowerInvariant();
                foreach (string w in words) if (hay.IndexOf(w, StringComparison.Ordinal) < 0) return false;
                return true;
            };

            if (wants("note"))
                foreach (NoteRec n in NoteStore.All)
                {
                    if (n.Deleted) continue;
                    // A note passes the case filter if its body contains the name either as given
                    // or with spaces turned into hyphens, so "year 5" also matches "year-5".
                    if (want.Length > 0 && n.Body.ToLowerInvariant().IndexOf(want.Replace(' ', '-'), StringComparison.Ordinal) < 0
                        && n.Body.ToLowerInvariant().IndexOf(want, StringComparison.Ordinal) < 0) continue;
                    if (match(n.Title + "\n" + n.Body)) hits.Add(new KeyValuePair<DateTime, object>(n.Updated, NoteOut(n, false)));
                }

            if (wants("capture"))
                foreach (CaptureItem it in HistoryStore.Items)
                {
                    // Picture, clip image, pages and video captures and captures without text are
                    // never searched.
                    if (it.Kind == "picture" || it.Kind == "clipimage" || it.Kind == "pages" || it.Kind == "video" || string.IsNullOrEmpty(it.Text)) continue;
                    CaseInfo c = string.IsNullOrEmpty(it.CaseKey) ? null : Cases.Find(it.CaseKey);
                    if (want.Length > 0)
                    {
                        // With a case filter, a capture must be linked to a case whose name
                        // contains the filter text.
                        if (c == null || c.Name.ToLowerInvariant().IndexOf(want, StringComparison.Ordinal) < 0) continue;
                    }
                    if (match(it.Text + "\n" + it.Source)) hits.Add(new KeyValuePair<DateTime, object>(it.When, ItemOut(it, false)));
                }

            // Pins are left out whenever a case filter is set. Their date is MinValue plus one
            // day, so they sort after every dated hit.
            if (wants("pin") && want.Length == 0)
                foreach (Snippet n in Snippets.All)
                    if (match(n.Name + "\n" + n.Text))
                        hits.Add(new KeyValuePair<DateTime, object>(DateTime.MinValue.AddDays(1), new Dictionary<string, object>
                        { { "kind", "pin" }, { "id", n.Id }, { "title", n.Name }, { "text", n.Text.Replace("**", string.Empty) }, { "key", n.Key ?? string.Empty }, { "when", string.Empty } }));

            // Sorts newest first, then keeps at most limit hits.
            hits.Sort(delegate(KeyValuePair<DateTime, object> a, KeyValuePair<DateTime, object> b) { return b.Key.CompareTo(a.Key); });
            List<object> outl = new List<object>();
            for (int i = 0; i < hits.Count && i < limit; i++) outl.Add(hits[i].Value);
            return outl;
        }

        static Dictionary<string, object> NoteOut(NoteRec n, bool full)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            // The time is written without an offset.
            o["kind"] = "note"; o["id"] = n.Id; o["title"] = n.Title; o["when"] = n.Updated.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            string plain = Plain(n.Body);
            o["text"] = full ? plain : Cut(plain, 600);
            if (full) o["markdown"] = n.Body;
            List<string> tags = new List<string>();
            // Collects lowercase, de-duplicated tags that follow the start of the body or
            // whitespace; "#cases/year-5" gives "cases/year-5".
            foreach (Match mt in Regex.Matches(n.Body, @"(?:^|\s)#([A-Za-z0-9][\w\-/]*)")) if (!tags.Contains(mt.Groups[1].Value.ToLowerInvariant())) tags.Add(mt.Groups[1].Value.ToLowerInvariant());
            o["tags"] = tags;
            return o;
        }

        static Dictionary<string, object> ItemOut(CaptureItem it, bool full)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            CaseInfo c = string.IsNullOrEmpty(it.CaseKey) ? null : Cases.Find(it.CaseKey);
            o["kind"] = "capture"; o["id"] = it.Id; o["type"] = it.KindLabel; o["source"] = it.Source ?? string.Empty;
            o["when"] = it.When.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            o["case"] = c != null ? c.Name : string.Empty;
            o["title"] = Cut((it.Text ?? string.Empty).Split('\n')[0], 90);
            o["text"] = full ? it.Text : Cut(it.Text, 600);
            // Raw HTML is returned only in full mode, for table captures whose Extra starts with
            // "<".
            if (full && it.Kind == "table" && !string.IsNullOrEmpty(it.Extra) && it.Extra.TrimStart().StartsWith("<")) o["html"] = it.Extra;
            return o;
        }

        static string Cut(string s, int n)
        {
            s = s ?? string.Empty;
            // With n = 5, "hello world" becomes "hello…".
            return s.Length <= n ? s : s.Substring(0, n).TrimEnd() + "…";
        }

        /// <summary>
        /// Strips markdown line by line into readable text; search results and note output use it
        /// for "text".
        /// </summary>
        public static string Plain(string md)
        {
            StringBuilder sb = new StringBuilder();
            string[] lines = (md ?? string.Empty).Replace("\r", string.Empty).Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string x = lines[i];
                // Only the first line loses heading hashes of any count; later lines lose one to
                // three hashes, and only when a space follows.
                if (i == 0) x = Regex.Replace(x, @"^#+\s*", string.Empty);
                // Image lines are dropped entirely.
                if (x.StartsWith("![")) continue;
                // Reminder lines are metadata: they belong on the note but must not be read as note text.
                if (Regex.IsMatch(x, @"^\[remind: [^\]]*\]\s*$")) continue;
                if (Regex.IsMatch(x.Trim(), @"^(#[\w\-/]+\s*)+$")) continue; // a tag-only line
                x = Regex.Replace(x, @"^#{1,3}\s+", string.Empty);
                x = Regex.Replace(x, @"^>\s?", string.Empty);
                // Checkboxes are handled before plain bullets, so "- [x] done" becomes "• done"
                // and not "• [x] done".
                x = Regex.Replace(x, @"^(\s*)- \[[ xX]\]\s", "$1• ");
                x = Regex.Replace(x, @"^(\s*)[-*+]\s", "$1• ");
                x = Regex.Replace(x, @"\*\*([^*]+)\*\*", "$1");
                // A single-asterisk span counts only after the line start or a non-word character,
                // so "a*b*" is left as it is.
                x = Regex.Replace(x, @"(^|[^*\w])\*([^*\s][^*]*)\*", "$1$2");
                x = Regex.Replace(x, @"==([^=]+)==", "$1");
                x = Regex.Replace(x, @"~~([^~]+)~~", "$1");
                x = Regex.Replace(x, @"`([^`]+)`", "$1");
                x = Regex.Replace(x, @"\[\[([^\]]+)\]\]", "$1");
                // Links to capture:N or http(s) targets keep only their text.
                x = Regex.Replace(x, @"\[([^\]]+)\]\((capture:\d+|https?:[^)]+)\)", "$1");
                sb.Append(x).Append('\n');
            }
            // Dropped lines can leave runs of newlines; three or more collapse to one blank line.
            return Regex.Replace(sb.ToString(), @"\n{3,}", "\n\n").Trim();
        }
    }
}
