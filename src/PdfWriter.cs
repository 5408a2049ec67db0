using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

namespace TextSnap
{
    // Writes a PDF: pages that are pictures, with the words read from each laid invisibly over it
    // at their places, so the PDF can be searched and its text copied.
    public class PdfWriter
    {
        readonly List<byte[]> objects = new List<byte[]>();     // object n is objects[n - 1]
        readonly List<int> pages = new List<int>();
        readonly int font;
        // Screen pixels at 96 to the inch become points at 72.
        const float Pt = 0.75f;

        readonly int bold, italic;

        public PdfWriter()
        {
            Add(string.Empty);                                   // 1: the catalogue, written at the end
            Add(string.Empty);                                   // 2: the page tree, likewise
            font = Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            bold = Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
            italic = Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Oblique /Encoding /WinAnsiEncoding >>");
        }

        // Text on A4 pages: blocks of "h" (a heading), "p" (a paragraph) or "i" (a source line in
        // italics), wrapped to the margins and carried over to new pages as they fill.
        public void AddText(List<KeyValuePair<string, string>> blocks)
        {
            const float W = 595, H = 842, Margin = 56;
            StringBuilder c = null;
            float y = 0;
            Action flush = delegate
            {
                if (c == null) return;
                int content = Stream(string.Empty, Bytes(c.Append("ET\n").ToString()));
                pages.Add(Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(W) + " " + N(H) + "] /Resources << /Font << /F1 " + font + " 0 R /F2 " + bold +
                    " 0 R /F3 " + italic + " 0 R >> >> /Contents " + content + " 0 R >>"));
                c = null;
            };
            foreach (KeyValuePair<string, string> b in blocks)
            {
                float size = b.Key == "h" ? 18 : b.Key == "i" ? 9.5f : 11;
                string f = b.Key == "h" ? "/F2" : b.Key == "i" ? "/F3" : "/F1";
                foreach (string para in (b.Value ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
                {
                    // Words are added to the line while it fits between the margins.
                    List<string> lines = new List<string>();
                    string line = string.Empty;
                    foreach (string word in para.Split(' '))
                    {
                        string next = line.Length == 0 ? word : line + " " + word;
                        if (line.Length > 0 && Width(next) * size > W - 2 * Margin) { lines.Add(line); line = word; }
                        else line = next;
                    }
                    lines.Add(line);
                    foreach (string l in lines)
                    {
                        if (c == null || y < Margin + size) { flush(); c = new StringBuilder("BT\n"); y = H - Margin; }
                        y -= size * 1.35f;
                        c.Append(f).Append(' ').Append(N(size)).Append(" Tf 1 0 0 1 ").Append(N(Margin)).Append(' ').Append(N(y)).Append(" Tm (").Append(Escape(l)).Append(") Tj\n");
                    }
                }
                y -= b.Key == "i" ? 12 : 4;
            }
            flush();
        }

        int Add(string s) { return Add(Bytes(s)); }
        int Add(byte[] b) { objects.Add(b); return objects.Count; }

        int Stream(string head, byte[] data)
        {
            return Add(Join(Bytes("<< " + head + " /Length " + data.Length + " >>\nstream\n"), data, Bytes("\nendstream")));
        }

        static string N(float v) { return Math.Round(v, 2).ToString(CultureInfo.InvariantCulture); }

        // One page the size of the picture, with its words (when there are any) in invisible text.
        public void AddPicture(Bitmap image, OcrPage words)
        {
            byte[] jpeg;
            using (MemoryStream ms = new MemoryStream())
            using (Bitmap rgb = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(rgb)) { g.Clear(Color.White); g.DrawImage(image, 0, 0, image.Width, image.Height); }
                ImageCodecInfo codec = Array.Find(ImageCodecInfo.GetImageEncoders(), e => e.FormatID == ImageFormat.Jpeg.Guid);
                using (EncoderParameters p = new EncoderParameters(1))
                {
                    p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 88L);
                    rgb.Save(ms, codec, p);
                }
                jpeg = ms.ToArray();
            }
            int img = Stream("/Type /XObject /Subtype /Image /Width " + image.Width + " /Height " + image.Height +
                " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode", jpeg);
            float w = image.Width * Pt, h = image.Height * Pt;
            StringBuilder c = new StringBuilder();
            c.Append("q ").Append(N(w)).Append(" 0 0 ").Append(N(h)).Append(" 0 0 cm /Im Do Q\n");
            if (words != null && !words.IsEmpty)
            {
                // Render mode 3 draws nothing; each word is stretched (Tz) to its box's width. The
                // words of a line share its size and baseline, so a reader sees the gaps between
                // them as spaces.
                c.Append("BT 3 Tr\n");
                foreach (OcrLine line in words.Lines)
                {
                    RectangleF box = line.Box;
                    float size = Math.Max(1f, box.Height * Pt);
                    foreach (OcrWord word in line.Words)
                    {
                        if (string.IsNullOrEmpty(word.Text) || word.Box.Width <= 0) continue;
                        float natural = Width(word.Text) * size;
                        float stretch = natural > 0 ? 100f * word.Box.Width * Pt / natural : 100f;
                        c.Append("/F1 ").Append(N(size)).Append(" Tf ").Append(N(stretch)).Append(" Tz 1 0 0 1 ")
                         .Append(N(word.Box.X * Pt)).Append(' ').Append(N(h - box.Bottom * Pt + size * 0.2f)).Append(" Tm (")
                         .Append(Escape(word.Text)).Append(") Tj\n");
                    }
                }
                c.Append("ET\n");
            }
            int content = Stream(string.Empty, Bytes(c.ToString()));
            pages.Add(Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(w) + " " + N(h) + "] /Resources << /Font << /F1 " + font +
                " 0 R >> /XObject << /Im " + img + " 0 R >> >> /Contents " + content + " 0 R >>"));
        }

        // Helvetica's widths, in thousandths of the size, of the characters from space to "~" (its
        // font metrics); any other counts as a digit. A word stretched to its box by a width that is
        // too wide runs into the next word, and a reader then sees no space between them.
        static readonly int[] Widths = Array.ConvertAll(("278 278 355 556 556 889 667 191 333 333 389 584 278 333 278 278 556 556 556 556 556 556 556 556 556 556 " +
            "278 278 584 584 584 556 1015 667 667 722 722 667 611 778 722 278 500 667 556 833 722 778 667 778 722 667 611 722 667 944 667 667 611 " +
            "278 278 278 469 556 333 556 556 500 556 556 278 556 556 222 222 500 222 833 556 556 556 556 333 500 278 556 500 722 500 500 500 334 260 334 584").Split(' '), int.Parse);
        static float Width(string s)
        {
            float w = 0;
            foreach (char ch in s) w += (ch >= ' ' && ch <= '~' ? Widths[ch - ' '] : 556) / 1000f;
            return w;
        }

        // PDF strings in WinAnsi: brackets and backslashes escaped, curly quotes and dashes at
        // their WinAnsi places, anything else outside Latin-1 as "?".
        static string Escape(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in s)
            {
                char c = ch;
                switch (ch)
                {
                    case '\u2018': c = '\x91'; break; case '\u2019': c = '\x92'; break;
                    case '\u201C': c = '\x93'; break; case '\u201D': c = '\x94'; break;
                    case '\u2022': c = '\x95'; break; case '\u2013': c = '\x96'; break;
                    case '\u2014': c = '\x97'; break; case '\u2026': c = '\x85'; break;
                    case '\u20AC': c = '\x80'; break;
                }
                if (c == '(' || c == ')' || c == '\\') sb.Append('\\');
                sb.Append(c > '\xFF' ? '?' : c < ' ' ? ' ' : c);
            }
            return sb.ToString();
        }

        static byte[] Bytes(string s)
        {
            byte[] b = new byte[s.Length];
            for (int i = 0; i < s.Length; i++) b[i] = (byte)s[i];
            return b;
        }

        static byte[] Join(params byte[][] parts)
        {
            using (MemoryStream ms = new MemoryStream()) { foreach (byte[] p in parts) ms.Write(p, 0, p.Length); return ms.ToArray(); }
        }

        public void Save(string path)
        {
            List<string> kids = pages.ConvertAll(p => p + " 0 R");
            objects[0] = Bytes("<< /Type /Catalog /Pages 2 0 R >>");
            objects[1] = Bytes("<< /Type /Pages /Kids [" + string.Join(" ", kids.ToArray()) + "] /Count " + pages.Count + " >>");
            using (MemoryStream ms = new MemoryStream())
            {
                List<long> at = new List<long>();
                Action<byte[]> put = b => ms.Write(b, 0, b.Length);
                put(Join(Bytes("%PDF-1.4\n%"), new byte[] { 0xE2, 0xE3, 0xCF, 0xD3 }, Bytes("\n")));
                for (int i = 0; i < objects.Count; i++)
                {
                    at.Add(ms.Position);
                    put(Bytes((i + 1) + " 0 obj\n")); put(objects[i]); put(Bytes("\nendobj\n"));
                }
                long xref = ms.Position;
                StringBuilder x = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long a in at) x.Append(a.ToString("D10")).Append(" 00000 n \n");
                x.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                put(Bytes(x.ToString()));
                File.WriteAllBytes(path, ms.ToArray());
            }
        }
    }
}
