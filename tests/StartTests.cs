/*
 * Checks the program as it runs: the shared App's tray, menu, hotkeys, bridge file and log; a
 * separate process that starts and is quit from its tray; the tray's window items; toasts raised
 * from the UI thread and from a worker thread; and a layered form drawn by its Render override.
 * Most tests work inside the one App that Ui starts on its own UI thread. The quit test instead
 * compiles a small launcher with mcs and runs it under mono with its own HOME, so quitting that
 * copy leaves the shared App running.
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
    public class StartTests
    {
        [Fact]
        public void StartBringsUpTheTrayTheShortcutsAndTheServices()
        {
            App app = Ui.App;
            Assert.Same(app, App.Instance);
            // The tray icon is a private field read by reflection.
            NotifyIcon tray = (NotifyIcon)Ui.Field(app, "tray");
            Assert.True(tray.Visible);
            Assert.NotNull(tray.Icon);
            // Menu items are checked as captions. Every hotkey label must appear, and the fixed
            // entries come after as many items as there are hotkeys.
            string[] items = tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToArray();
            foreach (Hotkey k in app.Keys) Assert.Contains(k.Label, items);
            Assert.Equal(new[] { "Collect for one child", "Snippets", "History", "Settings", "Quit" }, items.Skip(app.Keys.Count).ToArray());
            // The stand-in accepts every registration, so no shortcut is listed as taken.
            Assert.Empty(HotkeyHost.Failed);
            // Starting writes a bridge JSON file under local app data. The quit test expects that
            // file to be gone after Quit.
            Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valtatra", "snap-bridge.json")));
            Assert.Contains("Valtatra Snap 2.8.12 starting", File.ReadAllText(Path.Combine(Native.DataDir, "log.txt")));
        }

        [Fact]
        public void QuitFromTheTrayEndsTheProgram()
        {
            // The program as it starts, in a process of its own with a fresh home; once it runs, its
            // tray's Quit is clicked.
            string home = Path.Combine(Path.GetTempPath(), "Home " + Guid.NewGuid().ToString("N"));
            // The launcher is built beside the program's assembly so it can reference the
            // program's exe.
            string dir = Path.GetDirectoryName(typeof(App).Assembly.Location), exe = Path.Combine(dir, "quitter.exe");
            // A background thread polls every 100 ms until the App exists and its UiControl has a
            // handle. On the UI thread it then prints the tray's visibility and whether the bridge
            // file exists, and clicks Quit. The main thread runs the program's entry point, so the
            // process ends only when Quit makes that call return.
            File.WriteAllText(exe + ".cs", @"using System; using System.IO; using System.Linq; using System.Reflection; using System.Threading; using System.Windows.Forms; using TextSnap;
class Quitter { [STAThread] static void Main() {
    new Thread(delegate () {
        while (App.Instance == null || App.Instance.UiControl == null || !App.Instance.UiControl.IsHandleCreated) Thread.Sleep(100);
        App.Instance.UiControl.BeginInvoke((Action)delegate {
            NotifyIcon tray = (NotifyIcon)typeof(App).GetField(""tray"", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App.Instance);
            Console.WriteLine(tray.Visible + "" "" + File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ""Valtatra"", ""snap-bridge.json"")));
            tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == ""Quit"").PerformClick(); });
    }) { IsBackground = true }.Start();
    typeof(App).Assembly.EntryPoint.Invoke(null, null); } }");
            Ui.Run("mcs", "-r:System.Windows.Forms -r:\"" + Path.Combine(dir, "TextSnap.exe") + "\" -out:\"" + exe + "\" \"" + exe + ".cs\"");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            // The fresh HOME gives the process its own data folders. On Mono, local app data lies
            // under .local/share in HOME, which is where the checks below look.
            start.EnvironmentVariables["HOME"] = home;
            using (Process p = Process.Start(start))
            {
                // True True means the tray was visible and the bridge file existed before Quit.
                Assert.Equal("True True", p.StandardOutput.ReadLine());
                bool ended = p.WaitForExit(30000);
                // A process still running after 30 seconds is killed so it does not outlive the
                // test, then reported as a failure.
                if (!ended) p.Kill();
                Assert.True(ended, "the program is still running");
                Assert.Equal(0, p.ExitCode);
            }
            // Quitting must remove the bridge file, and the log under the fresh home must hold the
            // closing line and no Unhandled entry.
            Assert.False(File.Exists(Path.Combine(home, ".local", "share", "Valtatra", "snap-bridge.json")));
            string log = File.ReadAllText(Path.Combine(home, ".local", "share", "TextSnap", "log.txt"));
            Assert.Contains("Valtatra Snap closing", log);
            Assert.DoesNotContain("Unhandled", log);
        }

        [Fact]
        public void TrayItemsOpenHistoryAndSettings()
        {
            NotifyIcon tray = (NotifyIcon)Ui.Field(Ui.App, "tray");
            // Clicking a menu item opens its window, and WaitFor gives the window time to become
            // visible.
            Ui.Do(() => tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "History").PerformClick());
            Assert.True(Ui.WaitFor(() => Ui.Open<HistoryWindow>() != null && Ui.Open<HistoryWindow>().Visible));
            Ui.Do(() => tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Settings").PerformClick());
            Assert.True(Ui.WaitFor(() => Ui.Open<SettingsWindow>() != null && Ui.Open<SettingsWindow>().Visible));
            Ui.Do(() => { Ui.Open<HistoryWindow>().Close(); Ui.Open<SettingsWindow>().Close(); });
        }

        [Fact]
        public void ToastShowsItsNoteRunsItsActionAndLeavesByItself()
        {
            bool ran = false;
            // The toast's Open action sets ran. Clicking it runs the callback and disposes the
            // toast, as the next asserts show.
            Toast t = Ui.Do(() => Toast.Pop("Saved", "In the case folder", "ok", new ToastAction("Open", true, () => ran = true)));
            Assert.True(Ui.WaitFor(() => t.Visible));
            Assert.Contains(Ui.All(t).OfType<Label>(), l => l.Text == "In the case folder");
            Ui.Do(() => Ui.All(t).OfType<FlatButton>().First(b => b.Text == "Open").PerformClick());
            Assert.True(ran);
            Assert.True(t.IsDisposed);

            // A toast with no body and no action disposes itself within 9 seconds.
            Toast quiet = Ui.Do(() => Toast.Pop("Copied", null, "ok"));
            Assert.True(Ui.WaitFor(() => quiet.IsDisposed, 9000));
        }

        [Fact]
        public void ToastFromAWorkerThreadShowsOnTheUiThread()
        {
            Assert.NotNull(Ui.App);
            // Called off the UI thread, Pop returns null and the toast appears on the UI thread
            // later, found by its title.
            Assert.Null(Toast.Pop("From a worker", "body", "warn"));
            Assert.True(Ui.WaitFor(() => Application.OpenForms.OfType<Toast>().Any(x => x.Title == "From a worker")));
        }

        class Probe : LayerForm
        {
            public int Renders;
            /// <summary>
            /// The form starts hidden, and nothing renders until Show.
            /// </summary>
            public Probe() { Hidden = true; Bounds = new Rectangle(100, 100, 120, 80); }
            protected override void Render(Graphics g) { Renders++; g.Clear(Color.Red); }
        }

        [Fact]
        public void LayerFormIsDrawnByRenderOnceShown()
        {
            Probe p = Ui.Do(() => new Probe());
            Assert.Equal(0, p.Renders);
            Ui.Do(() => p.Show());
            Assert.True(Ui.WaitFor(() => p.Visible && p.Renders > 0));
            // The pixel at 150,130 lies inside the bounds, which run from 100,100 to 220,180.
            // Reading it as red from the screen shows that what Render drew reached the display.
            Assert.True(Ui.WaitFor(() => Native.CaptureScreen(new Rectangle(150, 130, 1, 1)).GetPixel(0, 0).ToArgb() == Color.Red.ToArgb()));
            Ui.Do(() => p.Close());
        }
    }
}
