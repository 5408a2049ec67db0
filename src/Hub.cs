using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TextSnap
{
    // The hub: starts the stores and services, keeps the tray icon and the shortcuts, and holds
    // the file and clipboard helpers every window shares.
    public partial class App : ApplicationContext
    {
        public static App Instance;
        public readonly CaptureState State = new CaptureState();
        // Made on the UI thread, so workers can hand work to it.
        public readonly Control UiControl;
        public readonly List<Hotkey> Keys = new List<Hotkey>
        {
            new Hotkey("capture", "Capture text", Native.MOD_CONTROL | Native.MOD_SHIFT, 0x54),   // T
            new Hotkey("picture", "Take a picture", Native.MOD_CONTROL | Native.MOD_SHIFT, 0x50), // P
            new Hotkey("page", "Add a page to the PDF", Native.MOD_CONTROL | Native.MOD_SHIFT, 0x4E), // N
            new Hotkey("speak", "Read the last capture aloud", Native.MOD_CONTROL | Native.MOD_SHIFT, 0x53), // S
            new Hotkey("record", "Record the screen", Native.MOD_CONTROL | Native.MOD_SHIFT, 0x52), // R
        };

        readonly NotifyIcon tray;
        readonly ContextMenuStrip menu;
        readonly Dictionary<string, ToolStripMenuItem> items = new Dictionary<string, ToolStripMenuItem>();
        readonly HotkeyHost host;
        readonly ClipWatcher clips;
        Dictionary<string, string> languages;

        public App()
        {
            Instance = this;
            UiControl = new Control();
            UiControl.CreateControl();
            Watchdog.Start();
            Watchdog.Step("loading what is kept");
            Native.Log("Valtatra Snap 2.8.12 starting");
            Native.Log("History holds " + HistoryStore.Items.Count + " captures");
            Snippets.Load();
            NoteStore.Load();
            Cases.LoadRoots();
            License.Reload();
            Vault.LockOldFiles();

            Watchdog.Step("starting the services");
            WebUi.LibDir = AppDomain.CurrentDomain.BaseDirectory;
            Updater.Start();
            SnapBridge.Start();
            Reminders.Start();
            NoteSync.Start();
            // Without its message-only window the program still runs, only without clipboard history.
            try { clips = new ClipWatcher(); }
            catch (Exception e) { Native.Log("Clipboard history is off, its window couldn't be made: " + e.Message); }

            Watchdog.Step("shortcuts and tray");
            foreach (Hotkey k in Keys) k.Load();
            host = new HotkeyHost();
            host.Pressed += Run;
            RegisterKeys();

            menu = new ContextMenuStrip();
            foreach (Hotkey k in Keys) { string id = k.Id; items[id] = Item(k.Label, delegate { Run(id); }); }
            menu.Items.Add(new ToolStripSeparator());
            items["collect"] = Item("Collect for one child", delegate { SetCollecting(!State.Collecting); });
            ToolStripMenuItem snippets = new ToolStripMenuItem("Snippets");
            snippets.DropDownItems.Add(new ToolStripMenuItem("…"));   // so it shows as a menu before its first opening
            snippets.DropDownOpening += delegate { FillSnippets(snippets); };
            menu.Items.Add(snippets);
            Item("History", delegate { WebUi.Open("history"); });
            Item("Settings", delegate { WebUi.Open("settings"); });
            menu.Items.Add(new ToolStripSeparator());
            Item("Quit", delegate { Quit(); });
            tray = new NotifyIcon { Icon = AppIcon, ContextMenuStrip = menu, Text = "Valtatra Snap", Visible = true };
            tray.MouseClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) WebUi.Open("history"); };
            RefreshTray();
            Watchdog.Step("running");
        }

        ToolStripMenuItem Item(string text, EventHandler click)
        {
            ToolStripMenuItem it = new ToolStripMenuItem(text);
            it.Click += click;
            menu.Items.Add(it);
            return it;
        }

        // A shortcut and its tray item run the same thing.
        void Run(string id)
        {
            try
            {
                switch (id)
                {
                    case "capture": Capture(); break;
                    case "picture": TakePicture(); break;
                    case "page": AddPage(); break;
                    case "speak": SpeakLast(); break;
                    case "record": Record(); break;
                }
            }
            catch (Exception e) { Native.Log("Shortcut " + id + ": " + e); }
        }

        public Hotkey Key(string id) { return Keys.Find(k => k.Id == id); }
        public string KeyText(string id) { Hotkey k = Key(id); return k == null ? string.Empty : k.Text; }

        // Registers every shortcut again; returns the id of the first one another app holds.
        public string RegisterKeys()
        {
            string failed = host.RegisterAll(Keys);
            if (tray != null) RefreshTray();
            return failed;
        }

        // Off while Settings waits for a new key, so the old one can be pressed.
        public void PauseHotkeys(bool pause)
        {
            if (pause) host.UnregisterAll(); else RegisterKeys();
        }

        // The tray's texts follow the shortcuts and what is running.
        public void RefreshTray()
        {
            if (tray == null) return;
            foreach (Hotkey k in Keys) items[k.Id].ShortcutKeyDisplayString = k.Vk == 0 ? string.Empty : k.Text;
            items["record"].Text = !Recorder.Running ? Key("record").Label : Recorder.Paused ? "Stop the recording (paused)" : "Stop the recording";
            items["collect"].Checked = State.Collecting;
            string tip = "Valtatra Snap" + (Recorder.Running ? (Recorder.Paused ? ", recording paused" : ", recording") : string.Empty)
                + (Updater.Status == "available" ? ", an update is ready" : string.Empty);
            tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        }

        void Quit()
        {
            Native.Log("Valtatra Snap closing");
            SnapBridge.Stop();
            Vault.ClearTemp();
            host.Dispose();
            if (clips != null) clips.Dispose();
            tray.Visible = false;
            tray.Dispose();
            ExitThread();
        }

        // ---- the program's icon --------------------------------------------------------------

        static Icon icon;
        public static Icon AppIcon
        {
            get
            {
                if (icon == null)
                {
                    try { icon = MakeIcon(); }
                    catch (Exception e) { Native.Log("Icon: " + e.Message); }
                }
                return icon;
            }
        }

        // A blue rounded square with the capture corners, written as a 32-bit .ico in memory.
        static Icon MakeIcon()
        {
            const int n = 32;
            using (Bitmap b = new Bitmap(n, n, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(Color.Transparent);
                    Draw.Fill(g, new RectangleF(1, 1, n - 2, n - 2), 7, Color.FromArgb(37, 99, 214));
                    Draw.Glyph(g, "corners", new RectangleF(5, 5, n - 10, n - 10), Color.White, 2.4f);
                    Draw.Glyph(g, "text", new RectangleF(9, 10, n - 18, n - 18), Color.White, 2.4f);
                }
                using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter(ms))
                {
                    int pixels = n * n * 4, mask = n * 4;
                    w.Write((short)0); w.Write((short)1); w.Write((short)1);                     // icon, one image
                    w.Write((byte)n); w.Write((byte)n); w.Write((byte)0); w.Write((byte)0);
                    w.Write((short)1); w.Write((short)32); w.Write(40 + pixels + mask); w.Write(22);
                    w.Write(40); w.Write(n); w.Write(n * 2); w.Write((short)1); w.Write((short)32); // the bitmap header: twice the height, for the mask
                    w.Write(0); w.Write(pixels + mask); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                    for (int y = n - 1; y >= 0; y--)
                        for (int x = 0; x < n; x++) { Color c = b.GetPixel(x, y); w.Write(c.B); w.Write(c.G); w.Write(c.R); w.Write(c.A); }
                    w.Write(new byte[mask]);
                    ms.Position = 0;
                    return new Icon(ms);
                }
            }
        }

        // ---- reading language ----------------------------------------------------------------

        // The languages the OCR engine has, tag to name.
        public Dictionary<string, string> Languages
        {
            get { if (languages == null) languages = OcrEngine.Languages(); return languages; }
        }

        // The language chosen in Settings, else the one that fits this computer's, else the first.
        public string Language
        {
            get
            {
                string saved = Settings.Str("OcrLanguage", string.Empty);
                if (saved.Length > 0 && Languages.ContainsKey(saved)) return saved;
                CultureInfo ui = CultureInfo.CurrentUICulture;
                foreach (string want in new[] { ui.Name, ui.TwoLetterISOLanguageName, ui.ThreeLetterISOLanguageName, "en-GB", "en-US", "eng" })
                    if (Languages.ContainsKey(want)) return want;
                foreach (string k in Languages.Keys) return k;
                return saved;
            }
        }

        public void SetLanguage(string tag) { Settings.Set("OcrLanguage", tag); }

        // Windows read afterwards take the Theme setting; those open now are drawn again.
        public void ApplyTheme()
        {
            foreach (Form f in Application.OpenForms) f.Invalidate(true);
        }

        // ---- start with Windows --------------------------------------------------------------

        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public bool StartsWithWindows
        {
            get
            {
                try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue("TextSnap") != null; }
                catch { return false; }
            }
        }

        public void SetStartWithWindows(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (on) k.SetValue("TextSnap", "\"" + typeof(App).Assembly.Location + "\"");
                    else if (k.GetValue("TextSnap") != null) k.DeleteValue("TextSnap");
                }
            }
            catch (Exception e) { Native.Log("Start with Windows: " + e.Message); }
        }

        // ---- where files go and what they are called ------------------------------------------

        // The case's own folder; without a case, Documents\TextSnap.
        public static string Folder(CaseInfo ci)
        {
            if (ci != null && !string.IsNullOrEmpty(ci.Folder)) return ci.Folder;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TextSnap");
        }

        // The case's Background folder: one already there whose name says so (such as
        // "01 Background"), else a new "Background" folder in the case.
        public static string BackgroundFolder(CaseInfo ci)
        {
            if (ci == null) return Folder(null);
            try
            {
                foreach (string d in Directory.GetDirectories(ci.Folder))
                    if (Path.GetFileName(d).IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0) return d;
            }
            catch { }
            return Path.Combine(ci.Folder, "Background");
        }

        // "Mina Castell Screen recording 2026-03-05 1430", or without a name when there is no case.
        public static string ChildFileName(CaseInfo ci, string what, DateTime when)
        {
            return SafeName((ci != null ? ci.Name + " " : string.Empty) + what + " " + when.ToString("yyyy-MM-dd HHmm"));
        }

        // A name Windows accepts for a file: no \ / : * ? " < > | or control characters, no
        // trailing dots, at most 100 characters.
        public static string SafeName(string name)
        {
            string s = Regex.Replace(name ?? string.Empty, "[\\\\/:*?\"<>|\\x00-\\x1f]", " ");
            s = Regex.Replace(s, @"\s+", " ").Trim().TrimEnd('.', ' ');
            if (s.Length > 100) s = s.Substring(0, 100).TrimEnd('.', ' ');
            return s.Length == 0 ? "Capture" : s;
        }

        // The file a capture keeps: the path first in Extra, for pictures, PDFs and recordings.
        public static string FileOf(CaptureItem it)
        {
            return it != null && it.IsSavedFile ? it.SavedFile : string.Empty;
        }

        // The thumbnail kept beside a saved file: the .png among Extra's later parts.
        public static string ThumbOf(CaptureItem it)
        {
            if (it == null || !it.IsSavedFile) return string.Empty;
            string[] parts = (it.Extra ?? string.Empty).Split('|');
            for (int i = 1; i < parts.Length; i++)
                if (parts[i].EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return parts[i];
            return string.Empty;
        }

        // The capture's text with where it came from and when, for a report's evidence.
        public static string WithSource(CaptureItem it)
        {
            string from = string.IsNullOrEmpty(it.Source) ? "the screen" : it.Source;
            return (it.Text ?? string.Empty).TrimEnd() + "\r\n\r\n(Source: " + from + ", " +
                it.When.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("en-GB")) + ")";
        }

        // The note after a file is saved: its name, with Open and Show in folder.
        static void SavedNote(string title, string path)
        {
            Toast.Pop(title, Path.GetFileName(path), "ok",
                new ToastAction("Open", true, () => Native.Open(path)),
                new ToastAction("Show in folder", false, () => Native.ShowInFolder(path)));
        }

        // ---- the clipboard -------------------------------------------------------------------

        // Text, and HTML when there is some, on the clipboard as the program's own copy (so the
        // clipboard history doesn't keep it again), then a note saying what was copied; false,
        // with a note, when another app held the clipboard.
        public bool SetClipboard(string text, string html, string note, string detail)
        {
            bool done = PutOnClipboard(delegate
            {
                DataObject d = new DataObject();
                d.SetData(DataFormats.UnicodeText, text ?? string.Empty);
                if (!string.IsNullOrEmpty(html)) d.SetData(DataFormats.Html, CfHtml(html));
                Clipboard.SetDataObject(d, true);
            });
            if (!done) { Toast.Pop("Couldn't reach the clipboard", "Another app is using it. Try again.", "warn"); return false; }
            if (!string.IsNullOrEmpty(note)) Toast.Pop(note, detail, "ok");
            return true;
        }

        // A picture on the clipboard; false when another app held it the whole time.
        public bool CopyImage(Bitmap bitmap)
        {
            // A copy of its own: a clipboard that hands the picture over only when it is pasted
            // (as Mono's does) would otherwise find the caller's bitmap gone.
            Bitmap copy = new Bitmap(bitmap);
            if (!PutOnClipboard(delegate { Clipboard.SetImage(copy); })) { copy.Dispose(); return false; }
            if (clipImage != null) clipImage.Dispose();
            clipImage = copy;
            return true;
        }
        Bitmap clipImage;

        bool PutOnClipboard(Action put)
        {
            // Another app may have the clipboard open for a moment; a few tries get past that.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    if (clips != null) clips.PausedUntil = DateTime.Now.AddMilliseconds(600);
                    put();
                    try { if (clips != null) clips.OwnSequence = Win.GetClipboardSequenceNumber(); } catch { }
                    return true;
                }
                catch (Exception e) { Native.Log("Clipboard: " + e.Message); System.Threading.Thread.Sleep(60); }
            }
            return false;
        }

        // The Windows "HTML Format": a header of byte offsets, then the fragment between markers.
        public static string CfHtml(string fragment)
        {
            const string head = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
            string pre = "<html><body><!--StartFragment-->", post = "<!--EndFragment--></body></html>";
            int h = string.Format(head, 0, 0, 0, 0).Length;
            int start = h + Encoding.UTF8.GetByteCount(pre), end = start + Encoding.UTF8.GetByteCount(fragment);
            int total = end + Encoding.UTF8.GetByteCount(post);
            return string.Format(head, h, total, start, end) + pre + fragment + post;
        }
    }
}
