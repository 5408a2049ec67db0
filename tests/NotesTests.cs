/*
 * Talks to the program's loopback HTTP bridge the way another app would, and checks notes, their
 * copies in case folders, reminder toasts and folder sync. Ask reads the bridge's port and token
 * from the file the program writes under local application data. It then sends one hand-built
 * HTTP/1.1 request and splits the reply into status code and body. The sync test runs two note
 * stores in one process by pointing XDG_DATA_HOME at another folder and reloading NoteStore.
 * Before each check it waits for the sync pass that NoteSync has under way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace TextSnap.Tests
{
    // Notes through the Snap bridge the program starts, their case copies, reminders and sync.
    public class NotesTests
    {
        /// <summary>
        /// The bridge's connection file holds the port and the token that requests carry.
        /// </summary>
        static Dictionary<string, object> Info()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valtatra", "snap-bridge.json");
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        }

        // A raw request over loopback, as another app sends it; the status and the body come back.
        static KeyValuePair<int, string> Ask(string method, string target, string body = null, string token = "key", string host = null)
        {
            // Ui.App is read first so that the app exists before its bridge file is read.
            Assert.NotNull(Ui.App);
            Dictionary<string, object> info = Info();
            int port = Convert.ToInt32(info["port"]);
            // The default "key" stands for the real token from the file. Null leaves the
            // X-Snap-Token header out, and any other string is sent as a wrong token.
            string key = token == "key" ? (string)info["token"] : token;
            using (TcpClient c = new TcpClient("127.0.0.1", port))
            using (NetworkStream s = c.GetStream())
            {
                byte[] data = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
                // The Host header is the loopback address and port unless a test passes another
                // host. The content headers go out only with a body, so an empty-string body still
                // sends Content-Length: 0.
                string head = method + " " + target + " HTTP/1.1\r\nHost: " + (host ?? "127.0.0.1:" + port) + "\r\n" +
                    (key != null ? "X-Snap-Token: " + key + "\r\n" : string.Empty) +
                    (body != null ? "Content-Type: application/json\r\nContent-Length: " + data.Length + "\r\n" : string.Empty) + "\r\n";
                byte[] h = Encoding.ASCII.GetBytes(head);
                s.Write(h, 0, h.Length); s.Write(data, 0, data.Length);
                // ReadToEnd returns once the bridge closes the connection, so the whole reply is
                // read as one string.
                string answer = new StreamReader(s, Encoding.UTF8).ReadToEnd();
                // The status line begins with "HTTP/1.1 ", which is nine characters, so characters
                // 9 to 11 are the code: "HTTP/1.1 404 Not Found" gives 404. The body is everything
                // after the first blank line.
                int code = int.Parse(answer.Substring(9, 3));
                return new KeyValuePair<int, string>(code, answer.Substring(answer.IndexOf("\r\n\r\n") + 4));
            }
        }

        static Dictionary<string, object> Json(string s) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s); }

        // The Settings switch for the copies of notes in case folders.
        static void CopiesInCaseFolders(bool on)
        {
            Ui.Do(() => SettingsWindow.ShowWindow("Case folders"));
            SettingsWindow w = Ui.Do(() => Ui.Open<SettingsWindow>());
            // The switch is found by its AccessibleName and set while the window is open; the
            // window is closed in the same step.
            Ui.Do(() => { Ui.All(w).OfType<Switch>().First(s => s.AccessibleName == "NotesToCase").Checked = on; w.Close(); });
        }

        [Fact]
        public void BridgeAddsAppendsFindsAndReadsNotesOverLoopback()
        {
            string root = Path.Combine(Path.GetTempPath(), "Notes " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "Mina Castell 12.03.2016"));
            Ui.Do(() => Cases.AddRoot(root));
            CaseInfo mina = Cases.All.First(c => c.Folder.StartsWith(root));
            CopiesInCaseFolders(true);

            Assert.Contains("\"app\":\"Valtatra Snap\"", Ask("GET", "/v1/hello").Value);
            // A note given a case gets that case's tag added as its last line.
            var added = Ask("POST", "/v1/note/add", "{\"markdown\":\"Phoned school about Mina\\n\\n[remind: 2026-01-05T09:00]\",\"case\":\"Mina Castell\"}");
            Assert.Equal(200, added.Key);
            long id = Convert.ToInt64(Json(added.Value)["id"]);
            NoteRec note = NoteStore.Find(id);
            Assert.EndsWith("#cases/mina-castell\n", note.Body);
            // An append names the id of the note to add to. The expected body shows the new text
            // goes after the existing text and before the reminder and tag lines, with a blank
            // line between blocks.
            Assert.Equal(200, Ask("POST", "/v1/note/add", "{\"markdown\":\"They will call back on Friday\",\"append\":" + id + "}").Key);
            Assert.Equal("Phoned school about Mina\n\nThey will call back on Friday\n\n[remind: 2026-01-05T09:00]\n\n#cases/mina-castell\n", NoteStore.Find(id).Body);

            // The case folder's notes subfolder holds exactly one Markdown copy, and that copy
            // already has the appended text.
            string copy = Directory.GetFiles(Path.Combine(mina.Folder, "TextSnap notes"), "*.md").Single();
            Assert.Contains("They will call back on Friday", File.ReadAllText(copy));
            Ui.Do(() => NoteStore.Put(id, "School call", NoteStore.Find(id).Body));   // renamed: the copy follows
            // After the rename, the single copy's file name ends with the new title.
            Assert.EndsWith(" - School call.md", Directory.GetFiles(Path.Combine(mina.Folder, "TextSnap notes"), "*.md").Single());

            // Search can be limited by kind: the note is found among notes, but the capture kind
            // returns an empty array.
            Assert.Contains("School call", Ask("GET", "/v1/search?q=call+back&kinds=note&limit=5").Value);
            Assert.Equal("[]", Ask("GET", "/v1/search?q=call+back&kinds=capture").Value);
            Assert.Contains("Friday", Ask("GET", "/v1/note?id=" + id).Value);
            Assert.Contains("\"name\":\"Mina Castell\"", Ask("GET", "/v1/cases").Value);
            // A capture added here is reached by its id through the item route, and appears among
            // the three most recent items.
            Ui.Do(() => HistoryStore.Add(new CaptureItem { When = DateTime.Now, Text = "Spelling 78" }));
            Assert.Contains("Spelling 78", Ask("GET", "/v1/item?id=" + HistoryStore.Items[0].Id).Value);
            Assert.Contains("Spelling 78", Ask("GET", "/v1/recent?limit=3").Value);

            Ui.Do(() => NoteStore.Delete(id));                                     // binned: the copy goes
            // Deleting the note removes its copy from the case folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(mina.Folder, "TextSnap notes"), "*.md"));

            // Switched off, a new note for Mina gets no copy.
            CopiesInCaseFolders(false);
            Assert.Equal(200, Ask("POST", "/v1/note/add", "{\"markdown\":\"Sent the report to school\",\"case\":\"Mina Castell\"}").Key);
            Assert.Empty(Directory.GetFiles(Path.Combine(mina.Folder, "TextSnap notes"), "*.md"));
        }

        [Fact]
        public void BridgeTurnsAwayWhatItShouldnt()
        {
            // Without the token header, or with a wrong token, the bridge answers 401.
            Assert.Equal(401, Ask("GET", "/v1/hello", token: null).Key);
            Assert.Equal(401, Ask("GET", "/v1/hello", token: "0123").Key);
            // A Host header naming another site gets 421, even with the right token.
            Assert.Equal(421, Ask("GET", "/v1/hello", host: "evil.example:80").Key);
            // OPTIONS gets 204 with no token at all.
            Assert.Equal(204, Ask("OPTIONS", "/v1/hello", token: null).Key);
            Assert.Equal(405, Ask("PUT", "/v1/hello").Key);
            // An unknown route and an unknown note id both get 404.
            Assert.Equal(404, Ask("GET", "/v1/nothing").Key);
            Assert.Equal(404, Ask("GET", "/v1/note?id=999999").Key);
            // The empty-string body still sends Content-Length: 0, and the bridge answers 413 to
            // it. It answers 400 to text that is not JSON, and 500 to a note whose markdown is
            // only spaces.
            Assert.Equal(413, Ask("POST", "/v1/note/add", string.Empty).Key);
            Assert.Equal(400, Ask("POST", "/v1/note/add", "{not json").Key);
            Assert.Equal(500, Ask("POST", "/v1/note/add", "{\"markdown\":\"  \"}").Key);
            // Plain drops the heading marks, the bold marks and the link target, and keeps the
            // link's words.
            Assert.Equal("Phoned school: Mina", SnapBridge.Plain("## Phoned **school**: [Mina](capture:4)"));
        }

        [Fact]
        public void DueReminderPopsItsNoteAndItsActionsWork()
        {
            // The note's reminder time is one minute in the past, written as yyyy-MM-ddTHH:mm, so
            // Check treats it as due and opens a toast titled from the note.
            NoteRec n = Ui.Do(() => NoteStore.Put(0, "Book the review", "Book the review\nwith the SENCo\n\n[remind: " + DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm") + "]\n\n#court\n"));
            Ui.Do(() => Reminders.Check());
            Toast t = Application.OpenForms.OfType<Toast>().Last(x => x.Title == "Reminder: Book the review");
            Assert.Equal("remind", t.Kind);
            Assert.Equal(new[] { "Open", "In an hour", "Done" }, Ui.Do(() => Ui.All(t).OfType<FlatButton>().Select(b => b.Text).ToArray()));
            // Snoozing rewrites the reminder line with a new time and keeps it ahead of the tag
            // line, which stays last.
            Ui.Do(() => Ui.All(t).OfType<FlatButton>().First(b => b.Text == "In an hour").PerformClick());
            Assert.Matches(@"\n\[remind: [^\]]+\]\n\n#court\n$", NoteStore.Find(n.Id).Body);      // the tag line stays last
            Assert.DoesNotContain(DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm"), NoteStore.Find(n.Id).Body);

            // Replaces the body with one whose reminder is two minutes in the past and which has
            // no tag line, so the next Check opens a fresh toast.
            Ui.Do(() => NoteStore.Put(n.Id, n.Title, "Book it\n\n[remind: " + DateTime.Now.AddMinutes(-2).ToString("yyyy-MM-ddTHH:mm") + "]\n"));
            Ui.Do(() => Reminders.Check());
            Toast again = Application.OpenForms.OfType<Toast>().Last(x => x.Title == "Reminder: Book the review");
            Ui.Do(() => Ui.All(again).OfType<FlatButton>().First(b => b.Text == "Done").PerformClick());
            // Done removes the reminder line altogether.
            Assert.DoesNotContain("[remind:", NoteStore.Find(n.Id).Body);
        }

        // Waits for the sync pass that is under way (or the one just asked for) to finish.
        static void Synced(DateTime after) { Assert.True(Ui.WaitFor(() => NoteSync.LastSync > after && !(bool)Ui.Field(typeof(NoteSync), "running"), 15000)); }

        // A step, the sync pass it starts, then a check, with the notes of the data folder given
        // (null: this computer's).
        static void SyncedAfter(string dataFolder, Action step, Action then = null)
        {
            // The current value, which may be null, is kept so it can be put back in finally.
            string mine = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try
            {
                // Pointing XDG_DATA_HOME at the other folder and reloading makes NoteStore hold
                // that folder's notes, the second computer's.
                if (dataFolder != null) { Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataFolder); Ui.Do(() => NoteStore.Load()); }
                // The time is taken before the step, so any pass the step starts finishes later
                // than it.
                DateTime t = DateTime.Now;
                step();
                Synced(t);
                if (then != null) then();
            }
            finally
            {
                // Restores the variable and reloads this computer's notes, even when a check
                // fails.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", mine);
                if (dataFolder != null) Ui.Do(() => NoteStore.Load());
            }
        }

        [Fact]
        public void TwoDataFoldersJoinedToOneSyncFolderSeeEachOthersNotes()
        {
            string sync = Path.Combine(Path.GetTempPath(), "Sync " + Guid.NewGuid().ToString("N"));
            string other = Path.Combine(Path.GetTempPath(), "Other " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sync);
            Ui.Do(() => NoteStore.Put(0, "From the first computer", "Seen at school on Monday\n"));
            // Join returns an empty string on success; the sync pass that follows it is what
            // SyncedAfter waits for.
            SyncedAfter(null, () => Assert.Equal(string.Empty, Ui.Do(() => NoteSync.Join(sync, "purple elephants dance"))));
            string[] files = Directory.GetFiles(Path.Combine(sync, "TextSnap sync"), "*.tsn");
            Assert.NotEmpty(files);
            // The sync files exist, but the note's text does not appear in them as written.
            Assert.DoesNotContain("Seen at school", string.Join("", files.Select(File.ReadAllText)));
            // The second computer: its own data folder, the same sync folder.
            SyncedAfter(other, () =>
            {
                Assert.Empty(NoteStore.All);
                // A wrong passphrase is turned away with a message. The right one joins, and the
                // pass brings the first computer's note across.
                Assert.StartsWith("That passphrase doesn't open", Ui.Do(() => NoteSync.Join(sync, "wrong passphrase here")));
                Assert.Equal(string.Empty, Ui.Do(() => NoteSync.Join(sync, "purple elephants dance")));
            }, () => Assert.Contains(NoteStore.All, n => n.Title == "From the first computer"));
            // A note made on the second computer is synced there, then reaches the first computer
            // after its own pass.
            SyncedAfter(other, () => Ui.Do(() => { NoteStore.Put(0, "From the second computer", "Mum called\n"); NoteSync.Run(); }));
            SyncedAfter(null, () => Ui.Do(() => NoteSync.Run()), () => Assert.Contains(NoteStore.All, n => n.Title == "From the second computer"));

            // Both edit the first note, the second computer last; each then holds both versions.
            Func<long> first = () => NoteStore.All.First(n => n.Title == "From the first computer").Id;
            // The first computer edits without syncing; the second computer edits later and syncs,
            // and then the first computer's pass brings in the Friday text.
            Ui.Do(() => NoteStore.Put(first(), "From the first computer", "# From the first computer\nSeen at school on Tuesday\n"));
            SyncedAfter(other, () => Ui.Do(() => { NoteStore.Put(first(), "From the first computer", "# From the first computer\nSeen at school on Friday\n"); NoteSync.Run(); }));
            SyncedAfter(null, () => Ui.Do(() => NoteSync.Run()), () => Assert.Contains(NoteStore.All, n => n.Body.Contains("school on Friday")));
            // After one more pass on the second computer, its notes hold both the Tuesday and the
            // Friday versions, so neither edit is lost.
            SyncedAfter(other, () => Ui.Do(() => NoteSync.Run()), () =>
            {
                Assert.Contains(NoteStore.All, n => n.Body.Contains("school on Tuesday"));
                Assert.Contains(NoteStore.All, n => n.Body.Contains("school on Friday"));
            });
            Ui.Do(() => NoteSync.Leave());
        }
    }
}
