/*
 * Shows the pieces gathered while collecting is on and lets the user reorder, remove, open and
 * export them. Each mouse and key handler changes App.Instance.Collected and then calls
 * RefreshList, which rebuilds the ListBox items, the captions and which controls are visible.
 * DrawPiece paints each row from its CaptureItem, and EmptyCollect takes the list's place when
 * nothing is collected.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace TextSnap
{
    public class CollectPanel : SidePanel
    {
        ListBox list;
        FlatButton caseBtn, copyAll, save, savePdf, stop;
        Panel saveRow;
        Label foot, hint;
        EmptyCollect empty;
        /// <summary>
        /// Row index under the pointer at mouse-down, or -1; MouseUp reads it to decide on a move
        /// and then resets it.
        /// </summary>
        int dragFrom = -1;

        public CollectPanel() : base("Collecting")
        {
            list = new ListBox();
            list.Dock = DockStyle.Fill;
            list.BorderStyle = BorderStyle.None;
            list.BackColor = Pal.Panel;
            list.DrawMode = DrawMode.OwnerDrawFixed;
            // ListBox rejects an item height above 255, so the scaled 64 is capped; at a scale of
            // 5, S(64) is 320 and 255 is used.
            list.ItemHeight = Math.Min(255, S(64));
            list.IntegralHeight = false;
            list.DrawItem += DrawPiece;
            list.MouseDown += (s, e) => { dragFrom = list.IndexFromPoint(e.Location); };
            list.MouseUp += (s, e) =>
            {
                int at = list.IndexFromPoint(e.Location);
                // A move needs both ends on a row and on different rows; dragging row 0 onto row 2
                // of A, B, C removes A, leaving B, C, then inserts it at index 2, giving B, C, A.
                if (dragFrom >= 0 && at >= 0 && at != dragFrom)
                {
                    CaptureItem moved = App.Instance.Collected[dragFrom];
                    App.Instance.Collected.RemoveAt(dragFrom);
                    App.Instance.Collected.Insert(at, moved);
                    RefreshList();
                    // Rebuilding the items clears the selection, so the moved row is selected
                    // again afterwards.
                    list.SelectedIndex = at;
                }
                dragFrom = -1;
                // A right-button release over a row opens a menu for that row; the move check
                // above runs first, so a right-drag across rows still moves the piece.
                if (e.Button == MouseButtons.Right && at >= 0)
                {
                    ContextMenuStrip menu = new ContextMenuStrip();
                    int idx = at;
                    menu.Items.Add("Remove this piece", null, (a, b) =>
                    {
                        App.Instance.Collected.RemoveAt(idx);
                        RefreshList();
                    });
                    // Disposal is queued with BeginInvoke so the menu is not disposed inside its
                    // own Closed event.
                    menu.Closed += delegate { menu.BeginInvoke((Action)menu.Dispose); };
                    menu.Show(list, e.Location);
                }
            };
            list.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Delete && list.SelectedIndex >= 0)
                {
                    App.Instance.Collected.RemoveAt(list.SelectedIndex);
                    RefreshList();
                }
            };
            list.DoubleClick += (a, b) =>
            {
                int i = list.SelectedIndex;
                // The index is checked against Collected before use, and only pieces saved as a
                // file that still exists are opened.
                if (i >= 0 && i < App.Instance.Collected.Count &&
                    App.Instance.Collected[i].IsSavedFile && File.Exists(App.Instance.Collected[i].SavedFile))
                    Native.Open(App.Instance.Collected[i].SavedFile);
            };
            hint = Lbl("Drag a piece to move it. Delete takes it out of the list. Double-click a picture or PDF to open it.", 12.5f, Pal.Quiet, false);
            hint.Dock = DockStyle.Top;
            hint.Height = S(28);

            empty = new EmptyCollect(Pal, Sc);
            empty.Dock = DockStyle.Fill;

            Body.Controls.Add(list);
            Body.Controls.Add(empty);
            // The top-docked hint is added after the two fill controls so docking gives it its
            // strip first; list and empty share the rest, and RefreshList shows exactly one of
            // them.
            Body.Controls.Add(hint);

            caseBtn = AddButton("Choose the child", "secondary");
            caseBtn.Click += (a, b) => CasePicker.Open(this, caseBtn.PointToScreen(new Point(0, caseBtn.Height)), false,
                App.Instance.CollectCaseKey, key => App.Instance.SetCollectCase(key));
            copyAll = AddButton("Copy all, with sources", "primary");
            copyAll.Click += (a, b) => App.Instance.CopyBundle();

            // The two save buttons sit side by side on one row.
            saveRow = new Panel();
            saveRow.Height = S(44);
            saveRow.BackColor = Pal.Panel;
            save = Btn("Save as Word", "secondary", null);
            savePdf = Btn("Save as PDF", "secondary", null);
            saveRow.Controls.Add(save);
            saveRow.Controls.Add(savePdf);
            saveRow.Resize += (a, b) =>
            {
                // Splits the row into two halves with a gap; at a width of 301 and gap 8, half is
                // 146 and the PDF button gets 147, taking the odd pixel.
                int gap = S(8), half = (saveRow.ClientSize.Width - gap) / 2;
                save.SetBounds(0, 0, half, saveRow.Height);
                savePdf.SetBounds(half + gap, 0, saveRow.ClientSize.Width - half - gap, saveRow.Height);
            };
            Buttons.Controls.Add(saveRow);
            save.Click += (a, b) => App.Instance.SaveBundle("docx");
            savePdf.Click += (a, b) => App.Instance.SaveBundle("pdf");
            stop = AddButton("Stop collecting", "secondary");
            stop.Click += (a, b) => App.Instance.SetCollecting(false);
            foot = Lbl("", 12.5f, Pal.Quiet, false);
            foot.Height = S(40);
            Buttons.Controls.Add(foot);

            // A close by the user is turned into stopping collection, so the panel object is kept
            // rather than closed.
            FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    App.Instance.SetCollecting(false);
                }
            };
        }

        /// <summary>
        /// Brings every part of the panel in line with App.Instance.Collected and the chosen case;
        /// each list change in this panel calls it.
        /// </summary>
        public void RefreshList()
        {
            CaseInfo ci = App.Instance.CollectCase();
            caseBtn.Text = ci == null ? "Choose the child" : "For " + ci.Name + "  ·  Change";
            TitleLbl.Text = ci == null ? "Collecting" : "Collecting for " + ci.First;
            WebUi.Push("collect");
            int n = App.Instance.Collected.Count;
            // With no case this reads like "Not in a case · 3 pieces"; only a count of exactly 1
            // uses the singular.
            SubLbl.Text = (ci == null ? "Not in a case" : ci.Name + (ci.Root != null ? ", " + ci.Root.Name : "")) + " · " + (n == 1 ? "1 piece" : n + " pieces");
            foot.Text = "Saved as “" + App.ChildFileName(ci, "Evidence", DateTime.Now) + "” " +
                        (ci == null ? "in Documents\\TextSnap. Choose the child to save in their folder." : "in " + ci.First + "'s Background folder.");

            list.BeginUpdate();
            list.Items.Clear();
            foreach (CaptureItem it in App.Instance.Collected) list.Items.Add(it);
            list.EndUpdate();

            App.Instance.State.CollectCount = n;
            int words = App.Instance.TextPieces;
            // The export buttons and the save note depend on TextPieces, not on the count, so a
            // list can show pieces while these stay hidden.
            copyAll.Visible = saveRow.Visible = (words > 0);
            foot.Visible = (words > 0);
            list.Visible = hint.Visible = (n > 0);
            // The empty picture is invalidated so its text, which includes the capture key, is
            // painted again.
            empty.Visible = (n == 0);
            empty.Invalidate();
            LayButtons();
        }

        void DrawPiece(object sender, DrawItemEventArgs e)
        {
            Graphics g = e.Graphics;
            // The background is painted before the index check, so a draw call with no item still
            // clears its area.
            using (SolidBrush bg = new SolidBrush(Pal.Panel)) g.FillRectangle(bg, e.Bounds);
            if (e.Index < 0 || e.Index >= list.Items.Count) return;
            CaptureItem it = (CaptureItem)list.Items[e.Index];
            bool sel = (e.State & DrawItemState.Selected) != 0;
            Rectangle inner = new Rectangle(e.Bounds.X, e.Bounds.Y + S(3), e.Bounds.Width - S(2), e.Bounds.Height - S(6));
            Draw.Fill(g, inner, S(14), sel ? Pal.Select : Pal.Raised);
            Draw.Glyph(g, "grip", new RectangleF(inner.X + S(8), inner.Y + S(10), S(16), S(16)), Pal.Quiet, Math.Max(1.4f, 1.8f * Sc));

            // Pieces of kind "scores" get an amber heading and all others blue; a non-text piece
            // with no source reads "Screen · " followed by its kind label in lower case.
            Color src = it.Kind == "scores" ? Pal.Amber : Pal.Blue;
            string head = string.IsNullOrEmpty(it.Source) ? "Screen" : it.Source;
            if (it.Kind != "text") head += " · " + it.KindLabel.ToLowerInvariant();
            using (Font heading = Fonts.Semibold(13f, Sc), line = Fonts.Ui(14f, Sc))
            {
                TextRenderer.DrawText(g, head, heading, new Rectangle(inner.X + S(32), inner.Y + S(8), inner.Width - S(42), S(18)),
                    src,
                    inner.Width > 0 ? TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix : TextFormatFlags.Default);
                // Only the first line of CollectLine is shown; carriage returns are dropped so
                // CRLF and LF text split the same way.
                string first = it.CollectLine.Replace("\r", "").Split('\n')[0];
                TextRenderer.DrawText(g, first, line, new Rectangle(inner.X + S(32), inner.Y + S(28), inner.Width - S(42), S(22)),
                    Pal.Text2, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }
    }

    public class EmptyCollect : Control
    {
        Palette pal;
        float sc;
        public EmptyCollect(Palette p, float scale)
        {
            pal = p; sc = scale;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = p.Panel;
        }

        int S(float v) { return (int)Math.Round(v * sc); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Three pages stacked; the front one carries a dot and two lines of text.
            int cx = Width / 2;
            // The drawing sits 110 px above centre but never closer than 20 px to the top.
            int top = Math.Max(S(20), Height / 2 - S(110));
            // Pages are drawn from back (layer 2) to front (layer 0) so the front one covers the
            // others; at a scale of 1, layer 2 is 100 px wide, 20 px in and 24 px down from the
            // 140 px front page.
            for (int layer = 2; layer >= 0; layer--)
            {
                Rectangle page = new Rectangle(cx - S(70) + layer * S(10), top + layer * S(12), S(140) - layer * S(20), S(44));
                Color edge = layer == 0 ? pal.Raised : Color.FromArgb(pal.Dark ? 60 : 120, pal.Raised);
                Draw.Fill(g, page, S(12), edge);
                if (layer == 0)
                {
                    using (SolidBrush mark = new SolidBrush(pal.Blue))
                        g.FillEllipse(mark, page.X + S(14), page.Y + S(17), S(10), S(10));
                    using (Pen line = new Pen(pal.Quiet, Math.Max(2f, 3f * sc)))
                    {
                        line.StartCap = line.EndCap = LineCap.Round;
                        g.DrawLine(line, page.X + S(34), page.Y + S(16), page.Right - S(18), page.Y + S(16));
                        g.DrawLine(line, page.X + S(34), page.Y + S(28), page.Right - S(42), page.Y + S(28));
                    }
                }
            }
            // Text starts 80 px below the top, clearing the stack, whose lowest page ends at 68.
            int ty = top + S(80);
            using (Font heading = Fonts.Semibold(15f, sc), body = Fonts.Ui(13f, sc))
            {
                TextRenderer.DrawText(g, "Nothing collected yet", heading,
                    new Rectangle(0, ty, Width, S(24)), pal.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, "Capture with " + App.Instance.KeyText("capture") +
                    ". Text, pictures and PDFs you take go into this list with where they came from, until you stop.",
                    body, new Rectangle(S(12), ty + S(30), Width - S(24), S(80)), pal.Quiet,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }
        }
    }
}
