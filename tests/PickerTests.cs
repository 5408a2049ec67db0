/*
 * Drives the snippet picker through posted messages and checks what it does outside the app. A
 * separate editor process receives a pasted snippet, the clipboard and tray menu show a snippet
 * made from copied text, and a lapsed trial blocks a paste. The app, its settings and the
 * clipboard are shared by every test. So the registered case root and the trial start setting are
 * put back afterwards, and the trial's toast is closed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TextSnap.Tests
{
    // The snippet picker's messages: a snippet pasted into the window the person was working in,
    // a snippet made from the clipboard, and the trial's gate before a paste.
    public class PickerTests
    {
        // A plain editor in a process of its own, titled like a report open in Word; it writes
        // where its caret stands and what it holds to a file whenever either changes.
        static Process Editor(string title, string shows)
        {
            // The editor is compiled from this source. Its first argument becomes the window title
            // and its second the file it writes: the caret index, a newline, then the text. The
            // test can then read both without touching the window.
            string exe = Ui.Program("editor.exe", @"using System; using System.IO; using System.Windows.Forms;
class Editor { [STAThread] static void Main(string[] a) {
    Form f = new Form { Text = a[0], StartPosition = FormStartPosition.Manual, Bounds = new System.Drawing.Rectangle(40, 40, 600, 300) };
    TextBox t = new TextBox { Multiline = true, Dock = DockStyle.Fill };
    EventHandler write = delegate { File.WriteAllText(a[1], t.SelectionStart + ""\n"" + t.Text); };
    t.TextChanged += write; t.KeyUp += delegate { write(null, null); };
    f.Controls.Add(t); Application.Run(f); } }");
            // Runs the compiled editor under mono with the title and the output path quoted as
            // separate arguments, so spaces in either survive.
            return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + title + "\" \"" + shows + "\"") { UseShellExecute = false });
        }

        [Fact]
        public void SnippetIsFilledForTheWindowsCaseAndPastedThereWithTheCaretAtItsCursor()
        {
            // A unique temp root whose one child folder is named like a case folder; registering
            // it lets the app find this case from the editor's title.
            string root = Path.Combine(Path.GetTempPath(), "Cases " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "Mina Castell 12.03.2016"));
            Ui.Do(() => Cases.AddRoot(root));
            string shows = Path.Combine(Path.GetTempPath(), "Editor shows " + Guid.NewGuid().ToString("N"));
            // The template wraps the first name in bold markers, uses age and clipboard fields,
            // and puts a cursor marker between two spaces; the assertions below check each of
            // these.
            Snippet s = Ui.Do(() => Snippets.Add("Age line", "**{first}** was {age} when seen; {cursor} {clipboard} scores follow.", string.Empty, "Report phrases"));
            Process editor = Editor("Mina Castell advice.docx - Word", shows);
            try
            {
                // The person clicks into the report, having copied the test's name.
                IntPtr report = IntPtr.Zero;
                // The editor's form spans 40 to 640 across and 40 to 340 down, so the point
                // 300,150 lands on it. The lambda keeps the handle it found in report, and the
                // wait allows 30 s for the process to start.
                Assert.True(Ui.WaitFor(() => Native.WindowTitle(report = Win.WindowAt(new Point(300, 150))) == "Mina Castell advice.docx - Word", 30000));
                Win.ForceFront(report);
                Ui.Do(() => Clipboard.SetText("WIAT-III"));
                WebWindowTests.Post("snippet.paste", "id", s.Id);
                // Expected plain text: the bold markers dropped, the age worked out from the birth
                // date in the folder name, and the cursor marker removed but its two spaces left.
                // The text copied above replaces the clipboard field.
                string want = "Mina was " + Work.Age(new DateTime(2016, 3, 12), DateTime.Today) + " when seen;  WIAT-III scores follow.";
                // The caret belongs where the cursor marker was, between the two spaces: IndexOf
                // finds the first space of the pair and adding one steps past it.
                int caret = want.IndexOf("  WIAT") + 1;
                // The editor's file must show that caret index and the full text together; on
                // failure the message prints what the file holds instead.
                Assert.True(Ui.WaitFor(() => File.Exists(shows) && File.ReadAllText(shows) == caret + "\n" + want, 15000), File.Exists(shows) ? File.ReadAllText(shows) : "the editor shows nothing");
                Assert.Equal(want, Ui.Do(() => Clipboard.GetText()));
                // The HTML clipboard format carries the first name in bold, while the plain text
                // holds it without markers.
                Assert.Contains("<b>Mina</b> was", Ui.Do(() => Convert.ToString(Clipboard.GetData(DataFormats.Html))));
                Assert.Equal(1, s.Uses);
                Assert.Equal(DateTime.Today, s.LastUsed.Date);
            }
            finally
            {
                // Killing the editor and dropping the temp root keep later title-to-case lookups
                // from matching this test's case.
                editor.Kill();
                Ui.Do(() => { Cases.Roots.RemoveAll(r => r.Path == root); Cases.SaveRoots(); });
            }
        }

        [Fact]
        public void NMakesASnippetFromTheClipboardNamedByItsWords()
        {
            // A long sentence, so the snippet's name has to be cut short.
            Ui.Do(() => Clipboard.SetText("Thank you for letting me visit Mina at school on Tuesday; her teacher found it helpful."));
            WebWindowTests.Post("snippet.new");
            Snippet s = Snippets.All.Last();
            // The name is the opening words followed by an ellipsis, and a snippet made from the
            // clipboard goes into the Other group.
            Assert.Equal("Thank you for letting me visit Mina at…", s.Name);
            Assert.Equal("Other", s.Group);
            Assert.Same(s, Snippets.ByKey(s.Key));
            Assert.DoesNotContain(s.Key, new[] { "N", "P" });
            // The tray offers it under its group, with its key.
            ToolStripMenuItem tray = ((NotifyIcon)Ui.Field(Ui.App, "tray")).ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Snippets");
            // The menu is shown and the submenu opened on the UI thread so that its items exist.
            // Each item is read as its text and shortcut joined by a bar, and then the menu is
            // closed.
            string[] offered = Ui.Do(() =>
            {
                ((ContextMenuStrip)tray.Owner).Show(new Point(600, 300));
                tray.ShowDropDown();
                string[] o = tray.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text + "|" + (i as ToolStripMenuItem)?.ShortcutKeyDisplayString).ToArray();
                ((ContextMenuStrip)tray.Owner).Close();
                return o;
            });
            // The last four entries are the group heading with no key, the new snippet with its
            // key, a separator with empty text, and the entry that makes a snippet from the
            // clipboard.
            Assert.Equal(new[] { "Other|", s.Name + "|" + s.Key, "|", "New snippet from the clipboard|" }, offered.Skip(offered.Length - 4).ToArray());
            // Whitespace alone on the clipboard makes no snippet, so the count stays the same.
            Ui.Do(() => Clipboard.SetText("   "));
            int before = Snippets.All.Count;
            WebWindowTests.Post("snippet.new");
            Assert.Equal(before, Snippets.All.Count);
        }

        [Fact]
        public void AnEndedTrialStopsThePasteAndSaysWhy()
        {
            // Its use count starts at zero, so it shows whether the paste went through.
            Snippet s = Ui.Do(() => Snippets.Add("Closing", "Best wishes", string.Empty, "Signatures"));
            // The current trial start is kept so it can be put back, since the licence status is
            // read from this setting.
            string started = Settings.Str("TrialStarted", string.Empty);
            try
            {
                // A start fifteen days back makes the status ended; the round-trip format o keeps
                // the exact time.
                Settings.Set("TrialStarted", DateTime.Now.AddDays(-15).ToString("o"));
                Assert.Equal("ended", License.Status);
                WebWindowTests.Post("snippet.paste", "id", s.Id);
                // The paste is refused, so the use count stays at zero, and a toast explains why.
                Assert.Equal(0, s.Uses);
                Assert.True(Ui.WaitFor(() => Application.OpenForms.OfType<Toast>().Any(t => t.Title == "Your Valtatra Snap trial has ended")));
            }
            finally { Settings.Set("TrialStarted", started); }
            // With the saved start back in place the status reads trial again, and the toast is
            // closed so later tests looking for toasts don't find it.
            Assert.Equal("trial", License.Status);
            CaptureTests.CloseAll<Toast>();
        }
    }
}
