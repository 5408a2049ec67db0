/*
 * Provides three layered overlays for a screen recording: a countdown disc shown beforehand, a red
 * frame marking the recorded area, and a draggable control bar. Countdown ticks once a second and,
 * at zero, closes itself and runs its callback. RecordFrame paints only outside the recorded
 * rectangle, or just inside the edge when the area is a whole screen. RecordControls redraws four
 * times a second from Recorder.Elapsed and Recorder.Paused. It turns left presses on its buttons
 * into events and treats any other press as a drag of the bar.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TextSnap
{
    public class Countdown : LayerForm
    {
        /// <summary>
        /// This is the number drawn on the disc, and it falls by one per tick.
        /// </summary>
        int left;
        Timer t;
        Action done;

        /// <summary>
        /// With 3 seconds the disc shows 3, then 2 and 1. At the third tick it closes and runs the
        /// callback.
        /// </summary>
        Countdown(Rectangle area, int seconds, Action then)
        {
            ClickThrough = true;
            scale = Native.ScaleFor(area);
            int size = S(150);
            Bounds = new Rectangle(area.X + (area.Width - size) / 2, area.Y + (area.Height - size) / 2, size, size);
            left = seconds;
            done = then;
            t = new Timer { Interval = 1000 };
            t.Tick += delegate
            {
                left -= 1;
                if (left <= 0)
                {
                    t.Stop();
                    Close();
                    // The callback is cleared before it runs, so it fires once at most.
                    Action d = done;
                    done = null;
                    if (d != null) d();
                    return;
                }
                Present();
            };
            t.Start();
        }

        /// <summary>
        /// The form closes itself when the count ends.
        /// </summary>
        public static void Run(Rectangle area, int seconds, Action then)
        {
            var c = new Countdown(area, seconds, then);
            c.Show();
        }

        protected override void Render(Graphics g)
        {
            var r = new RectangleF(S(4), S(4), Width - S(8), Height - S(8));
            using (var b = new SolidBrush(Color.FromArgb(215, 20, 22, 28)))
                g.FillEllipse(b, r);
            using (var font = Fonts.Semibold(68, scale))
                Label(g, left.ToString(), font, Color.White, r, StringAlignment.Center);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped and released together with the form.
            if (disposing && t != null) { t.Stop(); t.Dispose(); }
            base.Dispose(disposing);
        }
    }

    public class RecordFrame : LayerForm
    {
        Rectangle inner;
        bool wholeScreen;
        public RecordFrame(Rectangle area)
        {
            ClickThrough = true;
            scale = Native.ScaleFor(area);
            int border = S(3);
            // An area counts as whole-screen only if it equals its screen's bounds exactly.
            // Otherwise the form grows by the border on every side, so the ring lies outside the
            // captured pixels.
            wholeScreen = Screen.FromRectangle(area).Bounds == area;
            Bounds = wholeScreen ? area : Rectangle.Inflate(area, border, border);
            // inner is the recorded area in form coordinates, shifted by the border when the form
            // was inflated.
            inner = wholeScreen
                ? new Rectangle(0, 0, area.Width, area.Height)
                : new Rectangle(border, border, area.Width, area.Height);
        }

        protected override void Render(Graphics g)
        {
            int b = S(3);
            using (var brush = new SolidBrush(Color.FromArgb(235, 232, 59, 47)))
            {
                if (wholeScreen)
                    using (var p = new Pen(brush, b)) g.DrawRectangle(p, b / 2f, b / 2f, Width - b, Height - b);
                else
                    using (var region = new Region(new Rectangle(Point.Empty, Size)))
                    {
                        // Filling the form minus inner paints only the ring and leaves the
                        // recorded area uncovered.
                        region.Exclude(inner);
                        g.FillRegion(brush, region);
                    }
            }
        }
    }

    public class RecordControls : LayerForm
    {
        /// <summary>
        /// The timer fires every 250 ms so the elapsed time and the blinking dot keep changing.
        /// </summary>
        Timer tick;
        /// <summary>
        /// These rectangles are in form coordinates, set once and shared by drawing and HitAt.
        /// </summary>
        RectangleF bPause, bStop, bDiscard, grip;
        string hot = string.Empty;
        bool saving, discarding, moving;
        Point moveFrom, formFrom;

        public RecordControls(Rectangle area)
        {
            Activates = false;
            Screen s = Screen.FromRectangle(area);
            scale = Native.ScaleFor(s.Bounds);
            int w = S(344), h = S(52);
            Rectangle wa = s.WorkingArea;
            // The bar is centred in the working area of the recorded area's screen, S(12) below
            // its top.
            int x = wa.X + (wa.Width - w) / 2;
            int y = wa.Y + S(12);
            Bounds = new Rectangle(x, y, w, h);

            float bh = h - S(16), by = S(8);
            // Every x/y offset is scaled once, here. A bare S() around the whole
            // rectangle would scale these by two again on a 150% display.
            grip = new RectangleF(0, 0, S(120), h);
            // Inside the S(344) width, the grip is followed by Pause, Stop and a narrow Discard,
            // with small gaps between them.
            bPause = new RectangleF(S(124), by, S(92), bh);
            bStop = new RectangleF(S(222), by, S(76), bh);
            bDiscard = new RectangleF(S(302), by, S(34), bh);

            tick = new Timer { Interval = 250 };
            tick.Tick += delegate { Present(); };
            tick.Start();
        }

        public event EventHandler StopClicked, PauseClicked, DiscardClicked;

        public void ShowSaving(bool discard)
        {
            saving = true;
            discarding = discard;
            Present();
        }

        public void Invalidate() { Present(); }

        string HitAt(Point p)
        {
            // While saving no button is hit, so a press anywhere starts a drag.
            if (saving) return string.Empty;
            if (bPause.Contains(p)) return "pause";
            if (bStop.Contains(p)) return "stop";
            if (bDiscard.Contains(p)) return "discard";
            return string.Empty;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (moving)
            {
                // Screen cursor positions are used because e.Location is relative to the bar,
                // which is itself moving.
                Location = new Point(formFrom.X + Cursor.Position.X - moveFrom.X,
                                     formFrom.Y + Cursor.Position.Y - moveFrom.Y);
                Present();
                return;
            }
            string h = HitAt(e.Location);
            // The cursor shows what a press would do: a hand over a button and a move cursor
            // elsewhere.
            Cursor = h.Length > 0 ? Cursors.Hand : Cursors.SizeAll;
            // The bar redraws only when the hovered button changes.
            if (h != hot) { hot = h; Present(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (hot.Length > 0) { hot = string.Empty; Present(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            string h = HitAt(e.Location);
            // A button whose event has no subscriber behaves like empty space and starts a drag.
            EventHandler handler = h == "pause" ? PauseClicked : h == "stop" ? StopClicked : h == "discard" ? DiscardClicked : null;
            if (handler != null) { handler(this, EventArgs.Empty); return; }
            // Anywhere else: drag the bar.
            moving = true;
            moveFrom = Cursor.Position;
            formFrom = Location;
            // Capture keeps move and up events arriving when the pointer leaves the bar mid-drag.
            Capture = true;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            moving = false;
            Capture = false;
        }

        protected override void Render(Graphics g)
        {
            var area = new RectangleF(0, 0, Width - 1, Height - 1);
            using (var path = Pill(area, area.Height / 2))
            {
                using (var b = new SolidBrush(Color.FromArgb(245, 30, 33, 41))) g.FillPath(b, path);
                using (var pen = new Pen(Color.FromArgb(60, 255, 255, 255), S(1))) g.DrawPath(pen, path);
            }

            // Recording dot + timer.
            TimeSpan t = Recorder.Elapsed;
            // The dot is bright for the first 600 ms of each second, and the 250 ms tick makes the
            // blink visible.
            bool blink = DateTime.Now.Millisecond < 600;
            float dot = S(12);
            // The dot is dim red while saving, amber while paused and blinking red while
            // recording.
            Color dc = saving ? Color.FromArgb(120, 232, 59, 47)
                     : Recorder.Paused ? Color.FromArgb(240, 190, 60)
                     : Color.FromArgb(blink ? 255 : 140, 232, 59, 47);
            using (var b = new SolidBrush(dc))
                g.FillEllipse(b, S(20), (Height - dot) / 2, dot, dot);
            // Saving shows only the word. Hours appear once an hour has passed: 1 h 5 min 9 s
            // gives 1:05:09, and 4 min 7 s gives 4:07.
            string time = (saving
                ? (discarding ? "Discarding…" : "Saving…")
                : ((int)t.TotalHours > 0
                    ? ((int)t.TotalHours) + ":" + t.Minutes.ToString("00")
                    : ((int)t.TotalMinutes).ToString()) + ":" + t.Seconds.ToString("00"));
            using (var f = Fonts.Semibold(15, scale))
                Label(g, time, f, Color.White, new RectangleF(S(40), 0, S(84), Height), StringAlignment.Near);
            if (saving) return;   // no buttons while writing the file

            // Pause / resume.
            Btn(g, bPause, hot == "pause", Color.FromArgb(40, 255, 255, 255), Color.FromArgb(70, 255, 255, 255));
            float px = bPause.X + S(14), py = bPause.Y + (bPause.Height - S(12)) / 2;
            using (var b = new SolidBrush(Color.White))
            {
                // Paused shows a play triangle labelled Resume, and recording shows two bars
                // labelled Pause.
                if (Recorder.Paused)
                    g.FillPolygon(b, new[] { new PointF(px, py), new PointF(px + S(11), py + S(6)), new PointF(px, py + S(12)) });
                else
                {
                    g.FillRectangle(b, px, py, S(3.5f), S(12));
                    g.FillRectangle(b, px + S(7), py, S(3.5f), S(12));
                }
            }
            using (var f = Fonts.Semibold(13, scale))
                Label(g, Recorder.Paused ? "Resume" : "Pause", f, Color.White,
                    new RectangleF(px + S(18), bPause.Y, bPause.Width - S(32), bPause.Height), StringAlignment.Near);

            // Stop = save.
            Btn(g, bStop, hot == "stop", Color.FromArgb(232, 59, 47), Color.FromArgb(255, 76, 64));
            float sx = bStop.X + S(14), sy = bStop.Y + (bStop.Height - S(11)) / 2;
            using (var b = new SolidBrush(Color.White)) g.FillRectangle(b, sx, sy, S(11), S(11));
            using (var f = Fonts.Semibold(13, scale))
                Label(g, "Stop", f, Color.White,
                    new RectangleF(sx + S(18), bStop.Y, bStop.Width - S(32), bStop.Height), StringAlignment.Near);

            // Discard — a bin.
            if (hot == "discard") Btn(g, bDiscard, true, Color.FromArgb(40, 255, 255, 255), Color.FromArgb(70, 255, 255, 255));
            float bx = bDiscard.X + bDiscard.Width / 2, bf = bDiscard.Y + bDiscard.Height / 2;
            using (var p = new Pen(Color.FromArgb(220, 255, 255, 255), S(1.5f)))
            {
                g.DrawLine(p, bx - S(7), bf - S(5), bx + S(7), bf - S(5));   // lid
                // This shorter line above the lid is its handle.
                g.DrawLine(p, bx - S(2.5f), bf - S(7.5f), bx + S(2.5f), bf - S(7.5f));
                g.DrawRectangle(p, bx - S(5), bf - S(5), S(10), S(12));      // body
            }
        }

        /// <summary>
        /// Fills a pill with the hover or the normal colour.
        /// </summary>
        void Btn(Graphics g, RectangleF r, bool hover, Color normal, Color over)
        {
            using (var path = Pill(r, r.Height / 2))
            using (var b = new SolidBrush(hover ? over : normal))
                g.FillPath(b, path);
        }

        protected override void Dispose(bool disposing)
        {
            // The redraw timer is stopped and released with the form.
            if (disposing && tick != null) { tick.Stop(); tick.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
