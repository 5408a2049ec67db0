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
        static List<Dictionary<string, object>> Post(string type, params object[] pairs)
        {
            List<Dictionary<string, object>> got = new List<Dictionary<string, object>>();
            Dictionary<string, object> m = HomeWindow.Msg(type, pairs);
            Ui.Do(() => HomeWindow.Handle(m, d => { lock (got) got.Add(d); }));
            return got;
        }

        static Dictionary<string, object> Wait(List<Dictionary<string, object>> got, string type)
        {
            Dictionary<string, object> d = null;
            Assert.True(Ui.WaitFor(() => { lock (got) d = got.FirstOrDefault(x => (string)x["type"] == type); return d != null; }, 40000), "no " + type);
            return d;
        }

        [Fact]
        public void NotesViewEditsRemindsBinsAndRestores()
        {
            Assert.Equal("meta", (string)Post("ready")[0]["type"]);
            long id = Convert.ToInt64(Post("note.save", "id", 0, "title", "Visit", "body", "Saw Mina in class\n\n#court\n")[0]["id"]);
            Assert.Equal("Saw Mina in class\n\n#court\n", NoteStore.Find(id).Body);
            Post("note.remind", "id", id, "when", "2027-01-04T09:30");
            Assert.Equal("Saw Mina in class\n\n[remind: 2027-01-04T09:30]\n\n#court\n", NoteStore.Find(id).Body);
            Post("note.remind", "id", id, "when", "");
            Assert.DoesNotContain("[remind:", NoteStore.Find(id).Body);
            Post("note.delete", "id", id);
            Assert.Null(NoteStore.Find(id));
            Assert.Contains(NoteStore.BinState(), o => Convert.ToInt64(((Dictionary<string, object>)o)["id"]) == id);
            Post("note.restore", "id", id);
            Assert.NotNull(NoteStore.Find(id));
            Post("note.delete", "id", id);
            Post("note.purge", "id", id);
            Assert.DoesNotContain(NoteStore.BinState(), o => Convert.ToInt64(((Dictionary<string, object>)o)["id"]) == id);
            Assert.Equal("error", (string)Post("nonsense")[0]["type"]);
        }

        [Fact]
        public void PictureInANoteIsKeptAndSentBack()
        {
            string data;
            using (Bitmap b = new Bitmap(3000, 1000))
            using (MemoryStream ms = new MemoryStream()) { b.Save(ms, ImageFormat.Png); data = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray()); }
            Dictionary<string, object> pic = Post("pic.paste", "data", data)[0];
            string name = (string)pic["name"];
            Assert.Matches("^[a-f0-9]{32}\\.png$", name);
            Assert.Equal("![](notepic:" + name + ")", pic["markdown"]);
            using (Bitmap kept = new Bitmap(new MemoryStream(NotePics.Read(name)))) Assert.Equal(new Size(2400, 800), kept.Size);   // made no larger than 2400
            Assert.StartsWith("data:image/png;base64,", (string)Post("pic.get", "name", name)[0]["data"]);
            Assert.Empty(Post("pic.get", "name", "../notes.dat"));
            Assert.Equal("error", (string)Post("pic.paste", "data", "not a picture")[0]["type"]);
        }

        [Fact]
        public void SearchViewFindsCaseFilesAndSaysWhyALookUpFailed()
        {
            string root = Path.Combine(Path.GetTempPath(), "Search " + Guid.NewGuid().ToString("N"));
            string mina = Path.Combine(root, "Mina Castell 12.03.2016");
            Directory.CreateDirectory(mina);
            File.WriteAllText(Path.Combine(mina, "school visit.txt"), "Mina's phonics are secure at phase 5.");
            Ui.Do(() => Cases.AddRoot(root));
            Dictionary<string, object> files = Wait(Post("files", "q", "phonics phase"), "files");
            Dictionary<string, object> hit = (Dictionary<string, object>)((System.Collections.IList)files["hits"])[0];
            Assert.Equal(Path.Combine(mina, "school visit.txt"), hit["path"]);
            Assert.Contains("phonics", (string)hit["snip"]);
            Assert.True(FileSearch.Allowed(Path.Combine(mina, "school visit.txt")));
            Assert.False(FileSearch.Allowed(mina + "-other" + Path.DirectorySeparatorChar + "x.txt"));
            Assert.False(FileSearch.Allowed(Path.Combine(mina, "..", "..", "elsewhere.txt")));
            Assert.Equal("error", (string)Post("file.open", "path", "/etc/passwd")[0]["type"]);
            Ui.Do(() => Ui.App.SaveCaptureDoc(new CaptureItem { When = DateTime.Now, CaseKey = mina, Source = "Word", Text = "Reading age 7 years 2 months" }));
            Assert.Contains("Reading age 7 years 2 months", FileSearch.DocxText(Directory.GetFiles(mina, "*.docx").Single()));
            Assert.NotEmpty((string)Wait(Post("grok", "q", "phonics"), "grok")["error"]);
            Assert.NotEmpty((string)Wait(Post("lumi", "q", "phonics"), "lumi")["error"]);
            Ui.Do(() => { Cases.Roots.RemoveAll(r => r.Path == root); Cases.SaveRoots(); });
        }

        [Fact]
        public void SyncViewJoinsShowsAndLeaves()
        {
            Assert.Equal("That folder isn't there.", Post("sync.join", "folder", "/no/such/folder", "pass", "long enough pass")[0]["error"]);
            string folder = Path.Combine(Path.GetTempPath(), "Shared " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            List<Dictionary<string, object>> joined = Post("sync.join", "folder", folder, "pass", "short");
            Assert.StartsWith("Use a passphrase of at least 8", (string)joined[0]["error"]);
            joined = Post("sync.join", "folder", folder, "pass", "purple elephants dance");
            Assert.Equal(string.Empty, joined[0]["error"]);
            Assert.True((bool)((Dictionary<string, object>)joined[1]["sync"])["on"]);
            Assert.False((bool)((Dictionary<string, object>)Post("sync.leave")[0]["sync"])["on"]);
        }

        [Fact]
        public void ViewsThePlainWindowsHoldOpenThere()
        {
            Post("open", "view", "settings");
            Assert.NotNull(Ui.Open<SettingsWindow>());
            Post("open", "view", "history");
            Assert.NotNull(Ui.Open<HistoryWindow>());
            Ui.Do(() => { Ui.Open<SettingsWindow>().Close(); Ui.Open<HistoryWindow>().Close(); });
        }
    }
}
