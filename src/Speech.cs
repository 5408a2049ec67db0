using System;
using System.Speech.Synthesis;

namespace TextSnap
{
    // Reads text aloud with Windows' voice, at the speed chosen in Settings, Read aloud.
    public static class Speech
    {
        static SpeechSynthesizer voice;
        static Prompt reading;

        public static bool Speaking { get { try { return reading != null && !reading.IsCompleted; } catch { return false; } } }

        public static void Stop()
        {
            try { if (voice != null) voice.SpeakAsyncCancelAll(); } catch (Exception e) { Native.Log("Read aloud: " + e.Message); }
            reading = null;
        }

        // Starts reading and returns at once; what was being read stops first, so two captures
        // are never read over each other.
        public static void Say(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) return;
            try
            {
                if (voice == null) { voice = new SpeechSynthesizer(); voice.SetOutputToDefaultAudioDevice(); }
                voice.SpeakAsyncCancelAll();
                // The slider runs from -5 to 5, inside the voice's own -10 to 10.
                voice.Rate = Math.Max(-10, Math.Min(10, Settings.Int("SpeechRate", 0)));
                reading = voice.SpeakAsync(text);
            }
            catch (Exception e) { Native.Log("Read aloud: " + e.Message); }
        }
    }
}
