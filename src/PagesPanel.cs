/*
 * Side panel for gathering page images into a PDF. Two switches save their state to Settings as
 * soon as they change, and the buttons hand each action to App.Instance. RefreshPages redraws the
 * thumbnail grid, the subtitle and the button text from App.Instance.Pages, so the panel shows
 * page changes only when it runs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TextSnap
{
    public class PagesPanel : SidePanel
    {
        FlowLayoutPanel thumbs;
        Switch turn, searchable;
        FlatButton addPage, takeAll, turnKey, make, removeLast, changeArea, clearAll;

        public PagesPanel() : base("Pages for a PDF")
        {
            thumbs = new FlowLayoutPanel();
            thumbs.Dock = DockStyle.Fill;
            thumbs.AutoScroll = true;
            thumbs.BackColor = Pal.Panel;

            Panel opts = new Panel();
            opts.Dock = DockStyle.Bottom;
            // Tall enough for the stacked rows below: switches at 8 and 52, the key button at 100
            // and the two-line key hint from 152 to 212.
            opts.Height = S(222);
            opts.BackColor = Pal.Panel;
            turn = new Switch();
            turn.DeviceScale = Sc;
            turn.Font = Fonts.Ui(14.5f, Sc);
            turn.Text = "Turn the page after each capture";
            turn.Checked = Settings.Bool("TurnPage", false);
            turn.CheckedChanged += (a, b) => Settings.Set("TurnPage", turn.Checked);
            searchable = new Switch();
            searchable.DeviceScale = Sc;
            searchable.Font = Fonts.Ui(14.5f, Sc);
            searchable.Text = "Make the text searchable";
            searchable.Checked = Settings.Bool("SearchablePdf", true);
            searchable.CheckedChanged += (a, b) => Settings.Set("SearchablePdf", searchable.Checked);
            turn.SetBounds(0, S(8), W - Padding.Horizontal - S(8), S(40));
            searchable.SetBounds(0, S(52), W - Padding.Horizontal - S(8), S(40));

            turnKey = Btn("", "secondary", null);
            Action showKey = () =>
            {
                string k = App.TurnKey;
                // Any stored value other than right, space or click is shown as Page Down.
                turnKey.Text = "Turn pages with: " + (k == "right" ? "Right arrow" : k == "space" ? "Space" : k == "click" ? "the viewer's › button" : "Page Down");
            };
            showKey();
            turnKey.Click += (a, b) =>
            {
                string k = App.TurnKey;
                // Each click steps pgdn → click → right → space → pgdn; an unknown stored value
                // starts over at pgdn.
                Settings.Set("PageTurnKey", k == "pgdn" ? "click" : k == "click" ? "right" : k == "right" ? "space" : "pgdn");
                showKey();
            };
            Label keys = Lbl("", 13f, Pal.Text2, false);
            turnKey.SetBounds(0, S(100), W - Padding.Horizontal - S(8), S(40));
            keys.SetBounds(0, S(152), W - Padding.Horizontal - S(8), S(60));
            keys.Text = "Or press " + App.Instance.Key("page").Text + " for the next page\r\nSave this page as a picture: " + App.Instance.Key("picture").Text;
            opts.Controls.Add(turn);
            opts.Controls.Add(searchable);
            opts.Controls.Add(turnKey);
            opts.Controls.Add(keys);
            // The rows stretch to the options area's width whenever it is resized.
            opts.Resize += (a, b) => turn.Width = turnKey.Width = keys.Width = searchable.Width = opts.Width;

            Body.Controls.Add(thumbs);
            Body.Controls.Add(opts);
            addPage = AddButton("Add the next page", "primary");
            addPage.Click += (a, b) => App.Instance.AddPageFromPanel();
            takeAll = AddButton("Take all the pages", "secondary");
            takeAll.Click += (a, b) => App.Instance.TakeAllPages();
            make = AddButton("Make the PDF", "secondary");
            make.Click += (a, b) => App.Instance.MakePdf();

            FlowLayoutPanel row = new FlowLayoutPanel();
            row.FlowDirection = FlowDirection.LeftToRight;
            row.WrapContents = false;
            row.AutoSize = true;
            row.BackColor = Pal.Panel;
            row.Margin = new Padding(0);
            // Width for each of three buttons, where S(16) covers the two 8 px right margins; with
            // W 400 and 32 px of padding at a scale of 1, (400 - 32 - 8 - 16) / 3 is 114.
            int third = (W - Padding.Horizontal - S(8) - S(16)) / 3;
            removeLast = Btn("Remove last", "secondary", null);
            removeLast.Width = third;
            removeLast.Margin = new Padding(0, 0, S(8), 0);
            changeArea = Btn("Change area", "secondary", null);
            changeArea.Width = third;
            changeArea.Margin = new Padding(0, 0, S(8), 0);
            clearAll = Btn("Clear all", "danger", null);
            clearAll.Width = third;
            clearAll.Margin = new Padding(0);
            removeLast.Click += (a, b) => App.Instance.RemoveLastPage();
            changeArea.Click += (a, b) => App.Instance.ChangePageArea();
            clearAll.Click += (a, b) =>
            {
                // With no pages they are cleared without asking; otherwise only OK in the
                // confirmation clears them.
                if (App.Instance.Pages.Count == 0 || MessageBox.Show(this, "Remove all " + App.Instance.Pages.Count + " pages?",
                    "Valtatra Snap", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                    App.Instance.ClearPages();
            };
            row.Controls.Add(removeLast);
            row.Controls.Add(changeArea);
            row.Controls.Add(clearAll);
            Buttons.Controls.Add(row);

            FormClosing += (s, e) =>
            {
                // A close by the user only hides the panel, so it can be shown again with its
                // state.
                if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            };
        }

        public void RefreshPages()
        {
            CaseInfo ci = Cases.Find(App.Instance.PagesCaseKey);
            int count = App.Instance.Pages.Count;
            string from = App.Instance.PagesSource;
            // The button names the page it will add: with 2 pages it reads "Add page 3".
            addPage.Text = count == 0 ? "Add the first page" : "Add page " + (count + 1);
            SubLbl.Text = (count == 1 ? "1 page" : count + " pages") + " · " + (ci == null ? "not in a case" : "for " + ci.Name) + (string.IsNullOrEmpty(from) ? "" : ", from " + from);

            thumbs.SuspendLayout();
            // Thumbnail bitmaps are created below and held by their PictureBoxes, so they are
            // disposed before the boxes are thrown away.
            foreach (Control c in thumbs.Controls)
            {
                PictureBox pb = c as PictureBox;
                if (pb != null && pb.Image != null) pb.Image.Dispose();
            }
            // Clear only takes the controls out, so they are copied first and each is disposed.
            Control[] old = new Control[thumbs.Controls.Count];
            thumbs.Controls.CopyTo(old, 0);
            thumbs.Controls.Clear();
            foreach (Control c in old) c.Dispose();
            // Cell width fits three thumbnails to a row after the padding and the 10 px right
            // margins.
            int cell = (W - Padding.Horizontal - S(40)) / 3;
            for (int i = 0; i < count; i++)
            {
                Bitmap page = App.Instance.Pages[i].Image;
                // Height follows the page's aspect but is capped at 1.6 times the width and
                // floored at 40 px; a 100 px cell gives 150 for an 800 × 1200 page and 160 for 800
                // × 2000.
                int rh = (int)(cell * Math.Min(1.6, (double)page.Height / page.Width));
                Bitmap img = new Bitmap(cell, Math.Max(S(40), rh));
                using (Graphics g = Graphics.FromImage(img))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.Clear(Pal.Panel);
                    g.DrawImage(page, new Rectangle(0, 0, img.Width, img.Height));
                    string num = (i + 1).ToString();
                    using (Font nf = Fonts.Bold(12f, Sc))
                    {
                        Size s = TextRenderer.MeasureText(num, nf);
                        // The page number sits on a near-white rounded chip in the bottom-right
                        // corner.
                        Rectangle chip = new Rectangle(img.Width - s.Width - S(6), img.Height - s.Height - S(4), s.Width + S(2), s.Height);
                        Draw.Fill(g, chip, S(6), Color.FromArgb(220, 255, 255, 255));
                        TextRenderer.DrawText(g, num, nf, chip, Color.FromArgb(93, 101, 113), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                    // Only the newest page gets a blue frame, drawn 1 px in so the pen stays
                    // inside the bitmap.
                    if (i == count - 1)
                        using (Pen pen = new Pen(Pal.Blue, Math.Max(2, S(2))))
                            g.DrawRectangle(pen, 1, 1, img.Width - 3, img.Height - 3);
                }
                PictureBox pb = new PictureBox();
                pb.Image = img;
                pb.SizeMode = PictureBoxSizeMode.AutoSize;
                pb.Margin = new Padding(0, 0, S(10), S(10));
                thumbs.Controls.Add(pb);
            }
            thumbs.ResumeLayout();
            // Scrolls to the newest thumbnail so the last added page is in view.
            if (thumbs.Controls.Count > 0) thumbs.ScrollControlIntoView(thumbs.Controls[thumbs.Controls.Count - 1]);
            // Making the PDF and removing the last page need at least one page; the other buttons
            // stay enabled.
            make.Enabled = removeLast.Enabled = (count > 0);
        }
    }
}
