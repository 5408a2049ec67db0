using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TextSnap;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TextSnap.Tests
{
    // The program as it runs: one App on its own UI thread with its message loop, as Program.Main
    // starts it. Tests hand work to that thread and wait for what it shows.
    static class Ui
    {
        static App app;
        static Thread thread;
        static readonly object gate = new object();

        public static App App
        {
            get
            {
                lock (gate)
                {
                    if (thread == null)
                    {
                        ManualResetEvent ready = new ManualResetEvent(false);
                        thread = new Thread(delegate ()
                        {
                            // As Program.Main does: a fault in a window's event is logged, and the program goes on.
                            Application.ThreadException += delegate (object s, ThreadExceptionEventArgs e) { Native.Log("Unhandled: " + e.Exception); };
                            app = new App(); ready.Set(); Application.Run(app);
                        });
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.IsBackground = true;
                        thread.Start();
                        if (!ready.WaitOne(60000)) throw new Exception("the program didn't start");
                    }
                    return app;
                }
            }
        }

        public static void Do(Action a) { App.UiControl.Invoke(a); }
        public static T Do<T>(Func<T> f) { return (T)App.UiControl.Invoke(f); }
        // Runs on the UI thread without waiting, for what opens a modal window.
        public static void Later(Action a) { App.UiControl.BeginInvoke(a); }

        public static bool WaitFor(Func<bool> done, int ms = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) { if (Do(done)) return true; Thread.Sleep(50); }
            return Do(done);
        }

        public static T Open<T>() where T : Form { return Application.OpenForms.OfType<T>().LastOrDefault(); }

        // Every control inside c, depth first.
        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control child in c.Controls) { yield return child; foreach (Control d in All(child)) yield return d; }
        }

        // What a command prints, for the tools that check a file (pdftotext, pdfinfo, ffprobe).
        public static string Run(string file, string args)
        {
            using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }
        }

        // A small program of the test's own, compiled with Mono's C# compiler; its path.
        public static string Program(string name, string source)
        {
            string dir = Path.Combine(Path.GetTempPath(), "Program " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "program.cs"), source);
            Run("mcs", "-r:System.Windows.Forms -r:System.Drawing -out:\"" + Path.Combine(dir, name) + "\" \"" + Path.Combine(dir, "program.cs") + "\"");
            return Path.Combine(dir, name);
        }

        public static object Field(object o, string name)
        {
            Type t = o as Type ?? o.GetType();
            return t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).GetValue(o is Type ? null : o);
        }
    }
}
