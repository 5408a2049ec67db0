using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TextSnap.Tests
{
    // Collecting for one child, started from the tray, filled by captures and the scores window.
    public class CollectTests
    {
        [Fact]
        public void PiecesAreCollectedReorderedCopiedAndSavedForTheChild()
        {
            App app = Ui.App;
            // A fresh GUID keeps each run's case folder apart from any left behind.
            string root = Path.Combine(Path.GetTempPath(), "Collect " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "Mina Castell 12.03.2016", "01 Background"));
            // With nothing collected and no collect case, the menu must take the case from
            // State.CaseKey, as checked below.
            Ui.Do(() => { app.Collected.Clear(); app.CollectCaseKey = string.Empty; Cases.AddRoot(root); });
            CaseInfo mina = Cases.All.First(c => c.Folder.StartsWith(root));
            app.State.CaseKey = mina.Key;
            NotifyIcon tray = (NotifyIcon)Ui.Field(app, "tray");
            Ui.Do(() => tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Collect for one child").PerformClick());
            CollectPanel panel = Ui.Open<CollectPanel>();
            Assert.True(app.State.Collecting);
            Assert.True(Ui.Do(() => panel.Visible));
            Assert.Equal(mina.Key, app.CollectCaseKey);

            foreach (string words in new[] { "First piece read", "Second piece read", "Third piece read" })
            {
                int n = app.Collected.Count;
                CaptureTests.Capture("text", CaptureTests.Page(words));
                // Pieces arrive after the capture ends. Waiting for each one keeps them in the
                // order they were read.
                Assert.True(Ui.WaitFor(() => app.Collected.Count == n + 1, 60000));
            }
            Assert.Equal(3, app.State.CollectCount);
            CaptureItem scores = new CaptureItem { When = DateTime.Now, Kind = "scores", CaseKey = mina.Key, Source = "WIAT report", Text = "Spelling 78" };
            ScoresWindow sw = Ui.Do(() => { ScoresWindow w = new ScoresWindow(scores, ScoreReader.Read(scores.Text), mina); w.Show(); return w; });
            Ui.Do(() => Ui.All(sw).OfType<FlatButton>().First(b => b.Text == "Add to collecting").PerformClick());
            // The scores window adds its piece at once, so no wait is needed here.
            Assert.Equal(4, app.Collected.Count);
            Ui.Do(() => sw.Close());

            // The panel's Delete takes out the selected piece; a move puts the last piece first.
            ListBox list = Ui.Do(() => Ui.All(panel).OfType<ListBox>().Single());
            Ui.Do(() =>
            {
                list.SelectedIndex = 1;
                // OnKeyDown is protected, so it is called by reflection to press Delete. This
                // removes "Second piece read" at index 1.
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { new KeyEventArgs(Keys.Delete) });
                CaptureItem last = app.Collected.Last();
                app.Collected.Remove(last);
                app.Collected.Insert(0, last);
                panel.RefreshList();
            });
            // After the delete and the move, the order is scores, then first, then third.
            Assert.Equal(new[] { "scores", "text", "text" }, app.Collected.Select(c => c.Kind).ToArray());
            // The scores piece holds text, so it counts along with the two text pieces.
            Assert.Equal(3, app.TextPieces);

            Ui.Do(() => app.CopyBundle());
            string copied = Ui.Do(() => Clipboard.GetText());
            // The scores piece, now first, is copied ahead of the text pieces.
            Assert.True(copied.IndexOf("When assessed") < copied.IndexOf("First piece read"));
            Assert.True(copied.IndexOf("First piece read") < copied.IndexOf("Third piece read"));
            Assert.DoesNotContain("Second piece", copied);
            Assert.Contains("(Source: WIAT report, ", copied);

            Ui.Do(() => app.SaveBundle("docx"));
            string background = Path.Combine(mina.Folder, "01 Background");
            string docx = Directory.GetFiles(background, "*.docx").Single();
            Assert.StartsWith("Mina Castell Evidence ", Path.GetFileName(docx));
            using (ZipArchive zip = ZipFile.OpenRead(docx))
            {
                // The .docx holds just these three parts, in this order.
                Assert.Equal(new[] { "[Content_Types].xml", "_rels/.rels", "word/document.xml" }, zip.Entries.Select(e => e.FullName).ToArray());
                string xml = new StreamReader(zip.GetEntry("word/document.xml").Open()).ReadToEnd();
                Assert.Contains("Evidence for Mina Castell", xml);
                Assert.True(xml.IndexOf("First piece read") < xml.IndexOf("Third piece read"));
            }
            Ui.Do(() => app.SaveBundle("pdf"));
            // "-" makes pdftotext write to standard output. The path is quoted because the temp
            // folder's name has a space.
            string pdfText = Ui.Run("pdftotext", "\"" + Directory.GetFiles(background, "*.pdf").Single() + "\" -");
            Assert.Contains("Evidence for Mina Castell", pdfText);
            Assert.Contains("Third piece read", pdfText);
            Assert.Contains("Source: WIAT report", pdfText);

            Ui.Do(() => Ui.All(panel).OfType<FlatButton>().First(b => b.Text == "Stop collecting").PerformClick());
            Assert.False(app.State.Collecting);
            Assert.False(Ui.Do(() => panel.Visible));
            // Removed and saved, so later runs don't list this temp folder's cases.
            Ui.Do(() => { Cases.Roots.RemoveAll(r => r.Path == root); Cases.SaveRoots(); });
        }

        [Fact]
        public void SavedFilesAreNamedByTheirLineAndDontCountAsWords()
        {
            App app = Ui.App;
            CaptureItem pdf = new CaptureItem { Kind = "pages", Extra = "/cases/Mina/Background/Report.pdf|3 pages", PageCount = 3 };
            // Extra is "path|note". "/cases/Mina/Background/Report.pdf" gives the folder name
            // Background and the file Report.pdf.
            Assert.Equal("PDF of 3 pages saved in the Background folder: Report.pdf", pdf.CollectLine);
            Ui.Do(() => { app.Collected.Clear(); app.Collected.Add(pdf); });
            // A saved file counts as no text piece. Only the item with text adds one.
            Assert.Equal(0, app.TextPieces);
            Ui.Do(() => app.Collected.Add(new CaptureItem { Text = "Mina reads well" }));
            Assert.Equal(1, app.TextPieces);
            Ui.Do(() => app.Collected.Clear());
        }
    }
}
