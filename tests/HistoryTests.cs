/*
 * Drives the running app on its UI thread to check what clipboard history keeps and what the
 * History window does with it. Each test records copies, pictures or captures through the app,
 * then reads HistoryStore.Items, where index 0 is the newest entry. It also reads the window's
 * private controls by field name through Ui.Field. The tests share one app and one history, so the
 * first and last tests empty the store, and the others put back the switches and case roots they
 * change. Ui.Do runs each step on the UI thread and returns its value.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TextSnap.Tests
{
    // Clipboard history and the History window's jobs on what the capture, picture and clipboard
    // paths keep.
    public class HistoryTests
    {
        /// <summary>
        /// Finds the list row whose Item field holds a capture that matches the test, skipping rows
        /// whose Item is null, and returns null when none matches. The row type is reached through
        /// reflection on its public field named Item.
        /// </summary>
        static object Entry(ListBox list, Func<CaptureItem, bool> which)
        {
            foreach (object o in list.Items)
            {
                CaptureItem it = (CaptureItem)o.GetType().GetField("Item").GetValue(o);
                if (it != null && which(it)) return o;
            }
            return null;
        }

        /// <summary>
        /// Counts only rows that carry a capture, so rows whose Item is null are left out; every
        /// filter check below compares against this count.
        /// </summary>
        static int Cards(ListBox list) { return list.Items.Cast<object>().Count(o => o.GetType().GetField("Item").GetValue(o) != null); }

        [Fact]
        public void HistoryWindowDoesItsJobsOnCopiesAndPictures()
        {
            App app = Ui.App;
            // A fresh temporary root with one dated case folder in it, so the case list gains
            // exactly one case under that root, found next by its folder prefix.
            string root = Path.Combine(Path.GetTempPath(), "History " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "Mina Castell 12.03.2016"));
            // History is emptied first, so the three records below are its only entries and their
            // positions are known.
            Ui.Do(() => { HistoryStore.Clear(); Cases.AddRoot(root); });
            CaseInfo mina = Cases.All.First(c => c.Folder.StartsWith(root));
            Ui.Do(() =>
            {
                // Records a rich copy tagged to the case, then a plain copy with no case, then a
                // picture. Each goes in at the front, so afterwards the picture is at index 0 and
                // the first copy is at index 2.
                app.RecordCopy("Mina reads fluently and with expression.", "<b>Mina</b> reads fluently", "Word, Mina Castell advice.docx", mina.Key);
                app.RecordCopy("Joe scored 78 in spelling.", string.Empty, "Notepad", string.Empty);
                using (Bitmap b = CaptureTests.Page("A drawing")) app.RecordCopiedImage(b, "Paint", mina.Key);
            });
            CaptureItem picture = HistoryStore.Items[0];
            Assert.Equal("picture", picture.Kind);
            // A copied picture is saved under the data folder's clips directory, and that file is
            // locked through Vault.
            Assert.StartsWith(Path.Combine(Native.DataDir, "clips"), picture.SavedFile);
            Assert.True(Vault.WasLocked(picture.SavedFile));
            // The HTML of the first copy is kept in its Extra field.
            Assert.Equal("<b>Mina</b> reads fluently", HistoryStore.Items[2].Extra);

            NotifyIcon tray = (NotifyIcon)Ui.Field(app, "tray");
            // Opens the window from the tray menu's History item, as a person would; Ui.Open then
            // returns the open HistoryWindow.
            Ui.Do(() => tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "History").PerformClick());
            HistoryWindow w = Ui.Open<HistoryWindow>();
            ListBox list = (ListBox)Ui.Field(w, "list");
            // All three entries show while no filter is set.
            Assert.Equal(3, Ui.Do(() => Cards(list)));

            // Search, then the case in the sidebar, then a kind chip.
            Ui.Do(() => ((TextBox)Ui.Field(w, "search")).Text = "fluently");
            // Only the first copy holds the word, so one card is left; the search is cleared
            // before the case filter is tried.
            Assert.Equal(1, Ui.Do(() => Cards(list)));
            Ui.Do(() => ((TextBox)Ui.Field(w, "search")).Text = string.Empty);
            ListBox sidebar = (ListBox)Ui.Field(w, "sidebar");
            // Selects the sidebar row whose Key field equals the given key. "*" is the row that
            // shows every case, as the chip counts below show.
            Action<string> choose = key => Ui.Do(() => sidebar.SelectedIndex = sidebar.Items.Cast<object>().ToList().FindIndex(o => (string)o.GetType().GetField("Key").GetValue(o) == key));
            Func<string[]> chips = () => Ui.Do(() => ((Control)Ui.Field(w, "chips")).Controls.Cast<Control>().Select(c => c.Text).ToArray());
            choose(mina.Key);
            Assert.Equal(2, Ui.Do(() => Cards(list)));
            // The chips count the entries under the chosen case: the rich copy and the picture,
            // one text and one picture. The plain copy has no case, so it only appears under "*".
            Assert.Equal(new[] { "All 2", "Text 1", "Pictures 1" }, chips());
            choose("*");
            Assert.Equal(new[] { "All 3", "Text 2", "Pictures 1" }, chips());
            choose(mina.Key);
            // Narrows the case's entries to pictures, which leaves the one picture.
            Ui.Do(() => Ui.All(w).OfType<FlatButton>().First(b => b.Text == "Pictures 1").PerformClick());
            Assert.Equal(1, Ui.Do(() => Cards(list)));

            // The picture's preview reads the locked file.
            Ui.Do(() => list.SelectedItem = Entry(list, i => i == picture));
            // The preview gets an image from the saved file even though Vault locked it.
            Assert.NotNull(Ui.Do(() => ((PictureBox)Ui.Field(w, "preview")).Image));
            // Goes back to every kind so that the text copy can be selected.
            Ui.Do(() => Ui.All(w).OfType<FlatButton>().First(b => b.Text == "All 2").PerformClick());

            CaptureItem copy = HistoryStore.Items.First(i => i.Text.StartsWith("Mina reads"));
            Ui.Do(() => list.SelectedItem = Entry(list, i => i == copy));
            Func<string, FlatButton> button = t => Ui.Do(() => Ui.All(w).OfType<FlatButton>().First(b => b.Text == t));
            Ui.Do(() => button("Copy").PerformClick());
            // Copy puts back the plain text; Copy with source puts back the form that
            // App.WithSource builds.
            Assert.Equal(copy.Text, Ui.Do(() => Clipboard.GetText()));
            Ui.Do(() => button("Copy with source").PerformClick());
            Assert.Equal(App.WithSource(copy), Ui.Do(() => Clipboard.GetText()));
            Ui.Do(() => button("Read aloud").PerformClick());
            Assert.True(Speech.Speaking);
            Ui.Do(() => button("Save to case folder").PerformClick());
            // Saving to the case folder writes exactly one .docx there. Its name is made from the
            // case, the kind and the copy's source, with more text after a space.
            string doc = Directory.GetFiles(mina.Folder, "*.docx").Single();
            Assert.StartsWith("Mina Castell Text from Word, Mina Castell advice.docx ", Path.GetFileName(doc));

            // Delete, from the keyboard: the picture and its locked files go.
            Ui.Do(() => list.SelectedItem = Entry(list, i => i == picture));
            // OnKeyDown is protected, so it is invoked by reflection to deliver a Delete key press
            // to the list, as the keyboard would.
            Ui.Do(() => typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { new KeyEventArgs(Keys.Delete) }));
            Assert.DoesNotContain(picture, HistoryStore.Items);
            // Deleting a picture also removes its saved file.
            Assert.False(File.Exists(picture.SavedFile));

            // Capture steps the window aside and brings it back when the capture ends.
            Ui.Do(() => Ui.All(w).OfType<FlatButton>().First(b => b.Text.StartsWith("Capture")).PerformClick());
            // The capture button opens an overlay and hides the window; WaitFor polls until both
            // are true.
            Assert.True(Ui.WaitFor(() => app.State.Overlays.Count > 0 && !w.Visible));
            // Ending the overlay with no picture and an empty area still ends the capture, so the
            // window shows again.
            Ui.Do(() => app.State.Overlays[0].Finish(null, Rectangle.Empty));
            Assert.True(Ui.WaitFor(() => w.Visible));
            Ui.Do(() => w.Close());
            // Stops the speech started above, and drops the temporary root from the saved case
            // roots so that later tests don't see it.
            Ui.Do(() => { Speech.Stop(); Cases.Roots.RemoveAll(r => r.Path == root); Cases.SaveRoots(); });
        }

        [Fact]
        public void TextCopiedInAnotherProgramIsKeptUnderItsWindowsCase()
        {
            App app = Ui.App;
            string root = Path.Combine(Path.GetTempPath(), "Cases " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "Mina Castell 12.03.2016"));
            Ui.Do(() => Cases.AddRoot(root));
            // A program of its own that copies each line it is given.
            string exe = Ui.Program("copier.exe", @"using System; using System.Threading; using System.Windows.Forms;
class Copier { [STAThread] static void Main(string[] a) {
    Form f = new Form { Text = a[0], StartPosition = FormStartPosition.Manual, Bounds = new System.Drawing.Rectangle(40, 40, 600, 300) };
    f.Load += delegate { new Thread(delegate () { string l; while ((l = Console.ReadLine()) != null) f.Invoke((Action)delegate { Clipboard.SetText(l); }); }) { IsBackground = true }.Start(); };
    Application.Run(f); } }");
            // Runs the copier under mono with its window title as the first argument. Standard
            // input is redirected, so each WriteLine below becomes one clipboard copy.
            Process copier = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"Mina Castell advice.txt - Mousepad\"") { UseShellExecute = false, RedirectStandardInput = true });
            try
            {
                IntPtr window = IntPtr.Zero;
                // The copier's form spans (40,40) to (640,340), so the point (300,150) lands on it
                // once it shows; the program gets up to 30 seconds to start.
                Assert.True(Ui.WaitFor(() => Native.WindowTitle(window = Win.WindowAt(new Point(300, 150))) == "Mina Castell advice.txt - Mousepad", 30000));
                // Brings the copier to the front so that it is the window the copy is tied to.
                Win.ForceFront(window);
                int before = HistoryStore.Items.Count;
                // Sends a line of spaces only: after 1.5 seconds history has not grown, so blank
                // text is not kept.
                copier.StandardInput.WriteLine("   ");
                Thread.Sleep(1500);
                Assert.Equal(before, HistoryStore.Items.Count);
                copier.StandardInput.WriteLine("Mina was calm and focused during the session.");
                Assert.True(Ui.WaitFor(() => HistoryStore.Items.Count > before, 10000));
                CaptureItem it = HistoryStore.Items[0];
                // The copy is kept as text, matched to the case whose name the window title holds,
                // with the title as its source.
                Assert.Equal(new[] { "text", "Mina was calm and focused during the session.", "Mina Castell" }, new[] { it.Kind, it.Text, Cases.Find(it.CaseKey).Name });
                Assert.Contains("Mina Castell advice.txt", it.Source);

                // The program's own copy is not kept a second time, even when the program is busy
                // for a moment after it.
                Ui.Do(() => { app.SetClipboard("Copied by the program itself.", null, null, null); Thread.Sleep(800); });
                Thread.Sleep(1500);
                // Only the copier's line was added: the app's own write did not come back as a
                // second entry.
                Assert.Equal(before + 1, HistoryStore.Items.Count);
            }
            finally
            {
                // Runs even when an assertion fails, so neither the copier process nor the extra
                // case root outlives the test.
                copier.Kill();
                Ui.Do(() => { Cases.Roots.RemoveAll(r => r.Path == root); Cases.SaveRoots(); });
            }
        }

        [Fact]
        public void SpeakShortcutReadsTheLastCaptureAndASecondPressStops()
        {
            App app = Ui.App;
            // Puts a capture at the front of history so that it is the one read aloud.
            Ui.Do(() => HistoryStore.Add(new CaptureItem { When = DateTime.Now, Text = "Mina corrects most of her own errors when she reads aloud to an adult." }));
            ToolStripMenuItem speak = Ui.Do(() => ((NotifyIcon)Ui.Field(app, "tray")).ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Read the last capture aloud"));
            Ui.Do(() => speak.PerformClick());
            Assert.True(Speech.Speaking);
            // The same menu item, pressed while speech is going on, stops it.
            Ui.Do(() => speak.PerformClick());
            Assert.False(Speech.Speaking);
        }

        [Fact]
        public void WhatIsKeptFollowsTheSwitches()
        {
            App app = Ui.App;
            int count = HistoryStore.Items.Count;
            // With KeepClipboard off, a copy is not recorded.
            Settings.Set("KeepClipboard", false);
            Ui.Do(() => app.RecordCopy("not kept", "", "Notepad", ""));
            Settings.Set("KeepClipboard", true);
            // With KeepClipboard on but KeepHistory off, neither the copy nor the capture below is
            // recorded.
            Settings.Set("KeepHistory", false);
            Ui.Do(() => app.RecordCopy("not kept", "", "Notepad", ""));
            CaptureTests.Capture("text", CaptureTests.Page("Copied but not kept"));
            // The capture still finishes and puts its text on the clipboard; it gets up to 60
            // seconds to do so.
            Assert.True(Ui.WaitFor(() => Ui.Do(() => Clipboard.GetText()).Contains("not kept"), 60000));
            Settings.Set("KeepHistory", true);
            // Both switches are back on and the count has not changed, so nothing was kept while
            // they were off.
            Assert.Equal(count, HistoryStore.Items.Count);
        }

        [Fact]
        public void HistoryKeepsTheNewest5000()
        {
            Ui.Do(() =>
            {
                HistoryStore.Clear();
                // Fills the list directly, bypassing Add, so it holds exactly 5000 entries with
                // "old 0" first and "old 4999" last.
                for (int i = 0; i < 5000; i++) HistoryStore.Items.Add(new CaptureItem { When = DateTime.Now, Text = "old " + i });
                // Add puts the new entry at index 0 and trims the tail back to 5000.
                HistoryStore.Add(new CaptureItem { When = DateTime.Now, Text = "newest" });
            });
            Assert.Equal(5000, HistoryStore.Items.Count);
            Assert.Equal("newest", HistoryStore.Items[0].Text);
            // The 5001 entries are trimmed to 5000, which drops the last one, "old 4999", and
            // leaves "old 4998" at the end.
            Assert.Equal("old 4998", HistoryStore.Items.Last().Text);
            Ui.Do(() => HistoryStore.Clear());
        }
    }
}
