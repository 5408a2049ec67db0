using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TextSnap.Tests
{
    // Each mode through the capture run the tray starts: the overlays open, the area drawn is
    // handed over as a picture (one made here), and the OCR stand-in reads it.
    public class CaptureTests
    {
        /// <summary>
        /// Draws the lines as black text on white, for the OCR to read. The height grows 46 pixels
        /// a line, so three lines give 60 + 138 = 198.
        /// </summary>
        internal static Bitmap Page(params string[] lines)
        {
            Bitmap b = new Bitmap(900, 60 + 46 * lines.Length);
            using (Graphics g = Graphics.FromImage(b))
            using (Font f = new Font(Fonts.Sans, 26, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                for (int i = 0; i < lines.Length; i++)
                {
                    // Columns are split by "|", each at a fixed place across the page.
                    string[] cells = lines[i].Split('|');
                    // Cells start at x = 30, 360 and 690, and rows at y = 30, 76, 122, so three
                    // columns fit in the 900-pixel width.
                    for (int c = 0; c < cells.Length; c++) g.DrawString(cells[c], f, Brushes.Black, 30 + c * 330, 30 + i * 46);
                }
            }
            return b;
        }

        /// <summary>
        /// Runs one capture in the given mode through the tray menu. A null picture gives an empty
        /// area, as a drawing given up would. The overlays must all be gone once it ends.
        /// </summary>
        internal static void Capture(string mode, Bitmap picture)
        {
            App app = Ui.App;
            // Set before the click, because the run takes its mode from here, as the check on
            // State.Mode below proves.
            Settings.Set("LastMode", mode);
            NotifyIcon tray = (NotifyIcon)Ui.Field(app, "tray");
            Ui.Do(() => tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Capture text").PerformClick());
            Assert.True(Ui.WaitFor(() => app.State.Overlays.Count > 0 && app.State.Overlays[0].Visible));
            Assert.Equal(mode, app.State.Mode);
            Ui.Do(() => app.State.Overlays[0].Finish(picture, picture == null ? Rectangle.Empty : new Rectangle(Point.Empty, picture.Size)));
            Assert.Empty(app.State.Overlays);
        }

        /// <summary>
        /// Waits up to ms (60 seconds unless given) for the newest open note whose title starts
        /// with title. Disposed notes are passed over.
        /// </summary>
        static Toast Note(string title, int ms = 60000)
        {
            Toast t = null;
            Assert.True(Ui.WaitFor(() => (t = Application.OpenForms.OfType<Toast>().LastOrDefault(x => x.Title.StartsWith(title) && !x.IsDisposed)) != null, ms), "no note “" + title + "”");
            return t;
        }

        /// <summary>
        /// Copied to a list first, because closing a form changes Application.OpenForms while it is
        /// being walked.
        /// </summary>
        internal static void CloseAll<T>() where T : Form { Ui.Do(() => { foreach (T f in Application.OpenForms.OfType<T>().ToList()) f.Close(); }); }

        [Fact]
        public void TextCaptureIsCopiedKeptAndNoted()
        {
            int before = HistoryStore.Items.Count;
            // The web address in the second line is why the note must offer "Open the link".
            Capture("text", Page("Mina reads aloud with growing", "confidence, see www.example.org"));
            Toast t = Note("Copied");
            // The newest item is always at index 0.
            CaptureItem it = HistoryStore.Items[0];
            Assert.Equal(before + 1, HistoryStore.Items.Count);
            Assert.Equal("text", it.Kind);
            Assert.Contains("growing", it.Text);
            Assert.Equal(it.Text, Ui.Do(() => Clipboard.GetText()));
            Assert.Same(it, Ui.App.LastCapture);
            Assert.Contains(Ui.All(t).OfType<FlatButton>(), b => b.Text == "Open the link");
            Assert.Contains(Ui.All(t).OfType<FlatButton>(), b => b.Text == "Read aloud");
            CloseAll<Toast>();
        }

        [Fact]
        public void CancelledCaptureLeavesNoTraceAndAnEmptyReadSaysSo()
        {
            int before = HistoryStore.Items.Count;
            Capture("text", null);
            // A blank picture reads as no text. Neither this capture nor the cancelled one may add
            // to the history.
            Capture("text", new Bitmap(300, 100));
            Note("No text found there");
            Assert.Equal(before, HistoryStore.Items.Count);
            CloseAll<Toast>();
        }

        [Fact]
        public void TableCaptureKeepsItsColumnsAsTextAndHtml()
        {
            Capture("table", Page("Test|Score|Percentile", "Word Reading|92|30", "Spelling|78|7"));
            Note("Copied the table");
            CaptureItem it = HistoryStore.Items[0];
            Assert.Equal("table", it.Kind);
            // Cells are joined by tabs and rows by CRLF. The HTML form goes in Extra.
            Assert.Equal("Test\tScore\tPercentile\r\nWord Reading\t92\t30\r\nSpelling\t78\t7", it.Text);
            Assert.StartsWith("<table><tr><td>Test</td>", it.Extra);
            Assert.Equal(it.Text, Ui.Do(() => Clipboard.GetText()));
            CloseAll<Toast>();
        }

        [Fact]
        public void ScoresCaptureOpensTheScoresWindowWithItsRows()
        {
            Capture("scores", Page("Word Reading standard score 92, percentile 30", "Spelling standard score 78, percentile 7"));
            Assert.True(Ui.WaitFor(() => Ui.Open<ScoresWindow>() != null, 60000));
            ScoresWindow w = Ui.Open<ScoresWindow>();
            List<ScoreRow> rows = (List<ScoreRow>)Ui.Field(w, "rows");
            Assert.Equal(new[] { "Word Reading 92 30", "Spelling 78 7" }, rows.Select(r => r.Test + " " + r.Score + " " + r.Percentile).ToArray());
            Assert.Equal("scores", HistoryStore.Items[0].Kind);
            CloseAll<ScoresWindow>();
        }

        [Fact]
        public void ContactCaptureOpensTheContactWindowWithTheBriefing()
        {
            Capture("contact", Page("Mrs Jane Hollis, SENCo", "Oak Primary School", "Phone 01632 960123", "jane.hollis@oak.example.org"));
            Assert.True(Ui.WaitFor(() => Ui.Open<ContactWindow>() != null, 60000));
            ContactInfo info = (ContactInfo)Ui.Field(Ui.Open<ContactWindow>(), "info");
            Assert.Equal("Mrs Jane Hollis", info.Name);
            Assert.Equal("SENCo", info.Role);
            Assert.Equal("School", info.Group);
            Assert.Equal("01632 960123", info.Phone);
            Assert.Equal("Mrs Jane Hollis, SENCo\r\nOak Primary School\r\nPhone: 01632 960123\r\nEmail: jane.hollis@oak.example.org", info.ForBriefing());
            CloseAll<ContactWindow>();
        }

        [Fact]
        public void QrCaptureIsDecodedCopiedAndKept()
        {
            var writer = new ZXing.BarcodeWriter { Format = ZXing.BarcodeFormat.QR_CODE, Options = new ZXing.Common.EncodingOptions { Width = 300, Height = 300 } };
            Capture("qr", writer.Write("https://oak.example.org/parents"));
            Toast t = Note("Copied the QR code");
            Assert.Equal("qr", HistoryStore.Items[0].Kind);
            Assert.Equal("https://oak.example.org/parents", Ui.Do(() => Clipboard.GetText()));
            Assert.Contains(Ui.All(t).OfType<FlatButton>(), b => b.Text == "Open it");
            CloseAll<Toast>();
        }

        [Fact]
        public void ExplainUsesThePackForATermItHolds()
        {
            File.WriteAllText(Path.Combine(Native.DataDir, "think-pack.json"),
                "{\"version\":\"1.0\",\"terms\":[{\"term\":\"standard score\",\"also\":[\"SS\"],\"text\":\"A score where 100 is average.\"}]}");
            // Clears the static cached pack, so the file just written is the one loaded.
            typeof(ThinkPack).GetField("pack", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Capture("explain", Page("Her standard score was 92"));
            Toast t = Note("What it means");
            Assert.Equal("standard score: A score where 100 is average.", t.Body);
            CloseAll<Toast>();

            // A term the pack lacks is looked up on Grokipedia (the stand-in's pages).
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "web", "pages", "wiat.txt"),
                "Wechsler Individual Achievement Test\nA test of reading, writing and maths for ages 4 to 50.\n");
            Capture("explain", Page("Wechsler Individual Achievement Test"));
            Assert.Equal("Wechsler Individual Achievement Test: A test of reading, writing and maths for ages 4 to 50.", Note("What it means", 40000).Body);
            CloseAll<Toast>();
        }
    }
}
