using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TextSnap
{
    // A button on a toast: its text, whether it is the main one, and what it does.
    public class ToastAction
    {
        public string Text;
        public bool Primary;
        public Action Run;
        public ToastAction(string text, bool primary, Action action) { Text = text; Primary = primary; Run = action; }
    }

    // A small notice above the tray that leaves by itself. Kinds: ok, warn, remind.
    public class Toast : ThemedForm
    {
        static readonly List<Toast> showing = new List<Toast>();
        public readonly string Title, Body, Kind;
        readonly Timer life = new Timer();

        public static Toast Pop(string title, string body, string kind, params ToastAction[] actions)
        {
            return Pop(null, title, body, kind, actions);
        }

        // The same notice with a picture above its words (the note after a picture or a recording).
        public static Toast Pop(Image picture, string title, string body, string kind, params ToastAction[] actions)
        {
            // A toast may be asked for from a worker thread; windows belong to the UI thread.
            Control ui = App.Instance == null ? null : App.Instance.UiControl;
            if (ui != null && ui.IsHandleCreated && ui.InvokeRequired)
            {
                Image copy = picture == null ? null : new Bitmap(picture);   // the caller may dispose its own
                ui.BeginInvoke((Action)delegate { Pop(copy, title, body, kind, actions); if (copy != null) copy.Dispose(); });
                return null;
            }
            Toast t = new Toast(picture, title, body ?? string.Empty, kind ?? "ok", actions ?? new ToastAction[0]);
            Native.Log("Note: " + title);
            t.Show();
            return t;
        }

        Toast(Image picture, string title, string body, string kind, ToastAction[] actions)
        {
            Title = title; Body = body; Kind = kind;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Pal.Panel;
            Padding = new Padding(S(18), S(14), S(14), S(14));
            int w = S(380);
            Label head = Lbl(title, 15f, Pal.Text, true);
            // A long title takes a second line rather than being cut.
            int headH = Math.Min(S(44), TextRenderer.MeasureText(title, head.Font, new Size(w - S(60), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + S(2));
            head.SetBounds(S(22), S(14), w - S(60), headH);
            Controls.Add(head);
            Label close = Lbl("×", 18f, Pal.Quiet, false);
            close.SetBounds(w - S(34), S(8), S(26), S(28));
            close.Cursor = Cursors.Hand;
            close.Click += delegate { Close(); };
            Controls.Add(close);
            int y = S(18) + headH;
            if (picture != null)
            {
                // As wide as the note allows, and never taller than 180.
                float fit = Math.Min((w - S(40)) / (float)picture.Width, S(180) / (float)picture.Height);
                Bitmap shown = new Bitmap(picture);
                PictureBox box = new PictureBox { Image = shown, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Pal.Raised };
                box.SetBounds(S(22), y, w - S(40), Math.Max(S(40), (int)(picture.Height * fit)));
                Controls.Add(box);
                Disposed += delegate { shown.Dispose(); };
                y += box.Height + S(10);
            }
            if (body.Length > 0)
            {
                Label text = Lbl(body, 13.5f, Pal.Text2, false);
                Size need = TextRenderer.MeasureText(body, text.Font, new Size(w - S(40), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                int h = Math.Min(S(140), need.Height + S(4));
                text.SetBounds(S(22), y, w - S(40), h);
                Controls.Add(text);
                y += h + S(6);
            }
            if (actions.Length > 0)
            {
                int x = S(22);
                foreach (ToastAction a in actions)
                {
                    FlatButton b = Btn(a.Text, a.Primary ? "primary" : "secondary", null);
                    b.Height = S(34);
                    b.Width = TextRenderer.MeasureText(a.Text, b.Font).Width + S(28);
                    // A button that doesn't fit beside the others starts a new row.
                    if (x > S(22) && x + b.Width > w - S(14)) { x = S(22); y += S(42); }
                    b.Location = new Point(x, y + S(4));
                    // The toast goes first, so an action that opens a window isn't hidden behind it.
                    b.Click += delegate { Close(); try { if (a.Run != null) a.Run(); } catch (Exception e) { Native.Log("Note action: " + e.Message); } };
                    Controls.Add(b);
                    x += b.Width + S(8);
                }
                y += S(46);
            }
            ClientSize = new Size(w, y + S(10));
            // A reminder waits to be answered; other notices leave after a while, longer for a warning.
            life.Interval = picture != null ? 12000 : kind == "warn" ? 9000 : 6000;
            life.Tick += delegate { if (!Bounds.Contains(Cursor.Position)) Close(); };
            if (kind != "remind") life.Start();
            Place();
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        // Stacks upward from the bottom right of the work area, newest lowest.
        void Place()
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int bottom = wa.Bottom - S(16);
            foreach (Toast t in showing) bottom = Math.Min(bottom, t.Top - S(10));
            Location = new Point(wa.Right - Width - S(16), Math.Max(wa.Top, bottom - Height));
            showing.Add(this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Color mark = Kind == "warn" ? Pal.Amber : Kind == "remind" ? Pal.Blue : Pal.Teal;
            using (SolidBrush b = new SolidBrush(mark)) e.Graphics.FillRectangle(b, 0, 0, S(5), Height);
            using (Pen p = new Pen(Pal.Line)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            life.Stop();
            showing.Remove(this);
            base.OnFormClosed(e);
        }
    }

    // A menu of the cases, grouped by area, with "No case" first. chosen gets the case's key, or
    // an empty string for no case.
    public static class CasePicker
    {
        public static void Open(Control owner, Point at, bool above, string currentKey, Action<string> chosen)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.ShowImageMargin = false;
            menu.ShowCheckMargin = true;
            ToolStripMenuItem none = new ToolStripMenuItem("No case") { Checked = string.IsNullOrEmpty(currentKey) };
            none.Click += delegate { chosen(string.Empty); };
            menu.Items.Add(none);
            foreach (CaseRoot r in Cases.Roots)
            {
                List<CaseInfo> inRoot = Cases.All.FindAll(c => ReferenceEquals(c.Root, r));
                if (inRoot.Count == 0) continue;
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(new ToolStripLabel(r.Name) { ForeColor = Palette.Current.Area(r.Colour), Font = new Font(menu.Font, FontStyle.Bold) });
                foreach (CaseInfo c in inRoot)
                {
                    string key = c.Key;
                    ToolStripMenuItem item = new ToolStripMenuItem(c.Name + (c.Group.Length > 0 ? "  ·  " + c.Group : string.Empty));
                    item.Checked = string.Equals(key, currentKey, StringComparison.OrdinalIgnoreCase);
                    item.Click += delegate { chosen(key); };
                    menu.Items.Add(item);
                }
            }
            menu.Closed += delegate { menu.BeginInvoke((Action)menu.Dispose); };
            menu.Show(at, above ? ToolStripDropDownDirection.AboveRight : ToolStripDropDownDirection.BelowRight);
        }
    }
}
