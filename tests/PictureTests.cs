/*
 * Checks where a captured picture ends up and how it is stored, depending on whether the markup
 * window or the note after a capture handles it. Each test takes a capture through the shared
 * helper and then inspects the newest history entry at index 0. Its files are checked for
 * existence and for being locked by the vault. A picture saved into a case folder stays plain,
 * while copies and thumbnails kept in the app's data are locked.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TextSnap.Tests
{
    // Pictures taken through the capture run, handled in the markup window or the note after a picture.
    public class PictureTests
    {
        /// <summary>
        /// Makes a temp root holding one folder named like a case, registers it, and returns the
        /// case found inside that root.
        /// </summary>
        static CaseInfo MinaCase()
        {
            string root = Path.Combine(Path.GetTempPath(), "Pictures " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "Mina Castell 12.03.2016"));
            Ui.Do(() => Cases.AddRoot(root));
            return Cases.All.First(c => c.Folder.StartsWith(root));
        }

        /// <summary>
        /// Turns the markup window on and sets the current case, with an empty key when none is
        /// given. It then captures a test page and waits for the window to open.
        /// </summary>
        static MarkupWindow Markup(CaseInfo ci)
        {
            Settings.Set("MarkupPictures", true);
            Ui.App.State.CaseKey = ci == null ? string.Empty : ci.Key;
            CaptureTests.Capture("picture", CaptureTests.Page("Mina's drawing"));
            Assert.True(Ui.WaitFor(() => Ui.Open<MarkupWindow>() != null));
            return Ui.Open<MarkupWindow>();
        }

        [Fact]
        public void SavedToTheCaseFolderAndKeptWithItsThumbnail()
        {
            CaseInfo mina = MinaCase();
            MarkupWindow w = Markup(mina);
            // The save button names the case, and clicking it saves the picture and disposes the
            // window.
            Ui.Do(() => Ui.All(w).OfType<FlatButton>().First(b => b.Text == "Save to Mina's folder").PerformClick());
            Assert.True(w.IsDisposed);
            CaptureItem it = HistoryStore.Items[0];
            Assert.Equal("picture", it.Kind);
            Assert.Equal(mina.Key, it.CaseKey);
            Assert.Equal(mina.Folder, Path.GetDirectoryName(it.SavedFile));
            Assert.StartsWith("Mina Castell Picture ", Path.GetFileName(it.SavedFile));
            Assert.False(Vault.WasLocked(it.SavedFile));                 // the case's own copy opens anywhere
            // The thumbnail kept in the app's data is locked and at most 320 pixels wide.
            Assert.True(Vault.WasLocked(App.ThumbOf(it)));
            using (Bitmap thumb = Vault.LoadBitmap(App.ThumbOf(it))) Assert.True(thumb.Width <= 320);

            // Deleting it from history leaves the case's file and takes the thumbnail.
            Ui.Do(() => HistoryStore.Remove(it));
            // Removing a history entry deletes only the files kept in the app's data: the case
            // copy stays and the thumbnail goes.
            Assert.True(File.Exists(it.SavedFile));
            Assert.False(File.Exists(App.ThumbOf(it)));
        }

        [Fact]
        public void CopiedFromTheMarkupWindowIsOnTheClipboardAndKeptLocked()
        {
            MarkupWindow w = Markup(null);
            // Copy puts the image on the clipboard and keeps a locked copy under the data folder's
            // pictures directory.
            Ui.Do(() => Ui.All(w).OfType<FlatButton>().First(b => b.Text == "Copy").PerformClick());
            Assert.True(Ui.Do(() => Clipboard.ContainsImage()));
            CaptureItem it = HistoryStore.Items[0];
            Assert.Equal("picture", it.Kind);
            Assert.StartsWith(Path.Combine(Native.DataDir, "pictures"), it.SavedFile);
            Assert.True(Vault.WasLocked(it.SavedFile));
            // The pixel near the corner comes back white, so the locked file unlocks to the
            // captured image.
            using (Bitmap back = Vault.LoadBitmap(it.SavedFile)) Assert.Equal(Color.White.ToArgb(), back.GetPixel(2, 2).ToArgb());
            int count = HistoryStore.Items.Count;
            Ui.Do(() => w.Close());                                       // copied once: nothing more to keep
            Assert.Equal(count, HistoryStore.Items.Count);
            // This copy lives in the app's data, so removing the entry deletes the file itself.
            Ui.Do(() => HistoryStore.Remove(it));
            Assert.False(File.Exists(it.SavedFile));
        }

        [Fact]
        public void ClosedWithoutSavingIsStillKept()
        {
            int count = HistoryStore.Items.Count;
            MarkupWindow w = Markup(null);
            // Closing without any choice still adds one locked entry to history.
            Ui.Do(() => w.Close());
            Assert.Equal(count + 1, HistoryStore.Items.Count);
            Assert.True(Vault.WasLocked(HistoryStore.Items[0].SavedFile));
        }

        [Fact]
        public void WithMarkupOffTheNoteOffersCopySaveAndMarkUp()
        {
            Settings.Set("MarkupPictures", false);
            Ui.App.State.CaseKey = string.Empty;
            CaptureTests.Capture("picture", CaptureTests.Page("Mina's drawing"));
            Toast t = null;
            Assert.True(Ui.WaitFor(() => (t = Application.OpenForms.OfType<Toast>().LastOrDefault(x => x.Title == "Your picture")) != null));
            // With markup off, the note offers exactly these three buttons in this order and shows
            // a preview.
            Assert.Equal(new[] { "Copy", "Save", "Mark up" }, Ui.Do(() => Ui.All(t).OfType<FlatButton>().Select(b => b.Text).ToArray()));
            Assert.NotNull(Ui.All(t).OfType<PictureBox>().Single().Image);
            Ui.Do(() => Ui.All(t).OfType<FlatButton>().First(b => b.Text == "Save").PerformClick());
            string saved = HistoryStore.Items[0].SavedFile;
            // Saving with no current case writes to the default folder that Folder returns for
            // null.
            Assert.Equal(App.Folder(null), Path.GetDirectoryName(saved));
            Assert.True(File.Exists(saved));
            // Markup is switched back on for the tests that expect it.
            Settings.Set("MarkupPictures", true);
        }

        [Fact]
        public void FreeNamesCountUpwardSoNothingIsOverwritten()
        {
            string dir = Path.Combine(Path.GetTempPath(), "Names " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // In an empty folder the plain name is free. Once the name and its (2) form both
            // exist, the next count, (3), is used.
            Assert.Equal(Path.Combine(dir, "Mina.png"), App.FreeName(dir, "Mina", ".png"));
            File.WriteAllText(Path.Combine(dir, "Mina.png"), "");
            File.WriteAllText(Path.Combine(dir, "Mina (2).png"), "");
            Assert.Equal(Path.Combine(dir, "Mina (3).png"), App.FreeName(dir, "Mina", ".png"));
        }
    }
}
