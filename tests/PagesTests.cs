/*
 * Checks page taking, and the PDFs built from it, against a PDF viewer running as its own process;
 * the output is read back with pdfinfo and pdftotext. ViewerWithItsPageArea writes a three-page
 * report, opens it in the viewer and sets the page area through the app's overlay. The tests then
 * take pages from the screen, turn the viewer, and build a PDF from what they took. Tests that
 * fill the app's pages clear them in finally blocks. The last three tests check the page
 * comparison and the PDF writer's output directly, without the viewer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace TextSnap.Tests
{
    // Pages to PDF against a real viewer (mupdf) showing a PDF of three pages made here.
    public class PagesTests
    {
        /// <summary>
        /// A 600 by 400 white sheet whose two lines carry n, so a page's text tells which sheet it
        /// came from.
        /// </summary>
        static Bitmap Sheet(int n)
        {
            Bitmap b = new Bitmap(600, 400);
            using (Graphics g = Graphics.FromImage(b))
            using (Font f = new Font(Fonts.Sans, 30, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                g.DrawString("Page " + n + " of the report", f, Brushes.Black, 40, 70);
                g.DrawString("Mina reads word " + n + " well", f, Brushes.Black, 40, 130);
            }
            return b;
        }

        // mupdf showing a report of three pages, and the page area drawn round its page anew.
        static Process ViewerWithItsPageArea(App app, Rectangle area)
        {
            string report = Path.Combine(Path.GetTempPath(), "report " + Guid.NewGuid().ToString("N") + ".pdf");
            PdfWriter w = new PdfWriter();
            // The report's pages are pictures with no words (null), so the viewer shows images
            // only.
            for (int i = 1; i <= 3; i++) using (Bitmap b = Sheet(i)) w.AddPicture(b, null);
            w.Save(report);
            // The writer gives 0.75 points per pixel, as the MediaBox check below shows, so a
            // 600-pixel sheet is 450 points wide; -r 96 shows it at 600 pixels again.
            Process viewer = Process.Start("mupdf", "-r 96 \"" + report + "\"");
            IntPtr shown = IntPtr.Zero;
            // Waits for a window under (200,150) whose title names the report.
            Assert.True(Ui.WaitFor(() => (shown = Win.WindowAt(new Point(200, 150))) != IntPtr.Zero && Native.WindowTitle(shown).Contains("report")));
            Ui.Do(() => { Win.ForceFront(shown); });
            Settings.Set("SearchablePdf", true);
            Settings.Set("PageTurnKey", "pgdn");
            // ChangePageArea opens an overlay in area-only mode. Finishing it with a screen grab
            // of the area sets the page area, and the pages' source comes from the viewer's title.
            Ui.Do(() => app.ChangePageArea());
            Assert.True(Ui.WaitFor(() => app.State.Overlays.Count > 0));
            Assert.True(app.State.AreaOnly);
            Ui.Do(() => app.State.Overlays[0].Finish(Native.CaptureScreen(area), area));
            Assert.Contains("report", app.PagesSource);
            return viewer;
        }

        [Fact]
        public void AllPagesAreTakenFromTheViewerAndMadeIntoASearchablePdf()
        {
            App app = Ui.App;
            // The page area: the viewer's page, as a person would draw round it.
            Rectangle area = new Rectangle(20, 20, 560, 360);
            Process viewer = ViewerWithItsPageArea(app, area);
            try
            {
                NotifyIcon tray = (NotifyIcon)Ui.Field(app, "tray");
                // TakeAllPages works until TakingAll turns false, here after three pages.
                Ui.Do(() => app.TakeAllPages());
                Assert.True(Ui.WaitFor(() => !app.TakingAll, 30000));
                Assert.Equal(3, app.Pages.Count);

                // MakePdf adds a "pages" entry at the front of history. Its Extra holds
                // '|'-separated fields, and the second one begins with the page count.
                Ui.Do(() => app.MakePdf());
                CaptureItem it = HistoryStore.Items[0];
                Assert.Equal("pages", it.Kind);
                Assert.Equal(".pdf", Path.GetExtension(it.SavedFile));
                Assert.StartsWith("3 pages", it.Extra.Split('|')[1]);
                Assert.Contains("Page 2 of the report", it.Text);
                // pdfinfo reports three pages, and pdftotext finds each sheet's words in the text
                // layer.
                Assert.Contains("Pages:           3", Ui.Run("pdfinfo", "\"" + it.SavedFile + "\""));
                string text = Ui.Run("pdftotext", "\"" + it.SavedFile + "\" -");
                foreach (int n in new[] { 1, 2, 3 }) Assert.Contains("Mina reads word " + n + " well", text);

                // While pages are being taken, the picture shortcut saves the page area as a picture.
                Ui.Do(() => tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Take a picture").PerformClick());
                // No overlay opens: the page area is grabbed at once and saved at the area's size.
                Assert.Empty(app.State.Overlays);
                Assert.Equal("picture", HistoryStore.Items[0].Kind);
                using (Bitmap saved = new Bitmap(HistoryStore.Items[0].SavedFile)) Assert.Equal(area.Size, saved.Size);
            }
            finally
            {
                try { viewer.Kill(); } catch { }
                Ui.Do(() => app.ClearPages());
            }
        }

        [Fact]
        public void TakeAllAfterAPageThatTurnedTheViewerTakesEveryPageInOrder()
        {
            App app = Ui.App;
            // TurnPage makes adding a page also turn the viewer; finally sets it back.
            Settings.Set("TurnPage", true);
            Process viewer = ViewerWithItsPageArea(app, new Rectangle(20, 20, 560, 360));
            try
            {
                // The first page, which turns the viewer to the second.
                Ui.Do(() => ((NotifyIcon)Ui.Field(app, "tray")).ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Add a page to the PDF").PerformClick());
                Ui.Do(() => app.TakeAllPages());
                Assert.True(Ui.WaitFor(() => !app.TakingAll, 30000));
                // Reads each taken page's sheet number as the digit after "Page". The order 1, 2,
                // 3 shows the first page was not taken twice and the second was not skipped.
                Assert.Equal(new[] { 1, 2, 3 }, app.Pages.Select(p => int.Parse(System.Text.RegularExpressions.Regex.Match(p.Words().RawText, @"Page (\d)").Groups[1].Value)));
            }
            finally
            {
                Settings.Set("TurnPage", false);
                try { viewer.Kill(); } catch { }
                Ui.Do(() => app.ClearPages());
            }
        }

        [Fact]
        public void PanelRemovesClearsAndCyclesTheTurnKey()
        {
            App app = Ui.App;
            Ui.Do(() =>
            {
                // Three pages are put straight into the list before the panel opens.
                app.ClearPages();
                for (int i = 1; i <= 3; i++) app.Pages.Add(new PdfPage { Image = Sheet(i) });
                app.OpenPagesPanel();
            });
            PagesPanel panel = Ui.Open<PagesPanel>();
            // Each switch shows its words at the left, before its track.
            Switch turn = (Switch)Ui.Field(panel, "turn");
            using (Bitmap b = new Bitmap(turn.Width, turn.Height))
            {
                Ui.Do(() => turn.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size)));
                // Counts the columns in the switch's left half that have any pixel unlike the
                // top-left corner. More than 60 such columns means words are drawn there.
                Assert.True(Enumerable.Range(0, b.Width / 2).Count(x => Enumerable.Range(0, b.Height).Any(y => b.GetPixel(x, y) != b.GetPixel(0, 0))) > 60);
            }
            Func<string, FlatButton> button = t => Ui.Do(() => Ui.All(panel).OfType<FlatButton>().First(b => b.Text.StartsWith(t)));
            // With three pages, the add button names the next page, 4.
            Assert.Equal("Add page 4", Ui.Do(() => button("Add").Text));
            // The thumbnails are gathered before the removal so the old ones can be checked
            // afterwards.
            PictureBox[] thumbs = Ui.Do(() => Ui.All(panel).OfType<PictureBox>().ToArray());
            Ui.Do(() => button("Remove last").PerformClick());
            Assert.Equal(2, app.Pages.Count);
            Assert.All(thumbs, t => Assert.True(t.IsDisposed));       // the old thumbnails let their windows go

            Settings.Set("PageTurnKey", "pgdn");
            // Starting from pgdn, each press moves to the next key: click, right, space, then back
            // to pgdn.
            foreach (string next in new[] { "click", "right", "space", "pgdn" })
            {
                Ui.Do(() => button("Turn pages with").PerformClick());
                Assert.Equal(next, App.TurnKey);
            }

            // Ui.Later posts the click without waiting, because it opens a modal confirmation that
            // would block. The test waits for that form, then answers OK.
            Ui.Later(() => button("Clear all").PerformClick());
            Assert.True(Ui.WaitFor(() => Application.OpenForms.Cast<Form>().Any(f => f.Modal && f.Visible)));
            Ui.Do(() => Application.OpenForms.Cast<Form>().First(f => f.Modal).DialogResult = DialogResult.OK);
            Assert.True(Ui.WaitFor(() => app.Pages.Count == 0));
            Ui.Do(() => panel.Hide());
        }

        [Fact]
        public void APageThatNoLongerChangesEndsTakingAll()
        {
            using (Bitmap a = Sheet(1), b = Sheet(1), c = Sheet(2))
            {
                // Two sheets drawn alike compare as the same.
                Assert.True(App.Same(a, b));
                b.SetPixel(5, 5, Color.Red);                  // a caret blinking is still the same page
                Assert.True(App.Same(a, b));
                // A different sheet number changes the page enough for Same to tell the two apart.
                Assert.False(App.Same(a, c));
            }
        }

        [Fact]
        public void SearchablePdfGivesTheWordsWithTheSpacesBetweenThem()
        {
            PdfWriter w = new PdfWriter();
            foreach (string[] lines in new[] { new[] { "Page one", "Otters swim quickly", "River report" }, new[] { "Badgers dig tunnels", "Wood report" } })
            {
                // Each page is read for words in the app's language and written with those words,
                // so the PDF gets a text layer.
                PdfPage page = new PdfPage { Image = CaptureTests.Page(lines) };
                page.Read(Ui.App.Language);
                w.AddPicture(page.Image, page.Words());
            }
            string file = Path.GetTempFileName();
            w.Save(file);
            // pdftotext separates pages with a form feed, so each element is one page's text. Its
            // lines are checked with the spaces between words kept.
            string[] pages = Ui.Run("pdftotext", "\"" + file + "\" -").Split('\f');
            Assert.Equal(new[] { "Page one", "Otters swim quickly", "River report" }, pages[0].Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(new[] { "Badgers dig tunnels", "Wood report" }, pages[1].Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void PdfHoldsEachPageWithItsWordsInvisibleAtTheirPlaces()
        {
            OcrPage words = OcrPage.Parse("W\t0\t10\t20\t40\t10\tMina (Y4)\n", 1, 0, 100, 50);
            PdfWriter w = new PdfWriter();
            using (Bitmap b = new Bitmap(100, 50)) w.AddPicture(b, words);
            string file = Path.GetTempFileName();
            w.Save(file);
            // Code page 28591 (ISO-8859-1) maps each byte to one character, so string offsets
            // equal byte offsets for the xref check.
            string pdf = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(file));
            // 100 by 50 pixels at 72/96 = 0.75 points each give a page of 75 by 37.5 points.
            Assert.Contains("/MediaBox [0 0 75 37.5]", pdf);
            // 3 Tr is the PDF text mode that draws nothing, so the words can be searched and
            // copied but are not seen.
            Assert.Contains("BT 3 Tr", pdf);
            // The word is placed at x 7.5 points, and its parentheses are escaped with backslashes
            // inside the PDF string.
            Assert.Contains("1 0 0 1 7.5 16.5 Tm (Mina \\(Y4\\)) Tj", pdf);
            // Every object sits at the offset the cross-reference table gives for it.
            int xref = int.Parse(pdf.Substring(pdf.LastIndexOf("startxref") + 10).Split('\n')[0]);
            string[] rows = pdf.Substring(xref).Split('\n');
            // The table's first rows are the xref keyword, the subsection header and free entry 0,
            // so object n's row is rows[2 + n]. Its first 10 characters are the byte offset where
            // "n 0 obj" must begin.
            for (int n = 1; n <= 6; n++) Assert.StartsWith(n + " 0 obj", pdf.Substring(int.Parse(rows[2 + n].Substring(0, 10))));
        }
    }
}
