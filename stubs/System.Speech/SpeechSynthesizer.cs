// Stand-in for System.Speech.Synthesis (Windows' voice), which Mono lacks: an assembly of the same
// name with only the members the program calls, handing the text to espeak-ng. It speaks to the
// sound device, or, where there is none, into a .wav under $TMPDIR/speech.
using System.Diagnostics;
using System.IO;

namespace System.Speech.Synthesis
{
    public class Prompt
    {
        internal Process Voice;
        internal string Wav;
        internal DateTime Began = DateTime.Now;
        internal bool Cancelled;

        // Spoken into a file, the voice still takes as long as its sound lasts (22050 samples of
        // 16 bits a second, after the 44-byte header).
        public bool IsCompleted
        {
            get
            {
                try
                {
                    if (Cancelled || Voice == null) return true;
                    if (!Voice.HasExited) return false;
                    if (Wav == null || !File.Exists(Wav)) return true;
                    return DateTime.Now >= Began.AddSeconds((new FileInfo(Wav).Length - 44) / 44100.0);
                }
                catch { return true; }
            }
        }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        Prompt current;

        // -10 (slowest) to 10 (fastest), as Windows' voice takes it.
        public int Rate { get; set; }

        // Where the voice goes is decided when it speaks: the device when there is one.
        public void SetOutputToDefaultAudioDevice() { }

        public Prompt SpeakAsync(string textToSpeak)
        {
            // Windows' range spans a third of the normal speed to three times it; espeak-ng
            // counts words a minute, 175 being its normal.
            int wpm = (int)Math.Round(175 * Math.Pow(3, Math.Max(-10, Math.Min(10, Rate)) / 10.0));
            string args = "--stdin -s " + wpm, wav = null;
            if (!HasSoundDevice())
            {
                string dir = Path.Combine(Path.GetTempPath(), "speech");
                Directory.CreateDirectory(dir);
                wav = Path.Combine(dir, "said-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".wav");
                args += " -w \"" + wav + "\"";
            }
            ProcessStartInfo psi = new ProcessStartInfo("espeak-ng", args) { UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true };
            Prompt p = new Prompt { Voice = Process.Start(psi), Wav = wav };
            p.Voice.StandardInput.Write(textToSpeak ?? string.Empty);
            p.Voice.StandardInput.Close();
            current = p;
            return p;
        }

        public void SpeakAsyncCancelAll()
        {
            try { if (current != null && !current.Voice.HasExited) current.Voice.Kill(); } catch { }
            if (current != null) current.Cancelled = true;
            current = null;
        }

        public void Dispose() { SpeakAsyncCancelAll(); }

        static bool HasSoundDevice()
        {
            try { return Directory.Exists("/dev/snd") && Directory.GetFiles("/dev/snd", "pcm*").Length > 0; }
            catch { return false; }
        }
    }
}
