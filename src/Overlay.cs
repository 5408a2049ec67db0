/*
 * Lets the user pick part of one screen. The screen is grabbed once when the window opens. The
 * window draws a dimmed copy of that grab, shows the selection at full brightness, and draws a bar
 * of modes and actions over a blurred copy of the grab. A left press either hits a bar item or
 * starts a drag. Dragging updates the selection and repaints only the area that changed. Releasing
 * over at least 4×4 pixels cuts that area from the grab and passes it to Finish. Finish raises
 * Done at most once, with null meaning cancel. Mode, recording, area-only, collect and case flags
 * are shared through CaptureState, and changes call state.Redraw. Button rectangles are set while
 * painting, so hit tests use the most recent paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace TextSnap
{
    /// <summary>
    /// The fullscreen selection surface. The screen is grabbed once when this opens and drawn
    /// dimmed underneath; the selected part is drawn back at full brightness from that grab.
    /// </summary>
    /// <remarks>
    /// The window is drawn rather than made transparent, so nothing of this window ends up in
    /// what is captured: the selection is cut straight from the grab.
    /// </remarks>
    public class Overlay : Form
    {
        /// <summary>What a mode is for, offered under each name on the bar.</summary>
        public static readonly string[] Modes =
        {
            "text", "table", "scores", "contact", "qr", "explain", "picture"
        };

        /// <summary>What the bar calls each of them.</summary>
        public static readonly string[] ModeLabels =
        {
            "Text", "Table", "Scores", "Contact", "QR", "Explain", "Picture"
        };

        /// <summary>The screen as grabbed when this opened.</summary>
        private Bitmap shot;

        /// <summary>The same screen, darkened: drawn everywhere outside the selection.</summary>
        private Bitmap dimmed;

        /// <summary>The pointer at mouse-down, in this window's coordinates.</summary>
        private Point start;

        /// <summary>True while the mouse is held down over the selection.</summary>
        private bool dragging;

        /// <summary>True once a capture has finished, so a double end is not possible.</summary>
        private bool finished;

        /// <summary>True once the first click has been seen, recorded once only.</summary>
        private bool loggedClick = false;
        /// <summary>
        /// The display scale of this screen from Native.ScaleFor. It multiplies every design size
        /// through S and also picks the cursor size.
        /// </summary>
        private float scale;

        /// <summary>The screen this overlay covers.</summary>
        public Rectangle ScreenBounds;

        /// <summary>Whether the bar is drawn and clickable.</summary>
        public bool HasBar = false;

        /// <summary>The current selection, in this window's coordinates.</summary>
        private Rectangle sel = Rectangle.Empty;
        /// <summary>
        /// Set in OnPaint to the size label's width plus one. SetSel widens its repaint area by
        /// this amount, so it stays 0 until a label has been painted.
        /// </summary>
        private int labelWidth;                    // the size label's, as last drawn

        /// <summary>The shared state of this capture run.</summary>
        private CaptureState state;

        /// <summary>The colours the bar follows: the same palette the app has.</summary>
        private Palette pal;
        /// <summary>
        /// Created already scaled in the constructor and disposed in Dispose.
        /// </summary>
        private Font barFont, hintFont, smallFont;

        /// <summary>
        /// The scale is read before the fonts and the cursor are made, and the grab is taken before
        /// the dimmed copy, because each later step uses the earlier value.
        /// </summary>
        public Overlay(Screen screen, CaptureState st)
        {
            state = st;
            pal = Palette.Current;
            ScreenBounds = screen.Bounds;
            scale = Native.ScaleFor(ScreenBounds);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // Every size below is scaled by hand through S, so no automatic scaling.
            AutoScaleMode = AutoScaleMode.None;
            ShowInTaskbar = false;
            TopMost = true;
            // The form sees key presses first, so Escape, Enter and Tab reach OnKeyDown.
            KeyPreview = true;
            DoubleBuffered = true;
            Cursor = BigCross.For(scale);
            BackColor = Color.Black;

            // The window covers exactly the screen, so window pixel (x, y) is grab pixel (x, y).
            // Painting and cloning rely on this.
            Bounds = ScreenBounds;

            barFont = Fonts.Semibold(13.5f, scale);
            hintFont = Fonts.Ui(13f, scale);
            smallFont = Fonts.Semibold(13f, scale);

            // One grab, then the dimmed layer is drawn out of it. The selection is cut
            // from this same image, so nothing is captured twice.
            shot = Native.CaptureScreen(ScreenBounds);
            // A copy of the grab with near-black at alpha 120 of 255 painted over it, so each
            // pixel keeps a little over half of its brightness.
            dimmed = new Bitmap(shot);
            using (var g = Graphics.FromImage(dimmed))
            using (var dim = new SolidBrush(Color.FromArgb(120, 5, 8, 13)))
                g.FillRectangle(dim, 0, 0, dimmed.Width, dimmed.Height);
        }

        /// <summary>A capture has finished over this screen: an image, or none if cancelled.</summary>
        public event EventHandler<CaptureEventArgs> Done;

        /// <summary>The case chip was clicked.</summary>
        public event EventHandler<EventArgs> CaseMenuRequested;

        /// <summary>Collect was toggled.</summary>
        public event EventHandler<EventArgs> CollectToggled;

        /// <summary>Pages to PDF was chosen.</summary>
        public event EventHandler<EventArgs> PagesRequested;

        /// <summary>History was chosen.</summary>
        public event EventHandler<EventArgs> HistoryRequested;

        /// <summary>Record was chosen.</summary>
        public event EventHandler<EventArgs> RecordRequested;
        /// <summary>
        /// Rounds v × scale with Math.Round, which rounds halves to even. At scale 1.5, S(11) is
        /// 16.5, which becomes 16; at scale 1.25, S(46) is 57.5, which becomes 58.
        /// </summary>
        private int S(float v) { return (int)Math.Round(v * scale); }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Applies the screen rectangle again once the window is shown, so it covers
            // ScreenBounds as displayed.
            Bounds = ScreenBounds;
        }

        /// <summary>
        /// The first matching test wins: recording comes before area-only, and area-only comes
        /// before the mode. Text, table, scores and contact all share the last line.
        /// </summary>
        private string Hint { get {
            if (state.Recording) return "Drag over what to record  ·  Enter records the whole screen  ·  Esc to cancel";
            if (state.AreaOnly) return "Draw the page area. It stays until you change it  ·  Esc to cancel";
            if (state.Mode == "picture") return "Drag over what you want as a picture  ·  Enter or Whole screen takes all of this screen  ·  Esc to cancel";
            if (state.Mode == "qr") return "Drag over the QR code  ·  Esc to cancel";
            if (state.Mode == "explain") return "Drag over a score, a term, a sentence or a table row  ·  Tab changes what to read  ·  Esc to cancel";
            return "Drag over the text  ·  Tab changes what to read  ·  Esc to cancel";
        } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            // What needs painting, in this window's own pixels. The dim is drawn over exactly
            // that region, so a repaint costs what the region costs rather than the whole screen.
            var whole = new Rectangle(0, 0, shot.Width, shot.Height);
            // The dirty area is limited to the grab. Source and destination rectangles are equal
            // because window and grab coordinates are the same.
            Rectangle clip = Rectangle.Intersect(e.ClipRectangle, whole);
            // Nothing inside the grab needs painting, so the bar and hint are skipped too.
            if (clip.Width <= 0 || clip.Height <= 0) { return; }
            g.DrawImage(dimmed, clip, clip, GraphicsUnit.Pixel);
            if (sel.Width > 0 && sel.Height > 0)
            {
                // The selection is drawn undimmed, straight from the grab.
                Rectangle keep = Rectangle.Intersect(sel, clip);
                // The selection may lie partly outside the dirty area. Only the overlapping part
                // is redrawn bright.
                if (keep.Width > 0 && keep.Height > 0)
                    g.DrawImage(shot, keep, keep, GraphicsUnit.Pixel);

                // Line width is 1.5 design units, rounded and never below 1. Scale 1 gives 2,
                // scale 1.25 gives 2, scale 2 gives 3.
                float border = Math.Max(1f, (float)Math.Round(1.5f * scale));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The glow pen is four borders wide and centred two borders outside the selection.
                // It therefore covers the band from the selection's edge to four borders out.
                using (var glow = new Pen(Color.FromArgb(110, 76, 194, 255), border * 4))
                using (var line = new Pen(Color.White, border))
                {
                    // Area-only selections get a dashed outline.
                    if (state.AreaOnly) { line.DashStyle = DashStyle.Dash; }
                    g.DrawRectangle(glow, sel.X - border * 2, sel.Y - border * 2,
                        sel.Width + border * 4 - 1, sel.Height + border * 4 - 1);
                    // One pixel is taken off each size because DrawRectangle covers width + 1 by
                    // height + 1 pixels.
                    g.DrawRectangle(line, sel.X, sel.Y, sel.Width - 1, sel.Height - 1);
                }

                // Builds text such as "640 × 480 · Text". The label comes from ModeLabels at the
                // mode's index in Modes, so state.Mode must be one of Modes here.
                string dims = sel.Width + " × " + sel.Height + (state.Recording ? " · To record" : state.AreaOnly ? " · Page area" : " · " + ModeLabels[Array.IndexOf(Modes, state.Mode)]);
                var dimSize = TextRenderer.MeasureText(dims, smallFont);
                int dy = sel.Bottom + S(8);
                // The label goes below the selection unless it would pass the bottom edge. At
                // scale 1 on a 1080-high grab, with sel.Bottom at 1060 and a 20-pixel label, 1068
                // + 20 + 8 = 1096 > 1080, so the label moves to sel.Y − 34.
                if (dy + dimSize.Height + S(8) > shot.Height) { dy = sel.Y - dimSize.Height - S(14); }
                var dr = new RectangleF(sel.X, dy, dimSize.Width + S(8), dimSize.Height + S(6));
                // Saved so the next SetSel can repaint a label wider than the selection.
                labelWidth = (int)dr.Width + 1;
                Draw.Fill(g, dr, S(8), Color.FromArgb(235, 19, 26, 38));
                TextRenderer.DrawText(g, dims, smallFont, Rectangle.Round(dr), Color.FromArgb(238, 241, 246), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            // The bar and hint are hidden during a drag. DrawBar runs first so DrawHint sees the
            // current barRect.
            if (HasBar && !dragging)
            {
                DrawBar(g);
                DrawHint(g);
            }
        }

        private void DrawHint(Graphics g)
        {
            string text = Hint;
            var size = TextRenderer.MeasureText(text, hintFont, Size.Empty, TextFormatFlags.NoPadding);
            // The hint sits 10 units above the bar. When there is no bar (area-only), it sits 40
            // units above the bottom edge.
            float top = barRect.IsEmpty ? shot.Height - S(40) : barRect.Y - S(10);
            // Centred across the grab, with 14 units of padding on each side of the measured text.
            var hr = new RectangleF((shot.Width - size.Width) / 2f - S(14), top - size.Height - S(12), size.Width + S(28), size.Height + S(12));
            // A radius of half the height makes a pill shape.
            Draw.Fill(g, hr, hr.Height / 2f, Color.FromArgb(205, 22, 29, 42));
            TextRenderer.DrawText(
                g, text, hintFont,
                new Point((int)(hr.X + S(14)), (int)(hr.Y + (hr.Height - size.Height) / 2f)),
                Color.FromArgb(225, 230, 238),
                TextFormatFlags.NoPadding);
        }

        // ---------------------------------------------------------- the bar

        private class BarItem { public string Kind; public string Id; public string Label; public string Icon; public float W; public RectangleF R; public int Hit; }

        /// <summary>
        /// Rebuilds the list on every paint, since labels depend on mode, case and collect state.
        /// Hit codes are 0–6 for the indexes into Modes, 10 case, 11 collect, 12 history, 13 close,
        /// 20 pages, 21 record and 22 whole screen. Separators get −1 and are never hit.
        /// </summary>
        private void BuildItems(Graphics g)
        {
            items.Clear();
            // Only the first six modes go here. Picture is added after a separator with hit code
            // 6, which still indexes Modes.
            for (int i = 0; i < 6; i++)
                Add("mode", Modes[i], ModeLabels[i], Modes[i] == "explain" ? "info" : Modes[i], i);
            Add("sep", "", "", null, -1);
            Add("mode", "picture", "Picture", "picture", 6);
            // Whole screen is offered only in picture mode.
            if (state.Mode == "picture") { Add("action", "whole", "Whole screen", "corners", 22); }
            Add("action", "pages", "Pages to PDF", "pages", 20);
            Add("action", "record", "Record", "record", 21);
            Add("sep", "", "", null, -1);
            CaseInfo c = Cases.Find(state.CaseKey);
            Add("case", "case", c == null ? "No case" : c.Name, null, 10);
            Add("collect", "collect", state.Collecting ? "Collecting · " + state.CollectCount : "Collect", state.Collecting ? null : "plus", 11);
            Add("sep", "", "", null, -1);
            Add("action", "history", "History", "clock", 12);
            Add("close", "close", "", "close", 13);

            // Measured width is pad + kw + icon + text + pad. A mode with 30-pixel text at scale 1
            // is 11 + 15 + 7 + 30 + 11 = 74. kw + icon equals DrawBar's icon S(15) + gap S(7) for
            // icon items, and dot S(8) + gap S(7) for dotted ones.
            int pad = S(11), gap = S(15), icon = S(7);
            foreach (var it in items)
            {
                // Separators and the close button have fixed widths and no text.
                if (it.Kind == "sep") { it.W = S(9); continue; }
                if (it.Kind == "close") { it.W = S(34); continue; }
                float tw = TextRenderer.MeasureText(it.Label, barFont, Size.Empty, TextFormatFlags.NoPadding).Width;
                float kw = it.Kind == "case" || (it.Kind == "collect" && state.Collecting) ? S(8) : gap;
                // The case item also reserves room for its chevron.
                it.W = pad + kw + icon + tw + pad + (it.Kind == "case" ? S(4) + S(12) : 0);
            }
        }

        private void Add(string kind, string id, string label, string icon, int hit)
        {
            items.Add(new BarItem { Kind = kind, Id = id, Label = label, Icon = icon, Hit = hit });
        }

        /// <summary>
        /// Set by DrawBar and left empty in area-only mode. It is used by the hint, HitBar, hover
        /// repaints and CaseMenuPoint.
        /// </summary>
        private RectangleF barRect;
        private Bitmap frosted;
        /// <summary>
        /// The rectangle that frosted was made for. A new blur is made only when the bar moves or
        /// resizes.
        /// </summary>
        private Rectangle frostedFor;

        // The bar's glass is a blur of the desktop behind it, drawn from the screen this
        // overlay already holds.
        private void Frost(Rectangle r)
        {
            // The bar usually stays in place between paints, so the cached blur is reused.
            if (frosted != null && frostedFor == r) { return; }
            if (frosted != null) { frosted.Dispose(); }
            frostedFor = r;
            var src = Rectangle.Intersect(r, new Rectangle(0, 0, shot.Width, shot.Height));
            // Shrinks to a tenth in each direction and never below 1 pixel. An 800×46 bar becomes
            // 80×4.
            int bw = Math.Max(1, src.Width / 10), bh = Math.Max(1, src.Height / 10);
            using (var small = new Bitmap(bw, bh))
            {
                using (var g = Graphics.FromImage(small))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(shot, new Rectangle(0, 0, bw, bh), src, GraphicsUnit.Pixel);
                }
                // Scaling the small copy back up with bilinear filtering smears it into a blur,
                // which is then tinted at alpha 212.
                frosted = new Bitmap(Math.Max(1, src.Width), Math.Max(1, src.Height));
                using (var g = Graphics.FromImage(frosted))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    // Half-pixel offset lines up pixel centres for the upscale.
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(small, new Rectangle(0, 0, frosted.Width, frosted.Height));
                    using (var dim = new SolidBrush(Color.FromArgb(212, 20, 27, 40)))
                        g.FillRectangle(dim, 0, 0, frosted.Width, frosted.Height);
                }
            }
        }

        private void DrawBar(Graphics g)
        {
            // No bar in area-only mode. The empty barRect makes HitBar report every point as off
            // the bar.
            if (state.AreaOnly) { barRect = RectangleF.Empty; return; }
            var ink = Color.FromArgb(240, 243, 248);  // Bright
            var muted = Color.FromArgb(190, 198, 212);// Muted

            BuildItems(g);
            int barH = S(46), btnH = S(34), icon = S(15), pad = S(11), gap = S(7);
            // Inner width is 6 units of padding on each side, plus each item's width and a 2-unit
            // gap after each.
            float inner = S(6) * 2;
            foreach (var it in items) inner += it.W + S(2);
            float x0 = (float)Math.Round((shot.Width - inner) / 2f);
            // The bar's bottom edge sits 40 units above the screen bottom.
            float y0 = shot.Height - S(40) - barH;
            barRect = new RectangleF(x0, y0, inner, barH);

            var fr = Rectangle.Round(barRect);
            Frost(fr);

            g.SmoothingMode = SmoothingMode.AntiAlias;

            // A soft shadow under the bar.
            for (int i = 1; i <= 4; i++)
            {
                // Four layers, each offset 6 units down and 2 units wider than the last. Each has
                // alpha 14, so the middle stacks up to alpha 56.
                var sh = RectangleF.Inflate(new RectangleF(x0, y0 + S(6), inner, barH), S(2) * i, S(2) * i);
                using (var path = Draw.RoundRect(sh, S(15) + S(2) * i))
                using (var sb = new SolidBrush(Color.FromArgb(14, 0, 0, 0)))
                    g.FillPath(sb, path);
            }

            using (var path = Draw.RoundRect(barRect, S(15)))
            {
                // The blur is clipped to the rounded shape, then the previous clip is restored for
                // the items.
                var old = g.Clip;
                g.SetClip(path, CombineMode.Intersect);
                g.DrawImage(frosted, fr.X, fr.Y, frosted.Width, frosted.Height);
                g.Clip = old;
            }
            Draw.Outline(g, barRect, S(15), Color.FromArgb(34, 255, 255, 255));

            float x = x0 + S(6);
            float cy = y0 + (barH - btnH) / 2f;
            var c = Cases.Find(state.CaseKey);

            foreach (var it in items)
            {
                // These rectangles are what HitBar and CaseMenuPoint test after the paint.
                it.R = new RectangleF(x, cy, it.W, btnH);
                if (it.Kind == "sep")
                {
                    using (var sep = new SolidBrush(Color.FromArgb(34, 255, 255, 255)))
                        g.FillRectangle(sep, x + it.W / 2f, cy + S(7), Math.Max(1, S(1)), btnH - S(14));
                    x += it.W + S(2);
                    continue;
                }

                bool active = it.Kind == "mode" && state.Mode == it.Id;
                // A separator never gets here, so hover at −1 (nothing hovered) lights no item.
                bool lit = hover == it.Hit;
                var label = active ? ink : muted;

                // Active collect is tinted green regardless of mode, and hovering makes the tint
                // stronger.
                if (it.Kind == "collect" && state.Collecting)
                {
                    Draw.Fill(g, it.R, S(10), Color.FromArgb(lit ? 70 : 48, 98, 211, 148));
                    label = Color.FromArgb(142, 230, 180);
                }
                else if (active)
                {
                    Draw.Fill(g, it.R, S(10), Color.FromArgb(34, 255, 255, 255));
                }
                else if (lit)
                {
                    Draw.Fill(g, it.R, S(10), Color.FromArgb(20, 255, 255, 255));
                }

                if (it.Kind == "close")
                {
                    Draw.Glyph(g, "close", new RectangleF(it.R.X + (it.W - S(13)) / 2, cy + (btnH - S(13)) / 2, S(13), S(13)), muted, Math.Max(1.4f, 1.8f * scale));
                    x += it.W + S(2);
                    continue;
                }

                float gx = it.R.X + pad;
                // The case item and active collect show a coloured dot instead of an icon. The
                // case dot is grey when no case is found.
                if (it.Kind == "case" || (it.Kind == "collect" && state.Collecting))
                {
                    var col = it.Kind == "collect"
                        ? Color.FromArgb(98, 211, 148)
                        : (c == null ? Color.FromArgb(120, 130, 146) : pal.Area(c.Root.Colour));
                    using (var br = new SolidBrush(col))
                        g.FillEllipse(br, gx, cy + (btnH - S(8)) / 2f, S(8), S(8));
                    gx += S(8) + gap;
                    if (it.Kind == "case") { label = ink; }
                }
                else
                {
                    Draw.Glyph(g, it.Icon, new RectangleF(gx, cy + (btnH - icon) / 2, icon, icon), label, Math.Max(1.3f, 1.7f * scale));
                    gx += icon + gap;
                }

                TextRenderer.DrawText(
                    g, it.Label, barFont,
                    new Point((int)gx, (int)(cy + (btnH - barFont.Height) / 2f)),
                    label, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

                if (it.Kind == "case")
                {
                    // The chevron fills the space BuildItems reserved at the right.
                    Draw.Glyph(g, "chevron", new RectangleF(it.R.Right - pad - S(12), cy + (btnH - S(12)) / 2, S(12), S(12)), muted, Math.Max(1.4f, 1.9f * scale));
                }

                x += it.W + S(2);
            }
        }

        /// <summary>Where the case menu should open, under the case item.</summary>
        public PointF CaseMenuPoint
        {
            // Before the first bar paint, the list is empty and the bar's origin is returned.
            get
            {
                foreach (var it in items)
                {
                    if (it.Kind == "case") return new PointF(it.R.X, barRect.Y);
                }
                return new PointF(barRect.X, barRect.Y);
            }
        }

        private int hover = -1;
        private List<BarItem> items = new List<BarItem>();

        /// <summary>A button's hit code, -1 over the bar, -2 off it.</summary>
        private int HitBar(Point p)
        {
            // −2 covers no bar, an empty bar, or a point outside it. −1 means on the bar but not
            // on a button.
            if (!HasBar || barRect.IsEmpty || !barRect.Contains(p)) return -2;
            foreach (var it in items)
            {
                if (it.Hit >= 0 && it.R.Contains(p)) return it.Hit;
            }
            return -1;
        }

        /// <summary>
        /// Both the old and new rectangles are repainted so the previous outline and label are
        /// erased.
        /// </summary>
        private void SetSel(Rectangle r)
        {
            Rectangle old = sel;
            sel = r;
            // Only the changed area repaints, so a drag does not flash the whole screen.
            Rectangle region = Rectangle.Union(old, sel);
            // The margin covers the glow and the label above or below. At scale 1 it is 70 pixels.
            int pad = S(40) + 30;
            region.Inflate(pad, pad);
            // The label starts at the selection's left and can be wider than the selection.
            region = Rectangle.Union(region, new Rectangle(Math.Max(old.X, sel.X), region.Y, labelWidth + pad, region.Height));
            Invalidate(region);
        }

        // ------------------------------------------------------------ input

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!dragging)
            {
                int h = HitBar(e.Location);
                // Off-bar and bar-background both count as no hover. The cursor still tells them
                // apart.
                int hb = h >= 0 ? h : -1;
                Cursor = h == -2 ? BigCross.For(scale) : (h >= 0 ? Cursors.Hand : Cursors.Default);
                if (hb != hover)
                {
                    hover = hb;
                    // Repaints only the bar, 4 pixels larger on each side.
                    Invalidate(Rectangle.Round(RectangleF.Inflate(barRect, 4, 4)));
                }
                return;
            }
            // The rectangle is normalised for any drag direction and limited to the grab. From
            // (100,100) to (40,160), it gives x 40, y 100 and size 60×60.
            int x = Math.Min(start.X, e.X), y = Math.Min(start.Y, e.Y);
            int width = Math.Abs(e.X - start.X), height = Math.Abs(e.Y - start.Y);
            SetSel(Rectangle.Intersect(new Rectangle(x, y, width, height), new Rectangle(0, 0, shot.Width, shot.Height)));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Logged once per overlay.
            if (!loggedClick)
            {
                loggedClick = true;
                Native.Log("Capture: first click received");
            }
            // A right click cancels at any time, even mid-drag.
            if (e.Button == MouseButtons.Right)
            {
                Finish(null, Rectangle.Empty);
                return;
            }
            if (e.Button != MouseButtons.Left) return;

            if (HasBar)
            {
                int hit = HitBar(e.Location);
                // Mode hits are indexes into Modes. The mode is saved under LastMode, and other
                // windows follow through Redraw.
                if (hit >= 0 && hit < Modes.Length)
                {
                    state.Mode = Modes[hit];
                    Settings.Set("LastMode", state.Mode);
                    state.Redraw();
                    return;
                }
                if (hit == 10)
                {
                    if (CaseMenuRequested != null) CaseMenuRequested(this, EventArgs.Empty);
                    return;
                }
                if (hit == 11)
                {
                    if (CollectToggled != null) CollectToggled(this, EventArgs.Empty);
                    state.Redraw();
                    return;
                }
                if (hit == 13)
                {
                    Finish(null, Rectangle.Empty);
                    return;
                }
                if (hit == 22)
                {
                    WholeScreen();
                    return;
                }
                // Done fires as cancelled before the chosen request is raised.
                if (hit == 12 || hit == 20 || hit == 21)
                {
                    EventHandler<EventArgs> request = hit == 12 ? HistoryRequested : (hit == 21 ? RecordRequested : PagesRequested);
                    Finish(null, Rectangle.Empty);
                    if (request != null) request(this, EventArgs.Empty);
                    return;
                }
                // A press on the bar background does nothing. A press off the bar, or any press
                // when there is no bar, starts a drag.
                if (hit == -1) return;
            }

            dragging = true;
            start = e.Location;
            // A full repaint is needed because the bar and hint disappear while dragging.
            Invalidate();
            SetSel(new Rectangle(e.Location, Size.Empty));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (!dragging || e.Button != MouseButtons.Left) return;
            dragging = false;
            // Anything under 4 pixels in either direction counts as a click. The selection is
            // cleared and the overlay stays open.
            if (sel.Width < 4 || sel.Height < 4)
            {
                sel = Rectangle.Empty;
                Invalidate();
                return;
            }

            // Window coordinates are turned into desktop coordinates by adding the screen's
            // origin.
            Rectangle screenRect = new Rectangle(ScreenBounds.X + sel.X, ScreenBounds.Y + sel.Y, sel.Width, sel.Height);
            // A copy of the selected part of the grab, containing nothing of this window.
            Finish(shot.Clone(sel, PixelFormat.Format32bppArgb), screenRect);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Finish(null, Rectangle.Empty);
                return;
            }
            // Recording takes the whole screen on Enter, before the picture-mode check.
            if (e.KeyCode == Keys.Return && state.Recording)
            {
                // Enter records the whole screen. A one-pixel placeholder is passed, not null:
                // null means cancel.
                Finish(new Bitmap(1, 1), ScreenBounds);
                return;
            }
            if (e.KeyCode == Keys.Return && state.Mode == "picture" && !state.AreaOnly)
            {
                WholeScreen();
                return;
            }
            if (e.KeyCode == Keys.Tab && !state.AreaOnly)
            {
                int i = Array.IndexOf(Modes, state.Mode);
                // Shift moves back by adding Length − 1, which is −1 modulo Length. From "text"
                // (0), Shift+Tab goes to "picture" (6).
                i = (i + (e.Shift ? Modes.Length - 1 : 1)) % Modes.Length;
                state.Mode = Modes[i];
                Settings.Set("LastMode", state.Mode);
                state.Redraw();
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Tab would otherwise move focus and never reach OnKeyDown. Returning true marks it
            // handled.
            if ((keyData & Keys.KeyCode) == Keys.Tab)
            {
                OnKeyDown(new KeyEventArgs(keyData));
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        private void WholeScreen()
        {
            // Clones the whole grab and pairs it with the screen's desktop rectangle.
            Finish(shot.Clone(new Rectangle(0, 0, shot.Width, shot.Height), PixelFormat.Format32bppArgb), ScreenBounds);
        }

        /// <summary>
        /// The finished flag ignores every call after the first, whether from a key, a click or a
        /// mouse release.
        /// </summary>
        public void Finish(Bitmap image, Rectangle screenRect)
        {
            if (finished) return;
            finished = true;
            // The image is handed over through the event and the handler owns it; with no
            // handler it is disposed here.
            var h = Done;
            var a = new CaptureEventArgs { Image = image, ScreenRect = screenRect, Cancelled = image == null };
            if (h != null) h(this, a);
            else if (image != null) image.Dispose();
        }

        /// <summary>
        /// Releases the grab, the dimmed and blurred copies, and the three fonts.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (shot != null) { shot.Dispose(); shot = null; }
                if (dimmed != null) { dimmed.Dispose(); dimmed = null; }
                if (frosted != null) { frosted.Dispose(); frosted = null; }
                barFont.Dispose(); hintFont.Dispose(); smallFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
