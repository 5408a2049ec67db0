using System;
using System.Windows.Forms;

namespace TextSnap
{
    // Screen recording: the picker, then Recorder; the finished .mp4 kept in history.
    public partial class App
    {
        RecordPicker picker;

        // The "record" shortcut, its tray item and the capture bar's Record: the picker on the
        // screen under the pointer, or, while recording, the stop.
        void Record()
        {
            if (Recorder.Running) { Recorder.Stop(); return; }
            if (picker != null && !picker.IsDisposed) { picker.Activate(); return; }
            IntPtr src = Win.SourceWindow();
            sourceWindow = src;
            sourceTitle = Native.WindowTitle(src);
            string source = SourceName();
            CaseInfo named = Cases.FromTitle(sourceTitle);
            string caseKey = named != null ? named.Key : State.CaseKey ?? string.Empty;
            picker = new RecordPicker(Screen.FromPoint(Cursor.Position));
            picker.RecordChosen += delegate(System.Drawing.Rectangle rect)
            {
                string error = Recorder.Start(rect, source, caseKey);
                if (error != null) Toast.Pop("The recording couldn't start", error, "warn");
            };
            picker.Show();
        }

        // A finished recording, kept as kind "video" with its file first in Extra, under its case.
        public void RecordVideo(string file, string source, string caseKey, TimeSpan length)
        {
            Keep(new CaptureItem { When = DateTime.Now, Kind = "video", CaseKey = caseKey ?? string.Empty, Source = source ?? string.Empty,
                Text = "Screen recording, " + (int)length.TotalMinutes + ":" + length.Seconds.ToString("00"), Extra = file + "|" + (long)length.TotalSeconds + " s" });
        }
    }
}
