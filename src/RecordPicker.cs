/*
 * Shows a full-screen picker over one screen that lets the user record either the whole screen or
 * a dragged rectangle, with a countdown and a pointer option. The constructor reads the last
 * choices from Settings, and each change is written back as it happens. Mouse presses go through
 * OptionsClick and HitTest. A press either triggers a bar button or starts a drag, which
 * OnMouseMove applies from the saved start state and OnMouseUp ends. Render draws the mode's
 * overlay and then the bar and options panel on top. Go converts the choice to screen coordinates,
 * closes the form and raises RecordChosen, either at once or through Countdown.Run.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TextSnap {
// The recording version of the stage: choose whole screen or a selected area,
// set the timer, start.
public class RecordPicker : LayerForm {

    /// <summary>
    /// None serves three purposes: nothing is hovered, no drag is in progress, or the pointer is on
    /// the bar between buttons. Outside covers both "outside the selection" and anywhere off the
    /// bar in whole-screen mode.
    /// </summary>
    enum Hit { None, Whole, Area, Options, Record, Close, Inside, N, S, E, W, NE, NW, SE, SW, Outside }

    /// <summary>
    /// Index i matches optTimer[i], and both the click test and the drawing loop rely on that
    /// pairing. A value of 0 is shown as "None".
    /// </summary>
    static readonly int[] Timers = { 0, 3, 5, 10 };

    /// <summary>
    /// Go raises this with the form's Left and Top already added, so the handler receives screen
    /// coordinates rather than form coordinates.
    /// </summary>
    public event System.Action<Rectangle> RecordChosen;   // on-screen rect to record

    Screen screen;
    bool whole;                       // what to record — remembered between sittings
    /// <summary>
    /// The selection in form coordinates, where 0,0 is the top-left of the screen this form covers.
    /// </summary>
    Rectangle sel;
    /// <summary>
    /// hot only drives hover highlights. dragging names the grip, edge or Inside being dragged, and
    /// stays None between presses.
    /// </summary>
    Hit hot = Hit.None, dragging = Hit.None;
    /// <summary>
    /// Each move is computed from these two press-time values instead of stepping from the last
    /// move. A selection clamped at an edge therefore follows the pointer exactly when it comes
    /// back.
    /// </summary>
    Point dragFrom;
    Rectangle selFrom;

    /// <summary>
    /// These are filled once by Layout and shared by HitTest and DrawBar, so the hit areas and the
    /// drawn buttons always match.
    /// </summary>
    RectangleF bar, bWhole, bArea, bOptions, bRecord, bClose;
    int timer;                           // the only option still chosen here: seconds, 0 for none
    bool optOpen;
    /// <summary>
    /// These are computed only when ShowOptions opens the panel. They are read only while optOpen
    /// is true.
    /// </summary>
    RectangleF optPanel, optPointer;
    readonly RectangleF[] optTimer = new RectangleF[4];

    public RecordPicker(Screen s)
    {
        Activates = true;
        Hidden = true;                         // don't show until it has something to show — no blank frame between here and the first paint
        screen = s;
        scale = Native.ScaleFor(s.Bounds);
        // Bounds must be set before the saved-area check and before Layout, because both read
        // Width and Height.
        Bounds = s.Bounds;
        KeyPreview = true;

        // remembered between sittings: most people make the same kind of clip
        // again and again
        whole = Settings.Str("RecordWhat", "area") == "whole";
        timer = Settings.Int("RecordTimer", 0);
        // This option is stored on Recorder itself, not on this form, and OptionsClick flips the
        // same property.
        Recorder.ShowPointer = Settings.Bool("RecordPointer", true);

        // an initial area, sized to fit whatever screen this is
        sel = Rectangle.Empty;
        // The expected format is "device|x|y|w|h", as written by Go. An empty or malformed value
        // splits into the wrong number of parts. An area saved for a different device is ignored.
        // In both cases sel stays Empty.
        string[] parts = Settings.Str("RecordArea", "").Split('|');
        int x, y, rw, rh;
        if (parts.Length == 5 && parts[0] == s.DeviceName
            && int.TryParse(parts[1], out x) && int.TryParse(parts[2], out y)
            && int.TryParse(parts[3], out rw) && int.TryParse(parts[4], out rh)) {
            sel = new Rectangle(x, y, rw, rh);
        }
        // The fallback catches Empty (width 0), an area too small, or one not wholly inside the
        // form, such as an area saved at a higher resolution. On a 1920 x 1080 screen the fallback
        // is 480, 216, 960 x 540.
        if (sel.Width < S(80) || sel.Height < S(60)
            || !new Rectangle(Point.Empty, Size).Contains(sel))
            sel = new Rectangle(Width / 4, Height / 5, Width / 2, Height / 2);

        Layout();
    }

    void Layout()
    {
        float barH = S(64), pad = S(8);
        float wWhole = S(150), wArea = S(156), wOpt = S(110), wRec = S(108), wClose = S(44);
        float gap = S(6), sepGap = S(17);
        // The bar's width is the sum of every button width, gap and padding, so the bar is centred
        // as one block. The two wider sepGap spaces leave room for the separators that DrawBar
        // places at bArea.Right + S(8) and bOptions.Right + S(8).
        float barW = pad + wWhole + gap + wArea + sepGap + wOpt + sepGap + wRec + gap + wClose + pad;
        bar = new RectangleF((Width - barW) / 2, Height - barH - S(56), barW, barH);
        // x walks left to right, with each button taking the current x and then advancing it by
        // its width and the gap that follows.
        float x = bar.X + pad, y = bar.Y + pad, hh = barH - 2 * pad;
        bWhole  = new RectangleF(x, y, wWhole, hh); x += wWhole + gap;
        bArea   = new RectangleF(x, y, wArea, hh);  x += wArea + sepGap;
        bOptions = new RectangleF(x, y, wOpt, hh);  x += wOpt + sepGap;
        bRecord = new RectangleF(x, y, wRec, hh);   x += wRec + gap;
        bClose  = new RectangleF(x, y, wClose, hh);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Activate();
        Win.ForceFront(Handle);
        Native.Log("Record picker shown on " + screen.DeviceName + ", "
                   + (whole ? "whole screen" : "area " + sel));
    }

    // ---- handles --------------------------------------------------------

    Rectangle Grips(Hit h)
    {
        // Each grip is a square of side 2g centred on a corner or an edge midpoint. Render centres
        // its drawn dot in this same rectangle. Any non-grip value gives Empty.
        int g = S(10), cx = sel.X + sel.Width / 2, cy = sel.Y + sel.Height / 2;
        switch (h) {
        case Hit.NW: return new Rectangle(sel.Left - g, sel.Top - g, 2 * g, 2 * g);
        case Hit.NE: return new Rectangle(sel.Right - g, sel.Top - g, 2 * g, 2 * g);
        case Hit.SW: return new Rectangle(sel.Left - g, sel.Bottom - g, 2 * g, 2 * g);
        case Hit.SE: return new Rectangle(sel.Right - g, sel.Bottom - g, 2 * g, 2 * g);
        case Hit.N: return new Rectangle(cx - g, sel.Top - g, 2 * g, 2 * g);
        case Hit.S: return new Rectangle(cx - g, sel.Bottom - g, 2 * g, 2 * g);
        case Hit.W: return new Rectangle(sel.Left - g, cy - g, 2 * g, 2 * g);
        case Hit.E: return new Rectangle(sel.Right - g, cy - g, 2 * g, 2 * g);
        }
        return Rectangle.Empty;
    }

    Hit HitTest(Point p)
    {
        // The bar is tested first, so its buttons win even where the selection lies beneath the
        // bar.
        if (bWhole.Contains(p)) return Hit.Whole;
        if (bArea.Contains(p)) return Hit.Area;
        if (bOptions.Contains(p)) return Hit.Options;
        if (bRecord.Contains(p)) return Hit.Record;
        if (bClose.Contains(p)) return Hit.Close;
        // The bare bar background returns None, so a press there neither triggers anything nor
        // starts a new selection.
        if (bar.Contains(p)) return Hit.None;

        // In whole-screen mode there are no grips or selection to hit.
        if (whole) return Hit.Outside;

        // Corner grips are tested before edge grips, so on a very small selection where the
        // squares overlap, the corner wins.
        foreach (Hit h in new[] { Hit.NW, Hit.NE, Hit.SW, Hit.SE, Hit.N, Hit.S, Hit.W, Hit.E })
            if (Grips(h).Contains(p)) return h;

        // Edge bands extend ±tol from each side. The strict comparisons exclude the corner points,
        // which the grips above already claimed.
        int tol = S(6);
        if (Math.Abs(p.Y - sel.Top) <= tol && p.X > sel.Left && p.X < sel.Right) return Hit.N;
        if (Math.Abs(p.Y - sel.Bottom) <= tol && p.X > sel.Left && p.X < sel.Right) return Hit.S;
        if (Math.Abs(p.X - sel.Left) <= tol && p.Y > sel.Top && p.Y < sel.Bottom) return Hit.W;
        if (Math.Abs(p.X - sel.Right) <= tol && p.Y > sel.Top && p.Y < sel.Bottom) return Hit.E;
        if (sel.Contains(p)) return Hit.Inside;
        return Hit.Outside;
    }

    Cursor CursorFor(Hit h)
    {
        switch (h) {
        case Hit.N: case Hit.S: return Cursors.SizeNS;
        case Hit.E: case Hit.W: return Cursors.SizeWE;
        case Hit.NW: case Hit.SE: return Cursors.SizeNWSE;
        case Hit.NE: case Hit.SW: return Cursors.SizeNESW;
        case Hit.Inside: return Cursors.SizeAll;
        case Hit.Outside: return BigCross.For(scale);   // a visible crosshair for drawing a new area
        case Hit.Whole: case Hit.Area: case Hit.Options: case Hit.Record: case Hit.Close: return Cursors.Hand;
        }
        return Cursors.Default;
    }

    // ---- interaction ----------------------------------------------------

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        // While the panel is open it consumes every press. This includes the press that closes it,
        // which then does nothing else.
        if (OptionsClick(e.Location)) return;
        Hit h = HitTest(e.Location);

        switch (h) {
        case Hit.Whole: SetWhole(true); return;
        case Hit.Area: SetWhole(false); return;
        case Hit.Options: ShowOptions(); return;
        case Hit.Record: Go(); return;
        case Hit.Close: Cancel(); return;
        case Hit.None: return;
        }
        // Reached only for Inside, Outside, grips and edges. In whole-screen mode none of them
        // start a drag.
        if (whole) return;

        dragging = h;
        dragFrom = e.Location;
        selFrom = sel;
        // A press outside starts a zero-size rectangle at the press point and drags it as its SE
        // corner. Dragging up or left still works because OnMouseMove reorders the edges.
        if (h == Hit.Outside) {                        // begin a fresh selection
            sel = new Rectangle(e.Location, Size.Empty);
            dragging = Hit.SE;
            selFrom = sel;
        }
        // Capture keeps move and release events coming to this form until OnMouseUp clears it.
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (dragging != Hit.None) {
            int dx = e.X - dragFrom.X, dy = e.Y - dragFrom.Y;
            int l = selFrom.Left, t = selFrom.Top, r = selFrom.Right, b = selFrom.Bottom;

            if (dragging == Hit.Inside) {
                // A move clamps the top-left so the whole rectangle stays on the form. For
                // example, with Width 1920, a selection 960 wide at left 480 and dx = 700, left is
                // limited to Min(960, 1180) = 960.
                int nl = Math.Max(0, Math.Min(Width - selFrom.Width, l + dx));
                int nt = Math.Max(0, Math.Min(Height - selFrom.Height, t + dy));
                sel = new Rectangle(nl, nt, selFrom.Width, selFrom.Height);
            } else {
                // A corner moves both of its edges, while an edge grip moves only one.
                if (dragging == Hit.W || dragging == Hit.NW || dragging == Hit.SW) l += dx;
                if (dragging == Hit.E || dragging == Hit.NE || dragging == Hit.SE) r += dx;
                if (dragging == Hit.N || dragging == Hit.NW || dragging == Hit.NE) t += dy;
                if (dragging == Hit.S || dragging == Hit.SW || dragging == Hit.SE) b += dy;
                l = Math.Max(0, Math.Min(l, Width));  r = Math.Max(0, Math.Min(r, Width));
                t = Math.Max(0, Math.Min(t, Height)); b = Math.Max(0, Math.Min(b, Height));
                // Min and Max let an edge cross its opposite edge instead of producing a negative
                // size. For example, with l = 100 and r = 300, dragging W by dx = 250 gives l =
                // 350, and the result spans 300 to 350.
                sel = Rectangle.FromLTRB(Math.Min(l, r), Math.Min(t, b),
                                         Math.Max(l, r), Math.Max(t, b));
            }
            Present();
            return;
        }

        // Over the open panel the cursor becomes a hand and hot is left unchanged.
        if (optOpen && optPanel.Contains(e.Location)) {
            Cursor = Cursors.Hand;
            return;
        }

        Hit h = HitTest(e.Location);
        Cursor = CursorFor(h);
        // Present is called only when the hovered part changes, not on every move.
        if (h != hot) { hot = h; Present(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (dragging == Hit.None) return;
        dragging = Hit.None;
        Capture = false;
        // On release, an undersized result is replaced. It reverts to selFrom when that is at
        // least S(40) wide; only the width is checked. Otherwise it falls back to the
        // quarter-offset default. A fresh selection has a zero-size selFrom, so it always falls
        // back to the default.
        if (sel.Width < S(40) || sel.Height < S(30))          // too small to be a recording — put it back
            sel = selFrom.Width >= S(40) ? selFrom : new Rectangle(Width / 4, Height / 5, Width / 2, Height / 2);
        Present();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        // The preceding press has already gone through OnMouseDown. In whole-screen mode HitTest
        // never returns Inside, so a double-click there does nothing.
        if (HitTest(e.Location) == Hit.Inside) Go();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape closes an open panel first and cancels only on a second press. Tab toggles
        // between the two modes.
        if (e.KeyCode == Keys.Escape) { if (optOpen) { optOpen = false; Present(); } else Cancel(); e.Handled = true; }
        else if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) { Go(); e.Handled = true; }
        else if (e.KeyCode == Keys.Tab) { SetWhole(!whole); e.Handled = true; }
    }

    // What to record. Remembered, so the next sitting opens the way you left it.
    void SetWhole(bool w)
    {
        whole = w;
        Settings.Set("RecordWhat", w ? "whole" : "area");
        // Clearing hot drops the highlight on the button just pressed until the next mouse move
        // sets it again.
        hot = Hit.None;
        Present();
    }

    // The popup beside the Options button: the countdown, and whether the
    // mouse goes in the clip.
    void ShowOptions()
    {
        // A press on Options while the panel is open is consumed by OptionsClick, which closes the
        // panel. From the mouse, this toggle therefore only opens it.
        optOpen = !optOpen;
        if (optOpen) {
            float pw = S(320), ph = S(178);
            // The panel starts S(10) left of the Options button, is clamped to stay S(8) inside
            // both form edges, and sits S(10) above the bar.
            float x = Math.Max(S(8), Math.Min(bOptions.X - S(10), Width - pw - S(8)));
            optPanel = new RectangleF(x, bar.Y - ph - S(10), pw, ph);

            float right = x + S(16), h = S(32);
            // Four equal cells share the panel width after S(32) of margins and six S(3) gaps.
            // Each cell then starts cw + S(6) after the one before it.
            float cw = (pw - S(32) - S(3) * 6) / 4f;
            float row1 = optPanel.Y + S(40);
            for (int i = 0; i < 4; i++)
                optTimer[i] = new RectangleF(right + S(3) + i * (cw + S(6)), row1 + S(3), cw, h);
            optPointer = new RectangleF(x + S(12), row1 + S(52), pw - S(24), S(40));
        }
        Present();
    }

    bool OptionsClick(Point p)
    {
        if (!optOpen) return false;
        if (!optPanel.Contains(p)) {
            // the click that closes it, a press on the Options button included
            optOpen = false;
            Present();
            return true;
        }
        // The saved value is the seconds from Timers, not the cell index.
        for (int i = 0; i < 4; i++) {
            if (optTimer[i].Contains(p)) {
                timer = Timers[i];
                Settings.Set("RecordTimer", timer);
                Present();
                return true;
            }
        }
        if (optPointer.Contains(p)) {
            Recorder.ShowPointer = !Recorder.ShowPointer;
            Settings.Set("RecordPointer", Recorder.ShowPointer);
            Present();
            return true;
        }
        // Returning true here keeps the press from reaching HitTest, so it cannot start a
        // selection beneath the panel.
        return true;   // inside the panel but on nothing: keep it open
    }

    void DrawOptions(Graphics g)
    {
        if (!optOpen) return;
        using (GraphicsPath gp = Pill(optPanel, S(16))) {
            using (SolidBrush br = new SolidBrush(Color.FromArgb(246, 30, 33, 41)))
                g.FillPath(br, gp);
            using (Pen pen = new Pen(Color.FromArgb(60, 255, 255, 255), S(1)))
                g.DrawPath(pen, gp);
        }
        using (Font fk = Fonts.Semibold(11.5f, scale))
            Label(g, "TIMER", fk, Color.FromArgb(170, 255, 255, 255),
                  new RectangleF(optPanel.X + S(18), optPanel.Y + S(12), S(200), S(22)),
                  StringAlignment.Near);

        // The time options share one pill, the one chosen filled.
        RectangleF track = new RectangleF(optTimer[0].X - S(3), optTimer[0].Y - S(3),
                                          optTimer[3].Right - optTimer[0].X + S(6),
                                          optTimer[0].Height + S(6));
        // The track spans all four cells with the same S(3) margin used when the cells were
        // placed.
        using (GraphicsPath gp = Pill(track, S(11)))
        using (SolidBrush br = new SolidBrush(Color.FromArgb(28, 255, 255, 255)))
            g.FillPath(br, gp);

        using (Font f = Fonts.Semibold(13, scale))
        for (int i = 0; i < 4; i++) {
            // Only a cell whose value equals timer is filled. A stored timer outside 0, 3, 5 and
            // 10 fills none, yet Go still uses it.
            bool on = timer == Timers[i];
            if (on) {
                using (GraphicsPath gp = Pill(optTimer[i], S(9)))
                using (SolidBrush br = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
                    g.FillPath(br, gp);
            }
            Label(g, Timers[i] == 0 ? "None" : Timers[i] + " s", f,
                  on ? Color.FromArgb(30, 33, 41) : Color.White, optTimer[i], StringAlignment.Center);
        }

        bool ptr = Recorder.ShowPointer;
        using (Font f = Fonts.Semibold(13.5f, scale))
            Label(g, "Show the mouse pointer", f, Color.White,
                  new RectangleF(optPointer.X + S(6), optPointer.Y, optPointer.Width - S(64), optPointer.Height),
                  StringAlignment.Near);
        // The switch sits at the right end of the pointer row. Its knob is drawn at the right side
        // when the pointer is shown and at the left side when it is not.
        RectangleF tog = new RectangleF(optPointer.Right - S(50), optPointer.Y + (optPointer.Height - S(26)) / 2, S(44), S(26));
        using (GraphicsPath gp = Pill(tog, tog.Height / 2))
        using (SolidBrush br = new SolidBrush(ptr ? Color.FromArgb(76, 194, 255) : Color.FromArgb(70, 255, 255, 255)))
            g.FillPath(br, gp);
        float kd = S(20);
        using (SolidBrush br = new SolidBrush(Color.White))
            g.FillEllipse(br, ptr ? tog.Right - kd - S(3) : tog.X + S(3), tog.Y + S(3), kd, kd);
        using (Font f = Fonts.Ui(12f, scale))
            Label(g, "Saved in the case’s folder, or your general library",
                  f, Color.FromArgb(160, 255, 255, 255),
                  new RectangleF(optPanel.X + S(18), optPanel.Bottom - S(34), optPanel.Width - S(30), S(24)),
                  StringAlignment.Near);
    }

    void Cancel()
    {
        Native.Log("Record picker cancelled");
        Close();
    }

    void Go()
    {
        // Whole-screen mode records the full form rectangle from 0,0.
        Rectangle r = whole ? new Rectangle(Point.Empty, Size) : sel;
        // Only an area is saved, in the format the constructor parses. Whole-screen mode leaves
        // the last saved area untouched.
        if (!whole)
            Settings.Set("RecordArea", screen.DeviceName + "|" + sel.X + "|" + sel.Y + "|" + sel.Width + "|" + sel.Height);

        // For example, a form at Left 1920 and Top 0 turns sel 480, 216, 960 x 540 into 2400, 216,
        // 960 x 540.
        Rectangle onScreen = new Rectangle(Left + r.X, Top + r.Y, r.Width, r.Height);
        Native.Log("Record chosen: " + (whole ? "whole screen" : "area") + " " + onScreen.Width + " x " + onScreen.Height
                   + (timer > 0 ? ", timer " + timer + " s" : ""));
        // The handler and the seconds are read into locals before Close. The call that follows
        // uses only these locals and onScreen.
        var go = RecordChosen; int t = timer;
        Close();
        // With no subscriber the form still closes and nothing is recorded.
        if (go == null) return;
        // With a timer set, Countdown.Run receives the rectangle and the seconds, along with a
        // callback that raises the event later.
        if (t > 0) Countdown.Run(onScreen, t, () => go(onScreen));
        else go(onScreen);
    }

    // ---- drawing --------------------------------------------------------

    protected override void Render(Graphics g)
    {
        Rectangle full = new Rectangle(Point.Empty, Size);

        // Whole-screen mode draws a tint, an inset frame and a centred caption, with no grips or
        // selection.
        if (whole) {
            // the whole screen is the area — just a quiet frame around it
            using (SolidBrush br = new SolidBrush(Color.FromArgb(18, 40, 120, 255))) g.FillRectangle(br, full);
            using (Pen pen = new Pen(Color.FromArgb(220, 255, 255, 255), S(3)))
                g.DrawRectangle(pen, S(2), S(2), Width - S(4), Height - S(4));

            using (Font f = Fonts.Semibold(18f, scale)) {
                string msg = "Record this whole screen";
                SizeF sz = g.MeasureString(msg, f);
                RectangleF rr = new RectangleF((Width - sz.Width) / 2 - S(18), Height / 2f - S(24),
                                               sz.Width + S(36), S(48));
                using (GraphicsPath gp = Pill(rr, rr.Height / 2))
                using (SolidBrush br = new SolidBrush(Color.FromArgb(200, 20, 22, 28)))
                    g.FillPath(br, gp);
                Label(g, msg, f, Color.White, rr, StringAlignment.Center);
            }
        }
        else {
            // dim around the selection, clear inside — the classic picker read.
            // Punched clear with SourceCopy rather than blended, so the edge of
            // the clear area leaves no half-dimmed rim. The frame and grips are
            // drawn after, so their own edges stay ordinary.
            SmoothingMode prev = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;
            CompositingMode prevCmp = g.CompositingMode;
            g.CompositingMode = CompositingMode.SourceCopy;
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(110, 0, 0, 0))) g.FillRectangle(dim, full);
            using (SolidBrush clear = new SolidBrush(Color.FromArgb(1, 0, 0, 0))) g.FillRectangle(clear, sel);
            g.CompositingMode = prevCmp;
            g.SmoothingMode = prev;
            using (Pen pen = new Pen(Color.White, S(1.5f))) {
                pen.DashStyle = DashStyle.Dash;
                g.DrawRectangle(pen, sel);
            }

            // Each grip is drawn as a dot S(10) across, centred in the rectangle that Grips
            // returns for hit-testing.
            foreach (Hit h in new[] { Hit.NW, Hit.NE, Hit.SW, Hit.SE, Hit.N, Hit.S, Hit.W, Hit.E }) {
                Rectangle gr = Grips(h);
                float gs = S(10);
                RectangleF gi = new RectangleF(gr.X + gr.Width / 2f - gs / 2, gr.Y + gr.Height / 2f - gs / 2, gs, gs);
                using (SolidBrush wb = new SolidBrush(Color.White)) g.FillEllipse(wb, gi);
                using (Pen wp = new Pen(Color.FromArgb(160, 0, 0, 0), S(1))) g.DrawEllipse(wp, gi);
            }

            using (Font f = Fonts.Semibold(13f, scale)) {
                string dims = sel.Width + " × " + sel.Height;
                SizeF sz = g.MeasureString(dims, f);
                // The size label goes above the selection when there is room, and otherwise just
                // inside its top edge.
                float dy = sel.Top - sz.Height - S(14) >= 0 ? sel.Top - sz.Height - S(14) : sel.Top + S(10);
                RectangleF label = new RectangleF(sel.Left, dy, sz.Width + S(16), sz.Height + S(6));
                using (GraphicsPath gp = Pill(label, S(8)))
                using (SolidBrush br = new SolidBrush(Color.FromArgb(210, 20, 22, 28))) g.FillPath(br, gp);
                Label(g, dims, f, Color.White, label, StringAlignment.Center);
            }
        }

        // The bar and the panel are drawn last so they sit over the overlay. The panel also sits
        // over the bar.
        DrawBar(g);
        DrawOptions(g);
    }

    void DrawBar(Graphics g)
    {
        using (GraphicsPath gp = Pill(bar, S(18))) {
            using (SolidBrush br = new SolidBrush(Color.FromArgb(242, 30, 33, 41))) g.FillPath(br, gp);
            using (Pen pen = new Pen(Color.FromArgb(60, 255, 255, 255), S(1))) g.DrawPath(pen, gp);
        }

        // The two mode buttons are opposite states of whole, so exactly one of them is always
        // drawn as on.
        Button(g, bWhole, "Whole screen", whole, hot == Hit.Whole, "whole");
        Button(g, bArea, "Selected area", !whole, hot == Hit.Area, "area");
        // Each separator is placed inside the wider sepGap space that Layout left after the
        // button.
        Sep(g, bArea.Right + S(8));
        Sep(g, bOptions.Right + S(8));
        // The Options label shows the timer only when it is above zero, and the arrow points up
        // while the panel is open.
        Button(g, bOptions, "Options" + (timer > 0 ? " · " + timer + " s" : "") + (optOpen ? "  ▴" : "  ▾"),
               optOpen, hot == Hit.Options, null);

        // the red Record button
        Color c = hot == Hit.Record ? Color.FromArgb(255, 76, 64) : Color.FromArgb(232, 59, 47);
        using (GraphicsPath gp = Pill(bRecord, S(12)))
        using (SolidBrush br = new SolidBrush(c)) g.FillPath(br, gp);
        float dot = S(10);
        using (SolidBrush br = new SolidBrush(Color.White))
            g.FillEllipse(br, bRecord.X + S(16), bRecord.Y + (bRecord.Height - dot) / 2, dot, dot);
        using (Font f = Fonts.Semibold(14f, scale))
            Label(g, "Record", f, Color.White,
                new RectangleF(bRecord.X + S(32), bRecord.Y, bRecord.Width - S(38), bRecord.Height),
                StringAlignment.Near);

        // close button, at the end of the bar
        if (hot == Hit.Close) {
            using (GraphicsPath gp = Pill(bClose, S(12)))
            using (SolidBrush br = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillPath(br, gp);
        }
        // The close mark is two diagonals of half-length x crossing at the button's centre.
        float x = S(6), cx = bClose.X + bClose.Width / 2, cy = bClose.Y + bClose.Height / 2;
        using (Pen pen = new Pen(Color.FromArgb(220, 255, 255, 255), S(1.8f))) {
            g.DrawLine(pen, cx - x, cy - x, cx + x, cy + x);
            g.DrawLine(pen, cx + x, cy - x, cx - x, cy + x);
        }

        // hint line
        using (Font f = Fonts.Ui(12.5f, scale)) {
            RectangleF hintRect = new RectangleF(bar.X, bar.Bottom + S(6), bar.Width, S(22));
            using (GraphicsPath gp = Pill(new RectangleF(bar.X + bar.Width / 2 - S(205), hintRect.Y, S(410), hintRect.Height), S(11)))
            using (SolidBrush br = new SolidBrush(Color.FromArgb(170, 20, 22, 28))) g.FillPath(br, gp);
            // The last key in the hint is whatever App.Instance.KeyText returns for "record".
            Label(g, "Enter records  ·  Tab switches  ·  Esc cancels  ·  " + App.Instance.KeyText("record") + " stops",
                  f, Color.FromArgb(230, 255, 255, 255), hintRect, StringAlignment.Center);
        }
    }

    void Sep(Graphics g, float x)
    {
        // A vertical line inset S(16) from the top and bottom of the bar.
        using (Pen pen = new Pen(Color.FromArgb(60, 255, 255, 255), S(1)))
            g.DrawLine(pen, x, bar.Y + S(16), x, bar.Bottom - S(16));
    }

    void Button(Graphics g, RectangleF r, string label, bool on, bool hover, string icon)
    {
        // A button is filled when on or hovered, with the fill stronger when on.
        if (on || hover)
            using (GraphicsPath gp = Pill(r, S(12)))
            using (SolidBrush br = new SolidBrush(on ? Color.FromArgb(70, 255, 255, 255) : Color.FromArgb(32, 255, 255, 255)))
                g.FillPath(br, gp);

        float x = r.X + S(12);
        // "whole" draws a solid screen shape with a stand, and any other non-null icon draws a
        // dashed rectangle. A null icon draws no shape, and the label is centred instead.
        if (icon != null) {
            float iw = S(22), ih = S(16), iy = r.Y + (r.Height - ih) / 2;
            using (Pen pen = new Pen(Color.White, S(1.6f))) {
                if (icon == "whole") {
                    g.DrawRectangle(pen, x, iy, iw, ih);
                    g.DrawLine(pen, x + iw / 2 - S(4), iy + ih + S(3), x + iw / 2 + S(4), iy + ih + S(3));
                }
                else {
                    pen.DashStyle = DashStyle.Dash;
                    g.DrawRectangle(pen, x, iy, iw, ih);
                }
            }
            x += iw + S(10);
        }
        using (Font f = Fonts.Semibold(13.5f, scale))
            Label(g, label, f, Color.White,
                  new RectangleF(x, r.Y, r.Right - x - S(6), r.Height),
                  icon == null ? StringAlignment.Center : StringAlignment.Near);
    }
}

}
