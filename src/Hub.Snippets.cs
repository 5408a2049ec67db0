using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace TextSnap
{
    // Quick paste: a snippet filled for the case of the window the person was working in, pasted
    // there; and a new snippet made from what was copied.
    public partial class App
    {
        public void Paste(Snippet s)
        {
            if (s == null || !License.Allows("paste")) return;
            // Our own windows (the picker, the tray's menu) are passed over for the one beneath.
            IntPtr target = Win.SourceWindow();
            string clip = string.Empty;
            try { if (Clipboard.ContainsText()) clip = Clipboard.GetText(); } catch { }
            int after;
            string filled = Fields.Fill(s.Text, Cases.FromTitle(Native.WindowTitle(target)), clip, out after);
            // The program's own copy, so the clipboard history doesn't keep the paste; the pause
            // lasts until the other app has read it.
            if (!SetClipboard(Fields.Plain(filled), Fields.Html(filled), null, null)) return;
            if (clips != null) clips.PausedUntil = DateTime.Now.AddSeconds(2);
            s.Uses++;
            s.LastUsed = DateTime.Now;
            Snippets.Save();
            // Shift or Ctrl still held from the picker's key would turn Ctrl+V into another shortcut.
            for (int i = 0; i < 40 && Win.KeysHeld(); i++) Thread.Sleep(25);
            Win.ForceFront(target);
            Thread.Sleep(60);
            Win.Press(0x56, true);
            if (after == 0) return;
            // The caret goes back to where {cursor} stood, once the other app has pasted: it may
            // read the clipboard later (here it asks this program's message loop for it).
            System.Windows.Forms.Timer caret = new System.Windows.Forms.Timer { Interval = 300 };
            caret.Tick += delegate { caret.Dispose(); for (int i = 0; i < after; i++) Win.Press(0x25, false); };
            caret.Start();
        }

        // N in the picker: the copied text becomes a snippet, named by its first words.
        public Snippet SnippetFromClipboard()
        {
            string text = string.Empty, html = string.Empty;
            try { text = Fields.NoMarks(Clipboard.GetText()); } catch { }
            if (text.Trim().Length == 0) { Toast.Pop("Nothing copied to make a snippet from", "Copy the text first, then press N", "warn"); return null; }
            string raw = Win.ClipboardHtmlUtf8();
            if (raw != null && raw.Length < 300000) html = Fields.CleanHtml(ClipWatcher.Fragment(raw));
            Snippet s = Snippets.Add(Snippets.NameFrom(text), text, html, "Other");
            Toast.Pop("Snippet added", s.Name + (s.Key.Length > 0 ? ", key " + s.Key : string.Empty), "ok");
            return s;
        }

        // The tray's snippets, by group with their keys; made again each time it opens.
        void FillSnippets(ToolStripMenuItem m)
        {
            m.DropDownItems.Clear();
            foreach (string g in Snippets.Groups.Concat(Snippets.All.Select(x => x.Group)).Distinct())
            {
                List<Snippet> list = Snippets.All.FindAll(x => x.Group == g);
                if (list.Count == 0) continue;
                m.DropDownItems.Add(new ToolStripMenuItem(g) { Enabled = false });
                foreach (Snippet s in list)
                {
                    m.DropDownItems.Add(new ToolStripMenuItem(s.Name, null, delegate { Paste(s); }) { ShortcutKeyDisplayString = s.Key });
                }
                m.DropDownItems.Add(new ToolStripSeparator());
            }
            m.DropDownItems.Add(new ToolStripMenuItem("New snippet from the clipboard", null, delegate { SnippetFromClipboard(); }));
            if (WebUi.Available) m.DropDownItems.Add(new ToolStripMenuItem("All snippets", null, delegate { WebUi.Open("snippets"); }));
        }
    }
}
