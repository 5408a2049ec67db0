using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TextSnap
{
    // The OCR engine: Windows' own OCR, reached through the helper ocr.ps1 beside the program.
    // Its command line: "--list-langs" lists the installed languages as tag<TAB>name; "<picture>
    // <lang>" reads a picture into the W rows OcrPage.Parse takes. TEXTSNAP_OCR names another
    // helper with the same command line, where Windows' OCR is absent.
    public static class OcrEngine
    {
        static ProcessStartInfo Helper(string args)
        {
            string other = Environment.GetEnvironmentVariable("TEXTSNAP_OCR");
            if (!string.IsNullOrEmpty(other)) return new ProcessStartInfo(other, args);
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ocr.ps1");
            return new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" " + args);
        }

        // What the helper printed; an error when it didn't run or failed.
        public static string Run(string args)
        {
            ProcessStartInfo psi = Helper(args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            StringBuilder output = new StringBuilder(), error = new StringBuilder();
            using (System.Threading.ManualResetEvent ended = new System.Threading.ManualResetEvent(false))
            using (Process p = new Process { StartInfo = psi })
            {
                // Lines are taken as they come, so the answer doesn't wait on the pipe closing
                // (another program started meanwhile may hold it open).
                p.OutputDataReceived += (s, e) => { if (e.Data == null) ended.Set(); else lock (output) output.Append(e.Data).Append('\n'); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (error) error.Append(e.Data).Append('\n'); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { } throw new Exception("the OCR helper didn't finish"); }
                ended.WaitOne(2000);
                if (p.ExitCode != 0) lock (error) throw new Exception("the OCR helper failed: " + error.ToString().Trim());
                lock (output) return output.ToString();
            }
        }

        // The words in a captured picture: prepared for reading, read, and put back in the
        // capture's own pixels.
        public static OcrPage Read(System.Drawing.Bitmap shot, string lang)
        {
            double scale; int pad;
            string file = Path.Combine(Path.GetTempPath(), "TextSnap read " + Guid.NewGuid().ToString("N") + ".png");
            using (System.Drawing.Bitmap ready = Imaging.Prepare(shot, 4000, out scale, out pad)) ready.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            try { return OcrPage.Parse(Run("\"" + file + "\" " + lang), scale, pad, shot.Width, shot.Height); }
            finally { try { File.Delete(file); } catch { } }
        }

        // The languages the engine reads, tag to name; none when the helper can't be run.
        public static Dictionary<string, string> Languages()
        {
            Dictionary<string, string> list = new Dictionary<string, string>();
            try
            {
                foreach (string line in Run("--list-langs").Split('\n'))
                {
                    string[] f = line.TrimEnd('\r').Split('\t');
                    if (f[0].Trim().Length > 0) list[f[0].Trim()] = f.Length > 1 && f[1].Trim().Length > 0 ? f[1].Trim() : f[0].Trim();
                }
            }
            catch (Exception e) { Native.Log("OCR languages: " + e.Message); }
            return list;
        }
    }
}
