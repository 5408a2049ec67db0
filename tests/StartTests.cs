using System;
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
            NotifyIcon tray = (NotifyIcon)Ui.Field(app, "tray");
            Assert.True(tray.Visible);
            Assert.NotNull(tray.Icon);
            string[] items = tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToArray();
            foreach (Hotkey k in app.Keys) Assert.Contains(k.Label, items);
            Assert.Equal(new[] { "Collect for one child", "Snippets", "History", "Settings", "Quit" }, items.Skip(app.Keys.Count).ToArray());
            // The stand-in accepts every registration, so no shortcut is listed as taken.
            Assert.Empty(HotkeyHost.Failed);
            Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valtatra", "snap-bridge.json")));
            Assert.Contains("Valtatra Snap 2.8.12 starting", File.ReadAllText(Path.Combine(Native.DataDir, "log.txt")));
        }

        [Fact]
        public void TrayItemsOpenHistoryAndSettings()
        {
            NotifyIcon tray = (NotifyIcon)Ui.Field(Ui.App, "tray");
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
            Toast t = Ui.Do(() => Toast.Pop("Saved", "In the case folder", "ok", new ToastAction("Open", true, () => ran = true)));
            Assert.True(Ui.WaitFor(() => t.Visible));
            Assert.Contains(Ui.All(t).OfType<Label>(), l => l.Text == "In the case folder");
            Ui.Do(() => Ui.All(t).OfType<FlatButton>().First(b => b.Text == "Open").PerformClick());
            Assert.True(ran);
            Assert.True(t.IsDisposed);

            Toast quiet = Ui.Do(() => Toast.Pop("Copied", null, "ok"));
            Assert.True(Ui.WaitFor(() => quiet.IsDisposed, 9000));
        }

        [Fact]
        public void ToastFromAWorkerThreadShowsOnTheUiThread()
        {
            Assert.NotNull(Ui.App);
            Assert.Null(Toast.Pop("From a worker", "body", "warn"));
            Assert.True(Ui.WaitFor(() => Application.OpenForms.OfType<Toast>().Any(x => x.Title == "From a worker")));
        }

        class Probe : LayerForm
        {
            public int Renders;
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
            Assert.True(Ui.WaitFor(() => Native.CaptureScreen(new Rectangle(150, 130, 1, 1)).GetPixel(0, 0).ToArgb() == Color.Red.ToArgb()));
            Ui.Do(() => p.Close());
        }
    }
}
