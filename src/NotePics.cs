using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;

namespace TextSnap {
    // The pictures on Notes pages. Each picture is one small file in the "notes-pictures" folder
    // of the data folder. A page's text points at a picture with a (notepic:name) link.
    public static class NotePics {
        public static string Dir {
            get { string d = Path.Combine(Native.DataDir, "notes-pictures"); Directory.CreateDirectory(d); return d; }
        }
        /// <summary>
        /// Only 32 lowercase hex letters plus .png or .jpg pass, so no separator or ".." can reach
        /// Path.Combine. Null is tested as "" and fails.
        /// </summary>
        static bool SafeName(string n) { return Regex.IsMatch(n ?? "", @"^[a-f0-9]{32}\.(png|jpg)$"); }
        public static string PathOf(string name) { return SafeName(name) ? Path.Combine(Dir, name) : null; }

        public static byte[] Read(string name) {
            string path = PathOf(name);
            // A bad name, a missing file or any read error all give null rather than an exception.
            try { return path != null && File.Exists(path) ? Vault.ReadBytes(path) : null; } catch { return null; }
        }

        // A picture sent over as text. The name is a random 32-letter one, so the link could never
        // be faked into reading any other file.
        public static string FromBase64(string data) {
            try {
                // Text after the first comma is decoded, which drops a "data:...;base64," prefix;
                // with no comma the whole string is decoded. Null data throws inside the try and
                // ends as a logged null.
                int comma = (data ?? "").IndexOf(',');
                return FromBytes(Convert.FromBase64String(comma >= 0 ? data.Substring(comma + 1) : data));
            } catch (Exception e) { Native.Log("Note picture: " + e.Message); return null; }
        }

        // A picture read from a file and kept the same way.
        public static string FromFile(string path) {
            try {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                return FromBytes(Vault.ReadBytes(path));
            } catch (Exception e) { Native.Log("Note picture: " + e.Message); return null; }
        }

        /// <summary>
        /// Callers catch and log whatever this throws, including an unreadable picture or a failed
        /// write.
        /// </summary>
        static string FromBytes(byte[] b) {
            using (MemoryStream inStream = new MemoryStream(b))
            using (Image img = Image.FromStream(inStream)) {
                // Only JPEG sources stay JPEG; every other format is saved as PNG.
                bool jpeg = ImageFormat.Jpeg.Equals(img.RawFormat);
                // Anything larger than this is made as much smaller as it needs, and no more, so it
                // is still sharp. Smaller pictures are kept at their own size.
                int max = 2400;
                int srcW = img.Width, srcH = img.Height;
                // A 4800x3000 picture gives scale 2400/4800 = 0.5 and becomes 2400x1500; a
                // 1000x800 one keeps scale 1.0 and its own size.
                double scale = Math.Min(1.0, (double)max / Math.Max(srcW, srcH));
                // The Math.Max(1, ...) stops a very thin picture rounding a side to 0, which
                // Bitmap would refuse.
                int w = Math.Max(1, (int)Math.Round(srcW * scale)), h = Math.Max(1, (int)Math.Round(srcH * scale));
                using (Bitmap bmp = new Bitmap(w, h)) {
                    using (Graphics g = Graphics.FromImage(bmp)) {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        if (jpeg) g.Clear(Color.White);      // JPEG has no transparency - do not show black
                        g.DrawImage(img, 0, 0, w, h);
                    }
                    string name = Guid.NewGuid().ToString("N") + (jpeg ? ".jpg" : ".png");
                    using (MemoryStream outStream = new MemoryStream()) {
                        if (jpeg) {
                            ImageCodecInfo codec = null;
                            foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders()) if (c.MimeType == "image/jpeg") codec = c;
                            EncoderParameters ep = new EncoderParameters(1);
                            ep.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
                            bmp.Save(outStream, codec, ep);
                        } else bmp.Save(outStream, ImageFormat.Png);
                        // The file is written before the name is handed back, so a returned name
                        // always has a file.
                        Vault.WriteBytes(Path.Combine(Dir, name), outStream.ToArray());
                    }
                    return name;
                }
            }
        }

        // The pictures a page's text uses.
        public static List<string> In(string body) {
            var names = new List<string>();
            // Each name is listed once, in first-seen order. The pattern takes the same shape
            // SafeName accepts, so every result can go to PathOf.
            foreach (Match m in Regex.Matches(body ?? "", @"\(notepic:([a-f0-9]{32}\.(?:png|jpg))\)"))
                if (!names.Contains(m.Groups[1].Value)) names.Add(m.Groups[1].Value);
            return names;
        }
    }
}
