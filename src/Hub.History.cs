using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace TextSnap
{
    // Clipboard history, a capture saved as a document, and the last capture read aloud.
    public partial class App
    {
        // A copy made in another app, kept as kind "text" with its HTML for the rich copy-back.
        public void RecordCopy(string text, string html, string source, string caseKey)
        {
            if (!ClipWatcher.On || !Settings.Bool("KeepHistory", true) || string.IsNullOrEmpty(text)) return;
            HistoryStore.Add(new CaptureItem { When = DateTime.Now, Kind = "text", CaseKey = caseKey ?? string.Empty, Source = source ?? string.Empty,
                Text = text, Extra = html ?? string.Empty });
        }

        // A copied picture, kept locked in the data folder's clips with its thumbnail, as a picture.
        public void RecordCopiedImage(Bitmap bitmap, string source, string caseKey)
        {
            if (!ClipWatcher.On || !Settings.Bool("KeepHistory", true) || bitmap == null) return;
            try
            {
                string dir = Path.Combine(Native.DataDir, "clips");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
                Vault.SaveImage(bitmap, path);
                string thumb = Thumbnail(bitmap);
                HistoryStore.Add(new CaptureItem { When = DateTime.Now, Kind = "picture", CaseKey = caseKey ?? string.Empty, Source = source ?? string.Empty,
                    Extra = path + (thumb.Length > 0 ? "|" + thumb : string.Empty) });
            }
            catch (Exception e) { Native.Log("Copied picture: " + e.Message); }
        }

        // The capture's text as a Word document in its case's folder, with its source.
        public void SaveCaptureDoc(CaptureItem it)
        {
            CaseInfo ci = Cases.Find(it.CaseKey);
            try
            {
                string dir = Folder(ci);
                Directory.CreateDirectory(dir);
                string path = FreeName(dir, ChildFileName(ci, it.KindLabel + (string.IsNullOrEmpty(it.Source) ? string.Empty : " from " + it.Source), it.When), ".docx");
                WriteDocx(path, it.KindLabel + (ci != null ? " for " + ci.Name : string.Empty), new List<CaptureItem> { it });
                SavedNote("Saved" + (ci != null ? " in " + ci.First + "'s folder" : " in Documents\\TextSnap"), path);
            }
            catch (Exception e)
            {
                Native.Log("Save capture: " + e.Message);
                Toast.Pop("Couldn't save it", e.Message, "warn");
            }
        }

        // The "speak" shortcut: the last capture read aloud; pressed while reading, it stops.
        void SpeakLast()
        {
            if (Speech.Speaking) { Speech.Stop(); return; }
            CaptureItem last = LastCapture ?? HistoryStore.Items.Find(i => !i.IsSavedFile && (i.Text ?? string.Empty).Trim().Length > 0);
            if (last == null) Toast.Pop("Nothing to read yet", "Capture some text first", "warn");
            else Speech.Say(last.Text);
        }
    }
}
