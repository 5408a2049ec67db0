/*
 * Two editing windows and a small markup type sit here. ScoresWindow joins the captured text with
 * other history items from the same source and guesses the assessor, role, organisation and date
 * from it. It lists the score rows for ticking and editing, and rebuilds one sentence whenever any
 * field, tick or cell changes. ContactWindow edits a ContactInfo, keeps a read-only briefing
 * preview in step with the fields, and writes that briefing back into the capture item. Shape only
 * holds the values for one annotation and gives them back as an upright rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TextSnap
{
    // Scores read from a report, and the details of who ran them.
    //
    // The report's "assessed by" details are guessed from the captured text: the
    // person, their role, the organisation, the date. The date also settles the
    // year group, worked out from the child's date of birth.

    public class ScoresWindow : ThemedForm
    {
        /// <summary>
        /// The caller's list. The grid writes every edit and tick straight into these ScoreRow
        /// objects, so the caller sees the changes too.
        /// </summary>
        List<ScoreRow> rows;
        /// <summary>
        /// May be null when the capture is not tied to a case. Update then leaves the year group
        /// empty and passes an empty first name.
        /// </summary>
        CaseInfo child;
        FieldBox who, role, org, date;
        Label yearNote;
        TextBox line;
        CaptureItem item;
        TableLayoutPanel grid;

        public ScoresWindow(CaptureItem item, List<ScoreRow> rows, CaseInfo child)
        {
            this.item = item;
            this.rows = rows;
            this.child = child;
            Text = "Valtatra Snap scores";
            int w = S(1040), h = S(720);
            CentreOnCursorScreen(w, h);
            MinimumSize = new Size(S(760), S(560));
            Padding = new Padding(S(28));

            Label head = Lbl("Scores from " + (String.IsNullOrEmpty(item.Source) ? "the screen" : item.Source), 26f, Pal.Text, false);
            head.Font = Fonts.Title(26f, Sc); head.Dock = DockStyle.Top; head.Height = S(40);
            Label fors = Lbl(child == null ? "Not in a case" : "for " + child.Name, 14f, Pal.Quiet, false);
            fors.Dock = DockStyle.Top; fors.Height = S(30);

            // Each out value fills one FieldBox below as its starting text, and the user can
            // change it.
            string assessorG, roleG, orgG, dateG;
            // the sheet may hold more than one report, so search them all
            var combined = new StringBuilder(item.Text);
            // Joins the capture with every other history item that has the same non-empty source,
            // one per line. For example, a capture from one source plus two earlier items from it
            // gives three texts joined by two newlines. When this capture has no source, the
            // condition is false for every item and only its own text is searched.
            foreach (var other in HistoryStore.Items)
                if (other != item && other.Source == item.Source && !String.IsNullOrEmpty(item.Source))
                    combined.Append('\n').Append(other.Text);
            ScoreReader.Guess(combined.ToString(), out assessorG, out roleG, out orgG, out dateG);

            // --- top: who and when, and the scores ------------------------
            TableLayoutPanel top = new TableLayoutPanel();
            top.Dock = DockStyle.Top; top.Height = S(300);
            top.ColumnCount = 2; top.RowCount = 1;
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            top.BackColor = Pal.Page;

            Panel ask = Card();
            ask.Margin = new Padding(0, 0, S(10), 0);
            Label askHead = Lbl("WHO AND WHEN", 12.5f, Pal.Quiet, true);
            askHead.Dock = DockStyle.Top; askHead.Height = S(26);

            TableLayoutPanel form = new TableLayoutPanel();
            form.Dock = DockStyle.Top; form.Height = S(140);
            form.ColumnCount = 2; form.RowCount = 2;
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            who   = new FieldBox("Assessed by", assessorG, Sc, Pal);
            role  = new FieldBox("Role", roleG, Sc, Pal);
            org   = new FieldBox("Organisation", orgG, Sc, Pal);
            date  = new FieldBox("Date", dateG, Sc, Pal);
            foreach (FieldBox f in new FieldBox[] { who, role, org, date })
            {
                f.Dock = DockStyle.Fill; f.Margin = new Padding(0, 0, S(10), S(6));
                // Each of the four fields rebuilds the year note and the sentence on every
                // keystroke.
                f.Box.TextChanged += delegate { Update(); };
                form.Controls.Add(f);
            }

            yearNote = Lbl("", 13f, Pal.Quiet, false);
            yearNote.Dock = DockStyle.Top; yearNote.Height = S(44);
            // Docked controls are laid out from the last one added, so adding them in reverse puts
            // the heading first, then the form, then the year note.
            ask.Controls.Add(yearNote);
            ask.Controls.Add(form);
            ask.Controls.Add(askHead);

            Panel numbers = Card();
            numbers.Margin = new Padding(S(10), 0, 0, 0);
            Label numbersHead = Lbl("SCORES READ (UNTICK ANY YOU DON'T WANT)", 12.5f, Pal.Quiet, true);
            numbersHead.Dock = DockStyle.Top; numbersHead.Height = S(26);

            Panel grow = new Panel();
            grow.Dock = DockStyle.Fill;
            grow.AutoScroll = true; grow.BackColor = Pal.Panel;

            // Grows in height with its rows inside the scrolling panel. The columns are the tick,
            // the test name (taking the spare width), the score and the percentile.
            grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Top;
            grid.AutoSize = true; grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            grid.ColumnCount = 4;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(34)));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(70)));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(80)));
            grid.BackColor = Pal.Panel;
            // The header must be added before the rows so that it takes the first grid row.
            AddHeader();
            foreach (ScoreRow r in rows) AddRow(r);
            grow.Controls.Add(grid);
            numbers.Controls.Add(grow);
            numbers.Controls.Add(numbersHead);

            top.Controls.Add(ask, 0, 0);
            top.Controls.Add(numbers, 1, 0);

            // --- lower half: the line -------------------------------------
            Panel lower = Card(); lower.Dock = DockStyle.Fill;
            lower.Margin = new Padding(0, S(16), 0, 0);
            Label lineHead = Lbl("THE LINE FOR SECTION B", 12.5f, Pal.Blue, true);
            lineHead.Dock = DockStyle.Top; lineHead.Height = S(26);
            line = new TextBox();
            // Editable, but any change to a field, tick or cell rewrites the whole text through
            // Update, so hand edits last only until the next such change.
            line.Multiline = true; line.ReadOnly = false;
            line.BorderStyle = BorderStyle.None; line.BackColor = Pal.Panel; line.ForeColor = Pal.Text;
            line.Font = new Font(Fonts.Serif, 17f * Sc, FontStyle.Regular, GraphicsUnit.Pixel);
            line.Dock = DockStyle.Fill; line.ScrollBars = ScrollBars.Vertical;

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Bottom; actions.Height = S(56);
            actions.BackColor = Pal.Panel;
            actions.Padding = new Padding(0, S(8), 0, 0);
            FlatButton one = Btn("Copy the line", "primary", null);
            one.Width = S(160);
            one.Margin = new Padding(0, 0, S(8), 0);
            // Copies only plain text; the table copy below passes an HTML version in the same
            // position.
            one.Click += delegate { App.Instance.SetClipboard(line.Text, null, "Copied the line for Section B", line.Text); };
            FlatButton tab = Btn("Copy as a table", "secondary", null);
            tab.Width = S(160);
            tab.Margin = new Padding(0, S(3), S(8), 0);
            tab.Click += delegate { CopyTable(); };
            FlatButton col = Btn("Add to collecting", "secondary", null);
            col.Width = S(170);
            col.Margin = new Padding(0, S(3), S(8), 0);
            col.Click += delegate
            {
                CaptureItem it = new CaptureItem();
                it.When = DateTime.Now;
                it.Kind = "scores";
                it.CaseKey = item.CaseKey;
                it.Source = item.Source;
                // Takes the line as it stands now, including any hand edits made since the last
                // rebuild.
                it.Text = line.Text;
                App.Instance.AddToCollected(it);
            };
            actions.Controls.Add(one);
            actions.Controls.Add(tab);
            actions.Controls.Add(col);

            lower.Controls.Add(line);
            lower.Controls.Add(actions);
            lower.Controls.Add(lineHead);

            // Added in reverse so the title docks at the very top, then the case line, then the
            // top half, with the lower card filling what is left.
            Controls.Add(lower);
            Controls.Add(top);
            Controls.Add(fors);
            Controls.Add(head);

            // Builds the first sentence and year note. Until then, Update returns early because
            // the line box does not exist yet.
            Update();
            // Focus starts on the copy button, so the sentence can be copied straight away.
            ActiveControl = one;
        }

        Panel Card()
        {
            return new Panel { Dock = DockStyle.Fill, BackColor = Pal.Panel,
                Padding = new Padding(S(18), S(14), S(18), S(14)) };
        }

        /// <summary>
        /// Column 0 gets an empty label above the tick boxes; the three titles go in columns 1 to 3
        /// of the same new row.
        /// </summary>
        void AddHeader()
        {
            grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label blank = new Label(); blank.Height = S(22);
            grid.Controls.Add(blank, 0, grid.RowCount - 1);
            string[] names = { "Test", "Score", "Percentile" };
            for (int c = 0; c < 3; c++)
            {
                Label l = Lbl(names[c], 13f, Pal.Quiet, false);
                l.Dock = DockStyle.Fill; l.Height = S(22);
                grid.Controls.Add(l, c + 1, grid.RowCount - 1);
            }
        }

        /// <summary>
        /// Adds one grid row and binds its four controls to r. A tick or a typed change updates the
        /// matching property of r and then rebuilds the sentence. Each cell gets its starting text
        /// before its handler is attached, so building the grid does not trigger an update.
        /// </summary>
        void AddRow(ScoreRow r)
        {
            grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            int row = grid.RowCount - 1;

            CheckBox pick = new CheckBox();
            pick.Checked = r.Selected;
            pick.Dock = DockStyle.Fill; pick.BackColor = Pal.Panel; pick.Height = S(34);
            pick.CheckedChanged += delegate { r.Selected = pick.Checked; Update(); };
            grid.Controls.Add(pick, 0, row);

            TextBox test = Cell(r.Test);
            test.TextChanged += delegate { r.Test = test.Text; Update(); };
            grid.Controls.Add(test, 1, row);

            TextBox score = Cell(r.Score);
            score.TextChanged += delegate { r.Score = score.Text; Update(); };
            grid.Controls.Add(score, 2, row);

            TextBox pct = Cell(r.Percentile);
            pct.TextChanged += delegate { r.Percentile = pct.Text; Update(); };
            grid.Controls.Add(pct, 3, row);
        }

        TextBox Cell(string v)
        {
            return new TextBox { Text = v, BorderStyle = BorderStyle.FixedSingle,
                BackColor = Pal.Raised, ForeColor = Pal.Text,
                Font = Fonts.Ui(15f, Sc), Dock = DockStyle.Fill,
                Margin = new Padding(0, S(3), S(6), S(3)) };
        }

        /// <summary>
        /// Works out the year group only when there is a child with a date of birth and the date
        /// field can be read as a date. Otherwise years stays empty and the note says what is
        /// missing. The sentence is rebuilt every time from all rows plus the four fields, and the
        /// caret is put back at the start.
        /// </summary>
        void Update()
        {
            if (line == null) return;

            string years = "";
            DateTime when;
            if (child != null && child.HasDob && SchoolYear.TryDate(date.Text, out when))
            {
                int g = SchoolYear.YearGroup(child.Dob, when);
                years = SchoolYear.Phrase(g);
                // Shows the phrase without its first three characters.
                yearNote.Text = "Year group at the time: " + years.Substring(3) + ", worked out from the date of birth.";
            }
            else yearNote.Text = child != null && child.HasDob
                ? "Type the date to work out the year group."
                : "Choose the case to work out the year group from the date of birth.";

            line.Text = ScoreReader.Sentence(rows, child == null ? "" : child.First, years,
                who.Text, role.Text, org.Text, date.Text);
            line.SelectionStart = 0; line.SelectionLength = 0;
        }

        /// <summary>
        /// Always starts with a title row and then adds only the ticked rows, so with nothing
        /// ticked the table is just the titles. Percentiles pass through ScoreReader.Ordinal, and
        /// the table goes on the clipboard as both tab-separated text and HTML.
        /// </summary>
        void CopyTable()
        {
            TableData data = new TableData();
            data.Rows.Add(new List<String> { "Test", "Score", "Percentile" });
            foreach (ScoreRow r in rows)
                if (r.Selected) data.Rows.Add(new List<String> { r.Test, r.Score, ScoreReader.Ordinal(r.Percentile) });
            App.Instance.SetClipboard(data.ToTsv(), data.ToHtml(), "Copied the scores as a table", "");
        }
    }

    // -----------------------------------------------------------------------
    // CONTACT. The captured text becomes a name, a role, an organisation, a
    // phone, an email and when to reach them, ready to copy for a briefing.
    // -----------------------------------------------------------------------
    public class ContactWindow : ThemedForm
    {
        /// <summary>
        /// Shared with the caller. UpdatePreview copies all six fields into it on every change.
        /// </summary>
        ContactInfo info;
        FieldBox name, role, org, phone, email, when;
        TextBox preview;
        /// <summary>
        /// Its Text is replaced with the briefing on every preview update, so the capture passed in
        /// is changed as the user types.
        /// </summary>
        CaptureItem item;
        /// <summary>
        /// The three group buttons, kept so that Mark can restyle them together.
        /// </summary>
        List<FlatButton> groups = new List<FlatButton>();

        public ContactWindow(CaptureItem item, ContactInfo info, CaseInfo child)
        {
            this.item = item;
            this.info = info;
            Text = "Valtatra Snap contact";
            CentreOnCursorScreen(S(900), S(660));
            MinimumSize = new Size(S(700), S(560));
            Padding = new Padding(S(28));

            Label head = Lbl("A contact for booking", 26f, Pal.Text, false);
            head.Font = Fonts.Title(26f, Sc); head.Dock = DockStyle.Top; head.Height = S(40);
            // An empty source is shown as "the screen". Whether a case is attached only decides
            // whether the child's name comes first.
            Label fors = Lbl(child == null ? "Captured from " + (item.Source.Length > 0 ? item.Source : "the screen")
                : "for " + child.Name + ", captured from " + (item.Source.Length > 0 ? item.Source : "the screen"),
                14f, Pal.Quiet, false);
            fors.Dock = DockStyle.Top; fors.Height = S(30);

            Panel card = new Panel { Dock = DockStyle.Fill, BackColor = Pal.Panel,
                Padding = new Padding(S(20), S(16), S(20), S(16)) };

            // which kind of contact this is
            FlowLayoutPanel kindRow = new FlowLayoutPanel();
            kindRow.Dock = DockStyle.Top; kindRow.Height = S(48);
            kindRow.BackColor = Pal.Panel;
            // Each click handler keeps its own g, so a button sets the group to the same text it
            // shows.
            foreach (string g in new string[] { "Family", "School", "Local authority" })
            {
                FlatButton b = Btn(g, "secondary", null);
                // Only "Local authority" is longer than seven characters and gets the wider
                // button; "Family" and "School" get 100.
                b.Width = S(g.Length > 7 ? 150 : 100);
                b.Margin = new Padding(0, 0, S(6), 0);
                b.Height = S(36);
                // Mark runs before UpdatePreview so the highlight follows the new group before the
                // preview is rebuilt.
                b.Click += delegate { info.Group = g; Mark(); UpdatePreview(); };
                groups.Add(b);
                kindRow.Controls.Add(b);
            }

            TableLayoutPanel form = new TableLayoutPanel();
            form.Dock = DockStyle.Top; form.Height = S(200);
            form.ColumnCount = 2; form.RowCount = 3;
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            name  = new FieldBox("Name", info.Name, Sc, Pal);
            role  = new FieldBox("Role", info.Role, Sc, Pal);
            org   = new FieldBox("School or organisation", info.Organisation, Sc, Pal);
            phone = new FieldBox("Phone", info.Phone, Sc, Pal);
            email = new FieldBox("Email", info.Email, Sc, Pal);
            when  = new FieldBox("When to reach them", info.When, Sc, Pal);
            foreach (FieldBox f in new FieldBox[] { name, role, org, phone, email, when })
            {
                f.Dock = DockStyle.Fill; f.Margin = new Padding(0, 0, S(10), S(4));
                f.Box.TextChanged += delegate { UpdatePreview(); };
                form.Controls.Add(f);
            }

            preview = new TextBox();
            preview.Multiline = true; preview.ReadOnly = true;
            preview.BorderStyle = BorderStyle.None; preview.BackColor = Pal.Raised;
            preview.ForeColor = Pal.Text2; preview.Font = new Font("Consolas", 14f * Sc, FontStyle.Regular, GraphicsUnit.Pixel);
            preview.Dock = DockStyle.Fill;

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Bottom; actions.Height = S(58);
            actions.BackColor = Pal.Panel;
            actions.Padding = new Padding(0, S(10), 0, 0);
            FlatButton copy = Btn("Copy for the briefing", "primary", null);
            copy.Width = S(200); copy.Margin = new Padding(0, 0, S(8), 0);
            copy.Click += delegate { App.Instance.SetClipboard(info.ForBriefing(), null, "Copied the contact for your briefing", info.Name); };
            FlatButton col = Btn("Add to collecting", "secondary", null);
            col.Width = S(170); col.Margin = new Padding(0, S(3), 0, 0);
            col.Click += delegate
            {
                CaptureItem it = new CaptureItem();
                it.When = DateTime.Now; it.Kind = "contact"; it.CaseKey = item.CaseKey;
                it.Source = item.Source; it.Text = info.ForBriefing();
                App.Instance.AddToCollected(it);
            };
            actions.Controls.Add(copy);
            actions.Controls.Add(col);

            // The preview is added first so it fills the space left once the actions bar, the form
            // and the group row have docked.
            card.Controls.Add(preview);
            card.Controls.Add(actions);
            card.Controls.Add(form);
            card.Controls.Add(kindRow);

            Controls.Add(card);
            Controls.Add(fors);
            Controls.Add(head);

            // Highlights whichever button matches the starting group, then fills the preview for
            // the first time.
            Mark();
            UpdatePreview();
        }

        /// <summary>
        /// A button is primary only when its text exactly matches info.Group; if the group matches
        /// no button, all three stay secondary. Invalidate makes each button redraw in its new
        /// style.
        /// </summary>
        void Mark()
        {
            foreach (FlatButton b in groups)
            {
                b.Kind = (b.Text == info.Group) ? "primary" : "secondary";
                b.Invalidate();
            }
        }

        void UpdatePreview()
        {
            // UpdatePreview is reached from TextChanged while the fields are created, before
            // preview exists, so it waits until the constructor calls it.
            if (preview == null) return;
            // Copies every field into info before the briefing is built, so the preview, the copy
            // button and the collected item all use the same values.
            info.Name = name.Text; info.Role = role.Text; info.Organisation = org.Text;
            info.Phone = phone.Text; info.Email = email.Text; info.When = when.Text;
            preview.Text = info.ForBriefing();
            preview.SelectionStart = 0; preview.SelectionLength = 0; preview.TabStop = false;
            item.Text = info.ForBriefing();
        }
    }

    // -----------------------------------------------------------------------
    // ANNOTATION. One piece of markup drawn on a capture.
    // -----------------------------------------------------------------------
    public class Shape
    {
        public String Tool;
        public Color Colour;
        public PointF A, B;
        public List<PointF> Points;
        public String Text;
        public int Number;
        public float Size;

        /// <summary>
        /// Gives an upright box whichever way A and B lie. For example, A=(50,10) and B=(20,40)
        /// give left 20, top 10, right 50 and bottom 40, so the width is 30 and the height is 30.
        /// </summary>
        public RectangleF Rect
        {
            get { return RectangleF.FromLTRB(Math.Min(A.X, B.X), Math.Min(A.Y, B.Y),
                Math.Max(A.X, B.X), Math.Max(A.Y, B.Y)); }
        }
    }
}
