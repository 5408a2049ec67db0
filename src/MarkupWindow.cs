/*
 * Shows a captured bitmap in a window and lets the user draw arrows, boxes, highlights, text,
 * numbered steps, freehand lines and pixelated areas over it. All shape coordinates are in image
 * pixels: mouse handlers turn canvas points into image points through the `view` scale and
 * `origin` offset that LayoutView computes. A drag builds a shape in `drawing` and moves it into
 * `shapes` on release, while text is typed in a floating TextBox and committed before any tool
 * change, undo or compose. The static Render paints each shape, both on screen and in Compose, so
 * the copied or saved picture matches the canvas. If the window closes without a copy or save, the
 * composed picture is still recorded, and the window disposes the bitmap it was given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace TextSnap
{
    public class MarkupWindow : ThemedForm
    {
        /// <summary>
        /// Owned by this window: every shape is measured in its pixels, blur samples from it, and
        /// OnFormClosed disposes it.
        /// </summary>
        private Bitmap image;
        /// <summary>
        /// Finished shapes in drawing order; later ones paint over earlier ones and Undo removes
        /// the last.
        /// </summary>
        private List<Shape> shapes = new List<Shape>();
        /// <summary>
        /// Shape under an active drag, or null; it is painted on screen but Compose leaves it out.
        /// </summary>
        private Shape drawing;
        /// <summary>
        /// Tool id, matching the toolButtons keys; "textT" opens the text editor and "number"
        /// places a step on a single click.
        /// </summary>
        private string tool = "arrow";
        private Color colour;
        /// <summary>
        /// Swatch order for the toolbar; the first entry is the starting colour.
        /// </summary>
        private static readonly Color[] Colours = new Color[]
        {
            Color.FromArgb(232, 59, 47),
            Color.FromArgb(242, 160, 30),
            Color.FromArgb(38, 120, 230),
            Color.FromArgb(30, 160, 90),
            Color.White,
            Color.FromArgb(20, 22, 28)
        };

        private Panel canvas;
        /// <summary>
        /// Scale from image pixels to canvas pixels, together with origin, the canvas point of the
        /// image's top-left corner.
        /// </summary>
        private float view = 1f;
        private PointF origin;
        private Dictionary<string, FlatButton> toolButtons = new Dictionary<string, FlatButton>();
        private List<Button> swatches = new List<Button>();
        /// <summary>
        /// Floating text box while text is being typed, otherwise null; its Tag holds the
        /// image-space anchor point.
        /// </summary>
        private TextBox editor;
        private CaseInfo child;
        private string source;
        /// <summary>
        /// Set after the first successful copy, so the history record is written once; with saved,
        /// it also stops the record on close.
        /// </summary>
        private bool recorded;
        private bool saved;
        private Panel toolbar;

        public MarkupWindow(Bitmap img, CaseInfo child, string source)
        {
            image = img;
            this.child = child;
            this.source = source;
            colour = Colours[0];
            Text = "Valtatra Snap picture";
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            int w = Math.Min(area.Width - S(80), Math.Max(S(980), img.Width + S(80)));
            int h = Math.Min(area.Height - S(80), Math.Max(S(640), img.Height + S(200)));
            CentreOnCursorScreen(w, h);
            MinimumSize = new Size(S(960), S(560));
            // Re-centres at the minimum width when the clamped size came out narrower; the height
            // is left as computed.
            if (Width < MinimumSize.Width) CentreOnCursorScreen(MinimumSize.Width, Height);

            toolbar = new Panel();
            toolbar.Dock = DockStyle.Top;
            toolbar.Height = S(64);
            toolbar.BackColor = Pal.Panel;
            toolbar.Padding = new Padding(S(14), S(12), S(14), S(12));

            FlowLayoutPanel flow = new FlowLayoutPanel();
            flow.Dock = DockStyle.Fill;
            flow.WrapContents = false;
            flow.BackColor = Pal.Panel;

            string[] ids = new string[] { "arrow", "box", "highlight", "textT", "number", "pen", "blur" };
            string[] names = new string[] { "Arrow", "Box", "Highlight", "Text", "Step", "Pen", "Blur" };
            for (int i = 0; i < ids.Length; i++)
            {
                string id = ids[i];
                FlatButton b = Btn(names[i], "secondary", id);
                b.Font = Fonts.Semibold(13, Sc);
                b.Width = TextRenderer.MeasureText(names[i], b.Font).Width + S(42);
                b.Height = S(38);
                b.Margin = new Padding(0, 0, S(4), 0);
                // The loop copies ids[i] into id so each delegate captures its own value rather
                // than the shared loop counter. Any open text is committed before the tool changes
                // so it keeps its anchor and colour.
                b.Click += delegate { CommitText(); tool = id; MarkTools(); };
                toolButtons[id] = b;
                flow.Controls.Add(b);
            }
            Panel gap = new Panel();
            gap.Width = S(10);
            gap.Height = S(38);
            gap.BackColor = Pal.Panel;
            flow.Controls.Add(gap);

            foreach (Color c in Colours)
            {
                Button sw = new Button();
                sw.FlatStyle = FlatStyle.Flat;
                sw.FlatAppearance.BorderSize = 0;
                sw.Width = S(28);
                sw.Height = S(38);
                sw.Margin = new Padding(0);
                sw.BackColor = Pal.Panel;
                sw.Cursor = Cursors.Hand;
                sw.AccessibleName = "Colour";
                // Colours are compared by ToArgb because Color equality also compares names, so a
                // named colour such as White would not match an equal ARGB value.
                sw.Paint += delegate(object s, PaintEventArgs e)
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    float d = S(20);
                    float x = (sw.Width - d) / 2f, y = (sw.Height - d) / 2f;
                    if (colour.ToArgb() == c.ToArgb())
                    {
                        using (Pen p = new Pen(Pal.Blue, Math.Max(2, S(2))))
                        {
                            e.Graphics.DrawEllipse(p, x - S(3), y - S(3), d + S(6), d + S(6));
                        }
                    }
                    using (SolidBrush b = new SolidBrush(c)) e.Graphics.FillEllipse(b, x, y, d, d);
                    using (Pen p = new Pen(Color.FromArgb(70, 128, 128, 128), 1)) e.Graphics.DrawEllipse(p, x, y, d, d);
                };
                // Only the colour for new shapes changes; existing shapes and an open text box
                // keep theirs. Every swatch is redrawn so the selection ring moves.
                sw.Click += delegate { colour = c; foreach (Button other in swatches) other.Invalidate(); };
                swatches.Add(sw);
                flow.Controls.Add(sw);
            }

            FlatButton undo = Btn("Undo", "ghost", "undo");
            undo.Width = S(84);
            undo.Height = S(38);
            undo.Click += delegate { Undo(); };
            flow.Controls.Add(undo);

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = S(64);
            bottom.BackColor = Pal.Panel;
            bottom.Padding = new Padding(S(14), S(12), S(14), S(12));
            Label hint = Lbl("Keys: A arrow, B box, H highlight, T text, N step, P pen, U blur. Ctrl Z undoes, Ctrl C copies, Ctrl S saves.", 13, Pal.Quiet, false);
            hint.Dock = DockStyle.Fill;
            hint.TextAlign = ContentAlignment.MiddleLeft;

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Right;
            actions.AutoSize = true;
            actions.WrapContents = false;
            actions.BackColor = Pal.Panel;
            actions.FlowDirection = FlowDirection.RightToLeft;
            FlatButton save = Btn("Save as", "secondary", null);
            save.Width = S(100);
            save.Height = S(40);
            save.Margin = new Padding(S(6), 0, 0, 0);
            save.Click += delegate { SaveAs(); };
            FlatButton folder = Btn(child == null ? "Save in Pictures" : ("Save to " + child.First + "'s folder"), "secondary", null);
            folder.Width = S(child == null ? 150 : 190);
            folder.Height = S(40);
            folder.Margin = new Padding(S(6), 0, 0, 0);
            folder.Click += delegate { SaveToFolder(); };
            FlatButton copy = Btn("Copy", "primary", null);
            copy.Width = S(96);
            copy.Height = S(40);
            copy.Margin = new Padding(S(6), 0, 0, 0);
            copy.Click += delegate { Copy(); };
            // With right-to-left flow the first control added, Copy, sits at the right edge.
            actions.Controls.Add(copy);
            actions.Controls.Add(folder);
            actions.Controls.Add(save);

            toolbar.Controls.Add(flow);
            bottom.Controls.Add(hint);
            bottom.Controls.Add(actions);

            canvas = new DoubleBufferedPanel();
            canvas.Dock = DockStyle.Fill;
            canvas.BackColor = Pal.Page;
            canvas.Cursor = Cursors.Cross;
            canvas.Paint += PaintCanvas;
            canvas.MouseDown += CanvasDown;
            canvas.MouseMove += CanvasMove;
            canvas.MouseUp += CanvasUp;
            canvas.Resize += delegate { LayoutView(); canvas.Invalidate(); };

            // The fill control is added first because WinForms docks the most recently added
            // controls first, so the toolbar and bottom bar take their edges and the canvas gets
            // the rest.
            Controls.Add(canvas);
            Controls.Add(toolbar);
            Controls.Add(bottom);
            // Both calls need the canvas, so they run after it is created; LayoutView also reruns
            // on every canvas resize.
            MarkTools();
            LayoutView();
        }

        private void MarkTools()
        {
            foreach (KeyValuePair<string, FlatButton> kv in toolButtons)
            {
                kv.Value.Kind = kv.Key == tool ? "primary" : "secondary";
                kv.Value.Invalidate();
            }
            // The I-beam cursor shows that a click opens the text box.
            canvas.Cursor = tool == "textT" ? Cursors.IBeam : Cursors.Cross;
        }

        private void LayoutView()
        {
            // Fits the image inside the canvas minus the pad on each side, never enlarging past
            // 2x, and centres it. With a 952x552 space, a 1904x552 image gets min(0.5, 1.0) = 0.5,
            // while a 200x100 image gets min(4.76, 5.52), capped to 2. The floor of 10 keeps the
            // scale positive when the canvas is tiny.
            float pad = S(24);
            float vw = Math.Max(10, canvas.Width - pad * 2), vh = Math.Max(10, canvas.Height - pad * 2);
            view = Math.Min(2f, Math.Min(vw / image.Width, vh / image.Height));
            origin = new PointF((canvas.Width - image.Width * view) / 2f, (canvas.Height - image.Height * view) / 2f);
        }

        /// <summary>
        /// Inverse of the paint transform, which translates by origin and then scales by view.
        /// </summary>
        private PointF ToImage(Point p)
        {
            return new PointF((p.X - origin.X) / view, (p.Y - origin.Y) / view);
        }

        private float Stroke
        {
            // Stroke width in image pixels: the smaller image side divided by 180, at least 3,
            // times a multiplier from Sc that is never below 1. A 1800x1080 image gives 1080 / 180
            // = 6.
            get { return Math.Max(3f, Math.Min(image.Width, image.Height) / 180f) * Math.Max(1f, Sc * 0.8f); }
        }

        private void CanvasDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // A click anywhere finishes any text being typed before the new action starts.
            CommitText();
            PointF p = ToImage(e.Location);
            if (tool == "textT") { StartText(e.Location, p); return; }
            if (tool == "number")
            {
                Shape s = new Shape();
                s.Tool = "number";
                s.Colour = colour;
                s.A = p;
                s.B = p;
                s.Size = Stroke;
                int n = 0;
                // The next step is one more than the highest existing step, so after undoing step
                // 3 the next click makes 3 again.
                foreach (Shape other in shapes) if (other.Tool == "number") n = Math.Max(n, other.Number);
                s.Number = n + 1;
                shapes.Add(s);
                canvas.Invalidate();
                return;
            }
            drawing = new Shape();
            drawing.Tool = tool;
            drawing.Colour = colour;
            drawing.A = p;
            drawing.B = p;
            drawing.Size = Stroke;
            // Only pen shapes collect a point list; the others use just A and B.
            if (tool == "pen") { drawing.Points = new List<PointF>(); drawing.Points.Add(p); }
        }

        private void CanvasMove(object sender, MouseEventArgs e)
        {
            if (drawing == null) return;
            drawing.B = ToImage(e.Location);
            // Each mouse sample is appended, so the pen line follows the pointer path.
            if (drawing.Points != null) drawing.Points.Add(drawing.B);
            canvas.Invalidate();
        }

        private void CanvasUp(object sender, MouseEventArgs e)
        {
            if (drawing == null) return;
            Shape s = drawing;
            drawing = null;
            RectangleF r = s.Rect;
            // Drops accidental clicks: a pen shape that never moved, or any other shape whose
            // rectangle is at most 3 image pixels both ways.
            bool tiny = s.Tool == "pen" ? s.Points.Count <= 1 : (r.Width <= 3 && r.Height <= 3);
            if (!tiny) shapes.Add(s);
            canvas.Invalidate();
        }

        private void StartText(Point screenPt, PointF imagePt)
        {
            editor = new TextBox();
            // The font is sized in image pixels, as in Render, then multiplied by view so the text
            // in the box appears at its final on-screen size.
            editor.Font = new Font(Fonts.Sans, Math.Max(14f, Stroke * 5.5f) * view, FontStyle.Bold, GraphicsUnit.Pixel);
            editor.ForeColor = colour;
            // Light colours get a dark background and others get white, so the typed text stays
            // readable.
            editor.BackColor = colour.GetBrightness() > 0.6f ? Color.FromArgb(40, 44, 52) : Color.White;
            editor.BorderStyle = BorderStyle.FixedSingle;
            editor.Location = screenPt;
            editor.Width = S(280);
            editor.Tag = imagePt;
            editor.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Return commits and Escape discards; suppressing the key press stops the TextBox
                // from acting on it.
                if (e.KeyCode == Keys.Return) { CommitText(); e.SuppressKeyPress = true; }
                if (e.KeyCode == Keys.Escape) { RemoveEditor(); e.SuppressKeyPress = true; }
            };
            canvas.Controls.Add(editor);
            editor.Focus();
        }

        private void CommitText()
        {
            if (editor == null) return;
            // Empty or whitespace-only text adds no shape, but the editor is still removed.
            if (editor.Text.Trim().Length > 0)
            {
                Shape s = new Shape();
                s.Tool = "text";
                // Uses the editor's colour, which is the colour when typing began, not a swatch
                // picked later.
                s.Colour = editor.ForeColor;
                s.A = (PointF)editor.Tag;
                s.B = s.A;
                s.Text = editor.Text;
                s.Size = Stroke;
                shapes.Add(s);
            }
            RemoveEditor();
            canvas.Invalidate();
        }

        private void RemoveEditor()
        {
            if (editor == null) return;
            TextBox t = editor;
            // The field is cleared first, so any further CommitText or RemoveEditor call returns
            // early.
            editor = null;
            Font f = t.Font;   // StartText made it, and the TextBox doesn't free it
            canvas.Controls.Remove(t);
            t.Dispose();
            f.Dispose();
        }

        private void Undo()
        {
            // Pending text is committed first, so Undo while typing removes that text as the
            // newest shape.
            CommitText();
            if (shapes.Count > 0)
            {
                shapes.RemoveAt(shapes.Count - 1);
                canvas.Invalidate();
            }
        }

        private void PaintCanvas(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Pal.Page);
            // Smooth scaling is used when shrinking, and nearest-neighbour when enlarging so the
            // pixels stay crisp.
            g.InterpolationMode = view < 1f ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            GraphicsState state = g.Save();
            g.TranslateTransform(origin.X, origin.Y);
            g.ScaleTransform(view, view);
            // The pen width is divided by view so the frame stays 6 canvas pixels wide at any
            // zoom.
            using (Pen p = new Pen(Color.FromArgb(60, 0, 0, 0), 6f / view)) g.DrawRectangle(p, -2, -2, image.Width + 3, image.Height + 3);
            g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
            // Half-pixel offset aligns the bitmap's pixels; shapes go back to the default offset.
            g.PixelOffsetMode = PixelOffsetMode.Default;
            foreach (Shape s in shapes) Render(g, s, image);
            if (drawing != null) Render(g, drawing, image);
            g.Restore(state);
        }

        /// <summary>
        /// Draws one shape in image-pixel coordinates on whatever Graphics it is given, for both
        /// the canvas and Compose. Blur reads from baseImage, so it pixelates the original picture
        /// and not shapes drawn beneath it.
        /// </summary>
        public static void Render(Graphics g, Shape s, Bitmap baseImage)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = s.Rect;
            switch (s.Tool)
            {
                case "box":
                    using (Pen p = new Pen(s.Colour, s.Size))
                    {
                        p.LineJoin = LineJoin.Round;
                        using (GraphicsPath path = Draw.RoundRect(r, s.Size * 1.2f)) g.DrawPath(p, path);
                    }
                    break;
                case "highlight":
                    // Translucent fill at alpha 90; a white pick is drawn as yellow.
                    SolidBrush hb = new SolidBrush(Color.FromArgb(90, s.Colour.ToArgb() == Color.White.ToArgb() ? Color.Yellow : s.Colour));
                    try { g.FillRectangle(hb, r); } finally { if (hb != null) hb.Dispose(); }
                    break;
                case "arrow":
                {
                    // Head length is the smaller of 45% of the arrow and five strokes. For A(0,0),
                    // B(100,0) and size 4: head = min(45, 20) = 20, back = (80,0), wings (80,12)
                    // and (80,-12), and the shaft ends at (82,0), half a stroke into the head so
                    // no gap shows. Arrows under 1 pixel are skipped to avoid dividing by zero.
                    float dx = s.B.X - s.A.X, dy = s.B.Y - s.A.Y;
                    float len = (float)Math.Sqrt(dx * dx + dy * dy);
                    if (len < 1f) break;
                    float head = Math.Min(len * 0.45f, s.Size * 5f);
                    float ux = dx / len, uy = dy / len;
                    PointF back = new PointF(s.B.X - ux * head, s.B.Y - uy * head);
                    PointF left = new PointF(back.X - uy * head * 0.6f, back.Y + ux * head * 0.6f);
                    PointF right = new PointF(back.X + uy * head * 0.6f, back.Y - ux * head * 0.6f);
                    using (Pen p = new Pen(s.Colour, s.Size))
                    {
                        p.StartCap = LineCap.Round;
                        g.DrawLine(p, s.A, new PointF(back.X + ux * s.Size * 0.5f, back.Y + uy * s.Size * 0.5f));
                    }
                    using (SolidBrush b = new SolidBrush(s.Colour))
                    {
                        g.FillPolygon(b, new PointF[] { s.B, left, right });
                    }
                    break;
                }
                case "pen":
                    // DrawLines needs at least two points; a lone point draws nothing.
                    if (s.Points != null && s.Points.Count > 1)
                    {
                        using (Pen p = new Pen(s.Colour, s.Size))
                        {
                            p.StartCap = LineCap.Round;
                            p.EndCap = LineCap.Round;
                            p.LineJoin = LineJoin.Round;
                            g.DrawLines(p, s.Points.ToArray());
                        }
                    }
                    break;
                case "number":
                {
                    // The circle is 7 strokes across, centred on A, with the number at half that
                    // height: a size of 6 gives a 42-pixel circle and 21-pixel text. Bright fills
                    // get a dark numeral and others get white.
                    float d = s.Size * 7f;
                    RectangleF cr = new RectangleF(s.A.X - d / 2f, s.A.Y - d / 2f, d, d);
                    using (SolidBrush b = new SolidBrush(s.Colour)) g.FillEllipse(b, cr);
                    using (Pen p = new Pen(Color.White, Math.Max(1.5f, s.Size * 0.4f))) g.DrawEllipse(p, cr);
                    using (Font f = new Font(Fonts.Sans, d * 0.5f, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (StringFormat sf = new StringFormat())
                    using (SolidBrush tb = new SolidBrush(s.Colour.GetBrightness() > 0.7f ? Color.FromArgb(20, 22, 28) : Color.White))
                    {
                        sf.Alignment = StringAlignment.Center;
                        sf.LineAlignment = StringAlignment.Center;
                        g.DrawString(s.Number.ToString(), f, tb, cr, sf);
                    }
                    break;
                }
                case "text":
                    using (Font f = new Font(Fonts.Sans, Math.Max(14f, s.Size * 5.5f), FontStyle.Bold, GraphicsUnit.Pixel))
                    using (GraphicsPath path = new GraphicsPath())
                    {
                        // The text is turned into a path so it can be outlined in a contrasting
                        // colour and then filled, keeping it readable on any background. A is the
                        // top-left of the layout.
                        path.AddString(s.Text, f.FontFamily, (int)f.Style, f.Size, s.A, StringFormat.GenericTypographic);
                        Color shadow = s.Colour.GetBrightness() > 0.6f ? Color.FromArgb(200, 20, 22, 28) : Color.FromArgb(220, 255, 255, 255);
                        using (Pen p = new Pen(shadow, Math.Max(3f, s.Size * 1.1f)))
                        {
                            p.LineJoin = LineJoin.Round;
                            g.DrawPath(p, path);
                        }
                        using (SolidBrush b = new SolidBrush(s.Colour)) g.FillPath(b, path);
                    }
                    break;
                case "blur":
                {
                    // Clipped to the image bounds, so a drag partly outside still pixelates only
                    // real pixels; areas under 2 pixels are skipped.
                    Rectangle area = Rectangle.Intersect(Rectangle.Round(r), new Rectangle(0, 0, baseImage.Width, baseImage.Height));
                    if (area.Width < 2 || area.Height < 2) break;
                    // Pixelation works by shrinking and then enlarging. For a 120x60 area with
                    // size 4: block = max(6, 12) = 12, so the area shrinks to 10x5 and is
                    // stretched back in 12-pixel blocks.
                    int block = Math.Max(6, (int)(s.Size * 3f));
                    int w = Math.Max(1, area.Width / block), h = Math.Max(1, area.Height / block);
                    using (Bitmap small = new Bitmap(w, h))
                    {
                        using (Graphics sg = Graphics.FromImage(small))
                        {
                            sg.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            sg.DrawImage(baseImage, new Rectangle(0, 0, w, h), area, GraphicsUnit.Pixel);
                        }
                        InterpolationMode prev = g.InterpolationMode;
                        PixelOffsetMode prevOffset = g.PixelOffsetMode;
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.DrawImage(small, area, new Rectangle(0, 0, w, h), GraphicsUnit.Pixel);
                        // The caller's modes are restored because the same Graphics draws the
                        // shapes that follow.
                        g.InterpolationMode = prev;
                        g.PixelOffsetMode = prevOffset;
                    }
                    break;
                }
            }
        }

        public Bitmap Compose()
        {
            // Pending text is committed first so it is part of the output; a shape still being
            // dragged is left out.
            CommitText();
            // A new bitmap the caller owns and must dispose; every caller here uses a using block.
            Bitmap result = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
                foreach (Shape s in shapes) Render(g, s, image);
            }
            return result;
        }

        private void Copy()
        {
            using (Bitmap bitmap = Compose())
            {
                try
                {
                    // A false result is thrown so the one catch logs it and shows the warning.
                    if (!App.Instance.CopyImage(bitmap)) throw new Exception("clipboard busy");
                    // The history record is written only on the first successful copy; later
                    // copies only reach the clipboard.
                    if (!recorded)
                    {
                        App.Instance.RecordCopiedPicture(bitmap, child, source);
                        recorded = true;
                    }
                    Toast.Pop("Picture copied, and kept in your history", "Paste it into Word, an email or a chat", "ok");
                }
                catch (Exception ex)
                {
                    Native.Log("Copy picture: " + ex.Message);
                    Toast.Pop("Couldn't reach the clipboard", "Another app is using it. Try again.", "warn");
                }
            }
        }

        private void SaveToFolder()
        {
            using (Bitmap bitmap = Compose())
            {
                string path = App.Instance.SavePicture(bitmap, child, source);
                // The window closes only when a path comes back; otherwise it stays open with the
                // drawing kept.
                if (path != null)
                {
                    saved = true;
                    Close();
                }
            }
        }

        private void SaveAs()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "PNG picture|*.png|JPEG picture|*.jpg";
                // The default name is the source, or "Picture", plus a timestamp, passed through
                // App.SafeName.
                dialog.FileName = App.SafeName(string.IsNullOrEmpty(source) ? "Picture" : source) + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm");
                if (child != null) dialog.InitialDirectory = child.Folder;
                // Compose runs only after OK, so cancelling changes nothing.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                using (Bitmap bitmap = Compose())
                {
                    try
                    {
                        // FilterIndex counts from 1, so 2 is the JPEG entry and anything else
                        // saves PNG.
                        bitmap.Save(dialog.FileName, dialog.FilterIndex == 2 ? ImageFormat.Jpeg : ImageFormat.Png);
                        Toast.Pop("Picture saved", Path.GetFileName(dialog.FileName), "ok");
                        saved = true;
                        Close();
                    }
                    catch (Exception ex)
                    {
                        Native.Log("Save picture: " + ex.Message);
                        Toast.Pop("Couldn't save the picture", ex.Message, "warn");
                    }
                }
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // While the text box is open, keys pass through untouched so typed letters are not
            // read as tool shortcuts.
            if (editor != null) { base.OnKeyDown(e); return; }
            if (e.Control && e.KeyCode == Keys.Z) { Undo(); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.C) { Copy(); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.S) { SaveToFolder(); e.Handled = true; return; }
            if (e.KeyCode == Keys.Escape) { Close(); return; }
            // keys and tools are parallel arrays: the index of the key name picks the tool. Letter
            // keys render as single capitals such as "A".
            string[] keys = new string[] { "A", "B", "H", "T", "N", "P", "U" };
            string[] tools = new string[] { "arrow", "box", "highlight", "textT", "number", "pen", "blur" };
            int n = Array.IndexOf(keys, e.KeyCode.ToString());
            if (n >= 0 && !e.Control) { tool = tools[n]; MarkTools(); e.Handled = true; return; }
            base.OnKeyDown(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // A picture that was neither copied nor saved is still recorded when the window
            // closes. Errors are only logged, so closing always completes.
            if (!recorded && !saved && image != null)
            {
                try
                {
                    using (Bitmap bitmap = Compose())
                    {
                        App.Instance.RecordClosedPicture(bitmap, child, source);
                    }
                }
                catch (Exception ex)
                {
                    Native.Log("Closed picture: " + ex.Message);
                }
            }
            base.OnFormClosed(e);
            // The bitmap is disposed last because Compose needs it above; clearing the field makes
            // the guards above skip it on any later call.
            if (image != null) { image.Dispose(); image = null; }
        }

        /// <summary>
        /// DoubleBuffered is protected on Control, so a subclass sets it; this stops flicker from
        /// the repaint on every mouse move, and ResizeRedraw repaints the whole panel on resize.
        /// </summary>
        private class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
            }
        }
    }
}
