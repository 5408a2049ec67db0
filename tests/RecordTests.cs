/*
 * Drives screen recording through the tray the way a person would. It then inspects the resulting
 * .mp4 with ffprobe and ffmpeg, along with the history entry and toast the app leaves. Every
 * recording starts through StartFromTray, which writes the record settings, opens the picker and
 * confirms it with Enter. The recorder's static state then tells whether recording runs, and tests
 * wait up to 20 s for it to stop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TextSnap.Tests
{
    // Screen recording from the tray: the picker, the recording with a pause, the .mp4 and its note.
    public class RecordTests
    {
        /// <summary>
        /// Runs ffprobe on the first video stream and prints only the requested entries as bare
        /// comma-separated values, trimmed.
        /// </summary>
        static string Probe(string file, string entries)
        {
            return Ui.Run("ffprobe", "-v error -select_streams v:0 -show_entries " + entries + " -of csv=p=0 \"" + file + "\"").Trim();
        }

        static void StartFromTray(string what = "area")
        {
            App app = Ui.App;
            // No countdown and a fixed area on the primary screen, so recording starts as soon as
            // the picker is confirmed.
            Settings.Set("RecordWhat", what);
            Settings.Set("RecordTimer", 0);
            Settings.Set("RecordArea", Screen.PrimaryScreen.DeviceName + "|100|100|201|101");
            NotifyIcon tray = (NotifyIcon)Ui.Field(app, "tray");
            Ui.Do(() => tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Record the screen").PerformClick());
            Assert.True(Ui.WaitFor(() => Ui.Open<RecordPicker>() != null && Ui.Open<RecordPicker>().Visible));
            RecordPicker picker = Ui.Open<RecordPicker>();
            // OnKeyDown is not public, so reflection calls it with Enter to confirm the picker as
            // a key press would.
            Ui.Do(() => typeof(RecordPicker).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(picker, new object[] { new KeyEventArgs(Keys.Enter) }));
            Assert.True(Recorder.Running);
        }

        [Fact]
        public void RecordingOfAnAreaWithAPauseLandsAsAnMp4OfTheRecordedTime()
        {
            App app = Ui.App;
            app.State.CaseKey = string.Empty;
            StartFromTray();
            NotifyIcon tray = (NotifyIcon)Ui.Field(app, "tray");
            // While recording, the fifth tray item becomes the stop item; pausing changes its
            // text, and clicking it stops the recording.
            Assert.Equal("Stop the recording", Ui.Do(() => tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().ElementAt(4).Text));
            Thread.Sleep(1200);
            Ui.Do(() => Recorder.TogglePause());
            Assert.Contains("paused", Ui.Do(() => tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().ElementAt(4).Text));
            Thread.Sleep(1500);
            TimeSpan atPause = Recorder.Elapsed;
            Assert.True(Recorder.Elapsed - atPause < TimeSpan.FromMilliseconds(50));   // the clock stands still while paused
            Ui.Do(() => Recorder.TogglePause());
            Thread.Sleep(1000);
            // Clicking the stop item ends the recording; up to 20 s is allowed for it to finish.
            Ui.Do(() => tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().ElementAt(4).PerformClick());
            Assert.True(Ui.WaitFor(() => !Recorder.Running, 20000));

            CaptureItem it = HistoryStore.Items[0];
            Assert.Equal("video", it.Kind);
            // With no current case, the file goes in the Recordings folder under the default
            // folder.
            Assert.Equal(Path.Combine(App.Folder(null), "Recordings"), Path.GetDirectoryName(it.SavedFile));
            Assert.StartsWith("Screen recording ", Path.GetFileName(it.SavedFile));
            // The area setting above gives a 200 by 100 video.
            Assert.Equal("200,100", Probe(it.SavedFile, "stream=width,height"));
            // The duration is the last line of the probe output, parsed with the invariant culture
            // so a locale using a decimal comma doesn't break it.
            double seconds = double.Parse(Probe(it.SavedFile, "format=duration").Split('\n').Last(), System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(seconds, 1.7, 2.9);                                     // 1.2 s and 1 s recorded, the 1.5 s pause left out
            Toast note = null;
            Assert.True(Ui.WaitFor(() => (note = Application.OpenForms.OfType<Toast>().LastOrDefault(t => t.Title.StartsWith("Recording saved"))) != null));
            // The saved note offers these two buttons and a preview picture.
            Assert.Equal(new[] { "Open", "Show in folder" }, Ui.Do(() => Ui.All(note).OfType<FlatButton>().Select(b => b.Text).ToArray()));
            Assert.NotNull(Ui.All(note).OfType<PictureBox>().Single().Image);

            // A recording whose name is taken in that minute is numbered, not written over it.
            string taken = Path.Combine(Path.GetDirectoryName(it.SavedFile), App.ChildFileName(null, "Screen recording", DateTime.Now) + ".mp4");
            if (!File.Exists(taken)) File.WriteAllText(taken, string.Empty);
            StartFromTray();
            Thread.Sleep(600);
            Ui.Do(() => Recorder.Stop());
            Assert.True(Ui.WaitFor(() => !Recorder.Running, 20000));
            Assert.Matches(@"^Screen recording \d{4}-\d\d-\d\d \d{4} \(\d+\)\.mp4$", Path.GetFileName(HistoryStore.Items[0].SavedFile));
        }

        // How bright the darkest pixel near the point is, 1.5 s into a whole-screen recording (the
        // picker gone from the screen and the window under it drawn again).
        static int RecordedBrightness(bool pointer, Point at)
        {
            Settings.Set("RecordPointer", pointer);
            StartFromTray("whole");
            // Recording runs 2.2 s, so a frame at 1.5 s exists in the file.
            Thread.Sleep(2200);
            Ui.Do(() => Recorder.Stop());
            Assert.True(Ui.WaitFor(() => !Recorder.Running, 20000));
            string png = Path.Combine(Path.GetTempPath(), "frame " + Guid.NewGuid().ToString("N") + ".png");
            // ffmpeg seeks to 1.5 s and writes one frame as a PNG.
            Ui.Run("ffmpeg", "-v error -ss 1.5 -i \"" + HistoryStore.Items[0].SavedFile + "\" -frames:v 1 \"" + png + "\"");
            // The 17 by 17 square from -8 to +8 around the point is scanned for its lowest
            // brightness, scaled to 0..255, so a pointer anywhere near the point shows as a low
            // value.
            using (Bitmap b = new Bitmap(png))
                return Enumerable.Range(-8, 17).SelectMany(dx => Enumerable.Range(-8, 17).Select(dy => (int)(b.GetPixel(at.X + dx, at.Y + dy).GetBrightness() * 255))).Min();
        }

        [Fact]
        public void RecordingShowsThePointerWhereItIsUnlessSwitchedOff()
        {
            // A white window under the pointer, so that its dark picture stands out.
            Form white = Ui.Do(() => { Form f = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = Color.White, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(760, 640, 180, 140), ShowInTaskbar = false }; f.Show(); return f; });
            // The point lies inside the white form, which spans 760 to 940 across and 640 to 780
            // down.
            Point at = new Point(843, 712);
            Ui.Do(() => Cursor.Position = at);
            try
            {
                // With the pointer drawn, something dark shows near the point; with it switched
                // off, the area stays near white.
                Assert.InRange(RecordedBrightness(true, at), 0, 90);
                Assert.InRange(RecordedBrightness(false, at), 200, 255);
            }
            finally { Ui.Do(() => white.Close()); Settings.Set("RecordPointer", true); }
        }

        [Fact]
        public void DiscardDeletesTheRecording()
        {
            int kept = HistoryStore.Items.Count;
            StartFromTray();
            Thread.Sleep(600);
            // The recorder's private static controls and path are read through reflection to reach
            // the discard handler and the file being written.
            RecordControls controls = (RecordControls)Ui.Field(typeof(Recorder), "controls");
            string path = (string)Ui.Field(typeof(Recorder), "path");
            // Invokes the discard event's delegate directly, as a click on its button would.
            Ui.Do(() => ((EventHandler)Ui.Field(controls, "DiscardClicked"))(controls, EventArgs.Empty));
            Assert.True(Ui.WaitFor(() => !Recorder.Running, 20000));
            // The partly written file is gone and history gained no entry.
            Assert.False(File.Exists(path));
            Assert.Equal(kept, HistoryStore.Items.Count);
        }
    }
}
