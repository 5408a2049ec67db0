using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TextSnap
{
    // What a contact block says: every field is empty until it is read.
    public class ContactInfo
    {
        public string Name = string.Empty, Role = string.Empty, Organisation = string.Empty, Phone = string.Empty,
            Email = string.Empty, When = string.Empty, Group = string.Empty;

        // The lines a briefing takes, each only when it has something in it.
        public string ForBriefing()
        {
            List<string> lines = new List<string>();
            string who = Name + (Name.Length > 0 && Role.Length > 0 ? ", " : string.Empty) + Role;
            if (who.Length > 0) lines.Add(who);
            if (Organisation.Length > 0) lines.Add(Organisation);
            if (Phone.Length > 0) lines.Add("Phone: " + Phone);
            if (Email.Length > 0) lines.Add("Email: " + Email);
            if (When.Length > 0) lines.Add("Best time: " + When);
            return string.Join("\r\n", lines.ToArray());
        }
    }

    // One test's row in a score report.
    public class ScoreRow
    {
        public string Test = string.Empty, Score = string.Empty, Percentile = string.Empty;
        public bool Selected = true;
    }

    // Rows of cells, copied as tab-separated text and as an HTML table.
    public class TableData
    {
        public List<List<string>> Rows = new List<List<string>>();

        // The table the OCR words make: on each line, words closer than about a letter height
        // make one cell; the cells' spans, laid over each other across the lines, make the
        // columns; each cell goes into the column its span falls in.
        public static TableData FromPage(OcrPage page)
        {
            TableData t = new TableData();
            List<float> heights = new List<float>();
            foreach (OcrLine l in page.Lines) foreach (OcrWord w in l.Words) heights.Add(w.Box.Height);
            if (heights.Count == 0) return t;
            heights.Sort();
            float gap = heights[heights.Count / 2] * 1.2f;
            List<List<KeyValuePair<RectangleF, string>>> lines = new List<List<KeyValuePair<RectangleF, string>>>();
            List<float[]> spans = new List<float[]>();
            foreach (OcrLine l in page.Lines)
            {
                List<OcrWord> words = new List<OcrWord>(l.Words);
                if (words.Count == 0) continue;
                words.Sort((a, b) => a.Box.X.CompareTo(b.Box.X));
                List<KeyValuePair<RectangleF, string>> cells = new List<KeyValuePair<RectangleF, string>>();
                RectangleF box = words[0].Box; string text = words[0].Text;
                for (int i = 1; i < words.Count; i++)
                {
                    if (words[i].Box.X - box.Right > gap)
                    {
                        cells.Add(new KeyValuePair<RectangleF, string>(box, text));
                        box = words[i].Box; text = words[i].Text;
                    }
                    else { box = RectangleF.Union(box, words[i].Box); text += " " + words[i].Text; }
                }
                cells.Add(new KeyValuePair<RectangleF, string>(box, text));
                lines.Add(cells);
                foreach (var c in cells) spans.Add(new[] { c.Key.Left, c.Key.Right });
            }
            // Spans that overlap join into one column.
            spans.Sort((a, b) => a[0].CompareTo(b[0]));
            List<float[]> cols = new List<float[]>();
            foreach (float[] sp in spans)
            {
                if (cols.Count > 0 && sp[0] <= cols[cols.Count - 1][1]) cols[cols.Count - 1][1] = Math.Max(cols[cols.Count - 1][1], sp[1]);
                else cols.Add(new[] { sp[0], sp[1] });
            }
            foreach (var cells in lines)
            {
                string[] row = new string[cols.Count];
                foreach (var c in cells)
                {
                    int i = cols.FindIndex(col => c.Key.Left >= col[0] && c.Key.Left <= col[1]);
                    row[i] = row[i] == null ? c.Value : row[i] + " " + c.Value;
                }
                List<string> r = new List<string>();
                foreach (string x in row) r.Add(x ?? string.Empty);
                t.Rows.Add(r);
            }
            return t;
        }

        public string ToTsv()
        {
            StringBuilder sb = new StringBuilder();
            foreach (List<string> r in Rows) sb.Append(string.Join("\t", r.ToArray())).Append("\r\n");
            return sb.ToString();
        }

        public string ToHtml()
        {
            StringBuilder sb = new StringBuilder("<table>");
            foreach (List<string> r in Rows)
            {
                sb.Append("<tr>");
                foreach (string c in r) sb.Append("<td>").Append(WebUtility.HtmlEncode(c ?? string.Empty)).Append("</td>");
                sb.Append("</tr>");
            }
            return sb.Append("</table>").ToString();
        }
    }

    // English school years. A child born from 1 September to 31 August starts Reception in the
    // September after their fourth birthday falls within that span.
    public static class SchoolYear
    {
        // 0 is Reception, 1 to 13 are Years 1 to 13, -1 is nursery.
        public static int YearGroup(DateTime dob, DateTime on)
        {
            int schoolYear = on.Month >= 9 ? on.Year : on.Year - 1;      // the September it began
            int cohort = dob.Month >= 9 ? dob.Year + 1 : dob.Year;        // the August their year ends
            return schoolYear - cohort - 4;
        }

        // Always begins "In ", which callers cut when they need the bare year.
        public static string Phrase(int group)
        {
            if (group == 0) return "In Reception";
            if (group == -1) return "In nursery";
            if (group < -1) return "In the early years, before nursery";
            if (group > 13) return "In further education, past Year 13";
            return "In Year " + group;
        }

        static readonly string[] Formats = { "d/M/yyyy", "d.M.yyyy", "d-M-yyyy", "d/M/yy", "d MMMM yyyy", "d MMM yyyy", "yyyy-MM-dd", "MMMM yyyy" };

        public static bool TryDate(string text, out DateTime when)
        {
            string t = (text ?? string.Empty).Trim();
            t = Regex.Replace(t, @"(?<=\d)(st|nd|rd|th)\b", string.Empty);
            return DateTime.TryParseExact(t, Formats, CultureInfo.GetCultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces, out when);
        }
    }
}

namespace TextSnap
{
    // Read text made tidy: what OCR gives back becomes what a person would have typed.
    public static class TextTidy
    {
        // With keepBreaks off, the lines of a paragraph join into one, a word split by a hyphen at
        // a line's end is mended, and a blank line or a list item still starts a new line.
        public static string Tidy(string raw, bool keepBreaks)
        {
            string t = (raw ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n')
                .Replace("\uFB01", "fi").Replace("\uFB02", "fl").Replace("\u00A0", " ");
            string[] lines = t.Split('\n');
            for (int i = 0; i < lines.Length; i++) lines[i] = Regex.Replace(lines[i], @"[ \t]+", " ").Trim();
            if (keepBreaks) return string.Join("\r\n", lines).Trim();
            StringBuilder sb = new StringBuilder();
            bool fresh = true;
            foreach (string line in lines)
            {
                if (line.Length == 0) { if (sb.Length > 0) sb.Append("\r\n\r\n"); fresh = true; continue; }
                bool item = Regex.IsMatch(line, @"^([•·\-*–]|\d+[.)])\s");
                if (!fresh && item) sb.Append("\r\n");
                else if (!fresh)
                {
                    // "assess-" then "ment" is one word; "Smith-" then "Jones" keeps its hyphen.
                    if (sb.Length > 1 && sb[sb.Length - 1] == '-' && char.IsLetter(sb[sb.Length - 2]) && char.IsLower(line[0])) sb.Length--;
                    else sb.Append(' ');
                }
                sb.Append(line);
                fresh = false;
            }
            return Regex.Replace(sb.ToString(), @"(\r\n){3,}", "\r\n\r\n").Trim();
        }

        static readonly string[] Apps = { "Word", "Microsoft Word", "Excel", "PowerPoint", "Outlook", "Google Chrome", "Chrome", "Mozilla Firefox",
            "Firefox", "Microsoft Edge", "Edge", "Microsoft\u200b Edge", "Adobe Acrobat Reader", "Adobe Acrobat Reader DC", "Adobe Acrobat", "Notepad",
            "File Explorer", "Teams", "Microsoft Teams", "OneNote", "Evince", "Document Viewer", "LibreOffice Writer", "gedit", "Text Editor" };

        // A window's title as a source: the app's name, marks such as "*" and "(Read-Only)", and
        // a browser's profile and tab count taken off, so "Mina Castell advice.docx [Compatibility
        // Mode] - Word" reads "Mina Castell advice.docx".
        public static string CleanSource(string windowTitle)
        {
            string t = (windowTitle ?? string.Empty).Trim().TrimStart('*', '●', ' ');
            t = Regex.Replace(t, @"\s*[\[(](Compatibility Mode|Read-Only|Protected View|AutoRecovered|Repaired)[\])]", string.Empty, RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\s+and \d+ more pages?", string.Empty, RegexOptions.IgnoreCase);
            List<string> parts = new List<string>(Regex.Split(t, @"\s+[-–—]\s+"));
            while (parts.Count > 1)
            {
                string last = parts[parts.Count - 1].Trim();
                if (Array.Exists(Apps, a => string.Equals(a, last, StringComparison.OrdinalIgnoreCase)) || Regex.IsMatch(last, @"^(Personal|Work|Profile \d+)$", RegexOptions.IgnoreCase))
                    parts.RemoveAt(parts.Count - 1);
                else break;
            }
            return string.Join(" - ", parts.ToArray()).Trim().TrimEnd('*').Trim();
        }
    }

    // Reads test scores out of a report's text.
    public static class ScoreReader
    {
        // One row for each line that names a test and gives a standard score (40 to 160), with
        // the percentile where one follows ("PR 30", "30th percentile", or the next number).
        public static List<ScoreRow> Read(string text)
        {
            List<ScoreRow> rows = new List<ScoreRow>();
            foreach (string raw in (text ?? string.Empty).Split('\n'))
            {
                string line = raw.Trim();
                // The test is named before the first number, without a label such as "standard score".
                Match digit = Regex.Match(line, @"\d");
                if (!digit.Success) continue;
                string name = Regex.Replace(line.Substring(0, digit.Index), @"\b(standard score|scaled score|score|SS)\s*[:=]?\s*$", string.Empty, RegexOptions.IgnoreCase)
                    .Trim(' ', '\t', ':', '-', '–', '=', '(', ',');
                if (!Regex.IsMatch(name, @"[A-Za-z]{2,}")) continue;
                string rest = line.Substring(digit.Index);
                if (Regex.IsMatch(rest, @"\d{1,2}[./]\d{1,2}[./]\d{2,4}")) continue;   // a date, not a score
                MatchCollection nums = Regex.Matches(rest, @"(?<![\d.])\d+(\.\d+)?(?![\d.])");
                string score = null, pct = null;
                Match pr = Regex.Match(rest, @"(?:percentile|%ile|PR)\s*(?:rank)?\s*[:=]?\s*(<?\d+(\.\d+)?)|(<?\d+(\.\d+)?)(?:st|nd|rd|th)?\s*(?:percentile|%ile)", RegexOptions.IgnoreCase);
                Group pg = pr.Groups[1].Success ? pr.Groups[1] : pr.Groups[3];
                if (pr.Success) pct = pg.Value;
                foreach (Match m in nums)
                {
                    double v = double.Parse(m.Value, CultureInfo.InvariantCulture);
                    if (score == null && m.Value.IndexOf('.') < 0 && v >= 40 && v <= 160 && (!pr.Success || m.Index != pg.Index)) { score = m.Value; continue; }
                    if (score != null && pct == null && v >= 0 && v < 100) { pct = m.Value; break; }
                }
                if (score == null) continue;
                rows.Add(new ScoreRow { Test = name, Score = score, Percentile = pct ?? string.Empty });
            }
            return rows;
        }

        static readonly string[] Roles = { "Educational Psychologist", "Assistant Educational Psychologist", "Trainee Educational Psychologist",
            "Clinical Psychologist", "Speech and Language Therapist", "Occupational Therapist", "Specialist Teacher", "Specialist Advisory Teacher",
            "SENDCo", "SENCo", "Class Teacher", "Paediatrician", "Physiotherapist" };

        // Who gave the tests, their role, where they work and when, as far as the report says.
        public static void Guess(string text, out string assessor, out string role, out string org, out string date)
        {
            string t = text ?? string.Empty;
            Match m = Regex.Match(t, @"(?:Assessed by|Assessor|Tested by|Report by|Author)\s*[:\-]?\s*((?:Dr|Mr|Mrs|Ms|Miss|Mx)\.?\s+)?([A-Z][a-zA-Z'\-]+(?:\s+[A-Z][a-zA-Z'\-]+){0,2})");
            if (!m.Success) m = Regex.Match(t, @"\b((?:Dr|Mr|Mrs|Ms|Miss|Mx)\.?\s+)([A-Z][a-zA-Z'\-]+(?:\s+[A-Z][a-zA-Z'\-]+){0,2})");
            assessor = m.Success ? (m.Groups[1].Value + m.Groups[2].Value).Trim() : string.Empty;
            role = string.Empty;
            foreach (string r in Roles)
                if (Regex.IsMatch(t, @"\b" + Regex.Escape(r) + @"\b", RegexOptions.IgnoreCase)) { role = r; break; }
            m = Regex.Match(t, @"(?:[A-Z][\w'&\-]*[ \t]){1,5}(?:Primary School|Infant School|Junior School|High School|Secondary School|Academy|College|School|Psychology Service|Service|NHS Trust|County Council|City Council|Borough Council)\b");
            org = m.Success ? m.Value.Trim() : string.Empty;
            m = Regex.Match(t, @"(?:Date of (?:assessment|testing|report)|Assessed on|Date)\s*[:\-]?\s*(\d{1,2}(?:st|nd|rd|th)?[ ./\-](?:\d{1,2}|[A-Za-z]+)[ ./\-]\d{2,4})", RegexOptions.IgnoreCase);
            date = m.Success ? m.Groups[1].Value.Trim() : string.Empty;
        }

        // Standard scores against the usual bands, mean 100 and 15 to a standard deviation.
        static string Band(string score)
        {
            int s;
            if (!int.TryParse(score, out s)) return "with a score of " + score;
            if (s >= 130) return "well above the average range";
            if (s >= 116) return "above the average range";
            if (s >= 85) return "within the average range";
            if (s >= 70) return "below the average range";
            return "well below the average range";
        }

        // The line for Section B: who assessed, when and where, then each chosen test with its
        // score, band and percentile.
        public static string Sentence(List<ScoreRow> rows, string first, string years, string who, string role, string org, string date)
        {
            List<string> parts = new List<string>();
            foreach (ScoreRow r in rows)
            {
                if (!r.Selected || r.Test.Trim().Length == 0) continue;
                string p = r.Test.Trim() + " (standard score " + r.Score.Trim() + (r.Percentile.Trim().Length > 0 ? ", " + Ordinal(r.Percentile) + " percentile" : string.Empty) + ")";
                parts.Add(Band(r.Score.Trim()) + " on " + p);
            }
            if (parts.Count == 0) return string.Empty;
            string by = who.Trim().Length > 0 ? " by " + who.Trim() + (role.Trim().Length > 0 || org.Trim().Length > 0
                ? " (" + string.Join(", ", new[] { role.Trim(), org.Trim() }.Where(x => x.Length > 0).ToArray()) + ")" : string.Empty) : string.Empty;
            string when = date.Trim().Length > 0 ? " on " + date.Trim() : string.Empty;
            string year = years.Length > 3 ? ", " + char.ToLowerInvariant(years[0]) + years.Substring(1) : string.Empty;
            string last = parts.Count > 1 ? string.Join(", ", parts.GetRange(0, parts.Count - 1).ToArray()) + " and " + parts[parts.Count - 1] : parts[0];
            string name = first.Trim().Length > 0 ? first.Trim() : "The child";
            return "When assessed" + by + when + year + ", " + name + " scored " + last + ".";
        }

        // "21" gives "21st", "12" gives "12th"; anything that isn't a whole number is left as it is.
        public static string Ordinal(string n)
        {
            string t = (n ?? string.Empty).Trim();
            int v;
            if (!int.TryParse(t, out v) || v < 0) return t;
            int tens = v % 100, ones = v % 10;
            string end = tens >= 11 && tens <= 13 ? "th" : ones == 1 ? "st" : ones == 2 ? "nd" : ones == 3 ? "rd" : "th";
            return v + end;
        }
    }
}
