/*
 * Decides whether the WebView2-based window can be used, and routes view requests either to it or
 * to the plain WinForms windows. Available runs Check when state is 0 and caches the outcome in
 * state. Failed marks the window unavailable and makes Available try again after five seconds.
 * LibDir must be set before the first check, because an empty LibDir makes Check fail.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;

namespace TextSnap {
public static class WebUi {
    static int state; // 0 = not tried yet, 1 = the WebView2 window works, 2 = give this up

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadLibrary(string path);

    public static bool Available {
        get {
            // A failure reported through Failed() is retried after five seconds
            if (state == 2 && failedAt != DateTime.MinValue
                && (DateTime.Now - failedAt).TotalSeconds > 5) { state = 0; failedAt = DateTime.MinValue; }
            if (state == 0) {
                // An exception from Check counts as a failure, and its message becomes Why.
                try { state = (Check() ? 1 : 2); }
                catch (Exception e) { Why = e.Message; state = 2; }
                if (state == 2) Native.Log("TextSnap window unavailable, using the plain windows: " + Why);
            }
            return state == 1;
        }
    }

    static DateTime failedAt = DateTime.MinValue;
    public static string Why = string.Empty;

    public static void Failed(string why) {
        state = 2; Why = why; failedAt = DateTime.Now;
        Native.Log("TextSnap window failed: " + why);
    }

    static bool Check() {
        if (string.IsNullOrEmpty(LibDir) || !File.Exists(Path.Combine(LibDir, @"ui\index.html"))) {
            Why = @"ui\index.html is missing"; return false;
        }
        string arch = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").ToUpperInvariant();
        // An ARM64 value picks win-arm64 whatever the pointer size; otherwise an 8-byte IntPtr (a
        // 64-bit process) gives win-x64, and anything else gives win-x86.
        string runtime = (arch == "ARM64" ? "win-arm64" : (IntPtr.Size == 8 ? "win-x64" : "win-x86"));
        // The runtime folder carries the loader in its native/ subfolder
        string dll = Path.Combine(LibDir, @"runtimes\" + runtime + @"\native\WebView2Loader.dll");
        if (!File.Exists(dll)) { Why = dll + " is missing"; return false; }
        // SetLastError on the import is what lets GetLastWin32Error report the load error code
        // here.
        if (LoadLibrary(dll) == IntPtr.Zero) { Why = "WebView2Loader.dll didn't load (" + Marshal.GetLastWin32Error() + ")"; return false; }
        string ver = RuntimeVersion();
        if (string.IsNullOrEmpty(ver)) { Why = "the WebView2 Runtime isn't installed"; return false; }
        return true;
    }

    // The installed WebView2 Runtime's version, or null when none is installed
    static string RuntimeVersion() {
        return Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
    }

    public static void Open(string view) { Open(view, 0, null); }
    public static void Open(string view, long id, string caseKey) {
        if (Available) {
            // If HomeWindow.Open throws, Failed marks the window unavailable, and this same call
            // falls through to the plain windows below.
            try { HomeWindow.Open(view, id, caseKey); return; }
            catch (Exception e) { Failed(e.Message); }
        }
        // A null or unknown view name reaches default and shows the history window.
        switch (view) {
            case "settings": SettingsWindow.ShowWindow(null); break;
            case "folders": SettingsWindow.ShowWindow("Case folders"); break;
            case "collect": App.Instance.SetCollecting(true); break;
            default: HistoryWindow.ShowWindow(); break;
        }
    }

    public static string LibDir = string.Empty;

    public static void Push(string parts) { HomeWindow.Push(parts); }
}
}
