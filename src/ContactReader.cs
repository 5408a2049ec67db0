/*
 * Pulls contact details out of free text into a ContactInfo: email, phone, a titled name, a role
 * with its group, an organisation and weekdays. Read turns line breaks into spaces, then runs
 * separate regex searches, each keeping only its first match. Role lookup walks three ordered
 * lists and stops at the first hit. A council name sets the group only when no role was found.
 */
using System;
using System.Text.RegularExpressions;

namespace TextSnap
{
    public static class ContactReader
    {
        static readonly string[] FamilyRoles = { "mother", "mum", "father", "dad", "parent", "foster carer", "carer", "grandmother", "grandfather", "stepfather", "stepmother", "guardian" };
        static readonly string[] LocalAuthorityRoles = { "senior case officer", "case officer", "casework officer", "sen officer", "send officer", "statutory assessment officer", "social worker", "council" };
        static readonly string[] SchoolRoles = { "SENDCo", "SENCo", "Deputy Headteacher", "Assistant Headteacher", "Headteacher", "Head Teacher", "Class Teacher", "Teaching Assistant", "Pastoral Lead", "Head of Year", "Designated Safeguarding Lead", "Inclusion Lead", "Inclusion Manager", "School Business Manager", "Office Manager" };

        public static ContactInfo Read(string text)
        {
            ContactInfo c = new ContactInfo();
            // Null or empty text returns the fresh, unfilled ContactInfo rather than null.
            if (String.IsNullOrEmpty(text)) { return c; }

            // Joining lines lets a name, phone number or organisation span a line break.
            string flat = text.Replace("\r", " ").Replace("\n", " ");

            Match m = Regex.Match(flat, @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}");
            if (m.Success) { c.Email = m.Value.TrimEnd('.'); }

            // The first alternative takes +44 forms and the second takes numbers starting with 0,
            // such as "01632 960 123".
            m = Regex.Match(flat, @"(\+44\s?\(?0?\)?\s?\d{2,4}[\s\-]?\d{3,4}[\s\-]?\d{3,4})|(\b0\d{2,4}[\s\-]?\d{3,4}[\s\-]?\d{3,4}\b)");
            if (m.Success)
            {
                c.Phone = Regex.Replace(m.Value.Trim(), @"\s+", " ");
                int after = m.Index + m.Length;
                // A bracketed label of 2 to 30 characters right after the number, like "(direct
                // line)", is appended to the phone.
                Match id = Regex.Match(flat.Substring(after), @"^\s*\(([^)]{2,30})\)");
                if (id.Success)
                {
                    c.Phone = c.Phone + " (" + id.Groups[1].Value.Trim() + ")";
                }
                else if (Regex.IsMatch(flat.Substring(0, m.Index), @"school office\s*(on|:)?\s*$", RegexOptions.IgnoreCase))
                {
                    // This is used only when no bracketed label follows and the text just before
                    // the number ends in "school office on" or "school office:".
                    c.Phone += " (school office)";
                }
            }

            // This matches a title and then one to three capitalised words, so "Mrs. Jane Ann
            // Smith" is taken whole.
            m = Regex.Match(flat, @"\b(Dr|Mr|Mrs|Ms|Miss|Mx)\.?\s+[A-Z][a-zA-Z'\-]+(\s+[A-Z][a-zA-Z'\-]+){0,2}");
            if (m.Success) { c.Name = m.Value.Trim(); }

            string low = flat.ToLowerInvariant();
            // School roles are tried first, then local authority, then family; the first match in
            // list order wins, so a longer title is listed before a shorter one it holds.
            foreach (string role in SchoolRoles)
            {
                // School roles are tested against the original text, so the stored role keeps the
                // list's own casing.
                if (Regex.IsMatch(flat, @"\b" + Regex.Escape(role) + @"\b", RegexOptions.IgnoreCase))
                {
                    c.Role = role;
                    c.Group = "School";
                    break;
                }
            }
            if (c.Role.Length == 0)
            {
                foreach (string role in LocalAuthorityRoles)
                {
                    // This is a plain substring test with no word boundaries, so "council" also
                    // matches inside "councillor".
                    if (low.Contains(role)) { c.Role = Cap(role); c.Group = "Local authority"; break; }
                }
            }
            if (c.Role.Length == 0)
            {
                foreach (string role in FamilyRoles)
                {
                    // Family roles must match whole words, so "dad" is not found inside a longer
                    // word.
                    if (Regex.IsMatch(low, @"\b" + Regex.Escape(role) + @"\b")) { c.Role = Cap(role); c.Group = "Family"; break; }
                }
            }

            // One to five capitalised words, each followed by whitespace, must come before a
            // school-type ending.
            m = Regex.Match(flat, @"(?:[A-Z][\w'&\-]*\s){1,5}(?:Primary School|Infant School|Junior School|High School|Secondary School|C of E Primary School|Academy|College|School)\b");
            if (m.Success) { c.Organisation = m.Value.Trim(); }
            else
            {
                m = Regex.Match(flat, @"(?:[A-Z][\w'&\-]*\s){1,3}(?:County Council|City Council|Borough Council)");
                // A school or family role found earlier keeps its group.
                if (m.Success) { c.Organisation = m.Value.Trim(); if (c.Role.Length == 0) { c.Group = "Local authority"; } }
            }

            // Runs such as "Mondays to Wednesdays" are taken whole.
            m = Regex.Match(flat, @"\b(Monday|Tuesday|Wednesday|Thursday|Friday)s?\b(\s*(to|and|-|–|,)\s*(Monday|Tuesday|Wednesday|Thursday|Friday)s?\b)*", RegexOptions.IgnoreCase);
            if (m.Success) { c.When = m.Value.Trim(); }

            return c;
        }

        static string Cap(string s)
        {
            // An empty string is returned unchanged, so the index 0 is read only when it exists.
            return s.Length == 0 ? s : Char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }
}
