/*
 * Provides the shared pieces the app is built from: a base form that sizes its fonts and controls
 * by a screen scale factor, settings kept in the registry, shortcut records, a scanner that reads
 * case folders into named cases, and a capture history kept on disk. Hotkey and Cases save through
 * Settings, and all settings calls share one lock. Cases.LoadRoots and SaveRoots both end in a
 * forced Scan. That scan picks a folder depth for each root, parses each folder name into a
 * CaseInfo and replaces Cases.All, which Find and FromTitle then search. HistoryStore loads its
 * list the first time it is used, keeps the newest item first and rewrites the whole file after
 * every change before raising Changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TextSnap
{
    /// <summary>
    /// Base form that takes the current palette and the scale of the screen under the cursor when
    /// it is built. Its helpers make buttons and labels already sized by that scale.
    /// </summary>
    public class ThemedForm : Form
    {
        protected Palette Pal;
        /// <summary>
        /// Set only in the constructor, from the monitor holding the cursor at that moment, so it
        /// does not change if the form later moves to another screen.
        /// </summary>
        protected float Sc;
        public ThemedForm()
        {
            Pal = Palette.Current;
            Sc = Native.ScaleFor(Screen.FromPoint(Cursor.Position).Bounds);
            // Every size here is scaled by hand through S and Sc, so the framework's own automatic
            // scaling is turned off.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Pal.Page;
            ForeColor = Pal.Text;
            Font = Fonts.Ui(14.5f, Sc);
            DoubleBuffered = true;
            KeyPreview = true;
            // Manual placement lets the Bounds set by CentreOnCursorScreen stand.
            StartPosition = FormStartPosition.Manual;
            if (TextSnap.App.AppIcon != null) Icon = TextSnap.App.AppIcon;
        }
        /// <summary>
        /// Turns a design size into device pixels, rounding to the nearest: with Sc 1.5, S(38)
        /// gives 57.
        /// </summary>
        protected int S(float v) { return (int)Math.Round(v * Sc); }
        /// <summary>
        /// The dark title bar and control styling need a window handle, so they run here rather
        /// than in the constructor. Controls added after the handle exists are not passed through
        /// DarkAll.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.DarkTitle(Handle, Pal.Dark);
            DarkAll(this);
        }
        /// <summary>
        /// Walks the whole control tree depth first. It styles list boxes, text boxes, combo boxes
        /// and any scrollable control, and it recurses into every child whether or not that child
        /// was styled.
        /// </summary>
        private static void DarkAll(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is ListBox || c is TextBox || c is ScrollableControl || c is ComboBox) Native.DarkControl(c);
                DarkAll(c);
            }
        }
        /// <summary>
        /// Primary buttons get bold 14.5 px text and a 44 px height, and all other kinds get
        /// semibold 14 px text and a 38 px height. With Sc 2, a primary button is 88 device pixels
        /// tall.
        /// </summary>
        protected FlatButton Btn(string text, string kind, string glyph = null)
        {
            return new FlatButton(text, kind)
            {
                Icon = glyph,
                DeviceScale = Sc,
                Font = kind == "primary" ? Fonts.Bold(14.5f, Sc) : Fonts.Semibold(14f, Sc),
                Height = S(kind == "primary" ? 44 : 38),
                Radius = 12f,
            };
        }
        protected Label Lbl(string text, float px, Color c, bool bold = false)
        {
            // AutoSize is off, so the caller must size the label. UseMnemonic is off, so an
            // ampersand in a name shows as itself rather than marking an access key.
            return new Label() { Text = text, AutoSize = false, ForeColor = c, BackColor = Color.Transparent, Font = bold ? Fonts.Semibold(px, Sc) : Fonts.Ui(px, Sc), UseMnemonic = false };
        }
        /// <summary>
        /// Centres a window of w by h in the working area of the monitor holding the cursor; w and
        /// h must already be scaled. For a working area 1920 wide starting at 0 and a w of 600, X
        /// comes to 660.
        /// </summary>
        protected void CentreOnCursorScreen(int w, int h)
        {
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            Bounds = new Rectangle(wa.X + (wa.Width - w) / 2, wa.Y + (wa.Height - h) / 2, w, h);
        }

        /// <summary>
        /// Sets placeholder text on a text box. A wParam of 1 keeps the cue showing while the box
        /// has focus. Any failure is swallowed, so the box simply has no cue.
        /// </summary>
        public static void Cue(TextBox t, string text)
        {
            try { Native.SendMessage(t.Handle, Native.EM_SETCUEBANNER, (IntPtr)1, text); } catch { }
        }
    }

    // Remembered settings.
    public static class Settings
    {
        /// <summary>
        /// Every value is stored under this one key in the current user's hive.
        /// </summary>
        const string Key = @"Software\TextSnap";
        // Mono keeps the registry in files, and its keys are not safe to open and close from
        // several threads at once (a value just set can read back empty or old): one at a time.
        static readonly object gate = new object();
        /// <summary>
        /// Returns fallback when the key or value is missing, when the stored value is not an int,
        /// or when the registry throws. A stored string such as "5" is not converted.
        /// </summary>
        public static int Int(string name, int fallback)
        {
            lock (gate) try { using (var k = Registry.CurrentUser.OpenSubKey(Key)) { var v = k == null ? null : k.GetValue(name); return v is int ? (int)v : fallback; } } catch { return fallback; }
        }
        /// <summary>
        /// Booleans are stored as 1 and 0, so any other stored number reads as false. A missing
        /// value falls back through Int as 1 or 0 and so keeps the fallback.
        /// </summary>
        public static bool Bool(string name, bool fallback) { return Int(name, fallback ? 1 : 0) == 1; }
        public static string Str(string name, string fallback)
        {
            // Whatever type is stored is turned into text with ToString, so an int value reads
            // back as its digits.
            lock (gate) try { using (var k = Registry.CurrentUser.OpenSubKey(Key)) { var v = k == null ? null : k.GetValue(name); return v == null ? fallback : v.ToString(); } } catch { return fallback; }
        }
        /// <summary>
        /// Creates the key if it is missing. Bools are written as 1 or 0 so that Bool can read them
        /// back, and other values go to SetValue unchanged. Failures are swallowed, so a failed
        /// write gives no sign.
        /// </summary>
        public static void Set(string name, object value)
        {
            lock (gate) try { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue(name, value is bool ? ((bool)value ? 1 : 0) : value); } catch { }
        }
    }
    /// <summary>
    /// A global shortcut made of an Id that names its setting, a modifier mask and a virtual-key
    /// code. A Vk of 0 means no key is assigned.
    /// </summary>
    public class Hotkey
    {
        public string Id;
        public string Label;
        public uint Mods;
        public uint Vk;
        public Hotkey(string id, string label, uint mods, uint vk) { Id = id; Label = label; Mods = mods; Vk = vk; }

        /// <summary>
        /// Lists the modifiers in a fixed Ctrl, Alt, Shift, Win order whatever order the bits were
        /// set in. For example, Ctrl and Shift with Vk 0x53 gives "Ctrl Shift S".
        /// </summary>
        public string Text
        {
            get
            {
                if (Vk == 0) return "Not set";
                List<string> parts = new List<string>();
                if ((Mods & Native.MOD_CONTROL) != 0) parts.Add("Ctrl");
                if ((Mods & Native.MOD_ALT) != 0) parts.Add("Alt");
                if ((Mods & Native.MOD_SHIFT) != 0) parts.Add("Shift");
                if ((Mods & Native.MOD_WIN) != 0) parts.Add("Win");
                parts.Add(KeyName(Vk));
                return string.Join(" ", parts.ToArray());
            }
        }
        /// <summary>
        /// Digit and letter virtual-key codes equal their character codes, so they map straight to
        /// the character. Codes 0x70 to 0x87 are F1 to F24, so 0x7B gives "F12". Anything else uses
        /// the Keys enum name.
        /// </summary>
        public static string KeyName(uint vk)
        {
            if (vk >= 0x30 && vk <= 0x39) return ((char)vk).ToString();
            if (vk >= 0x41 && vk <= 0x5A) return ((char)vk).ToString();
            if (vk >= 0x70 && vk <= 0x87) return "F" + (vk - 0x70 + 1);
            switch ((Keys)vk)
            {
                case Keys.Apps: return "Menu";
                case Keys.Space: return "Space";
                case Keys.Next: return "Page Down";
                case Keys.Prior: return "Page Up";
                case Keys.Oemtilde: return "`";
                case Keys.OemMinus: return "-";
                case Keys.Oemplus: return "=";
                default: return ((Keys)vk).ToString();
            }
        }
        /// <summary>
        /// Reads a stored "mods,vk" pair. If the value is missing or malformed, the values from the
        /// constructor stay. A stored "0,0" is accepted, so a cleared key loads as "Not set".
        /// </summary>
        public void Load()
        {
            string raw = Settings.Str("Key_" + Id, string.Empty);
            string[] parts = raw.Split(',');
            uint m, v;
            if (parts.Length == 2 && uint.TryParse(parts[0], out m) && uint.TryParse(parts[1], out v)) { Mods = m; Vk = v; }
        }
        /// <summary>
        /// Writes both numbers in decimal in the same "mods,vk" form that Load parses.
        /// </summary>
        public void Save() { Settings.Set("Key_" + Id, Mods + "," + Vk); }
    }

    // ---- Cases ---------------------------------------------------------

    public class CaseRoot
    {
        public string Name;
        public string Path;
        /// <summary>
        /// Picks from a set of colours; each new root takes the next entry of Cases.AutoColours.
        /// </summary>
        public int Colour;
        public int Depth = -1;      // -1 = figure it out
        public int UsedDepth;       // what was used in the last scan
        public string Naming = "";  // what the folders here appear to be called
    }

    public class CaseInfo
    {
        public CaseRoot Root;
        public string Folder;       // full path
        public string Name;         // as written
        public string Ref;
        public DateTime Dob;
        public bool HasDob;
        public string Group = "";   // the folder level above, e.g. a post code
        public string FolderName = "";  // what the folder is actually called

        // How the folder name is written: name / surname-first / ref-first / etc.
        public string Pattern = "name";

        /// <summary>
        /// First is the text before the first space and Last the text after the final space, or the
        /// whole name when it has no space. So "Anna Mae Jones" gives "Anna" and "Jones".
        /// </summary>
        public string First { get { int i = Name.IndexOf(' '); return i > 0 ? Name.Substring(0, i) : Name; } }
        public string Last { get { int i = Name.LastIndexOf(' '); return i > 0 ? Name.Substring(i + 1) : Name; } }
        /// <summary>
        /// The full folder path is the case's identity; Find matches it ignoring case.
        /// </summary>
        public string Key { get { return Folder; } }
    }

    public class CasePreview
    {
        public string Rel;        // path under the root
        public string Name;
        public string Ref;
        public string Dob;
        public bool Skipped;
    }

    // The folder structure a child's case lives in, assumed from what's actually there.
    public static class Cases
    {
        public static List<CaseRoot> Roots = new List<CaseRoot>();
        /// <summary>
        /// Scan builds a new list and assigns it in one step rather than editing this one, so code
        /// still holding the old list keeps a consistent copy.
        /// </summary>
        public static List<CaseInfo> All = new List<CaseInfo>();
        /// <summary>
        /// Time of the last scan; scans that are not forced are skipped within 30 seconds of it.
        /// </summary>
        static DateTime scanned = DateTime.MinValue;

        /// <summary>
        /// Each stored line has the form "name|colour|path|depth". Lines with fewer than three
        /// fields or an empty path are dropped. A colour that does not parse becomes 0, and a
        /// missing or bad depth leaves -1, which means the depth is detected.
        /// </summary>
        public static void LoadRoots()
        {
            Roots.Clear();
            string raw = Settings.Str("CaseRoots", string.Empty);
            foreach (string line in raw.Split('\n'))
            {
                string[] p = line.Split('|');
                if (p.Length < 3 || p[2].Trim().Length == 0) continue;
                CaseRoot r = new CaseRoot();
                r.Name = p[0]; int.TryParse(p[1], out r.Colour); r.Path = p[2].Trim();
                int d; if (p.Length >= 4 && int.TryParse(p[3], out d)) r.Depth = d;
                Roots.Add(r);
            }
            Scan(true);
        }

        public static void SaveRoots()
        {
            List<string> lines = new List<string>();
            // Bars in the name become spaces so the name cannot split the stored line. The path is
            // written unchanged.
            foreach (CaseRoot r in Roots) lines.Add(r.Name.Replace("|", " ") + "|" + r.Colour + "|" + r.Path + "|" + r.Depth);
            Settings.Set("CaseRoots", string.Join("\n", lines.ToArray()));
            Scan(true);
        }

        /// <summary>
        /// Compared against the whole trimmed, lower-cased folder name, so "Old" is skipped but
        /// "Old cases" is not.
        /// </summary>
        static readonly string[] SkipNames = new string[] { "template", "templates", "archive", "archived", "old", "closed", "admin", "resources", "blank forms", "forms", "misc", "other" };

        // Colours given to new roots in turn.
        public static readonly int[] AutoColours = { 2, 3, 0, 1 };
        /// <summary>
        /// Words that suggest a school, year, term or list folder rather than a child. ChildScore
        /// takes points off any name that contains one.
        /// </summary>
        static readonly Regex Schoolish = new Regex(@"\b(school|primary|secondary|academy|college|infants?|junior|high|nursery|C ?of ?E|CE|RC|trust|federation|year|term|autumn|spring|summer|cases|caseload|EHC ?NA|referrals|20\d\d)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Names the root after its last path segment, once trailing slashes are trimmed, and uses
        /// the whole path when that segment is empty. Colours cycle by the current number of roots,
        /// so the fifth root gets AutoColours[0] again. Saving also rescans every root.
        /// </summary>
        public static CaseRoot AddRoot(string path)
        {
            CaseRoot r = new CaseRoot();
            r.Path = path;
            r.Name = Path.GetFileName(path.TrimEnd('\\', '/'));
            if (r.Name.Length == 0) r.Name = path;
            r.Colour = AutoColours[Roots.Count % AutoColours.Length];
            Roots.Add(r);
            SaveRoots();
            return r;
        }

        /// <summary>
        /// Case-work words that are cut out of folder names before the person's name is read.
        /// </summary>
        static readonly Regex Noise = new Regex(@"\b(EHC ?NA|EHCP|EHC|EPA|EP advice|advice|assessment|statutory|review|annual review|new)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Names starting with a dot, underscore or tilde are skipped, as are exact matches,
        /// ignoring case, of the SkipNames list.
        /// </summary>
        static bool Skip(string name)
        {
            if (name.StartsWith(".") || name.StartsWith("_") || name.StartsWith("~")) return true;
            string n = name.Trim().ToLowerInvariant();
            foreach (string s in SkipNames) if (n == s) return true;
            return false;
        }

        // The folders at a given depth: depth 0 = the root's own children.
        // Each is returned with the names of the folders above it, if any - so a post code or
        // year level can be remembered without being read as a person's name.
        static List<KeyValuePair<string, string>> FoldersAt(string root, int depth, int limit)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            Walk(root, depth, "", list, limit);
            return list;
        }

        /// <summary>
        /// Goes down depth levels and collects folders only at the bottom level. Each one gets a
        /// group label built from the folder names passed on the way, joined by " › ". For example,
        /// at depth 1 under a folder "NW1", each child folder gets the group "NW1". Skipped names
        /// are not entered, unreadable folders are passed over, and the walk stops once limit
        /// entries are collected. Sorting makes the result, and so what the limit cuts off, the
        /// same on every run.
        /// </summary>
        static void Walk(string dir, int depth, string group, List<KeyValuePair<string, string>> list, int limit)
        {
            string[] subs;
            try { subs = Directory.GetDirectories(dir); } catch { return; }
            Array.Sort(subs, StringComparer.CurrentCultureIgnoreCase);
            foreach (string sub in subs)
            {
                if (list.Count >= limit) return;
                string n = Path.GetFileName(sub);
                if (Skip(n)) continue;
                if (depth == 0) list.Add(new KeyValuePair<string, string>(sub, group));
                else Walk(sub, depth - 1, group.Length == 0 ? n : group + " " + "›" + " " + n, list, limit);
            }
        }

        /// <summary>
        /// Scores how much a folder name looks like a child's case. A birth date adds 1.2, a
        /// reference 0.8 and a comma 0.5. A name of two to four words made only of letters,
        /// apostrophes, spaces and hyphens adds 0.7, and a school-like word takes away 1.5. So
        /// "Smith, John 12.03.15" scores 1.2 + 0.5 + 0.7 = 2.4.
        /// </summary>
        static double ChildScore(string name)
        {
            CaseInfo p = Parse(null, "", name);
            double s = 0;
            if (p.HasDob) s += 1.2;
            if (p.Ref.Length > 0) s += 0.8;
            if (name.IndexOf(',') > 0) s += 0.5;
            int words = p.Name.Split(new char[]{' '},StringSplitOptions.RemoveEmptyEntries).Length;
            if (words >= 2 && words <= 4 && Regex.IsMatch(p.Name, @"^[\p{L}' \-]+$")) s += 0.7;
            if (Schoolish.IsMatch(name)) s -= 1.5;
            return s;
        }

        // Work out how deep a root's case folders actually are, rather than assuming.
        // A root can be a year folder, a school folder, or hold children directly - all
        // are plausible, and the level that reads best as children is the one used.
        // A little preference for the shallowest level that reads well, so that a deeper
        // level has to read clearly better to be chosen.
        public static int DetectDepth(string root)
        {
            // Each of the levels 0 to 2 is scored by the average ChildScore of up to 300 folders,
            // less 0.05 per level. For example, if level 0 averages -1.0 because it holds school
            // folders and level 1 scores 1.85, level 1 is chosen. Level 2 would then need a score
            // above 2.0 to win.
            int best = 0; double bestScore = double.MinValue;
            for (int d = 0; d <= 2; d++)
            {
                List<KeyValuePair<string, string>> subs = FoldersAt(root, d, 300);
                if (subs.Count == 0) continue;
                double sum = 0;
                foreach (KeyValuePair<string, string> s in subs) sum += ChildScore(Path.GetFileName(s.Key));
                double score = sum / subs.Count - d * 0.05;
                // A level replaces the current best only if it scores more than 0.15 higher. The
                // first level that has any folders always takes the lead, and if no level has
                // folders the result is 0.
                if (score > bestScore + 0.15) { bestScore = score; best = d; }
            }
            return best;
        }

        /// <summary>
        /// Rebuilds All from every root whose folder exists and records, for each root, the depth
        /// used and a description of its most common naming pattern. If a root throws, the error is
        /// logged and any of its folders already added are kept.
        /// </summary>
        public static void Scan(bool force)
        {
            // Calls that are not forced return at once within 30 seconds of the last scan; both
            // paths that save roots force a scan.
            if (!force && (DateTime.Now - scanned).TotalSeconds < 30) return;
            scanned = DateTime.Now;
            List<CaseInfo> list = new List<CaseInfo>();
            foreach (CaseRoot r in Roots)
            {
                try
                {
                    if (!Directory.Exists(r.Path)) continue;
                    // A stored depth of 0 or more is used as it is; -1 means the depth is detected
                    // again on every scan.
                    r.UsedDepth = r.Depth >= 0 ? r.Depth : DetectDepth(r.Path);
                    // The way the names are written here - most do it the same way each time.
                    Dictionary<string, int> tally = new Dictionary<string, int>();
                    foreach (KeyValuePair<string, string> d in FoldersAt(r.Path, r.UsedDepth, 5000))
                    {
                        CaseInfo c = Parse(r, d.Key, Path.GetFileName(d.Key));
                        c.Group = d.Value;
                        list.Add(c);
                        int n; tally.TryGetValue(c.Pattern, out n); tally[c.Pattern] = n + 1;
                    }
                    // Takes the pattern seen most often. A root with no folders keeps the plain
                    // "name" description.
                    string best = "name"; int bestN = -1;
                    foreach (KeyValuePair<string, int> kv in tally) if (kv.Value > bestN) { bestN = kv.Value; best = kv.Key; }
                    r.Naming = PatternText(best);
                }
                catch (Exception ex) { Native.Log("Scan " + r.Path + ": " + ex.Message); }
            }
            // Sorted by the name as read, ignoring case, not by folder name.
            list.Sort(delegate(CaseInfo a, CaseInfo b) { return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase); });
            All = list;
        }

        /// <summary>
        /// Any key without its own case, "name" included, gets the plain description.
        /// </summary>
        public static string PatternText(string p)
        {
            switch (p)
            {
                case "surname": return "Surname, first name";
                case "surname-ref": return "Surname, first name, then the reference";
                case "ref-name": return "Reference, then the name";
                case "name-dob": return "Name and date of birth";
                case "name-dob-ref": return "Name, date of birth and reference";
                case "name-ref": return "Name, then the reference";
                default: return "The child's name";
            }
        }

        // What the folders in this root look like, to check the depth before trusting it.
        public static List<CasePreview> Preview(CaseRoot r, int depth, int limit, out int found)
        {
            List<CasePreview> rows = new List<CasePreview>();
            found = 0;
            if (!Directory.Exists(r.Path)) return rows;
            int d = depth >= 0 ? depth : DetectDepth(r.Path);
            List<KeyValuePair<string, string>> subs = FoldersAt(r.Path, d, 5000);
            found = subs.Count;
            foreach (KeyValuePair<string, string> p in subs)
            {
                if (rows.Count >= limit) break;
                CaseInfo c = Parse(r, p.Key, Path.GetFileName(p.Key));
                CasePreview row = new CasePreview();
                row.Rel = (p.Value.Length > 0 ? p.Value + " › " : "") + Path.GetFileName(p.Key);
                row.Name = c.Name;
                row.Ref = c.Ref;
                // The date is shown as day.month.year; it is left blank when no birth date was
                // accepted.
                row.Dob = c.HasDob ? c.Dob.ToString("dd.MM.yyyy") : "";
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Changes the case only of words that are all capitals or all lower case, so mixed case
        /// such as "McDonald" stays as written. "MCDONALD" is lowered, title-cased to "Mcdonald",
        /// and then the letter after "Mc" is raised again, giving "McDonald".
        /// </summary>
        static string Title(string w)
        {
            if (w.Length <= 1) return w.ToUpperInvariant();
            if (w == w.ToUpperInvariant() || w == w.ToLowerInvariant())
            {
                string t = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(w.ToLowerInvariant());
                return Regex.Replace(t, @"(?<=\b(Mc|O'))\p{Ll}", delegate(Match m) { return m.Value.ToUpperInvariant(); });
            }
            return w;
        }

        /// <summary>
        /// Reads a folder name in steps: take out a birth date, then a reference, remove brackets,
        /// dashes and case-work words, turn surname-first forms round, and title-case what is left.
        /// The date goes first so its digits are not taken as a reference. Trace: "SMITH John
        /// (EHCNA) 2019-05-04 AB12345" gives a birth date of 4 May 2019, the reference "AB12345",
        /// the name "John Smith" and the pattern "surname-ref".
        /// </summary>
        public static CaseInfo Parse(CaseRoot r, string dir, string name)
        {
            CaseInfo c = new CaseInfo();
            c.Root = r; c.Folder = dir; c.FolderName = name;
            c.Ref = string.Empty;
            string s = " " + name.Trim() + " ";

            Match m;
            int dd = 0, mm = 0, yy = 0;
            // Year-first dates are tried first; a day-first date is tried only if none is found.
            m = Regex.Match(s, @"(?<!\d)(\d{4})[.\-/](\d{1,2})[.\-/](\d{1,2})(?!\d)");
            if (m.Success) { yy = int.Parse(m.Groups[1].Value); mm = int.Parse(m.Groups[2].Value); dd = int.Parse(m.Groups[3].Value); }
            else
            {
                m = Regex.Match(s, @"(?<!\d)(\d{1,2})[.\-/ ](\d{1,2})[.\-/ ](\d{4}|\d{2})(?!\d)");
                // Day-first dates also allow spaces between the parts and two-digit years. A
                // two-digit year up to the last two digits of the current year goes in the 2000s
                // and a higher one in the 1900s, so 15 reads as 2015 and 99 as 1999.
                if (m.Success) { dd = int.Parse(m.Groups[1].Value); mm = int.Parse(m.Groups[2].Value); yy = int.Parse(m.Groups[3].Value); if (yy < 100) yy += yy <= DateTime.Now.Year % 100 ? 2000 : 1900; }
            }
            bool refFirst = false;
            if (m.Success)
            {
                // An impossible date such as 31.02 throws and is ignored. A real date counts as a
                // birth date only if it is in the past and after 1990.
                try { c.Dob = new DateTime(yy, mm, dd); c.HasDob = c.Dob < DateTime.Now && c.Dob.Year > 1990; } catch { }
                // Only an accepted date is cut out; a rejected date stays in the text, where its
                // digits can then be read as a reference.
                if (c.HasDob) s = s.Remove(m.Index, m.Length).Insert(m.Index, " ");
            }

            // A reference is up to four letters, at least four digits and an optional final
            // letter, with no letter or digit on either side, such as "AB12345" or "123456". Only
            // the first one found is taken.
            Match rm = Regex.Match(s, @"(?<![\p{L}\d])([A-Za-z]{0,4}\d{4,}[A-Za-z]?)(?![\p{L}\d])");
            if (rm.Success)
            {
                c.Ref = rm.Groups[1].Value;
                // True when nothing but punctuation comes before the reference, which gives the
                // "ref-name" pattern.
                refFirst = s.Substring(0, rm.Index).Trim(' ', '-', '_', '(', '[').Length == 0;
                s = s.Remove(rm.Index, rm.Length).Insert(rm.Index, " ");
            }

            // Brackets, underscores, hashes, en and em dashes and free-standing hyphens become
            // spaces. A hyphen inside a word, as in "Smith-Jones", is kept.
            s = Regex.Replace(s, @"[\(\)\[\]_#\u2013\u2014]|\s-\s|^-|-$", " ");
            s = Noise.Replace(s, " ");
            s = Regex.Replace(s, @"\s+", " ").Trim(' ', '-', ',', '.');

            // "Surname, First name" - written with a comma.
            bool surnameFirst = false;
            // Only the first comma splits the name: the text before it is the surname and the text
            // after it the first names, so "Smith, John" becomes "John Smith". A comma with
            // nothing after it leaves the text as it was.
            int comma = s.IndexOf(',');
            if (comma > 0)
            {
                string last = s.Substring(0, comma).Trim();
                string first = s.Substring(comma + 1).Trim(' ', ',');
                if (first.Length > 0) { s = first + " " + last; surnameFirst = true; }
            }
            string[] words = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // "SURNAME First name" - one all-capital word at the front, followed by one that
            // isn't all capitals, is taken as the surname and moved to the end.
            if (!surnameFirst && words.Length >= 2 && words[0].Length > 1 && words[0] == words[0].ToUpperInvariant() && Regex.IsMatch(words[0], @"^\p{Lu}+$") && words[1] != words[1].ToUpperInvariant())
            {
                List<string> o = new List<string>(words);
                string last = o[0]; o.RemoveAt(0); o.Add(last);
                words = o.ToArray(); surnameFirst = true;
            }
            for (int i = 0; i < words.Length; i++) words[i] = Title(words[i]);
            // If nothing is left after stripping, as with a folder named only by its reference,
            // the trimmed folder name becomes the name.
            c.Name = words.Length > 0 ? string.Join(" ", words) : name.Trim();
            // Surname-first wins over ref-first, which wins over the date forms. A name with none
            // of these keeps the default "name".
            if (surnameFirst) c.Pattern = c.Ref.Length > 0 ? "surname-ref" : "surname";
            else if (refFirst) c.Pattern = "ref-name";
            else if (c.HasDob) c.Pattern = c.Ref.Length > 0 ? "name-dob-ref" : "name-dob";
            else if (c.Ref.Length > 0) c.Pattern = "name-ref";
            return c;
        }

        /// <summary>
        /// Searches the last scan one by one by folder path, ignoring case. Returns null for an
        /// empty key or for a folder not found in that scan.
        /// </summary>
        public static CaseInfo Find(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (CaseInfo c in All) if (string.Equals(c.Folder, key, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        /// <summary>
        /// Finds the case a window title mentions, by full name, by "Last, First", or by a
        /// reference of five or more characters standing on its own. One-word names and names under
        /// four characters are skipped. When several cases match, the longest name wins, so "Anna
        /// Mae Jones" beats "Mae Jones" for a title that contains the first. On a tie, the case
        /// found first is kept.
        /// </summary>
        public static CaseInfo FromTitle(string title)
        {
            if (string.IsNullOrEmpty(title)) return null;
            CaseInfo best = null;
            foreach (CaseInfo c in All)
            {
                if (c.Name.Length < 4 || c.Name.IndexOf(' ') < 0) continue;
                string reversed = c.Last + ", " + c.First;
                if (title.IndexOf(c.Name, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || title.IndexOf(reversed, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || (c.Ref.Length >= 5 && Regex.IsMatch(title, @"(?<![\p{L}\d])" + Regex.Escape(c.Ref) + @"(?![\p{L}\d])", RegexOptions.IgnoreCase)))
                {
                    if (best == null || c.Name.Length > best.Name.Length) best = c;
                }
            }
            return best;
        }

        public static string Label(CaseInfo c) { return c == null ? "No case" : c.Name; }
    }

    // One captured thing, and where it came from.
    public class CaptureItem
    {
        static long next = 1;
        /// <summary>
        /// Ids come from a counter shared across the process and raised atomically, so the first
        /// item gets 2. Ids are not saved with the history, so reloaded items get new ones.
        /// </summary>
        public long Id = Interlocked.Increment(ref next);
        public DateTime When;
        public string Kind = "text"; // text, table, scores, contact, qr, picture, pages, video
        public string CaseKey = "";
        public string Source = "";
        public string Text = "";
        public string Extra = "";

        // For a capture that is a saved file, Extra is always "path|anything else" - so take
        // the part before the first bar.
        public string SavedFile
        {
            get { string e = Extra ?? string.Empty; int i = e.IndexOf('|'); return i >= 0 ? e.Substring(0, i) : e; }
        }

        /// <summary>
        /// Only the picture, PDF and recording kinds count, and only when they have a non-empty
        /// path.
        /// </summary>
        public bool IsSavedFile { get { return (Kind == "picture" || Kind == "pages" || Kind == "video") && SavedFile.Length > 0; } }

        // The line a "What I collected" section shows for this.
        public string CollectLine
        {
            get
            {
                // Other captures show their trimmed text. Saved files show a sentence naming their
                // folder and file; a three-page PDF in a folder called "Reports" reads "PDF of 3
                // pages saved in the Reports folder: x.pdf".
                if (!IsSavedFile) return (Text ?? string.Empty).Trim();
                string fname = Path.GetFileName(SavedFile);
                string where = string.Empty;
                // If the folder name cannot be worked out from the path, the phrase naming it is
                // left out.
                try { where = " in the " + Path.GetFileName(Path.GetDirectoryName(SavedFile)) + " folder"; } catch { }
                if (Kind == "picture") return "Picture saved" + where + ": " + fname;
                if (Kind == "video") return "Recording saved" + where + ": " + fname;
                // A PageCount of 0 leaves out the page count, and 1 uses the singular "page".
                return "PDF" + (PageCount > 0 ? " of " + PageCount + (PageCount == 1 ? " page" : " pages") : "") + " saved" + where + ": " + fname;
            }
        }
        /// <summary>
        /// HistoryStore neither writes nor reads this field, so an item loaded from disk starts at
        /// 0.
        /// </summary>
        public int PageCount;
        public string KindLabel
        {
            get
            {
                // Any kind not listed here, "text" included, shows as "Text".
                switch (Kind)
                {
                    case "table": return "Table";
                    case "scores": return "Scores";
                    case "contact": return "Contact";
                    case "qr": return "QR code";
                    case "picture": return "Picture";
                    case "pages": return "PDF";
                    case "video": return "Recording";
                    default: return "Text";
                }
            }
        }
    }

    /// <summary>
    /// Keeps the capture history as a list with the newest item first. The list is loaded from disk
    /// on first access, and the whole file is rewritten through Vault after each change.
    /// </summary>
    public static class HistoryStore
    {
        static string FilePath { get { return Path.Combine(Native.DataDir, "history.dat"); } }
        /// <summary>
        /// Add trims the list to this length by dropping the oldest items.
        /// </summary>
        const int MaxItems = 5000;

        static List<CaptureItem> items;
        public static List<CaptureItem> Items { get { if (items == null) Load(); return items; } }
        public static event EventHandler Changed;

        // True when the history on disk was not locked when it was read; cleared once it is saved again.
        public static bool NeedsLock;
        /// <summary>
        /// Free-text fields are stored as base64 of their UTF-8 bytes, so tabs and newlines inside
        /// them cannot break the one-line-per-item, tab-separated format. Null is stored as an
        /// empty string.
        /// </summary>
        static string ToBase64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")); }
        /// <summary>
        /// Bad base64 gives an empty string instead of failing the whole load.
        /// </summary>
        static string FromBase64(string s) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); } catch { return ""; } }

        /// <summary>
        /// Reads two line shapes: "ticks, text" and the six-field form of time, kind, case, source,
        /// text and extra. Lines with fewer than two fields or a time that does not parse are
        /// dropped. Times are taken as local.
        /// </summary>
        static void Load()
        {
            items = new List<CaptureItem>();
            try
            {
                if (!File.Exists(FilePath)) return;
                // Checked before the lines are read, so the flag describes the file as it was
                // found.
                NeedsLock = !Vault.WasLocked(FilePath);
                foreach (string line in Vault.ReadLines(FilePath))
                {
                    string[] p = line.TrimEnd('\r').Split('\t');
                    long ticks;
                    if (p.Length < 2 || !long.TryParse(p[0], out ticks)) continue;
                    CaptureItem it = new CaptureItem();
                    it.When = new DateTime(ticks, DateTimeKind.Local);
                    if (p.Length == 2)  // oldest format: time \t text
                    {
                        it.Text = FromBase64(p[1]);
                    }
                    else if (p.Length >= 6)
                    {
                        it.Kind = p[1];
                        it.CaseKey = FromBase64(p[2]);
                        it.Source = FromBase64(p[3]);
                        it.Text = FromBase64(p[4]);
                        it.Extra = FromBase64(p[5]);
                    }
                    items.Add(it);
                }
            }
            catch (Exception ex)
            {
                // Items read before the failure stay in the list.
                Native.Log("History load: " + ex.Message);
                Vault.SetAside(FilePath);   // so the next save doesn't write over the captures it holds
            }
        }

        /// <summary>
        /// Writes each item as one line in the six-field form, in list order. So even a file first
        /// read in the two-field form is written back newest first in the current form. A failed
        /// write is logged, and Changed is raised either way.
        /// </summary>
        public static void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (CaptureItem it in items)
                    sb.Append(it.When.Ticks).Append('\t').Append(it.Kind).Append('\t').Append(ToBase64(it.CaseKey)).Append('\t').Append(ToBase64(it.Source)).Append('\t').Append(ToBase64(it.Text)).Append('\t').Append(ToBase64(it.Extra)).Append('\n');
                Vault.WriteText(FilePath, sb.ToString());
                if (NeedsLock) NeedsLock = false;
            }
            catch (Exception ex) { Native.Log("History save: " + ex.Message); }
            // The handler is copied first, so a subscriber that removes itself between the null
            // check and the call cannot cause a null call.
            EventHandler h = Changed; if (h != null) h(null, EventArgs.Empty);
        }

        /// <summary>
        /// New items go to the front. Beyond MaxItems, the oldest at the end are dropped, so adding
        /// item 5001 removes one. Every add rewrites the file.
        /// </summary>
        public static void Add(CaptureItem it)
        {
            List<CaptureItem> l = Items;
            l.Insert(0, it);
            if (l.Count > MaxItems) l.RemoveRange(MaxItems, l.Count - MaxItems);
            Save();
        }

        /// <summary>
        /// The entry is removed and saved before any file is deleted, so a failed delete is only
        /// logged and the entry stays gone.
        /// </summary>
        public static void Remove(CaptureItem it)
        {
            Items.Remove(it);
            Save();
            // Only files kept in the app's own data folder are deleted.
            try
            {
                string f = App.FileOf(it);
                // The prefix check limits deletion to files under the app's data folder; files
                // saved anywhere else are left in place.
                if (f.Length > 0 && f.StartsWith(Native.DataDir, StringComparison.OrdinalIgnoreCase) && File.Exists(f)) File.Delete(f);
                string t = App.ThumbOf(it);
                if (!string.IsNullOrEmpty(t) && t.StartsWith(Native.DataDir, StringComparison.OrdinalIgnoreCase) && File.Exists(t)) File.Delete(t);
            }
            catch (Exception ex) { Native.Log("Delete file: " + ex.Message); }
        }

        /// <summary>
        /// Clears the entries only; unlike Remove, it deletes no saved files or thumbnails.
        /// </summary>
        public static void Clear() { Items.Clear(); Save(); }
    }
}
