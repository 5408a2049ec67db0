/*
 * Shows a borderless, always-on-top strip of buttons that never takes focus, centred near the
 * bottom of a screen's working area. ShowFor rebuilds the button list from the page count and from
 * App.Instance state. It measures each label to lay the buttons out left to right, then sizes the
 * window to fit and rounds its corners. OnPaint draws from that same list and note, and the mouse
 * handlers hit-test it to track hover and hand clicks to App.Instance. ShowFor has to run before
 * any button can be drawn or clicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TextSnap {
    // ---- The Pages bar --------------------------------------------------------------------------

    // One line, along the bottom of the screen, like a little toolbar: Add the next page, Take all
    // the pages, Start again - and see them. Nothing of Windows shows around it.
    public class PagesBar : Form {
        [DllImport("gdi32.dll")] static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);

        /// <summary>
        /// Answer to WM_MOUSEACTIVATE that lets a click reach the bar without activating it, so
        /// focus stays in the window the user was in.
        /// </summary>
        const int MA_NOACTIVATE = 3;

        /// <summary>
        /// Scale of the primary screen, taken once when the bar is made; every pixel size goes
        /// through S.
        /// </summary>
        readonly float sc;
        /// <summary>
        /// The buttons in display order; hover holds an index into this list, so it is rebuilt
        /// whole on each ShowFor.
        /// </summary>
        readonly List<Hit> hits = new List<Hit>();
        int hover = -1;
        string note = "";                                      // the short message shown before the buttons

        readonly Color bg = Color.FromArgb(30, 33, 41);
        readonly Color text = Color.FromArgb(238, 241, 246);
        readonly Color quiet = Color.FromArgb(160, 168, 182);
        readonly Color btn = Color.FromArgb(48, 53, 64);
        readonly Color btnHover = Color.FromArgb(60, 66, 80);
        readonly Color blue = Color.FromArgb(37, 99, 214);
        readonly Color blueHover = Color.FromArgb(52, 116, 232);

        /// <summary>
        /// All drawing is done in OnPaint, double-buffered, and sizes are scaled by hand through S
        /// instead of by WinForms.
        /// </summary>
        public PagesBar() {
            sc = Native.ScaleFor(Screen.PrimaryScreen.Bounds);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = bg;
            AutoScaleMode = AutoScaleMode.None;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        /// <summary>
        /// For example, with sc 1.5, S(52) gives 78 pixels.
        /// </summary>
        int S(float v) { return (int)Math.Round(v * sc); }

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams {
            // WS_EX_NOACTIVATE, WS_EX_TOOLWINDOW and WS_EX_TOPMOST keep the bar out of focus and
            // off Alt+Tab, and CS_DROPSHADOW gives it a shadow.
            get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x08000000 | 0x00000080 | 0x00000008; cp.ClassStyle |= 0x00020000; return cp; }
        }
        protected override void WndProc(ref Message m) {
            if (m.Msg == 0x0021) { m.Result = (IntPtr)MA_NOACTIVATE; return; }
            base.WndProc(ref m);
        }

        /// <summary>
        /// count is the number of pages taken so far, key is the shortcut text shown on the add
        /// button, and area chooses which screen the bar appears on.
        /// </summary>
        public void ShowFor(int count, string key, Rectangle area, string message) {
            note = message ?? "";
            hits.Clear();
            CaseInfo c = Cases.Find(App.Instance.PagesCaseKey);
            hits.Add(new Hit("case", c == null ? "Choose the child" : "For " + c.Name));
            // While all pages are being taken, a single Stop button stands in for add, take-all
            // and make.
            if (App.Instance.TakingAll) {
                hits.Add(new Hit("stop", "Stop") { Key = "Esc", Primary = true });
            } else {
                // With count 0 the button reads "Add the first page"; with count 2 it reads "Add
                // page 3".
                hits.Add(new Hit("add", count == 0 ? "Add the first page" : "Add page " + (count + 1)) { Key = key, Primary = true });
                hits.Add(new Hit("all", count == 0 ? "Take all the pages" : "Take the rest"));
                if (count > 0) hits.Add(new Hit("make", "Make the PDF"));
            }
            hits.Add(new Hit("pages", count == 1 ? "1 page" : count + " pages"));
            if (!App.Instance.TakingAll && count > 0) hits.Add(new Hit("restart", "Start again"));
            hits.Add(new Hit("close", "×"));

            int H = S(52), gap = S(8), pad = S(10);
            int x = pad;
            using (Font f = Fonts.Semibold(13.5f, sc)) using (Font hintF = Fonts.Ui(12f, sc)) using (Font noteF = Fonts.Ui(13f, sc)) {
                if (note.Length > 0) x += TextRenderer.MeasureText(note, noteF).Width + S(14);
                foreach (Hit h in hits) {
                    // The close button has a fixed width; other buttons are their label plus 28 of
                    // padding, plus the shortcut chip and 14 of spacing when they have a key.
                    int w = h.Id == "close" ? S(34) : TextRenderer.MeasureText(h.Text, f).Width + S(28)
                        + (string.IsNullOrEmpty(h.Key) ? 0 : TextRenderer.MeasureText(h.Key, hintF).Width + S(14));
                    // Every button sits 8 scaled pixels in from the top and bottom of the bar.
                    h.R = new RectangleF(x, S(8), w, H - S(16));
                    x += w + gap;
                }
            }
            // An empty area falls back to the primary screen.
            Rectangle work = Screen.FromRectangle(area.IsEmpty ? Screen.PrimaryScreen.Bounds : area).WorkingArea;
            // x ends with one gap too many after the last button, so the gap is taken off and the
            // end padding added.
            ClientSize = new Size(x - gap + pad, H);
            Location = new Point(work.Left + (work.Width - Width) / 2, work.Bottom - Height - S(18));
            // The +1 lets the rounded shape cover the last row and column of the window.
            // FromHrgn copies the region, so the handle is deleted after it, and the last call's
            // region goes with it.
            IntPtr rgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, S(18), S(18));
            Region old = Region;
            Region = Region.FromHrgn(rgn);
            DeleteObject(rgn);
            if (old != null) old.Dispose();
            // A bar that is already showing is only repainted, so it does not flash.
            if (!Visible) Show();
            Invalidate();
        }

        /// <summary>
        /// Returns the first button under the point, or -1 over the note or the gaps between
        /// buttons.
        /// </summary>
        int At(Point p) {
            for (int i = 0; i < hits.Count; i++) if (hits[i].R.Contains(p)) return i;
            return -1;
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            int i = At(e.Location);
            // The bar repaints only when the button under the mouse changes, not on every move.
            if (i != hover) { hover = i; Cursor = i >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); }
        protected override void OnMouseClick(MouseEventArgs e) {
            int i = At(e.Location);
            if (i < 0) return;
            switch (hits[i].Id) {
                case "add": App.Instance.AddPageFromBar(); break;
                case "all": App.Instance.TakeAllPages(); break;
                case "stop": App.Instance.StopTakingAll("Stopped at " + App.Instance.Pages.Count + " pages"); break;
                case "make": App.Instance.MakePdf(); break;
                case "pages": App.Instance.OpenPagesPanel(); break;
                // Closing only hides the bar; the next ShowFor shows it again.
                case "close": Hide(); break;
                case "restart": App.Instance.StartPagesAgain(); break;
                case "case": {
                    RectangleF r = hits[i].R;
                    // The picker opens at the case button's left edge, level with the top of the
                    // bar, and the chosen key goes back to App.Instance.
                    CasePicker.Open(null, PointToScreen(new Point((int)r.X, 0)), true, App.Instance.PagesCaseKey, key => App.Instance.SetPagesCase(key));
                    break;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(bg);
            using (Font f = Fonts.Semibold(13.5f, sc)) using (Font hintF = Fonts.Ui(12f, sc)) using (Font noteF = Fonts.Ui(13f, sc)) {
                // The note fills the space from the left padding up to the first button.
                if (note.Length > 0)
                    TextRenderer.DrawText(g, note, noteF, new Rectangle(S(14), 0, (int)hits[0].R.X - S(14), ClientSize.Height), quiet,
                        TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                for (int i = 0; i < hits.Count; i++) {
                    Hit h = hits[i];
                    // Primary buttons are blue and others grey, while the close button takes the
                    // bar's own colour so only its mark shows until hovered.
                    Color c = h.Primary ? (i == hover ? blueHover : blue) : (i == hover ? btnHover : h.Id == "close" ? bg : btn);
                    Draw.Fill(g, h.R, S(10), c);
                    if (string.IsNullOrEmpty(h.Key))
                        TextRenderer.DrawText(g, h.Text, f, Rectangle.Round(h.R), h.Id == "close" ? quiet : text,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    else {
                        // The label is left-aligned and the key chip follows it; together they
                        // match the width ShowFor measured for this button.
                        int w = TextRenderer.MeasureText(h.Text, f).Width;
                        Rectangle tr = new Rectangle((int)h.R.X + S(14), (int)h.R.Y, w + S(2), (int)h.R.Height);
                        TextRenderer.DrawText(g, h.Text, f, tr, Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                        Size ks = TextRenderer.MeasureText(h.Key, hintF);
                        // The chip is the key text plus a little padding, centred in the button's
                        // height and drawn in translucent white.
                        RectangleF kr = new RectangleF(tr.Right + S(8), h.R.Y + (h.R.Height - ks.Height - S(6)) / 2f, ks.Width + S(4), ks.Height + S(6));
                        Draw.Fill(g, kr, S(6), Color.FromArgb(60, 255, 255, 255));
                        TextRenderer.DrawText(g, h.Key, hintF, Rectangle.Round(kr), Color.White,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    }
                }
            }
        }

        /// <summary>
        /// Id picks the action in OnMouseClick, and R is set by ShowFor's layout.
        /// </summary>
        private class Hit {
            public Hit(string id, string text) { Id = id; Text = text; }
            public string Id, Text, Key;
            public RectangleF R;
            public bool Primary;
        }
    }
}
