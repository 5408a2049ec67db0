/*
 * Prepares a screen capture for text recognition. Prepare judges from the border brightness
 * whether the page is dark, enlarges the picture onto a padded background and turns it grey,
 * inverting a dark page so the text comes out dark on light. Stretch then widens the grey range
 * when it is neither too narrow nor already wide. The scale and pad used are handed back to the
 * caller through out parameters.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace TextSnap
{
    public static class Imaging
    {
        /// <summary>An enlarged grey copy of the capture, dark text on a light page, for the OCR to read.
        /// A dark page is inverted, judged by the brightness of the picture's border.</summary>
        public static Bitmap Prepare(Bitmap src, int maxDim, out double scale, out int pad)
        {
            int w = src.Width, h = src.Height;
            double edge = EdgeLuminance(src);
            bool dark = edge < 0.5;
            pad = 32;
            // Small captures are enlarged more: by 4 under 90 px tall, by 3 under 400, otherwise
            // by 2.
            scale = h < 90 ? 4.0 : h < 400 ? 3.0 : 2.0;
            if (maxDim > 0)      // cap the result's larger side
            {
                // Keeps the larger side plus both pads within maxDim. For example, maxDim 2000
                // with a 1000×300 capture gives cap (2000−64)/1000 = 1.936, so scale 3 drops to
                // 1.936 and the width becomes 1936 + 64 = 2000.
                double cap = (maxDim - 2.0 * pad) / Math.Max(w, h);
                if (scale > cap) scale = cap;
            }
            if (scale < 0.1) scale = 0.1;
            int W = Math.Max(1, (int)Math.Round(w * scale)), H = Math.Max(1, (int)Math.Round(h * scale));
            // The background matches the page after inversion: edge 0.2 is dark, giving 0.8, which
            // is grey 204.
            double bgLum = dark ? 1.0 - edge : edge;
            int bg = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, bgLum)) * 255);
            Bitmap dst = new Bitmap(W + 2 * pad, H + 2 * pad, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(dst))
            {
                g.Clear(Color.FromArgb(255, bg, bg, bg));
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                // The matrix weights red, green and blue into luma. For a dark page, f = −1 with
                // an offset of 1 gives 1 − luma, which inverts the picture.
                float f = dark ? -1f : 1f, off = dark ? 1f : 0f;
                ColorMatrix cm = new ColorMatrix(new float[][]
                {
                    new float[] { 0.299f * f, 0.299f * f, 0.299f * f, 0, 0 },
                    new float[] { 0.587f * f, 0.587f * f, 0.587f * f, 0, 0 },
                    new float[] { 0.114f * f, 0.114f * f, 0.114f * f, 0, 0 },
                    new float[] { 0, 0, 0, 1, 0 },
                    new float[] { off, off, off, 0, 1 }
                });
                using (ImageAttributes ia = new ImageAttributes())
                {
                    ia.SetColorMatrix(cm);
                    // Mirror at the edges rather than sampling past them
                    ia.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(src, new Rectangle(pad, pad, W, H), 0, 0, w, h,
                        GraphicsUnit.Pixel, ia);
                }
            }
            // Stretch the contrast
            Stretch(dst);
            return dst;
        }

        /// <summary>
        /// Finds the grey levels below and above which 1% of pixels lie, reading the first byte of
        /// each pixel since all three colour bytes match after the grey pass. It maps that range
        /// linearly onto 0..255 only when the spread is between 40 and 215. For example, lo 30 and
        /// hi 200 map 115 to 127.
        /// </summary>
        private static void Stretch(Bitmap b)
        {
            BitmapData d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                byte[] px = new byte[d.Stride * b.Height];
                Marshal.Copy(d.Scan0, px, 0, px.Length);
                int[] hist = new int[256];
                for (int i = 0; i < px.Length; i += 4) hist[px[i]]++;
                int total = px.Length / 4;
                int lo = 0, hi = 255, acc = 0;
                for (int i = 0; i < 256; i++) { acc += hist[i]; if (acc > total * 0.01) { lo = i; break; } }
                acc = 0;
                for (int i = 255; i >= 0; i--) { acc += hist[i]; if (acc > total * 0.01) { hi = i; break; } }
                if (hi - lo < 40) return;       // little to stretch
                if (hi - lo > 215) return;      // already contrasty
                byte[] map = new byte[256];
                for (int i = 0; i < 256; i++)
                    map[i] = (byte)Math.Max(0, Math.Min(255, (i - lo) * 255 / (hi - lo)));
                for (int i = 0; i < px.Length; i += 4)
                {
                    byte v = map[px[i]];
                    // Only the three colour bytes are rewritten; alpha is left as it was.
                    px[i] = v; px[i + 1] = v; px[i + 2] = v;
                }
                Marshal.Copy(px, 0, d.Scan0, px.Length);
            }
            finally { b.UnlockBits(d); }
        }

        /// <summary>Mean brightness of the picture's one-pixel border, 0 (black) to 1 (white).</summary>
        private static double EdgeLuminance(Bitmap src)
        {
            int w = src.Width, h = src.Height;
            BitmapData d = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int stride = d.Stride;
                byte[] px = new byte[stride * h];
                Marshal.Copy(d.Scan0, px, 0, px.Length);
                double sum = 0; long count = 0;
                for (int x = 0; x < w; x++)
                {
                    // Corner pixels are counted by both loops, so they weigh a little more in the
                    // mean.
                    sum += Lum(px, x * 4);
                    sum += Lum(px, (h - 1) * stride + x * 4);
                    count += 2;
                }
                for (int y = 0; y < h; y++)
                {
                    sum += Lum(px, y * stride);
                    sum += Lum(px, y * stride + (w - 1) * 4);
                    count += 2;
                }
                return count > 0 ? sum / count : 1.0;
            }
            finally { src.UnlockBits(d); }
        }

        /// <summary>
        /// In 32bpp ARGB memory the bytes run blue, green, red, so the weights are applied in that
        /// order.
        /// </summary>
        private static double Lum(byte[] b, int i) { return (0.114 * b[i] + 0.587 * b[i + 1] + 0.299 * b[i + 2]) / 255.0; }
    }
}
