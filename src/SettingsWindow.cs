/*
 * Builds the settings window. A list of sections on the left drives a scrolling panel on the
 * right, and that panel is emptied and rebuilt each time a section is picked. Each page builder
 * shares the running y offset and lays controls top to bottom through Place, Group and Row, so
 * Start must run first to clear the old page and reset y. Switches write straight to Settings when
 * toggled. On the shortcuts page, StartRecording pauses the app's hotkeys, ProcessCmdKey turns the
 * next key press into modifier flags and a key code, and EndRecording re-registers all keys,
 * rolling the binding back if the new key is refused.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace TextSnap
{
    public class SettingsWindow : ThemedForm
    {
        /// <summary>
        /// The one open window; ShowWindow reuses it and OnFormClosed clears it.
        /// </summary>
        private static SettingsWindow open;
        private ListBox nav;
        private Panel content;
        private Hotkey recording;          // the hotkey waiting for a key press, if any
        /// <summary>
        /// Button of the hotkey being recorded; it is set and cleared together with recording.
        /// </summary>
        private FlatButton recordingButton;
        /// <summary>
        /// Hint label on the shortcuts page, which ProcessCmdKey and EndRecording overwrite with
        /// messages about the key being recorded.
        /// </summary>
        private Label keyNote;
        private int y;                     // where the next control goes on the current page

        /// <summary>
        /// Page titles in list order. ShowSection switches on this index, and ShowWindow looks
        /// names up here by exact match.
        /// </summary>
        private static readonly string[] Sections = new string[]
            { "Shortcuts", "Case folders", "Reading text", "Read aloud", "Pictures and PDFs", "History", "About" };
        /// <summary>
        /// Glyph names matched by index to Sections; the extra list entry past its end gets the cup
        /// glyph instead.
        /// </summary>
        private static readonly string[] SectionIcons = new string[]
            { "keys", "folder", "text", "speak", "picture", "clock", "info" };

        /// <summary>
        /// Sizes the window, fills the list with the sections plus one extra support entry, and
        /// selects the first entry so the first page exists before the window is shown.
        /// </summary>
        private SettingsWindow()
        {
            Text = "Valtatra Snap settings";
            CentreOnCursorScreen(S(1040), S(720));
            MinimumSize = new Size(S(860), S(560));

            nav = new ListBox();
            nav.Dock = DockStyle.Left;
            nav.Width = S(250);
            nav.BorderStyle = BorderStyle.None;
            nav.BackColor = Pal.Panel;
            nav.DrawMode = DrawMode.OwnerDrawFixed;
            nav.ItemHeight = Math.Min(255, S(42));   // the listbox cannot be taller than 255 px
            nav.IntegralHeight = false;
            foreach (string s in Sections)
                nav.Items.Add(s);
            nav.Items.Add("Support on Ko-fi");
            // Each entry is drawn on the panel colour, and the selected one gets a rounded
            // highlight, stronger text and a semibold font, with the icon at the left and the text
            // beside it.
            nav.DrawItem += delegate(object o, DrawItemEventArgs e)
            {
                Graphics g = e.Graphics;
                using (var bg = new SolidBrush(Pal.Panel)) g.FillRectangle(bg, e.Bounds);
                // Index is -1 when there is no item to draw, so only the background is painted.
                if (e.Index < 0) return;
                bool on = e.Index == nav.SelectedIndex;
                Rectangle r = new Rectangle(e.Bounds.X + S(10), e.Bounds.Y + S(2),
                                            e.Bounds.Width - S(20), e.Bounds.Height - S(4));
                if (on) Draw.Fill(g, r, S(10), Pal.Raised);
                string icon = e.Index < SectionIcons.Length ? SectionIcons[e.Index] : "cup";
                Draw.Glyph(g, icon, new RectangleF(r.X + S(10), r.Y + (r.Height - S(17)) / 2f, S(17), S(17)),
                    on ? Pal.Text : Pal.Text2, Math.Max(1.4f, 1.8f * Sc));
                using (Font f = on ? Fonts.Semibold(15.0f, Sc) : Fonts.Ui(15.0f, Sc))
                    TextRenderer.DrawText(g, nav.Items[e.Index].ToString(), f,
                        new Rectangle(r.X + S(38), r.Y, r.Width - S(40), r.Height),
                        on ? Pal.Text : Pal.Text2, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            };
            // The extra last entry opens a web page and moves the selection back to the first
            // section, which fires this handler again and builds that page.
            nav.SelectedIndexChanged += delegate
            {
                if (nav.SelectedIndex == Sections.Length)       // Support
                {
                    Native.Open("https://ko-fi.com/tornevex");
                    nav.SelectedIndex = 0;
                    return;
                }
                // Redraws the list so the highlight follows the new selection before the page is
                // rebuilt.
                nav.Invalidate();
                ShowSection(nav.SelectedIndex);
            };

            content = new Panel();
            content.Dock = DockStyle.Fill;
            content.BackColor = Pal.Page;
            content.Padding = new Padding(S(32), S(24), S(32), S(24));
            content.AutoScroll = true;
            // The fill panel is added before the docked list, because WinForms docks the
            // last-added control first, so the list takes the left edge and the panel fills what
            // is left.
            Controls.Add(content);
            Controls.Add(nav);
            // Fires SelectedIndexChanged, which builds the Shortcuts page.
            nav.SelectedIndex = 0;
        }

        /// <summary>
        /// Creates the window only if none is open or the last one was closed and disposed, brings
        /// it forward, then selects the section with this exact title; an unknown title leaves the
        /// current page showing.
        /// </summary>
        public static void ShowWindow(string section)
        {
            if (open == null || open.IsDisposed)
            {
                open = new SettingsWindow();
                open.Show();
            }
            open.Activate();
            int i = Array.IndexOf(Sections, section);
            if (i >= 0) open.nav.SelectedIndex = i;
        }

        // === page building ==========================================================

        private void Start(string title)
        {
            // A key still recording is dropped with its page, so the hotkeys work again and keys
            // on the new page are not taken for it.
            if (recording != null) EndRecording(false, 0, 0);
            // Controls are copied out first, because disposing a control removes it from its
            // parent's collection and would disturb the loop.
            Control[] old = new Control[content.Controls.Count];
            content.Controls.CopyTo(old, 0);
            content.Controls.Clear();
            foreach (Control c in old) c.Dispose();
            // Every page starts again at the top of the padded area.
            y = 0;
            Label head = Lbl(title, 32.0f, Pal.Text, bold: false);
            head.Font = Fonts.Title(32.0f, Sc);
            Place(head, S(48));
            y += S(10);
        }

        /// <summary>
        /// Full-width size for page controls: the client width less the padding and a small margin,
        /// never below a minimum, so a narrow window scrolls instead of squashing rows.
        /// </summary>
        private int PageWidth { get { return Math.Max(S(400), content.ClientSize.Width - content.Padding.Horizontal - S(4)); } }

        /// <summary>
        /// Puts a control at the running offset across the page width, anchors it so it stretches
        /// with the window, and moves y down by its height; callers that need gaps add them to y
        /// themselves.
        /// </summary>
        private void Place(Control c, int h)
        {
            c.SetBounds(content.Padding.Left, content.Padding.Top + y, PageWidth, h);
            c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            content.Controls.Add(c);
            y += h;
        }

        private void Header(string text)
        {
            // Extra space above each header separates it from the block before.
            y += S(14);
            Label l = Lbl(text.ToUpperInvariant(), 13.0f, Pal.Quiet, bold: true);
            Place(l, S(26));
        }

        private void Note(string text)
        {
            Label l = Lbl(text, 13.0f, Pal.Quiet, bold: false);
            Place(l, S(44));
        }

        /// <summary>
        /// A panel tall enough for the given number of 54-unit rows; Row later fills it by index,
        /// so the count must cover every index used.
        /// </summary>
        private Panel Group(int rows)
        {
            Panel p = new Panel();
            p.BackColor = Pal.Panel;
            Place(p, rows * S(54));
            return p;
        }

        /// <summary>One row inside a group: a label (with an optional sub-line) and a control on the right.</summary>
        private Control Row(Panel group, int index, string label, string sub, Control right, int rightWidth)
        {
            Panel row = new Panel();
            row.BackColor = Pal.Panel;
            row.SetBounds(0, index * S(54), group.Width, S(54));
            row.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Label l = Lbl(label, 15.0f, Pal.Text, bold: false);
            // With no sub-line the label is pushed down to sit centred in the row; with one, both
            // lines share the height.
            l.SetBounds(S(16), sub == null ? S(15) : S(7), group.Width - rightWidth - S(40), S(24));
            l.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            row.Controls.Add(l);
            if (sub != null)
            {
                Label s = Lbl(sub, 13.0f, Pal.Quiet, bold: false);
                s.SetBounds(S(16), S(29), group.Width - rightWidth - S(40), S(20));
                s.Anchor = l.Anchor;
                row.Controls.Add(s);
            }
            if (right != null)
            {
                // The right control is centred by its own height, so that height must be set
                // before calling; rightWidth also narrows the labels so they do not run under it.
                right.SetBounds(group.Width - rightWidth - S(14), (S(54) - right.Height) / 2, rightWidth, right.Height);
                right.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                row.Controls.Add(right);
            }
            if (index > 0)    // divider above every row but the first
                row.Paint += delegate(object o, PaintEventArgs e)
                {
                    using (var pen = new Pen(Pal.Line)) e.Graphics.DrawLine(pen, S(16), 0, row.Width, 0);
                };
            group.Controls.Add(row);
            // Returned so callers can add their own painting to the row.
            return row;
        }

        /// <summary>
        /// Builds a switch bound to a settings key. It starts from the stored value, or def if none
        /// is stored, and each toggle stores the new value before calling the optional callback.
        /// </summary>
        private Switch MakeSwitch(string key, bool def, Action<bool> changed)
        {
            Switch s = new Switch();
            s.DeviceScale = Sc;
            s.Height = S(30);
            s.Checked = Settings.Bool(key, def);
            s.Text = string.Empty;
            s.AccessibleName = key;
            s.CheckedChanged += delegate
            {
                Settings.Set(key, s.Checked);
                if (changed != null) changed(s.Checked);
            };
            return s;
        }

        /// <summary>
        /// Layout is suspended while a page is rebuilt. Any index past History falls to About,
        /// while the support entry never reaches here because its handler returns first.
        /// </summary>
        private void ShowSection(int i)
        {
            content.SuspendLayout();
            switch (i)
            {
                case 0: Shortcuts(); break;
                case 1: Folders(); break;
                case 2: Reading(); break;
                case 3: Aloud(); break;
                case 4: PicturesPdf(); break;
                case 5: HistorySection(); break;
                default: About(); break;
            }
            content.ResumeLayout();
        }

        // === shortcuts ==============================================================

        private void Shortcuts()
        {
            Start("Shortcuts");
            Header("Keys");
            var keys = App.Instance.Keys;
            Panel group = Group(keys.Count);
            for (int i = 0; i < keys.Count; i++)
            {
                // Declared inside the loop so each click handler keeps its own hotkey and button.
                Hotkey hk = keys[i];
                FlatButton b = Btn(hk.Text, kind: "secondary");
                b.Height = S(36);
                b.Font = Fonts.Semibold(14.0f, Sc);
                b.Click += delegate { StartRecording(hk, b); };
                Row(group, i, hk.Label, null, b, S(170));
            }
            keyNote = Lbl("Click a key and press the new one. Backspace clears it, Esc keeps the old one.",
                13.0f, Pal.Quiet, bold: false);
            Place(keyNote, S(44));
        }

        private void StartRecording(Hotkey hk, FlatButton b)
        {
            // Only one key records at a time, so a button already recording gets its old text and
            // style back before this one takes over.
            if (recordingButton != null)
            {
                recordingButton.Text = recording.Text;
                recordingButton.Kind = "secondary";
                recordingButton.Invalidate();
            }
            recording = hk;
            recordingButton = b;
            b.Text = "Press the keys";
            b.Kind = "primary";
            b.Invalidate();
            // PauseHotkeys(true) stops the registered hotkeys from firing while a new key is
            // pressed. EndRecording (also when another page is chosen) and OnFormClosed undo it.
            App.Instance.PauseHotkeys(true);     // so the key being replaced can be pressed
        }

        /// <summary>
        /// While recording, keys are caught here before any control sees them. Esc ends with no
        /// change, Backspace saves an empty binding, and a modifier pressed alone is swallowed
        /// until a main key arrives.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (recording != null)
            {
                Keys key = keyData & Keys.KeyCode;
                if (key == Keys.Escape) { EndRecording(false, 0, 0); return true; }
                if (key == Keys.Back) { EndRecording(true, 0, 0); return true; }
                if (key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu ||
                    key == Keys.LWin || key == Keys.RWin) return true;   // a modifier alone waits for the key
                // The flags are built from the modifier bits of keyData, and the key code alone is
                // kept apart from them.
                uint mods = 0;
                if ((keyData & Keys.Control) != 0) mods |= 2u;   // MOD_CONTROL
                if ((keyData & Keys.Alt) != 0) mods |= 1u;       // MOD_ALT
                if ((keyData & Keys.Shift) != 0) mods |= 4u;     // MOD_SHIFT
                // A key with no modifier is refused unless it lies in 0x70 to 0x87. For example
                // plain A (0x41) only shows a hint and recording goes on, while Ctrl+A ends it
                // with mods 2 and vk 0x41.
                if (mods == 0 && ((int)key < 0x70 || (int)key > 0x87))   // F1-F24 are fine on their own
                {
                    keyNote.Text = "Use Ctrl, Alt or Shift with the key, so it doesn't clash with typing.";
                    return true;
                }
                EndRecording(true, mods, (uint)key);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Clears the recording state first, applies the new binding if change is set, then resumes
        /// and re-registers every hotkey. RegisterKeys gives back the id of a key that failed, or
        /// null. If that id is this key and a real key was given, the old binding is restored and
        /// registered again. A cleared key (vk 0) skips this check.
        /// </summary>
        private void EndRecording(bool change, uint mods, uint vk)
        {
            Hotkey hk = recording;
            FlatButton b = recordingButton;
            recording = null;
            recordingButton = null;
            // Old values are kept so a refused key can be rolled back.
            uint oldMods = hk.Mods;
            uint oldVk = hk.Vk;
            if (change) { hk.Mods = mods; hk.Vk = vk; }
            App.Instance.PauseHotkeys(false);
            string failed = App.Instance.RegisterKeys();
            if (failed != null && failed == hk.Id && vk != 0u)
            {
                keyNote.Text = hk.Text + " is already used by another app. The old key stays.";
                hk.Mods = oldMods;
                hk.Vk = oldVk;
                App.Instance.RegisterKeys();          // restore the old binding
            }
            else if (change)
            {
                hk.Save();
                keyNote.Text = hk.Label + ": " + hk.Text;
            }
            // The button always ends up showing the binding now in effect.
            b.Text = hk.Text;
            b.Kind = "secondary";
            b.Invalidate();
        }

        // === case folders ===========================================================

        private void Folders()
        {
            Start("Case folders");
            Note("Add the folder where you keep your case folders. Valtatra Snap finds each child's folder inside it, even when you sort by school or year first.");
            Header("Areas");
            // At least one row, so the empty message has room.
            Panel group = Group(System.Math.Max(1, Cases.Roots.Count));
            if (Cases.Roots.Count == 0) Row(group, 0, "No area folders yet", null, null, 0);
            for (int i = 0; i < Cases.Roots.Count; i++)
            {
                CaseRoot r = Cases.Roots[i];
                Panel strip = new Panel();
                strip.Height = S(36);
                strip.BackColor = Pal.Panel;
                // Colour stays in 0..3 by modulo, so a click on colour 3 steps it to 0.
                FlatButton col = Btn(Palette.AreaColourNames[r.Colour % 4], kind: "secondary");
                col.SetBounds(0, 0, S(100), S(36));
                col.Click += delegate { r.Colour = (r.Colour + 1) % 4; Cases.SaveRoots(); Folders(); };
                FlatButton ren = Btn("Rename", kind: "secondary");
                ren.SetBounds(S(108), 0, S(96), S(36));
                ren.Click += delegate
                {
                    string name = Ask("Name for this area", r.Name);
                    if (!string.IsNullOrEmpty(name)) { r.Name = name; Cases.SaveRoots(); Folders(); }
                };
                FlatButton del = Btn("Remove", kind: "danger");
                del.SetBounds(S(212), 0, S(90), S(36));
                del.Click += delegate { Cases.Roots.Remove(r); Cases.SaveRoots(); Folders(); };
                strip.Controls.Add(col);
                strip.Controls.Add(ren);
                strip.Controls.Add(del);
                // The sub-line shows the folder path and how many known cases belong to this root.
                Control row = Row(group, i, r.Name, r.Path + "  ·  " + CountIn(r) + " cases", strip, S(304));
                Color dot = Pal.Area(r.Colour);
                // A dot in the area's colour is painted in the row's left margin, centred
                // vertically.
                row.Paint += delegate(object o, PaintEventArgs e)
                {
                    using (var b = new SolidBrush(dot))
                        e.Graphics.FillEllipse(b, S(3), (S(54) - S(8)) / 2, S(8), S(8));
                };
            }
            y += S(12);
            FlatButton add = Btn("Add an area folder", kind: "primary", glyph: "plus");
            add.Width = S(220);
            add.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Choose the folder that holds one area's case folders";
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    CaseRoot r = new CaseRoot();
                    r.Path = dlg.SelectedPath;
                    // The trailing backslash is trimmed first, so the last folder name is taken as
                    // the area's name.
                    r.Name = Path.GetFileName(dlg.SelectedPath.TrimEnd('\\'));
                    // New areas take the four colours in turn by their position.
                    r.Colour = Cases.Roots.Count % 4;
                    Cases.Roots.Add(r);
                    Cases.SaveRoots();
                    Folders();
                }
            };
            add.SetBounds(content.Padding.Left, content.Padding.Top + y, S(220), S(44));
            content.Controls.Add(add);
            y += S(56);
            Note("When the window you capture from names a child (a file such as Mina Castell advice.docx), Valtatra Snap files the capture under them. Otherwise it uses the case chosen in the capture bar.");
            Header("Notes");
            Panel notes = Group(1);
            Row(notes, 0, "Copy notes into the case folder", "A note about a child is also kept as a file in their folder, under TextSnap notes",
                MakeSwitch("NotesToCase", false, null), S(60));
        }

        /// <summary>
        /// Counts the cases whose Root is this root.
        /// </summary>
        private static int CountIn(CaseRoot r)
        {
            int n = 0;
            foreach (CaseInfo c in Cases.All) if (c.Root == r) n++;
            return n;
        }

        /// <summary>
        /// Small modal prompt. It returns the trimmed text when Save or Enter closes it, and null
        /// when it is closed any other way, so callers treat both null and empty as a cancel.
        /// </summary>
        private string Ask(string question, string value)
        {
            using (Form f = new ThemedForm())
            {
                f.Text = "Valtatra Snap";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MinimizeBox = false; f.MaximizeBox = false;
                f.ClientSize = new Size(S(420), S(150));
                f.StartPosition = FormStartPosition.CenterParent;
                Label q = new Label { Text = question, ForeColor = Pal.Text };
                q.SetBounds(S(20), S(16), S(380), S(24));
                q.Font = Fonts.Ui(15.0f, Sc);
                TextBox box = new TextBox { Text = value };
                box.SetBounds(S(20), S(46), S(380), S(30));
                box.Font = Fonts.Ui(15.0f, Sc);
                FlatButton ok = new FlatButton("Save", "primary"); ok.DeviceScale = Sc; ok.Font = Fonts.Bold(14.0f, Sc);
                ok.SetBounds(S(300), S(96), S(100), S(38));
                ok.DialogResult = DialogResult.OK;
                f.AcceptButton = ok;
                f.Controls.Add(q); f.Controls.Add(box); f.Controls.Add(ok);
                return f.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
            }
        }

        // === reading ================================================================

        private void Reading()
        {
            Start("Reading text");
            Header("Language");
            Panel group = Group(1);
            ComboBox lang = new ComboBox();
            lang.DropDownStyle = ComboBoxStyle.DropDownList;
            lang.Font = Fonts.Ui(14.5f, Sc);
            lang.Height = S(30);
            lang.FlatStyle = FlatStyle.Flat;
            lang.BackColor = Pal.Field;
            lang.ForeColor = Pal.Text;
            foreach (System.Collections.Generic.KeyValuePair<string, string> p in App.Instance.Languages)
                lang.Items.Add(p.Value);
            // Falls back to the first entry when the current language is not found; the key match
            // ignores case.
            int pick = 0, count = 0;
            foreach (System.Collections.Generic.KeyValuePair<string, string> p in App.Instance.Languages)
            {
                if (string.Equals(p.Key, App.Instance.Language, StringComparison.OrdinalIgnoreCase)) pick = count;
                count++;
            }
            if (lang.Items.Count > 0) lang.SelectedIndex = pick;
            // Maps the chosen position back to a language key by walking the collection again.
            lang.SelectedIndexChanged += delegate
            {
                int n = 0;
                foreach (System.Collections.Generic.KeyValuePair<string, string> p in App.Instance.Languages)
                {
                    if (n == lang.SelectedIndex) App.Instance.SetLanguage(p.Key);
                    n++;
                }
            };
            Row(group, 0, "Read text as", "The languages installed in Windows", lang, S(260));
            Note("To read another language, add it in Windows Settings, Time and language, Language and region, then restart Valtatra Snap.");
            Header("Copied text");
            Panel copied = Group(2);
            Row(copied, 0, "Keep line breaks", "Off joins the lines into one paragraph and mends words split with a hyphen",
                MakeSwitch("KeepLineBreaks", true, null), S(60));
            Row(copied, 1, "Open links and emails from the note", "When a capture is a web address or an email",
                MakeSwitch("OfferLinks", true, null), S(60));
        }

        // === read aloud =============================================================

        private void Aloud()
        {
            Start("Read aloud");
            Header("Voice");
            Panel group = Group(2);
            TrackBar speed = new TrackBar();
            speed.Minimum = -5; speed.Maximum = 5;
            // The stored rate is clamped to the bar's -5..5 range, because setting a TrackBar
            // value outside its range throws.
            speed.Value = Math.Max(-5, Math.Min(5, Settings.Int("SpeechRate", 0)));
            speed.TickStyle = TickStyle.None;
            speed.Height = S(30);
            speed.BackColor = Pal.Panel;
            // The rate is stored on every move of the bar.
            speed.ValueChanged += delegate { Settings.Set("SpeechRate", speed.Value); };
            Row(group, 0, "Speed", "Slower to the left, faster to the right", speed, S(220));
            FlatButton test = Btn("Hear it", kind: "secondary", glyph: "speak");
            test.Height = S(36);
            test.Click += delegate { Speech.Say("Mina reads aloud with growing confidence and corrects most of her own errors."); };
            Row(group, 1, "Try the voice", "Uses the voice chosen in Windows Settings, Time and language, Speech", test, S(130));
            // The note names the current binding of the speak key, so it reflects any change made
            // on the shortcuts page.
            Note("Read aloud is in the note after each capture, in your history, and on " +
                App.Instance.Key("speak").Text + " for the last capture.");
        }

        // === pictures and pdf =======================================================

        private void PicturesPdf()
        {
            Start("Pictures and PDFs");
            Header("Pictures");
            Panel group = Group(1);
            Row(group, 0, "Open pictures in the markup window", "Arrows, boxes, highlighter, text, steps and blur before you copy or save",
                MakeSwitch("MarkupPictures", true, null), S(60));
            Header("Pages to PDF");
            Panel pages = Group(2);
            // The sub-line quotes the current binding of the page key.
            Row(pages, 0, "Turn the page after each capture", "Presses Page Down in the viewer after " + App.Instance.Key("page").Text,
                MakeSwitch("TurnPage", false, null), S(60));
            Row(pages, 1, "Make the text searchable", "Lays the recognised words under each page, so you can search and copy",
                MakeSwitch("SearchablePdf", true, null), S(60));
            Note("Pictures and PDFs go into the case's folder. Without a case they go to Documents\\TextSnap.");
        }

        // === history ================================================================

        private void HistorySection()
        {
            Start("History");
            Panel group = Group(1);
            Row(group, 0, "Save captures to history", "Everything stays on this computer, in your own user folder",
                MakeSwitch("KeepHistory", true, null), S(60));
            // The two buttons sit side by side on one line, so y moves down only once, by their
            // height plus a gap.
            y += S(14);
            FlatButton folder = Btn("Open the history folder", kind: "secondary", glyph: "folder");
            folder.SetBounds(content.Padding.Left, content.Padding.Top + y, S(240), S(40));
            folder.Click += delegate { Native.Open(Native.DataDir); };
            content.Controls.Add(folder);
            FlatButton clear = Btn("Delete all history", kind: "danger", glyph: "trash");
            clear.SetBounds(content.Padding.Left + S(252), content.Padding.Top + y, S(200), S(40));
            clear.Click += delegate
            {
                // Asks first, quoting the current number of captures, and clears only on OK.
                if (MessageBox.Show(this, "Delete all " + HistoryStore.Items.Count + " captures from your history? Files saved in case folders stay where they are.",
                    "Valtatra Snap", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                    HistoryStore.Clear();
            };
            content.Controls.Add(clear);
            y += S(52);
        }

        // === about ==================================================================

        private void About()
        {
            Start("About");
            Note("Valtatra Snap 2.8.12, one of the Valtatra tools by TorneVex. Text is read by Windows on this computer and never uploaded.");
            Panel group = Group(1);
            Row(group, 0, "Start with Windows", "Opens Valtatra Snap in the tray when you sign in",
                MakeSwitch("StartWithWindowsUi", App.Instance.StartsWithWindows, delegate(bool on) { App.Instance.SetStartWithWindows(on); }), S(60));
            y += S(14);
            FlatButton ko = Btn("Support on Ko-fi", kind: "primary", glyph: "cup");
            ko.SetBounds(content.Padding.Left, content.Padding.Top + y, S(200), S(44));
            ko.Click += delegate { Native.Open("https://ko-fi.com/tornevex"); };
            content.Controls.Add(ko);
            FlatButton web = Btn("valtatra.example/textsnap", kind: "secondary", glyph: "link");
            web.SetBounds(content.Padding.Left + S(212), content.Padding.Top + y, S(220), S(44));
            web.Click += delegate { Native.Open("https://valtatra.example/textsnap.html"); };
            content.Controls.Add(web);
            FlatButton log = Btn("Open the log", kind: "secondary");
            log.SetBounds(content.Padding.Left + S(444), content.Padding.Top + y, S(150), S(44));
            log.Click += delegate { Native.Open(Path.Combine(Native.DataDir, "log.txt")); };
            content.Controls.Add(log);
            y += S(56);
        }

        /// <summary>
        /// If the window closes mid-recording, EndRecording never runs, so hotkeys are resumed
        /// here. The static reference is dropped only if it still points at this window.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (recording != null) App.Instance.PauseHotkeys(false);
            if (open == this) open = null;
            base.OnFormClosed(e);
        }
    }
}
