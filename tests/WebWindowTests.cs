/*
 * These tests drive the home window's message handler the way its web page does. Post builds a
 * message with HomeWindow.Msg, runs HomeWindow.Handle on the UI thread and gathers every reply the
 * handler sends back. Wait polls that list for replies that arrive after Handle has returned, and
 * Through answers a modal file dialogue and then waits for its reply. The tests share real state:
 * notes, settings, snippets, case roots and the data folder. Several of them put back what they
 * change so that later runs start clean.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TextSnap.Tests
{
    // The web window's page posts messages; HomeWindow.Handle answers them. These are the
    // messages the page's notes, search and sync views post.
    public class WebWindowTests
    {
        /// <summary>
        /// The list is returned as soon as Handle returns, so replies sent later still land in it.
        /// The lock stops a reader from scanning the list while the callback is adding to it.
        /// </summary>
        internal static List<Dictionary<string, object>> Post(string type, params object[] pairs)
        {
            List<Dictionary<string, object>> got = new List<Dictionary<string, object>>();
            Dictionary<string, object> m = HomeWindow.Msg(type, pairs);
            Ui.Do(() => HomeWindow.Handle(m, d => { lock (got) got.Add(d); }));
            return got;
        }

        /// <summary>
        /// This polls until a reply of the given type shows up or the 40000 limit passes. It
        /// returns the first match, and it fails with "no " plus the type if none comes.
        /// </summary>
        internal static Dictionary<string, object> Wait(List<Dictionary<string, object>> got, string type)
        {
            Dictionary<string, object> d = null;
            Assert.True(Ui.WaitFor(() => { lock (got) d = got.FirstOrDefault(x => (string)x["type"] == type); return d != null; }, 40000), "no " + type);
            return d;
        }

        [Fact]
        public void NotesViewEditsRemindsBinsAndRestores()
        {
            // The first reply to "ready" is the page's meta data.
            Assert.Equal("meta", (string)Post("ready")[0]["type"]);
            // An id of 0 saves a new note, and the reply carries the id it was given.
            long id = Convert.ToInt64(Post("note.save", "id", 0, "title", "Visit", "body", "Saw Mina in class\n\n#court\n")[0]["id"]);
            Assert.Equal("Saw Mina in class\n\n#court\n", NoteStore.Find(id).Body);
            Post("note.remind", "id", id, "when", "2027-01-04T09:30");
            // The reminder tag goes in before the trailing hashtag line, with blank lines on both
            // sides of it.
            Assert.Equal("Saw Mina in class\n\n[remind: 2027-01-04T09:30]\n\n#court\n", NoteStore.Find(id).Body);
            // An empty "when" takes the tag out again.
            Post("note.remind", "id", id, "when", "");
            Assert.DoesNotContain("[remind:", NoteStore.Find(id).Body);
            // Deleting a note moves it to the bin, so Find no longer sees it but BinState still
            // lists its id.
            Post("note.delete", "id", id);
            Assert.Null(NoteStore.Find(id));
            Assert.Contains(NoteStore.BinState(), o => Convert.ToInt64(((Dictionary<string, object>)o)["id"]) == id);
            Post("note.restore", "id", id);
            Assert.NotNull(NoteStore.Find(id));
            // A purge acts on binned notes, so the restored note is deleted again first.
            Post("note.delete", "id", id);
            Post("note.purge", "id", id);
            Assert.DoesNotContain(NoteStore.BinState(), o => Convert.ToInt64(((Dictionary<string, object>)o)["id"]) == id);
            // A message type the handler doesn't know gets an "error" reply.
            Assert.Equal("error", (string)Post("nonsense")[0]["type"]);
        }

        [Fact]
        public void PictureInANoteIsKeptAndSentBack()
        {
            string data;
            // A 3000 by 1000 bitmap is sent as a PNG data URL, the form a paste from the page
            // arrives in.
            using (Bitmap b = new Bitmap(3000, 1000))
            using (MemoryStream ms = new MemoryStream()) { b.Save(ms, ImageFormat.Png); data = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray()); }
            Dictionary<string, object> pic = Post("pic.paste", "data", data)[0];
            string name = (string)pic["name"];
            // Stored names are 32 lower-case hex characters followed by .png.
            Assert.Matches("^[a-f0-9]{32}\\.png$", name);
            Assert.Equal("![](notepic:" + name + ")", pic["markdown"]);
            // Scaling to a width of 2400 means a factor of 2400/3000 = 0.8, so the height goes
            // from 1000 to 800 and the shape is kept.
            using (Bitmap kept = new Bitmap(new MemoryStream(NotePics.Read(name)))) Assert.Equal(new Size(2400, 800), kept.Size);   // made no larger than 2400
            Assert.StartsWith("data:image/png;base64,", (string)Post("pic.get", "name", name)[0]["data"]);
            // A name that climbs out of the picture folder gets no reply at all.
            Assert.Empty(Post("pic.get", "name", "../notes.dat"));
            // Text that isn't a data URL gets an "error" reply.
            Assert.Equal("error", (string)Post("pic.paste", "data", "not a picture")[0]["type"]);
        }

        [Fact]
        public void SearchViewFindsCaseFilesAndOpensOnlyThose()
        {
            // A unique temp root keeps this run from clashing with other runs.
            string root = Path.Combine(Path.GetTempPath(), "Search " + Guid.NewGuid().ToString("N"));
            string mina = Path.Combine(root, "Mina Castell 12.03.2016");
            Directory.CreateDirectory(mina);
            File.WriteAllText(Path.Combine(mina, "school visit.txt"), "Mina's phonics are secure at phase 5.");
            Ui.Do(() => Cases.AddRoot(root));
            // Search results arrive after Handle has returned, which is why Wait is used here.
            Dictionary<string, object> files = Wait(Post("files", "q", "phonics phase"), "files");
            Dictionary<string, object> hit = (Dictionary<string, object>)((System.Collections.IList)files["hits"])[0];
            Assert.Equal(Path.Combine(mina, "school visit.txt"), hit["path"]);
            Assert.Contains("phonics", (string)hit["snip"]);
            Assert.True(FileSearch.Allowed(Path.Combine(mina, "school visit.txt")));
            // A sibling folder whose name only starts with the case folder's path is refused, so
            // the check must end at a separator.
            Assert.False(FileSearch.Allowed(mina + "-other" + Path.DirectorySeparatorChar + "x.txt"));
            // A path that climbs out of the root with ".." is refused.
            Assert.False(FileSearch.Allowed(Path.Combine(mina, "..", "..", "elsewhere.txt")));
            // A file outside every added root can't be opened.
            Assert.Equal("error", (string)Post("file.open", "path", "/etc/passwd")[0]["type"]);
            // A capture whose CaseKey is the case folder is saved there as a .docx file, and
            // DocxText reads its text back.
            Ui.Do(() => Ui.App.SaveCaptureDoc(new CaptureItem { When = DateTime.Now, CaseKey = mina, Source = "Word", Text = "Reading age 7 years 2 months" }));
            Assert.Contains("Reading age 7 years 2 months", FileSearch.DocxText(Directory.GetFiles(mina, "*.docx").Single()));
            // Removing the root and saving keeps the temp folder out of the stored roots.
            Ui.Do(() => { Cases.Roots.RemoveAll(r => r.Path == root); Cases.SaveRoots(); });
        }

        [Fact]
        public void SyncViewJoinsShowsAndLeaves()
        {
            Assert.Equal("That folder isn't there.", Post("sync.join", "folder", "/no/such/folder", "pass", "long enough pass")[0]["error"]);
            string folder = Path.Combine(Path.GetTempPath(), "Shared " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            List<Dictionary<string, object>> joined = Post("sync.join", "folder", folder, "pass", "short");
            // Passphrases under 8 characters are refused.
            Assert.StartsWith("Use a passphrase of at least 8", (string)joined[0]["error"]);
            joined = Post("sync.join", "folder", folder, "pass", "purple elephants dance");
            // A good join replies twice: first an empty error, then the sync state with "on" set.
            Assert.Equal(string.Empty, joined[0]["error"]);
            Assert.True((bool)((Dictionary<string, object>)joined[1]["sync"])["on"]);
            Assert.False((bool)((Dictionary<string, object>)Post("sync.leave")[0]["sync"])["on"]);
        }

        /// <summary>
        /// This reads one part of the meta data on the UI thread.
        /// </summary>
        static Dictionary<string, object> Meta(string part) { return (Dictionary<string, object>)Ui.Do(() => HomeWindow.Part("meta"))[part]; }

        [Fact]
        public void LicenceViewRefusesEveryKeyHereAndTheTrialGoesOn()
        {
            // The key is built in the dot-separated, base64 shape that activation reads, with the
            // '=' padding trimmed.
            string signed = "TS2." + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("41|2|f|x|Ada Lowe")).TrimEnd('=') + "." + Convert.ToBase64String(new byte[64]).TrimEnd('=');
            List<Dictionary<string, object>> said = Post("licence.activate", "key", signed);
            Assert.StartsWith("That key isn't right.", (string)said[0]["message"]);
            // The second reply is the licence state, which stays "trial" after the key is refused.
            Assert.Equal("trial", ((Dictionary<string, object>)said[1]["licence"])["status"]);
            // The trial still shows its full number of days.
            Assert.Equal(License.TrialDays, Meta("licence")["days"]);
            // Each refused key is written to log.txt in the data folder.
            Assert.Contains("Licence check:", File.ReadAllText(Path.Combine(Native.DataDir, "log.txt")));
            Post("licence.remove");
            // Removing the licence clears the stored key.
            Assert.Equal(string.Empty, Settings.Str("LicenceKey", string.Empty));
        }

        [Fact]
        public void ProblemReportIsWrittenWithWhatHappened()
        {
            string file = (string)Post("support.report", "what", "The capture froze on my second screen")[0]["file"];
            // The report is written into the folder App.Folder(null) gives.
            Assert.Equal(App.Folder(null), Path.GetDirectoryName(file));
            byte[] bytes = File.ReadAllBytes(file);
            // The file opens with the three-byte UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
            string text = File.ReadAllText(file);
            // The user's words come first, and lines end in CRLF.
            Assert.StartsWith("What happened\r\nThe capture froze on my second screen\r\n\r\nValtatra Snap problem report\r\n", text);
            Assert.Contains("trial, ", text);
            // The home folder path is kept out of the report text.
            Assert.DoesNotContain(Environment.GetEnvironmentVariable("HOME"), text);
        }

        // Mono's file dialogs are windows of its own: the name is typed and the button pressed.
        static string Through(string dialogue, string file)
        {
            // Ui.Later is used because the dialogue is modal; Ui.Do would block here until the
            // dialogue closed.
            List<Dictionary<string, object>> got = new List<Dictionary<string, object>>();
            Ui.Later(() => HomeWindow.Handle(HomeWindow.Msg(dialogue), d => { lock (got) got.Add(d); }));
            Form f = null;
            // The open modal form is the dialogue that Handle put up.
            Assert.True(Ui.WaitFor(() => (f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal)) != null));
            Ui.Do(() =>
            {
                // The file name goes into the visible combo box that takes typed text.
                Ui.All(f).OfType<ComboBox>().First(c => c.Visible && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                // A backup dialogue saves, and a restore dialogue opens.
                Ui.All(f).OfType<Button>().First(b => b.Text == (dialogue == "support.backup" ? "Save" : "Open")).PerformClick();
            });
            return (string)Wait(got, "said")["message"];
        }

        [Fact]
        public void BackupIsRestoredIntoAFreshDataFolderOnce()
        {
            // A snippet and a setting give the backup something to carry over.
            Ui.Do(() => Snippets.Add("Review letter", "Dear {cursor}, the review is on [date].", string.Empty, "Emails"));
            Settings.Set("AssessorName", "Dr Ada Lowe");
            string file = Path.Combine(Path.GetTempPath(), "Backup " + Guid.NewGuid().ToString("N") + ".textsnap");
            // The message counts every snippet that was backed up.
            Assert.StartsWith("Backed up " + Snippets.All.Count + " snippets", Through("support.backup", file));
            // The user's own data folder setting is kept so the finally block can put it back.
            string mine = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try
            {
                // Pointing the data folder at an empty temp folder makes the next Load start with
                // no snippets.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "Fresh " + Guid.NewGuid().ToString("N")));
                Ui.Do(() => Snippets.Load());
                Settings.Set("AssessorName", string.Empty);
                Assert.DoesNotContain(Snippets.All, s => s.Name == "Review letter");
                // The first restore brings back at least one snippet and at least one setting.
                Assert.Matches("^Restored [1-9][0-9]* snippets? and [1-9][0-9]* settings", Through("support.restore", file));
                Assert.Contains(Snippets.All, s => s.Name == "Review letter" && s.Group == "Emails");
                Assert.Equal("Dr Ada Lowe", Settings.Str("AssessorName", string.Empty));
                // Restoring the same file again adds nothing, because every snippet in it is
                // already present.
                Assert.StartsWith("Restored 0 snippets", Through("support.restore", file));
                // JSON with any other "format" is refused.
                Assert.Equal("That file isn't a Valtatra Snap backup", Support.RestoreFrom("{\"format\":\"other\"}"));
            }
            finally
            {
                // This puts the data folder back and reloads, so the user's snippets are the ones
                // held again.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", mine);
                Ui.Do(() => Snippets.Load());
            }
        }

        [Fact]
        public void WorkIsSetAndItsStartersAreAddedOnce()
        {
            Post("work.set", "profession", "slt", "word", "client");
            // The second call, with a different profession, leaves the first in place: the
            // profession stays "slt" and the word stays "client".
            Post("work.set", "profession", "dentist", "word", "patient");
            Assert.Equal("slt", Ui.Do(() => HomeWindow.Part("meta"))["profession"]);
            Assert.Equal("client", Work.Word);
            Assert.StartsWith("Added ", (string)Post("work.starters", "profession", "slt")[0]["message"]);
            Assert.Contains(Snippets.All, s => s.Name == "Language assessment" && s.Group == "Report phrases");
            // Starters are added only once, and "StartersFor" records which profession they came
            // from.
            Assert.Equal("You have all the starter snippets already", Post("work.starters", "profession", "slt")[0]["message"]);
            Assert.Equal("slt", Settings.Str("StartersFor", string.Empty));
        }

        [Fact]
        public void UpdateStateIsReadFromAManifest()
        {
            // The hash goes in upper-case, and Sha holds it in lower-case.
            string sha = new string('a', 64);
            // A null result from Parse means the manifest was accepted.
            Assert.Null(Ui.Do(() => Updater.Parse("{\"version\":\"2.9.0\",\"url\":\"https://valtatra.com/downloads/TextSnap-Setup-2.9.0.exe\",\"sha256\":\"" + sha.ToUpperInvariant() + "\",\"size\":1234," +
                "\"releases\":[{\"version\":\"2.9.0\",\"notes\":[\"Snippets by group\"]},{\"version\":\"2.8.12\",\"notes\":[\"Older\"]}]}")));
            Dictionary<string, object> state = Ui.Do(() => Updater.State());
            Assert.Equal("2.9.0", state["latest"]);
            Assert.Equal(sha, Updater.Sha);
            // The size comes back as a long.
            Assert.Equal(1234L, state["size"]);
            // Only one release's notes are kept, those for 2.9.0; the 2.8.12 entry is left out.
            Assert.Equal("2.9.0", ((Dictionary<string, object>)((List<object>)state["notes"]).Single())["version"]);
        }

        [Fact]
        public void ViewsThePlainWindowsHoldOpenThere()
        {
            // An "open" message opens the matching plain window, which Ui.Open then finds.
            Post("open", "view", "settings");
            Assert.NotNull(Ui.Open<SettingsWindow>());
            Post("open", "view", "history");
            Assert.NotNull(Ui.Open<HistoryWindow>());
            // Both windows are closed on the UI thread so they don't stay open.
            Ui.Do(() => { Ui.Open<SettingsWindow>().Close(); Ui.Open<HistoryWindow>().Close(); });
        }
    }
}
