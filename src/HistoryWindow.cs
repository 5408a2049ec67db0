/*
 * Shows the stored captures in a single reusable window, with cases in a left sidebar, the chosen
 * case's captures under day headings in the middle, and the selected capture on the right. Picking
 * a sidebar entry sets filterCase, a kind chip sets filterKind, and typing in the search box
 * narrows the list; each of these rebuilds the chips or the list from HistoryStore.Items.
 * Selecting a card calls ShowDetail, which records the capture in current and relabels the four
 * action buttons for its kind, and every action then works on current. When HistoryStore raises
 * Changed, the sidebar, chips and list are rebuilt on the UI thread. Closing the window
 * unsubscribes from that event, disposes the cached thumbnails and frees the slot that ShowWindow
 * reuses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace TextSnap
{
    public class HistoryWindow : ThemedForm
    {
        /// <summary>
        /// The one live instance: ShowWindow brings it forward while it is not disposed, and
        /// OnFormClosed clears it only if it still points at the closing form.
        /// </summary>
        private static HistoryWindow open;
        private TextBox search;
        private ListBox sidebar;
        private ListBox list;
        private FlowLayoutPanel chips;
        private Label caseTitle;
        private Label caseSub;
        private Label srcLbl;
        private Label metaLbl;
        private TextBox detail;
        private Panel detailPanel;
        /// <summary>
        /// The capture in the detail panel, or null when none is selected; every action returns
        /// early on null.
        /// </summary>
        private CaptureItem current;
        private PictureBox preview;
        private FlatButton copyBtn;
        private FlatButton secondBtn;
        private FlatButton thirdBtn;
        private FlatButton fourthBtn;
        /// <summary>
        /// "*" means all captures, the empty string means captures with no case key, and any other
        /// value is a case folder key that InCase compares ignoring case.
        /// </summary>
        private string filterCase = "*";
        /// <summary>
        /// Empty shows every kind; any other value keeps only captures whose Kind equals it
        /// exactly.
        /// </summary>
        private string filterKind = string.Empty;
        /// <summary>
        /// Keyed by thumbnail path ignoring case. Failed or missing pictures are stored as null, so
        /// they are not decoded again on every repaint. The bitmaps belong to this form and are
        /// disposed in OnFormClosed.
        /// </summary>
        private Dictionary<string, Bitmap> thumbs = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        private HistoryWindow()
        {
            Text = "Valtatra Snap history";
            Rectangle b = Screen.FromPoint(Cursor.Position).WorkingArea;
            // The size is 1360 by 860 scaled, but never more than the cursor screen's working area
            // less 60 scaled pixels. For example, with no scaling and a 1280-wide working area,
            // the width is min(1220, 1360) = 1220.
            CentreOnCursorScreen(Math.Min(b.Width - S(60), S(1360)), Math.Min(b.Height - S(60), S(860)));
            MinimumSize = new Size(S(900), S(560));

            // Top bar: search field plus the capture buttons.
            Panel bar = new Panel { Dock = DockStyle.Top, Height = S(60), BackColor = Pal.Panel, Padding = new Padding(S(18), S(12), S(18), S(12)) };
            Panel field = new Panel
            {
                BackColor = Pal.Field,
                Width = S(520),
                Height = S(36),
                Padding = new Padding(S(38), S(8), S(12), 0)
            };
            // The glyph is painted into the 38-pixel left padding of the field panel, which is why
            // the docked text box starts to the right of it.
            field.Paint += (s, e) => Draw.Glyph(e.Graphics, "search", new RectangleF(S(12), S(10), S(16), S(16)), Pal.Quiet, Math.Max(1.4f, 1.8f * Sc));
            search = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Pal.Field,
                ForeColor = Pal.Text,
                Font = Fonts.Ui(15, Sc),
                Dock = DockStyle.Fill
            };
            // Every keystroke rebuilds the whole list from the store.
            search.TextChanged += (s, e) => FillList();
            field.Controls.Add(search);
            FlatButton cap = Btn("Capture  " + App.Instance.Key("capture").Text, "primary", "corners");
            cap.Width = S(230);
            cap.Height = S(36);
            cap.Dock = DockStyle.Right;
            cap.Click += (s, e) =>
            {
                // Hiding first keeps this window out of the capture; the callback handed to
                // DelayedCapture shows it again.
                Hide();
                App.Instance.DelayedCapture(300, () => Show());
            };
            bar.Controls.Add(field);
            bar.Controls.Add(cap);
            bar.Resize += (s, e) =>
            {
                // The field is re-centred on every resize of the bar, while the capture button
                // stays docked to the right edge.
                field.Left = (bar.Width - field.Width) / 2;
                field.Top = S(12);
            };

            // Sidebar of cases.
            sidebar = new ListBox
            {
                Dock = DockStyle.Left,
                Width = S(270),
                BorderStyle = BorderStyle.None,
                BackColor = Pal.Panel,
                DrawMode = DrawMode.OwnerDrawVariable,
                IntegralHeight = false
            };
            // Heights are capped at 255 because an owner-drawn list box item cannot be taller than
            // that; at high scaling, S(40) could otherwise go past the limit.
            sidebar.MeasureItem += (s, e) => { SideEntry en = (SideEntry)sidebar.Items[e.Index]; e.ItemHeight = Math.Min(255, S(en.Header ? 40 : 38)); };
            sidebar.DrawItem += DrawSide;
            sidebar.SelectedIndexChanged += (s, e) =>
            {
                SideEntry en = sidebar.SelectedItem as SideEntry;
                if (en == null) return;
                // Case-group headings cannot be chosen, so selecting one moves on to the next row.
                // FillSidebar adds a heading only when at least one case follows it, so the next
                // row is always a case.
                if (en.Header) { sidebar.SelectedIndex = Math.Min(sidebar.Items.Count - 1, sidebar.SelectedIndex + 1); return; }
                filterCase = en.Key;
                FillChips();
                FillList();
            };

            // Detail of the chosen capture.
            detailPanel = new Panel { Dock = DockStyle.Right, Width = S(420), BackColor = Pal.Panel, Padding = new Padding(S(22)) };
            srcLbl = Lbl(string.Empty, 12.5f, Pal.Quiet, true);
            srcLbl.Dock = DockStyle.Top;
            srcLbl.Height = S(40);
            detail = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Pal.Raised,
                ForeColor = Pal.Text,
                Font = new Font(Fonts.Serif, 16 * Sc, FontStyle.Regular, GraphicsUnit.Pixel),
                Dock = DockStyle.Fill
            };
            Panel textArea = new Panel { Dock = DockStyle.Fill, BackColor = Pal.Raised, Padding = new Padding(S(14)) };
            textArea.Controls.Add(detail);
            preview = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Pal.Raised,
                Visible = false,
                Cursor = Cursors.Hand
            };
            // Opens the file returned by Vault.OpenableCopy for the current capture, not the
            // stored path itself.
            preview.DoubleClick += (s, e) => { if (current != null) Native.Open(Vault.OpenableCopy(App.FileOf(current))); };
            textArea.Controls.Add(preview);
            metaLbl = Lbl(string.Empty, 14f, Pal.Text2, false);
            metaLbl.Dock = DockStyle.Bottom;
            metaLbl.Height = S(84);

            // The actions under the text: copy first, then copy with source, read aloud
            // and move it somewhere else, in one neat two-by-two block.
            TableLayoutPanel btns = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = S(196),
                ColumnCount = 2,
                RowCount = 4,
                BackColor = Pal.Panel
            };
            // The four rows are: Copy across both columns in row 0, the four secondary buttons in
            // rows 1 and 2, and Delete across row 3.
            btns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            btns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            FlatButton copy = Btn("Copy", "primary");
            copy.Dock = DockStyle.Fill;
            copy.Margin = new Padding(0, S(8), 0, S(6));
            copy.Click += (s, e) => CopyCurrent(false);
            copyBtn = copy;
            btns.Controls.Add(copy, 0, 0);
            btns.SetColumnSpan(copy, 2);
            FlatButton src = Btn("Copy with source", "secondary");
            // The action depends on the kind and matches the label ShowDetail gives this button: a
            // picture is marked up again, a PDF is opened, and anything else is copied with its
            // source.
            src.Click += (s, e) =>
            {
                if (current == null) return;
                if (current.Kind == "picture") MarkUpAgain();
                else if (current.Kind == "pages") Native.Open(Vault.OpenableCopy(App.FileOf(current)));
                else CopyCurrent(true);
            };
            FlatButton speak = Btn("Read aloud", "secondary", "speak");
            speak.Click += (s, e) =>
            {
                // Only a picture is opened; every other kind, PDFs included, has its text spoken.
                if (current == null) return;
                if (current.Kind == "picture") Native.Open(Vault.OpenableCopy(App.FileOf(current)));
                else Speech.Say(current.Text);
            };
            // These buttons are kept in fields so that ShowDetail can change their labels and icon
            // for each capture.
            secondBtn = src;
            thirdBtn = speak;
            FlatButton move = Btn("Move to another case", "secondary");
            move.Click += (s, e) => MoveMenu(move);
            FlatButton save = Btn("Save to case folder", "secondary");
            save.Click += (s, e) =>
            {
                if (current == null) return;
                // A picture lives in the case folder already, so saving it means showing
                // it there. Everything else is saved out to the case folder.
                if (IsPicture(current)) Native.ShowInFolder(Vault.OpenableCopy(App.FileOf(current)));
                else App.Instance.SaveCaptureDoc(current);
            };
            fourthBtn = save;
            FlatButton del = Btn("Delete this capture", "danger");
            del.Click += (s, e) => DeleteCurrent();
            // Button i goes to column i % 2 and row 1 + i / 2, and the margins leave an S(4) gap
            // on each side of the centre line. For example, i = 3 gives column 1, row 2, with a
            // left margin of S(4).
            int i = 0;
            foreach (FlatButton btn in new FlatButton[] { src, speak, move, save })
            {
                btn.Dock = DockStyle.Fill;
                btn.Margin = new Padding(i % 2 == 0 ? 0 : S(4), 0, i % 2 == 0 ? S(4) : 0, S(6));
                btns.Controls.Add(btn, i % 2, 1 + i / 2);
                i++;
            }
            del.Dock = DockStyle.Left;
            del.Width = S(190);
            btns.Controls.Add(del, 0, 3);
            btns.SetColumnSpan(del, 2);

            // WinForms docks controls starting from the one added last. So srcLbl takes the top,
            // btns the bottom, metaLbl the strip just above btns, and textArea fills the rest. The
            // main panel and the form itself rely on the same reverse order.
            detailPanel.Controls.Add(textArea);
            detailPanel.Controls.Add(metaLbl);
            detailPanel.Controls.Add(btns);
            detailPanel.Controls.Add(srcLbl);

            // Main column: the open case and its captures.
            Panel main = new Panel { Dock = DockStyle.Fill, BackColor = Pal.Page, Padding = new Padding(S(26), S(18), S(26), S(10)) };
            caseTitle = Lbl("All captures", 34f, Pal.Text, false);
            caseTitle.Font = Fonts.Title(34, Sc);
            caseTitle.Dock = DockStyle.Top;
            caseTitle.Height = S(50);
            caseSub = Lbl(string.Empty, 14f, Pal.Quiet, false);
            caseSub.Dock = DockStyle.Top;
            caseSub.Height = S(26);
            chips = new FlowLayoutPanel();
            chips.Dock = DockStyle.Top;
            chips.Height = S(48);
            chips.BackColor = Pal.Page;
            chips.Padding = new Padding(0, S(6), 0, 0);
            list = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Pal.Page,
                DrawMode = DrawMode.OwnerDrawVariable,
                IntegralHeight = false
            };
            // A day heading is 34 high, a picture card 150 and a text card 100, all scaled and
            // capped at 255 like the sidebar rows.
            list.MeasureItem += (s, e) => { ListEntry en = (ListEntry)list.Items[e.Index]; e.ItemHeight = Math.Min(255, en.Item == null ? S(34) : (IsPicture(en.Item) ? S(150) : S(100))); };
            list.DrawItem += DrawCard;
            list.SelectedIndexChanged += (s, e) =>
            {
                ListEntry en = list.SelectedItem as ListEntry;
                // Landing on a day heading moves the selection to the next row, which is that
                // day's first card. The handler then runs again for that card, and ShowDetail is
                // called only for a real capture.
                if (en != null && en.Item == null && list.SelectedIndex + 1 < list.Items.Count) { list.SelectedIndex++; return; }
                ShowDetail(en == null ? null : en.Item);
            };
            list.DoubleClick += (s, e) => CopyCurrent(false);
            list.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Delete) DeleteCurrent();
                if (e.KeyCode == Keys.Return) CopyCurrent(false);
            };
            main.Controls.Add(list);
            main.Controls.Add(chips);
            main.Controls.Add(caseSub);
            main.Controls.Add(caseTitle);

            Controls.Add(main);
            Controls.Add(detailPanel);
            Controls.Add(sidebar);
            Controls.Add(bar);

            // Subscribed here and removed in OnFormClosed.
            HistoryStore.Changed += OnChanged;
            FillSidebar();
            FillChips();
            FillList();
        }

        /// True when the capture keeps a picture rather than text.
        private static bool IsPicture(CaptureItem it)
        {
            // Both single pictures and whole PDFs ("pages") count as pictures for layout, preview
            // and the button actions.
            return it != null && (it.Kind == "picture" || it.Kind == "pages");
        }

        /// A small preview of a capture's picture, kept small so that filling the list
        /// stays instant.
        private Bitmap Thumb(CaptureItem it)
        {
            // The cache is checked first. Otherwise the file is read through Vault.ReadBytes,
            // decoded from memory, and scaled to S(260) wide with its aspect ratio kept. For
            // example, a 1000×500 source at no scaling becomes 260×130. Math.Max keeps a very wide
            // picture at least one pixel high.
            string path = App.ThumbOf(it);
            if (string.IsNullOrEmpty(path)) return null;
            Bitmap cached;
            if (thumbs.TryGetValue(path, out cached)) return cached;
            cached = null;
            try
            {
                if (File.Exists(path))
                {
                    using (MemoryStream m = new MemoryStream(Vault.ReadBytes(path)))
                    using (Image src = Image.FromStream(m))
                    {
                        int w = S(260);
                        int h = Math.Max(1, (int)(src.Height * (double)w / src.Width));
                        cached = new Bitmap(w, h);
                        using (Graphics g = Graphics.FromImage(cached))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(src, 0, 0, w, h);
                        }
                    }
                }
            }
            catch (Exception ex) { Native.Log("Thumb: " + ex.Message); }
            // A null result is cached too, so a missing or broken file is tried only once per
            // window.
            thumbs[path] = cached;
            return cached;
        }

        public static void ShowWindow()
        {
            if (open != null && !open.IsDisposed)
            {
                // A minimised window is restored before it is activated, and focus goes to the
                // search box so the user can type straight away.
                if (open.WindowState == FormWindowState.Minimized) open.WindowState = FormWindowState.Normal;
                open.Activate();
                open.search.Focus();
                return;
            }
            open = new HistoryWindow();
            open.Show();
            open.Activate();
            Native.Front(open.Handle);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Cue(search, "Search your captures");
            search.Focus();
        }

        private void OnChanged(object sender, EventArgs e)
        {
            // Changed may be raised while the form is closing or from another thread. The rebuild
            // is skipped once the form is disposed, and is queued with BeginInvoke when it is not
            // on the UI thread.
            if (IsDisposed) return;
            Action rebuild = () =>
            {
                FillSidebar();
                FillChips();
                FillList();
            };
            if (InvokeRequired) BeginInvoke(rebuild);
            else rebuild();
        }

        /// <summary>
        /// One sidebar row. Key is "*" for all captures, empty for captures without a case, a case
        /// folder for a case, and null for a root heading. Dot stays Color.Empty for every row
        /// except case rows.
        /// </summary>
        private class SideEntry
        {
            public string Label;
            public string Key;
            public int Count;
            public bool Header;
            public Color Dot;
        }

        private void FillSidebar()
        {
            // Counts captures for each case key, ignoring case. Captures with no key are counted
            // in loose for the "Not in a case" row.
            Cases.Scan(false);
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int loose = 0;
            foreach (CaptureItem it in HistoryStore.Items)
            {
                if (string.IsNullOrEmpty(it.CaseKey)) { loose++; continue; }
                int c;
                counts.TryGetValue(it.CaseKey, out c);
                counts[it.CaseKey] = c + 1;
            }

            sidebar.BeginUpdate();
            sidebar.Items.Clear();
            sidebar.Items.Add(Entry("All captures", "*", HistoryStore.Items.Count, false, Color.Empty));
            sidebar.Items.Add(Entry("Not in a case", string.Empty, loose, false, Color.Empty));
            // Under each root, a case is listed only if it has captures or is the current case in
            // App state. A root with none of these gets no heading at all.
            foreach (CaseRoot root in Cases.Roots)
            {
                List<CaseInfo> shown = new List<CaseInfo>();
                foreach (CaseInfo c in Cases.All)
                    if (ReferenceEquals(c.Root, root) && (counts.ContainsKey(c.Folder) || c.Folder == App.Instance.State.CaseKey))
                        shown.Add(c);
                if (shown.Count == 0) continue;
                // A heading's null key never equals filterCase, so it is never drawn as selected
                // and is skipped when reselecting.
                sidebar.Items.Add(Entry(root.Name.ToUpperInvariant(), null, 0, true, Color.Empty));
                foreach (CaseInfo c in shown)
                {
                    int n;
                    counts.TryGetValue(c.Folder, out n);
                    sidebar.Items.Add(Entry(c.Name, c.Folder, n, false, Pal.Area(root.Colour)));
                }
            }
            sidebar.EndUpdate();
            // Clearing the items left no selection, so selecting the row for the active filter
            // fires SelectedIndexChanged, which refills the chips and list. If the case is no
            // longer listed, nothing is selected and filterCase is kept.
            for (int i = 0; i < sidebar.Items.Count; i++)
                if (((SideEntry)sidebar.Items[i]).Key == filterCase) { sidebar.SelectedIndex = i; break; }
        }

        private SideEntry Entry(string label, string key, int count, bool header, Color dot)
        {
            return new SideEntry { Label = label, Key = key, Count = count, Header = header, Dot = dot };
        }

        private void DrawSide(object sender, DrawItemEventArgs e)
        {
            Graphics g = e.Graphics;
            // The background is painted before the index check, so an empty area is still filled
            // with the panel colour.
            using (SolidBrush bg = new SolidBrush(Pal.Panel)) g.FillRectangle(bg, e.Bounds);
            if (e.Index < 0) return;
            SideEntry en = (SideEntry)sidebar.Items[e.Index];
            Rectangle r = e.Bounds;
            if (en.Header)
            {
                using (Font f = Fonts.Bold(12.5f, Sc))
                    TextRenderer.DrawText(g, en.Label, f, new Rectangle(r.X + S(20), r.Y + S(14), r.Width - S(30), S(22)), Pal.Quiet, TextFormatFlags.NoPrefix);
                return;
            }
            // The highlight follows the active filter rather than the list box's own selection
            // state.
            bool sel = en.Key == filterCase;
            Rectangle row = new Rectangle(r.X + S(10), r.Y + S(2), r.Width - S(20), r.Height - S(4));
            if (sel) Draw.Fill(g, row, S(10), Pal.Raised);
            int x = row.X + S(10);
            // Case rows show their root's colour dot. The two fixed rows show a glyph instead:
            // "list" for all captures and "box" for captures without a case.
            if (en.Dot != Color.Empty)
            {
                using (SolidBrush fill = new SolidBrush(en.Dot)) g.FillEllipse(fill, x, row.Y + (row.Height - S(9)) / 2, S(9), S(9));
                x += S(19);
            }
            else
            {
                Draw.Glyph(g, en.Key == "*" ? "list" : "box", new RectangleF(x, row.Y + (row.Height - S(17)) / 2f, S(17), S(17)), Pal.Text2, Math.Max(1.4f, 1.8f * Sc));
                x += S(27);
            }
            using (Font f = sel ? Fonts.Semibold(15, Sc) : Fonts.Ui(15, Sc))
                TextRenderer.DrawText(g, en.Label, f, new Rectangle(x, row.Y, row.Right - x - S(40), row.Height),
                    sel ? Pal.Text : Pal.Text2, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            // The count is right-aligned in the last 44 scaled pixels, the space the label
            // rectangle leaves free.
            using (Font f = Fonts.Ui(13, Sc))
                TextRenderer.DrawText(g, en.Count.ToString(), f, new Rectangle(row.Right - S(44), row.Y, S(36), row.Height), Pal.Quiet, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Yields captures in store order that match filterCase. The Length check keeps the empty
        /// filter, which the second branch handles, from matching captures that have a key.
        /// </summary>
        private IEnumerable<CaptureItem> InCase()
        {
            foreach (CaptureItem it in HistoryStore.Items)
            {
                if (filterCase == "*") yield return it;
                else if (filterCase == string.Empty && string.IsNullOrEmpty(it.CaseKey)) yield return it;
                else if (filterCase.Length > 0 && string.Equals(it.CaseKey, filterCase, StringComparison.OrdinalIgnoreCase)) yield return it;
            }
        }

        private void FillChips()
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            int all = 0;
            // Counts each Kind within the current case only, ignoring filterKind and the search
            // words.
            foreach (CaptureItem it in InCase()) { all++; int c; counts.TryGetValue(it.Kind, out c); counts[it.Kind] = c + 1; }
            chips.Controls.Clear();
            AddChip("All " + all, string.Empty);
            // The chips follow this fixed order, with each kind paired with the label at the same
            // index. A kind not listed here is included in the "All" count but gets no chip of its
            // own.
            string[] kinds = { "text", "table", "scores", "contact", "qr", "picture", "pages" };
            string[] labels = { "Text", "Tables", "Scores", "Contacts", "QR", "Pictures", "PDFs" };
            for (int i = 0; i < kinds.Length; i++)
                if (counts.ContainsKey(kinds[i])) AddChip(labels[i] + " " + counts[kinds[i]], kinds[i]);
        }

        private void AddChip(string text, string kind)
        {
            // The chip for the active kind is drawn as primary; the empty kind is the "All" chip.
            FlatButton c = Btn(text, filterKind == kind ? "primary" : "secondary");
            c.Font = Fonts.Semibold(13, Sc);
            c.Height = S(32);
            c.Radius = 16;
            // Each chip is as wide as its measured text plus S(24) of padding.
            c.Width = TextRenderer.MeasureText(text, c.Font).Width + S(24);
            c.Margin = new Padding(0, 0, S(6), 0);
            // Each chip's closure holds its own kind. The chips are rebuilt after a click so the
            // new active chip is highlighted.
            c.Click += (s, e) => { filterKind = kind; FillChips(); FillList(); };
            chips.Controls.Add(c);
        }

        /// <summary>
        /// One row of the middle list: a null Item marks a day heading, with its label in Day.
        /// </summary>
        private class ListEntry
        {
            public string Day;
            public CaptureItem Item;
        }

        private void FillList()
        {
            CaseInfo info = Cases.Find(filterCase);
            // When the case is not found, the title falls back to the last path segment of the
            // key.
            caseTitle.Text = filterCase == "*" ? "All captures" : (filterCase == string.Empty ? "Not in a case" : (info != null ? info.Name : Path.GetFileName(filterCase)));
            // The subtitle joins the root name, the reference if there is one, and the birth date
            // with middle dots. It stays empty when Cases.Find returns null.
            caseSub.Text = info == null ? string.Empty : info.Root.Name + (info.Ref.Length > 0 ? " · " + info.Ref : string.Empty) + (info.HasDob ? " · born " + info.Dob.ToString("d MMMM yyyy") : string.Empty);
            // Each space-separated word must appear in either the text or the source, ignoring
            // case under the current culture. For example, "tax smith" matches a capture with
            // "tax" in its text and "Smith" in its source.
            string[] words = search.Text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            list.BeginUpdate();
            list.Items.Clear();
            string lastDay = null;
            foreach (CaptureItem it in InCase())
            {
                if (filterKind.Length > 0 && it.Kind != filterKind) continue;
                bool match = true;
                foreach (string w in words)
                    if ((it.Text ?? string.Empty).IndexOf(w, StringComparison.CurrentCultureIgnoreCase) < 0 && (it.Source ?? string.Empty).IndexOf(w, StringComparison.CurrentCultureIgnoreCase) < 0) { match = false; break; }
                if (!match) continue;
                string day = Day(it.When);
                // A heading is added whenever the day label differs from that of the previous
                // capture kept. Captures of one day therefore form a single group only when they
                // are next to each other in HistoryStore.Items.
                if (day != lastDay) { ListEntry head = new ListEntry(); head.Day = day; list.Items.Add(head); lastDay = day; }
                ListEntry entry = new ListEntry(); entry.Item = it; list.Items.Add(entry);
            }
            list.EndUpdate();
            // Row 0 is always a heading, so index 1 is the first card, and a count above 1 means
            // at least one capture matched. With no matches the detail panel is cleared.
            if (list.Items.Count > 1) list.SelectedIndex = 1; else ShowDetail(null);
        }

        private static string Day(DateTime d)
        {
            // The labels are TODAY and YESTERDAY, then the weekday and date for earlier days this
            // year, and the date with its year for older captures, all upper-cased.
            if (d.Date == DateTime.Today) return "TODAY";
            if (d.Date == DateTime.Today.AddDays(-1)) return "YESTERDAY";
            return d.ToString(d.Year == DateTime.Today.Year ? "dddd d MMMM" : "d MMMM yyyy").ToUpperInvariant();
        }

        private void DrawCard(object sender, DrawItemEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush bg = new SolidBrush(Pal.Page)) g.FillRectangle(bg, e.Bounds);
            // Draw requests can arrive with index -1, or with an index the rebuilt list no longer
            // has; these only get the background.
            if (e.Index < 0 || e.Index >= list.Items.Count) return;
            ListEntry en = (ListEntry)list.Items[e.Index];
            Rectangle r = e.Bounds;
            if (en.Item == null)
            {
                using (Font f = Fonts.Bold(12.5f, Sc))
                    TextRenderer.DrawText(g, en.Day, f, new Rectangle(r.X + S(4), r.Y + S(12), r.Width, S(20)), Pal.Quiet, TextFormatFlags.NoPrefix);
                return;
            }
            CaptureItem it = en.Item;
            // Unlike the sidebar, cards take their highlight from the list box's own selection
            // state.
            bool sel = (e.State & DrawItemState.Selected) != 0;
            Rectangle card = new Rectangle(r.X, r.Y + S(4), r.Width - S(4), r.Height - S(8));
            Draw.Fill(g, card, S(16), sel ? Pal.Raised : Pal.Panel);
            if (sel) Draw.Outline(g, card, S(16), Color.FromArgb(130, Pal.Blue), Math.Max(1, S(1)));
            string src = string.IsNullOrEmpty(it.Source) ? "Screen" : it.Source;
            using (Font f = Fonts.Semibold(13, Sc))
            using (Font t = Fonts.Ui(13, Sc))
            using (Font body = Fonts.Ui(15, Sc))
            {
                // The source label is measured and capped at half the card width, and the time is
                // drawn S(10) to the right of wherever the label ends.
                Size ss = TextRenderer.MeasureText(g, src, f, new Size(card.Width / 2, S(20)), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                int sw = Math.Min(ss.Width, card.Width / 2);
                TextRenderer.DrawText(g, src, f, new Rectangle(card.X + S(16), card.Y + S(12), sw, S(20)), sel ? Pal.Blue : Pal.Text2, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, it.When.ToString("HH:mm"), t, new Rectangle(card.X + S(26) + sw, card.Y + S(12), S(60), S(20)), Pal.Quiet, TextFormatFlags.NoPrefix);
                if (it.Kind != "text")
                {
                    // The tag is amber for scores, violet for contacts and teal for any other
                    // kind; plain text gets no tag.
                    Color tag = it.Kind == "scores" ? Pal.Amber : it.Kind == "contact" ? Pal.Violet : Pal.Teal;
                    TextRenderer.DrawText(g, it.KindLabel, f, new Rectangle(card.Right - S(120), card.Y + S(12), S(104), S(20)), tag, TextFormatFlags.NoPrefix | TextFormatFlags.Right);
                }
                // A picture capture shows its own picture, so the card is for finding one.
                Bitmap thumb = IsPicture(it) ? Thumb(it) : null;
                int textX = card.X + S(16);
                if (IsPicture(it))
                {
                    Rectangle frame = new Rectangle(card.X + S(12), card.Y + S(40), S(150), card.Height - S(52));
                    Draw.Fill(g, frame, S(10), Pal.Dark ? Color.FromArgb(10, 14, 21) : Color.FromArgb(226, 230, 237));
                    if (thumb != null)
                    {
                        // Fit it in whole, never cropped.
                        float z = Math.Min((float)frame.Width / thumb.Width, (float)frame.Height / thumb.Height);
                        int w = (int)(thumb.Width * z);
                        int h = (int)(thumb.Height * z);
                        Rectangle fit = new Rectangle(frame.X + (frame.Width - w) / 2, frame.Y + (frame.Height - h) / 2, w, h);
                        // The graphics state is saved and restored so that the rounded clip and
                        // interpolation mode do not affect the text drawn afterwards.
                        GraphicsState save = g.Save();
                        using (GraphicsPath path = Draw.RoundRect(frame, S(10))) g.SetClip(path);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(thumb, fit);
                        g.Restore(save);
                    }
                    else
                        Draw.Glyph(g, it.Kind == "pages" ? "pages" : "picture", new RectangleF(frame.X + frame.Width / 2 - S(14), frame.Y + frame.Height / 2 - S(14), S(28), S(28)), Pal.Quiet, Math.Max(1.4f, 1.8f * Sc));
                    textX = frame.Right + S(14);
                }
                string shown;
                if (IsPicture(it))
                {
                    // A picture has no text, so the name of its file is its title.
                    shown = it.Kind == "pages" ? Path.GetFileName(App.FileOf(it)) + "\n" + (it.Text ?? string.Empty) : Path.GetFileName(App.FileOf(it));
                }
                else
                {
                    shown = it.Text ?? string.Empty;
                }
                // Carriage returns are removed. A text capture is then collapsed onto one line,
                // while a PDF keeps its newline so that the file name comes first and its text
                // follows below. Only the first 400 characters are drawn.
                shown = shown.Replace("\r", string.Empty);
                if (!IsPicture(it)) shown = shown.Replace("\n", " ");
                if (shown.Length > 400) shown = shown.Substring(0, 400);
                TextRenderer.DrawText(g, shown, body, new Rectangle(textX, card.Y + S(38), card.Right - textX - S(16), card.Height - S(46)),
                    Pal.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            }
        }

        private void ShowDetail(CaptureItem it)
        {
            current = it;
            // Disabling the panel when nothing is selected stops every action button, though each
            // one also checks current for null.
            detailPanel.Enabled = it != null;
            if (it == null) { srcLbl.Text = string.Empty; detail.Text = string.Empty; metaLbl.Text = string.Empty; return; }
            srcLbl.Text = ("From " + (string.IsNullOrEmpty(it.Source) ? "the screen" : it.Source)).ToUpperInvariant();
            // Line endings are normalised to CRLF so the multiline text box shows the breaks:
            // "a\nb" and "a\r\nb" both become "a\r\nb".
            detail.Text = (it.Text ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n");
            // A picture, a marked-up capture or a whole PDF is shown as its picture, and
            // double-clicking it opens that picture at full size.
            bool picture = IsPicture(it);
            // The previous preview is detached before it is disposed, so the picture box never
            // holds a disposed image.
            Image lastShot = preview.Image;
            preview.Image = null;
            if (lastShot != null) lastShot.Dispose();
            if (picture)
            {
                // A picture is previewed from its full file and a PDF from its thumbnail. Copying
                // into a new Bitmap lets the memory stream be disposed right away.
                string path = it.Kind == "picture" ? App.FileOf(it) : App.ThumbOf(it);
                try
                {
                    if (File.Exists(path))
                        using (MemoryStream fs = new MemoryStream(Vault.ReadBytes(path)))   // a kept picture may be locked
                        using (Image src = Image.FromStream(fs))
                            preview.Image = new Bitmap(src);
                }
                catch { /* the preview just stays empty */ }
            }
            preview.Visible = picture;
            detail.Visible = !picture;
            // A marked-up capture has no text, so copying it means copying the picture,
            // and “copy with source” opens it for another round of mark-up instead.
            copyBtn.Text = it.Kind == "picture" ? "Copy picture" : it.Kind == "pages" ? "Copy the text" : "Copy";
            secondBtn.Text = it.Kind == "picture" ? "Mark up again" : it.Kind == "pages" ? "Open the PDF" : "Copy with source";
            thirdBtn.Text = it.Kind == "picture" ? "Open" : "Read aloud";
            thirdBtn.Icon = it.Kind == "picture" ? null : "speak";
            fourthBtn.Text = picture ? "Show in folder" : "Save to case folder";
            // The buttons are invalidated so they repaint with their new text and icon.
            foreach (FlatButton b in new[] { copyBtn, secondBtn, thirdBtn, fourthBtn }) b.Invalidate();
            CaseInfo info = Cases.Find(it.CaseKey);
            string file = App.FileOf(it);
            // Up to three lines: kind and capture time, then case and root or "Not in a case",
            // then the file name, shown only when the file exists.
            metaLbl.Text = it.KindLabel + ", captured " + it.When.ToString("d MMMM yyyy 'at' HH:mm") + "\r\n"
                + (info == null ? "Not in a case" : info.Name + ", " + info.Root.Name)
                + (file.Length > 0 && File.Exists(file) ? "\r\n" + Path.GetFileName(file) : string.Empty);
        }

        /// Opens the stored picture back in the mark-up window.
        private void MarkUpAgain()
        {
            // A missing file gives a warning toast. Otherwise the picture is decoded into its own
            // Bitmap and handed to a new mark-up window with the capture's case and source.
            string file = App.FileOf(current);
            if (!File.Exists(file))
            {
                Toast.Pop("The picture has moved", "It is no longer at " + file, "warn");
                return;
            }
            try
            {
                Bitmap lastShot;
                using (MemoryStream fs = new MemoryStream(Vault.ReadBytes(file)))   // a kept picture may be locked
                using (Image src = Image.FromStream(fs))
                    lastShot = new Bitmap(src);
                MarkupWindow win = new MarkupWindow(lastShot, Cases.Find(current.CaseKey), current.Source);
                win.Show();
                win.Activate();
            }
            catch (Exception ex) { Native.Log("Mark up again: " + ex.Message); }
        }

        private void CopyCurrent(bool withSource)
        {
            if (current == null) return;
            // The loaded bitmap is disposed after the copy. A false result from CopyImage is
            // turned into an exception so it shares the warning toast below.
            if (current.Kind == "picture")
            {
                try
                {
                    using (Bitmap shot = Vault.LoadBitmap(App.FileOf(current)))
                        if (!App.Instance.CopyImage(shot)) throw new Exception("clipboard busy");
                    Toast.Pop("Picture copied", Path.GetFileName(App.FileOf(current)), "ok");
                }
                catch (Exception ex)
                {
                    Native.Log("Copy picture: " + ex.Message);
                    Toast.Pop("Couldn't copy the picture", "The file may have moved", "warn");
                }
                return;
            }
            // A table whose Extra starts with "<table" is copied with both its text and that
            // markup. Everything else is copied as plain text, or through App.WithSource, with the
            // first line of the text as the toast detail.
            if (current.Kind == "table" && !withSource && current.Extra.StartsWith("<table"))
                App.Instance.SetClipboard(current.Text, current.Extra, "Copied the table again", string.Empty);
            else
                App.Instance.SetClipboard(withSource ? App.WithSource(current) : current.Text, null, "Copied from your history",
                    (current.Text ?? string.Empty).Replace("\r", string.Empty).Split('\n')[0]);
        }

        private void MoveMenu(Control anchor)
        {
            if (current == null) return;
            // Held in a local so the callback moves the capture that was selected when the menu
            // opened, even if the selection changes before a case is picked.
            CaptureItem it = current;
            CasePicker.Open(this, anchor.PointToScreen(new Point(0, anchor.Height)), false, it.CaseKey ?? string.Empty,
                delegate(string key) { it.CaseKey = key; HistoryStore.Save(); });
        }

        private void DeleteCurrent()
        {
            if (current == null) return;
            // The old position is restored, clamped to the new row count: a selection at index 5
            // in a list now 4 rows long becomes 3. If that row is a heading, the selection handler
            // moves on to the next card.
            int was = list.SelectedIndex;
            HistoryStore.Remove(current);
            if (list.Items.Count > 0) list.SelectedIndex = Math.Max(0, Math.Min(was, list.Items.Count - 1));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape closes the window, and Ctrl+F returns focus to the search box with its text
            // selected.
            if (e.KeyCode == Keys.Escape) { Close(); return; }
            if (e.Control && e.KeyCode == Keys.F) { search.Focus(); search.SelectAll(); e.Handled = true; return; }
            // Arrow keys in the search field move through the captures.
            if (search.Focused && (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up) && list.Items.Count > 0)
            {
                // Arrow keys pressed in the search field move the list selection, so the user
                // never has to leave the box.
                int step = e.KeyCode == Keys.Down ? 1 : -1;
                // The position is clamped to the list, and a heading it lands on is skipped by the
                // selection handler, which moves down; going up, the heading is passed here.
                int to = Math.Max(0, Math.Min(list.Items.Count - 1, list.SelectedIndex + step));
                ListEntry en = list.Items[to] as ListEntry;
                // Going up onto a heading steps one row further, to the last card of the previous
                // day. With cards at rows 1 and 2, a heading at 3 and a card at 4, pressing Up
                // from row 4 lands on row 2.
                if (step < 0 && to > 0 && en != null && en.Item == null) to--;
                list.SelectedIndex = to;
                e.Handled = true;
                return;
            }
            // Return in the search box copies the current capture, and SuppressKeyPress stops the
            // key from reaching the text box.
            if (search.Focused && e.KeyCode == Keys.Return) { CopyCurrent(false); e.SuppressKeyPress = true; return; }
            base.OnKeyDown(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unsubscribing stops the store's event from keeping the closed form alive or calling
            // into it. Null thumbnail entries are skipped when disposing.
            HistoryStore.Changed -= OnChanged;
            foreach (Bitmap b in thumbs.Values) if (b != null) b.Dispose();
            thumbs.Clear();
            // The slot is cleared only if it still refers to this instance.
            if (open == this) open = null;
            base.OnFormClosed(e);
        }
    }
}
