using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace TextSnap
{
    // Pictures: where they are saved, how history keeps them, and the clipboard.
    public partial class App
    {
        // The "picture" shortcut and its tray item: a capture in picture mode.
        // While pages are being taken it saves the page area instead.
        void TakePicture() { if (!PagePicture()) OpenOverlays(false, false, Captured, null, "picture"); }

        // A picture capture opens in the markup window, or, with that switched off, in the note
        // after a picture.
        void Picture(Bitmap shot, CaseInfo ci, string source)
        {
            if (Settings.Bool("MarkupPictures", true)) { MarkupWindow w = new MarkupWindow(shot, ci, source); w.Show(); w.Activate(); }
            else PicturePreview.Pop(shot, ci, source);
        }

        // Saves the picture as a PNG in the case's folder (Documents\TextSnap with no case), keeps
        // it in history with a thumbnail, and says so; the path, or null when it couldn't be saved.
        public string SavePicture(Bitmap bitmap, CaseInfo child, string source)
        {
            try
            {
                string dir = Folder(child);
                Directory.CreateDirectory(dir);
                string path = FreeName(dir, ChildFileName(child, "Picture", DateTime.Now), ".png");
                bitmap.Save(path, ImageFormat.Png);
                KeepPicture(path, bitmap, child, source);
                SavedNote("Picture saved" + (child != null ? " in " + child.First + "'s folder" : " in Documents\\TextSnap"), path);
                return path;
            }
            catch (Exception e)
            {
                Native.Log("Save picture: " + e.Message);
                Toast.Pop("Couldn't save the picture", e.Message, "warn");
                return null;
            }
        }

        // A picture copied from the markup window: kept in history, locked in the data folder.
        public void RecordCopiedPicture(Bitmap bitmap, CaseInfo child, string source) { KeepLocked(bitmap, child, source); }

        // A picture closed without being copied or saved is kept the same way, so it isn't lost.
        public void RecordClosedPicture(Bitmap bitmap, CaseInfo child, string source) { KeepLocked(bitmap, child, source); }

        void KeepLocked(Bitmap bitmap, CaseInfo child, string source)
        {
            try
            {
                string dir = Path.Combine(Native.DataDir, "pictures");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
                Vault.SaveImage(bitmap, path);
                KeepPicture(path, bitmap, child, source);
            }
            catch (Exception e) { Native.Log("Keep picture: " + e.Message); }
        }

        // Into history as kind "picture": the file first in Extra, then its locked thumbnail.
        void KeepPicture(string path, Bitmap bitmap, CaseInfo child, string source)
        {
            string thumb = Thumbnail(bitmap);
            Keep(new CaptureItem { When = DateTime.Now, Kind = "picture", CaseKey = child != null ? child.Key : string.Empty, Source = source ?? string.Empty,
                Extra = path + (thumb.Length > 0 ? "|" + thumb : string.Empty) });
        }

        // A small copy, 320 wide at most, locked in the data folder's pictures.
        static string Thumbnail(Image picture)
        {
            try
            {
                string dir = Path.Combine(Native.DataDir, "pictures");
                Directory.CreateDirectory(dir);
                float k = Math.Min(1f, 320f / picture.Width);
                using (Bitmap small = new Bitmap(picture, Math.Max(1, (int)(picture.Width * k)), Math.Max(1, (int)(picture.Height * k))))
                {
                    string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".thumb.png");
                    Vault.SaveImage(small, path);
                    return path;
                }
            }
            catch (Exception e) { Native.Log("Thumbnail: " + e.Message); return string.Empty; }
        }

        // "name.png", or "name (2).png" and upward when it is taken, so nothing is overwritten.
        public static string FreeName(string dir, string name, string ext)
        {
            string path = Path.Combine(dir, name + ext);
            for (int n = 2; File.Exists(path); n++) path = Path.Combine(dir, name + " (" + n + ")" + ext);
            return path;
        }
    }

    // The note after a picture, with what can be done with it, and the same note for a finished
    // recording.
    public static class PicturePreview
    {
        // The note owns the picture: copied, saved, marked up, or, left alone, kept in history as a
        // closed picture is.
        public static void Pop(Bitmap shot, CaseInfo ci, string source)
        {
            bool used = false;
            Toast t = Toast.Pop(shot, "Your picture" + (ci != null ? " for " + ci.Name : string.Empty), source, "ok",
                new ToastAction("Copy", true, delegate
                {
                    used = true;
                    if (App.Instance.CopyImage(shot)) { App.Instance.RecordCopiedPicture(shot, ci, source); Toast.Pop("Picture copied, and kept in your history", "Paste it into Word, an email or a chat", "ok"); }
                    else Toast.Pop("Couldn't reach the clipboard", "Another app is using it. Try again.", "warn");
                }),
                new ToastAction(ci != null ? "Save to " + ci.First + "'s folder" : "Save", false, delegate { used = App.Instance.SavePicture(shot, ci, source) != null; }),
                new ToastAction("Mark up", false, delegate { used = true; new MarkupWindow(new Bitmap(shot), ci, source).Show(); }));
            // The note closes before its action runs, so what was done is looked at afterwards.
            t.FormClosed += delegate
            {
                App.Instance.UiControl.BeginInvoke((Action)delegate
                {
                    if (!used) App.Instance.RecordClosedPicture(shot, ci, source);
                    shot.Dispose();
                });
            };
        }

        public static void PopVideo(Bitmap lastFrame, string file, CaseInfo info, string source, TimeSpan length)
        {
            Toast.Pop(lastFrame, "Recording saved" + (info != null ? " in " + info.First + "'s Background folder" : string.Empty),
                Path.GetFileName(file) + ", " + (int)length.TotalMinutes + ":" + length.Seconds.ToString("00"), "ok",
                new ToastAction("Open", true, delegate { Native.Open(file); }),
                new ToastAction("Show in folder", false, delegate { Native.ShowInFolder(file); }));
        }
    }
}
