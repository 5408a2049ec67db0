using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;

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
            t = System.Text.RegularExpressions.Regex.Replace(t, @"(?<=\d)(st|nd|rd|th)\b", string.Empty);
            return DateTime.TryParseExact(t, Formats, CultureInfo.GetCultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces, out when);
        }
    }
}
