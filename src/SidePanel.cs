using System;
using System.Drawing;
using System.Windows.Forms;
using TextSnap;

namespace TextSnap
{
    /// <summary>
    /// The shared shell of the detail panels: a titled, topmost panel near the right edge of
    /// the work area, with a body and a strip of buttons at the bottom.
    ///
    /// Sized in design units through S, so it reads the same at any display scaling.
    /// </summary>
    public class SidePanel : ThemedForm
    {
        protected Label TitleLbl;
        protected Label SubLbl;
        protected Label CountLbl;
        protected Panel Body;
        protected Panel Buttons;
        protected int W;
        private bool laying;

        public SidePanel(string title)
        {
            Text = title;
            BackColor = Pal.Panel;
            FormBorderStyle = FormBorderStyle.Sizable;
            ShowInTaskbar = false;
            TopMost = true;
            MinimizeBox = false;
            MaximizeBox = false;
            // The panel's width, kept so the bounds below can be worked out from the right edge.
            W = S(380);
            Padding = new Padding(S(18));

            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // 24 units from the right edge of the work area under the pointer, and 120 units
            // shorter than that area when the area is small.
            Bounds = new Rectangle(wa.Right - W - S(24), wa.Top + S(60), W, Math.Min(S(560), wa.Height - S(120)));
            MinimumSize = new Size(S(320), S(360));

            TitleLbl = Lbl(title, 22, Pal.Text);
            TitleLbl.Font = Fonts.Title(22, Sc);
            TitleLbl.Dock = DockStyle.Top;
            TitleLbl.Height = S(34);
            SubLbl = Lbl(string.Empty, 13, Pal.Quiet);
            SubLbl.Dock = DockStyle.Top;
            SubLbl.Height = S(24);
            CountLbl = Lbl(string.Empty, 13, Pal.Quiet);
            CountLbl.TextAlign = ContentAlignment.MiddleRight;
            CountLbl.SetBounds(0, 0, S(120), S(34));
            CountLbl.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            Buttons = new Panel();
            Buttons.Dock = DockStyle.Bottom;
            Buttons.BackColor = Pal.Panel;
            // Runs again whenever the strip lays out, so buttons that are shown or hidden
            // re-stack.
            Buttons.Layout += delegate { LayButtons(); };

            Body = new Panel();
            Body.Dock = DockStyle.Fill;
            Body.BackColor = Pal.Panel;
            Body.Padding = new Padding(0, S(8), 0, S(4));

            // Docking goes in reverse of adding: the title docks first to the top, then the sub
            // line, then the strip to the bottom, and the body fills what is left.
            Controls.Add(Body);
            Controls.Add(Buttons);
            Controls.Add(SubLbl);
            Controls.Add(TitleLbl);

            Resize += delegate { LayButtons(); };
        }

        /// <summary>
        /// Stacks the visible buttons top-down, each the full width of the strip, and sizes
        /// the strip to fit them.
        /// </summary>
        protected void LayButtons()
        {
            // Setting the strip's height raises Layout again; this guard stops that re-entry.
            if (laying) return;
            laying = true;
            try
            {
                int m = S(12);
                int total = Buttons.ClientSize.Width;
                int y = m;

                foreach (Control c in Buttons.Controls)
                {
                    if (!c.Visible) continue;
                    c.SetBounds(0, y, total, c.Height);
                    y += c.Height + S(8);
                }
                // The height ends one gap below the last button, or at the top margin when none
                // are visible.
                Buttons.Height = y;
            }
            finally { laying = false; }
        }

        /// <summary>Adds a full-width action button to the strip at the bottom.</summary>
        protected FlatButton AddButton(string text, string kind)
        {
            FlatButton b = Btn(text, kind, null);
            b.Height = S(44);
            Buttons.Controls.Add(b);
            return b;
        }
    }
}
