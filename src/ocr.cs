/*
 * Turns tab-separated word records from a text recogniser into a page of lines and words, with
 * boxes mapped back to the original image's pixels. Parse groups words into lines by the line
 * number each record carries, keeping lines in the order they first appear. Each line works out
 * its box and text from its words, and the page joins lines with newlines before TextTidy tidies
 * the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace TextSnap
{
    public class OcrWord
    {
        public RectangleF Box;
        public string Text;
    }

    public class OcrLine
    {
        public List<OcrWord> Words = new List<OcrWord>();
        /// <summary>
        /// The smallest rectangle holding every word; it is empty when the line has no words.
        /// </summary>
        public RectangleF Box
        {
            get
            {
                if (Words.Count == 0) return RectangleF.Empty;
                RectangleF r = Words[0].Box;
                foreach (OcrWord w in Words) r = RectangleF.Union(r, w.Box);
                return r;
            }
        }
        public string Text
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (OcrWord w in Words) { if (sb.Length > 0) sb.Append(' '); sb.Append(w.Text); }
                return sb.ToString();
            }
        }
    }

    public class OcrPage
    {
        public List<OcrLine> Lines = new List<OcrLine>();
        public int Width, Height;

        public bool IsEmpty
        {
            get { foreach (OcrLine l in Lines) if (l.Words.Count > 0) return false; return true; }
        }

        public string RawText
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (OcrLine l in Lines) { if (sb.Length > 0) sb.Append('\n'); sb.Append(l.Text); }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads only rows of seven tab-separated fields that start with "W": W, line number, x, y,
        /// width, height and word. The split stops at seven fields, so a word may itself contain
        /// tabs. Numbers are parsed in the invariant culture, so a decimal point reads the same in
        /// any locale. Rows that do not fit are skipped without notice.
        /// </summary>
        public static OcrPage Parse(string raw, double scale, int pad, int width, int height)
        {
            OcrPage p = new OcrPage();
            p.Width = width;
            p.Height = height;
            if (string.IsNullOrEmpty(raw)) return p;
            Dictionary<int, OcrLine> byLine = new Dictionary<int, OcrLine>();
            foreach (string row in raw.Split('\n'))
            {
                string[] f = row.TrimEnd('\r').Split(new char[] { '\t' }, 7);
                if (f.Length < 7 || f[0] != "W") continue;
                int l;
                if (!int.TryParse(f[1], out l)) continue;
                double x, y, bw, bh;
                if (!double.TryParse(f[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)) continue;
                if (!double.TryParse(f[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y)) continue;
                if (!double.TryParse(f[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out bw)) continue;
                if (!double.TryParse(f[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out bh)) continue;
                OcrLine line;
                // A new line number makes a new line at the end of the list. Later words with the
                // same number join that line even if other lines' words came in between.
                if (!byLine.TryGetValue(l, out line)) { line = new OcrLine(); byLine[l] = line; p.Lines.Add(line); }
                OcrWord w = new OcrWord();
                w.Text = f[6];
                // Reported in the scaled image's pixels, including the padding:
                w.Box = new RectangleF((float)((x - pad) / scale), (float)((y - pad) / scale), (float)(bw / scale), (float)(bh / scale));
                line.Words.Add(w);
            }
            return p;
        }

        public string Text(bool keepBreaks)
        {
            return TextTidy.Tidy(RawText, keepBreaks);
        }
    }
}
