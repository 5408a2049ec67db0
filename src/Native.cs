using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace TextSnap
{
    // The Windows calls the windows share, each with a plain answer when Windows can't give one,
    // so a missing call never stops the job it sits in.
    public static class Native
    {
        public const int WM_HOTKEY = 0x0312;
        public const int EM_SETCUEBANNER = 0x1501;
        public const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8, MOD_NOREPEAT = 0x4000;

        [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint vk);
        [DllImport("user32.dll", SetLastError = true)] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, string lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromRect(ref RECT r, uint flags);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint x, out uint y);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);

        static readonly object logLock = new object();

        // %LOCALAPPDATA%\TextSnap, made on first use.
        public static string DataDir
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TextSnap");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        // One dated line in log.txt. A log that can't be written is not worth stopping for.
        public static void Log(string line)
        {
            try
            {
                lock (logLock)
                    File.AppendAllText(Path.Combine(DataDir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }

        // Opens a file, folder or address the way a double-click in Explorer would.
        public static void Open(string target)
        {
            if (string.IsNullOrEmpty(target)) return;
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception e) { Log("Open: " + e.Message); }
        }

        // Explorer with the file selected; where there is no Explorer, its folder opened.
        public static void ShowInFolder(string file)
        {
            if (string.IsNullOrEmpty(file)) return;
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) Process.Start("explorer.exe", "/select,\"" + file + "\"");
                else Open(Directory.Exists(file) ? file : Path.GetDirectoryName(file));
            }
            catch (Exception e) { Log("Show in folder: " + e.Message); }
        }

        // The display scale of the monitor holding the rectangle: 1.5 at 144 dpi, 1 when unknown.
        public static float ScaleFor(Rectangle screen)
        {
            try
            {
                RECT r = new RECT { Left = screen.Left, Top = screen.Top, Right = screen.Right, Bottom = screen.Bottom };
                uint x, y;
                if (GetDpiForMonitor(MonitorFromRect(ref r, 2 /*NEAREST*/), 0, out x, out y) == 0 && x > 0) return x / 96f;
            }
            catch { }
            return 1f;
        }

        // Windows 10 1809 and later read attribute 20 (older builds 19) as "dark title bar".
        public static void DarkTitle(IntPtr hwnd, bool dark)
        {
            try
            {
                int on = dark ? 1 : 0;
                if (DwmSetWindowAttribute(hwnd, 20, ref on, 4) != 0) DwmSetWindowAttribute(hwnd, 19, ref on, 4);
            }
            catch { }
        }

        // Dark scroll bars for lists and boxes, so they don't stand out white in the dark theme.
        public static void DarkControl(Control c)
        {
            if (!Palette.Current.Dark) return;
            try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { }
        }

        public static string WindowTitle(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return string.Empty;
            try { StringBuilder sb = new StringBuilder(512); GetWindowText(hwnd, sb, sb.Capacity); return sb.ToString(); }
            catch { return string.Empty; }
        }

        // Brings a window of this program forward: the Win helper knows how to get past Windows'
        // focus rules.
        public static void Front(IntPtr hwnd) { Win.ForceFront(hwnd); }

        // What the screen shows in that rectangle.
        public static Bitmap CaptureScreen(Rectangle r)
        {
            Bitmap b = new Bitmap(Math.Max(1, r.Width), Math.Max(1, r.Height));
            try { using (Graphics g = Graphics.FromImage(b)) g.CopyFromScreen(r.Location, Point.Empty, r.Size, CopyPixelOperation.SourceCopy); }
            catch (Exception e) { Log("Screen copy: " + e.Message); }
            return b;
        }
    }
}
