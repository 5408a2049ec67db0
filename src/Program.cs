/*
 * Lets only one copy run, using a mutex named in the session's Local namespace, then sets up
 * Windows Forms, logs unhandled exceptions through Native.Log and runs App until it ends.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace TextSnap
{
    public static class Program
    {
        [STAThread]
        static void Main()
        {
            // One copy at a time: a second start would register the same shortcuts and bridge.
            bool first;
            // The mutex stays owned until Run returns and the using block releases it.
            using (Mutex one = new Mutex(true, @"Local\TextSnap.OneInstance", out first))
            {
                if (!first) { Native.Log("Already running; this start ends here"); return; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Exceptions on the UI thread reach this handler; the next one catches those from
                // other threads.
                Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Native.Log("Unhandled: " + e.Exception); };
                AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Native.Log("Unhandled: " + e.ExceptionObject); };
                Application.Run(new App());
            }
        }
    }
}
