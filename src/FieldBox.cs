/*
 * Builds a labelled text field: a caption label docked above a tinted panel that holds a
 * borderless TextBox, with the control's Text routed to that TextBox.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TextSnap
{
    /// <summary>
    /// A field with no box around it: a pale field with the caption at the top.
    /// </summary>
    public class FieldBox : Panel
    {
        public TextBox Box;
        private Label label;

        public FieldBox(string caption, string value, float sc, Palette pal)
        {
            BackColor = pal.Panel;
            label = new Label();
            label.Text = caption;
            label.ForeColor = pal.Quiet;
            label.Font = Fonts.Ui(13f, sc);
            label.Dock = DockStyle.Top;
            label.Height = (int)(20 * sc);
            label.UseMnemonic = false;

            Panel field = new Panel();
            field.Dock = DockStyle.Top;
            field.Height = (int)(38 * sc);
            field.BackColor = pal.Field;
            field.Padding = new Padding((int)(10 * sc), (int)(9 * sc), (int)(10 * sc), 0);
            Box = new TextBox();
            Box.BorderStyle = BorderStyle.None;
            Box.BackColor = pal.Field;
            Box.ForeColor = pal.Text;
            Box.Font = Fonts.Ui(15f, sc);
            Box.Dock = DockStyle.Fill;
            Box.Text = value;
            field.Controls.Add(Box);
            field.Paint += (s, e) => { };
            Controls.Add(field);
            // Both parts dock to the top and the label is added last, so docking places it first
            // and the caption sits above the field.
            Controls.Add(label);
            // At a scale of 1 the parts use 20 + 38 = 58 px, leaving 4 px below the field.
            Height = (int)(62 * sc);
        }

        public override string Text
        {
            // Box is null until the constructor assigns it, so reads before then give an empty
            // string and writes are dropped.
            get { return Box == null ? "" : Box.Text; }
            set { if (Box != null) Box.Text = value; }
        }
    }
}
