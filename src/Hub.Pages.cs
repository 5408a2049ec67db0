using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TextSnap
{
    // Pages to PDF: one area of the screen taken page by page, the viewer turned between them,
    // and the pages made into one PDF.
    public partial class App
    {
        [DllImport("user32.dll")] static extern void mouse_event(uint flags, uint dx, uint dy, uint data, UIntPtr extra);

        public readonly List<PdfPage> Pages = new List<PdfPage>();
        public string PagesCaseKey = string.Empty, PagesSource = string.Empty;
        public bool TakingAll;
        Rectangle pageArea = Rectangle.Empty;
        IntPtr pagesWindow = IntPtr.Zero;
        PagesBar bar;
        PagesPanel panel;
        System.Windows.Forms.Timer taking;

        // The key that turns the viewer's page: pgdn, click, right or space.
        public static string TurnKey { get { return Settings.Str("PageTurnKey", "pgdn"); } }

        // The "page" shortcut, its tray item and the bar's "Pages to PDF": the page area is drawn
        // once, then each press adds the next page.
        void AddPage()
        {
            if (!License.Allows("pages")) return;
            if (pageArea.IsEmpty) ChoosePageArea();
            else AddPageNow(false);
        }

        void ChoosePageArea()
        {
            OpenOverlays(true, false, delegate(CaptureEventArgs e)
            {
                if (e.Cancelled) return;
                e.Image.Dispose();
                pageArea = e.ScreenRect;
                pagesWindow = sourceWindow;
                PagesSource = SourceName();
                PagesCaseKey = State.CaseKey;
                ShowPages("The page area is set");
            }, null, null);
        }

        void ShowPages(string message)
        {
            if (bar == null || bar.IsDisposed) bar = new PagesBar();
            bar.ShowFor(Pages.Count, KeyText("page"), pageArea, message);
            if (panel != null && !panel.IsDisposed && panel.Visible) panel.RefreshPages();
        }

        public void AddPageFromBar() { AddPageNow(false); }
        // The panel has the focus, so the viewer is brought back before its page is turned.
        public void AddPageFromPanel() { AddPageNow(true); }

        // The area as it shows now becomes the next page, its words read in the background when
        // the PDF is to be searchable; then, with TurnPage on, the viewer turns to the next one.
        PdfPage AddPageNow(bool fromPanel)
        {
            if (pageArea.IsEmpty) { ChoosePageArea(); return null; }
            PdfPage page = new PdfPage { Image = Native.CaptureScreen(pageArea) };
            if (Settings.Bool("SearchablePdf", true)) page.Read(Language);
            Pages.Add(page);
            ShowPages(null);
            if (Settings.Bool("TurnPage", false) && !TakingAll) Turn(fromPanel);
            return page;
        }

        // The page-turn key TurnKey names, sent to the viewer the pages come from.
        void Turn(bool bringBack)
        {
            if (bringBack || Native.GetForegroundWindow() != pagesWindow) Win.ForceFront(pagesWindow);
            switch (TurnKey)
            {
                case "right": Win.Press(0x27, false); break;
                case "space": Win.Press(0x20, false); break;
                // The viewer's › button: a click where the pointer rests on it.
                case "click": try { mouse_event(0x0002, 0, 0, 0, UIntPtr.Zero); mouse_event(0x0004, 0, 0, 0, UIntPtr.Zero); } catch (Exception e) { Native.Log("Page click: " + e.Message); } break;
                default: Win.Press(0x22, false); break;
            }
        }

        // Turns and adds until the page stops changing, or Stop or Esc.
        public void TakeAllPages()
        {
            if (!License.Allows("pages")) return;
            if (pageArea.IsEmpty) { ChoosePageArea(); return; }
            // With TurnPage on, the last page added has already turned the viewer to the next one.
            bool turned = Pages.Count > 0 && Settings.Bool("TurnPage", false);
            TakingAll = true;
            if (Pages.Count == 0) AddPageNow(false);
            ShowPages("Taking all the pages…");
            taking = new System.Windows.Forms.Timer { Interval = 900 };   // time for the viewer to draw the next page
            taking.Tick += delegate
            {
                if (Win.Down(0x1B)) { StopTakingAll("Stopped at " + Pages.Count + " pages"); return; }
                if (!turned) { Turn(false); turned = true; return; }
                turned = false;
                PdfPage last = Pages[Pages.Count - 1];
                PdfPage page = AddPageNow(false);
                if (page == null) StopTakingAll("Draw the page area again");      // the area was changed meanwhile
                else if (Same(last.Image, page.Image))
                {
                    Pages.Remove(page);
                    page.Dispose();
                    StopTakingAll("All " + Pages.Count + " pages taken");
                }
                else if (Pages.Count >= 500) StopTakingAll("Stopped at 500 pages");
                else ShowPages("Taking all the pages…");
            };
            taking.Start();
        }

        public void StopTakingAll(string why)
        {
            TakingAll = false;
            if (taking != null) { taking.Stop(); taking.Dispose(); taking = null; }
            ShowPages(why);
        }

        // Two grabs of the area are the same page when fewer than 1 in 5000 of their pixels differ
        // (a blinking caret is not a new page; a page number that changes is).
        public static bool Same(Bitmap a, Bitmap b)
        {
            if (a.Width != b.Width || a.Height != b.Height) return false;
            int[] pa = Pixels(a), pb = Pixels(b);
            int differ = 0, allowed = pa.Length / 5000;
            for (int i = 0; i < pa.Length; i++) if (pa[i] != pb[i] && ++differ > allowed) return false;
            return true;
        }

        static int[] Pixels(Bitmap b)
        {
            BitmapData d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try { int[] px = new int[b.Width * b.Height]; for (int y = 0; y < b.Height; y++) Marshal.Copy(d.Scan0 + y * d.Stride, px, y * b.Width, b.Width); return px; }
            finally { b.UnlockBits(d); }
        }

        // One PDF of the pages, in order, where the case's files go; kept in history and noted.
        public void MakePdf()
        {
            if (Pages.Count == 0) return;
            CaseInfo ci = Cases.Find(PagesCaseKey);
            try
            {
                string dir = Folder(ci);
                Directory.CreateDirectory(dir);
                string path = FreeName(dir, ChildFileName(ci, "Pages", DateTime.Now), ".pdf");
                PdfWriter pdf = new PdfWriter();
                StringBuilder text = new StringBuilder();
                foreach (PdfPage p in Pages)
                {
                    OcrPage words = p.Words();
                    pdf.AddPicture(p.Image, words);
                    if (words != null && !words.IsEmpty) text.Append(words.Text(true)).Append("\r\n\r\n");
                }
                pdf.Save(path);
                string thumb = Thumbnail(Pages[0].Image);
                Keep(new CaptureItem { When = DateTime.Now, Kind = "pages", CaseKey = PagesCaseKey, Source = PagesSource, Text = text.ToString().Trim(),
                    Extra = path + "|" + Pages.Count + " pages" + (thumb.Length > 0 ? "|" + thumb : string.Empty), PageCount = Pages.Count });
                ShowPages("PDF saved");
                SavedNote("PDF of " + Pages.Count + (Pages.Count == 1 ? " page" : " pages") + " saved" + (ci != null ? " in " + ci.First + "'s folder" : string.Empty), path);
            }
            catch (Exception e)
            {
                Native.Log("PDF: " + e);
                Toast.Pop("The PDF couldn't be saved", e.Message, "warn");
            }
        }

        public void OpenPagesPanel()
        {
            if (panel == null || panel.IsDisposed) panel = new PagesPanel();
            panel.RefreshPages();
            panel.Show();
            panel.Activate();
        }

        public void StartPagesAgain() { ClearPages(); }

        public void RemoveLastPage()
        {
            if (Pages.Count == 0) return;
            Pages[Pages.Count - 1].Dispose();
            Pages.RemoveAt(Pages.Count - 1);
            ShowPages(null);
        }

        public void ChangePageArea() { pageArea = Rectangle.Empty; ChoosePageArea(); }

        public void ClearPages()
        {
            foreach (PdfPage p in Pages) p.Dispose();
            Pages.Clear();
            ShowPages(null);
        }

        public void SetPagesCase(string key) { PagesCaseKey = key ?? string.Empty; ShowPages(null); }

        // The "picture" shortcut while pages are being taken: the page area as a picture.
        bool PagePicture()
        {
            if (pageArea.IsEmpty || bar == null || bar.IsDisposed || !bar.Visible) return false;
            using (Bitmap shot = Native.CaptureScreen(pageArea)) SavePicture(shot, Cases.Find(PagesCaseKey), PagesSource);
            return true;
        }
    }

    // A page kept for the PDF: its picture, and the words read from it.
    public class PdfPage : IDisposable
    {
        public Bitmap Image;
        OcrPage words;
        Thread reading;

        // Reads the words in the background; Words waits for them.
        public void Read(string lang)
        {
            Bitmap copy = new Bitmap(Image);
            reading = new Thread(delegate()
            {
                try { words = OcrEngine.Read(copy, lang); }
                catch (Exception e) { Native.Log("Page words: " + e.Message); }
                finally { copy.Dispose(); }
            });
            reading.IsBackground = true;
            reading.Start();
        }

        public OcrPage Words()
        {
            if (reading != null) reading.Join(60000);
            return words;
        }

        public void Dispose() { if (Image != null) Image.Dispose(); }
    }
}
