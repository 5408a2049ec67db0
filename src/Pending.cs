using System;
using System.Collections.Generic;
using System.Drawing;

namespace TextSnap
{
    // Placeholders for members whose jobs belong to the capture issue; each gets its real
    // behaviour there.
    public static class TextTidy
    {
        public static string Tidy(string raw, bool keepBreaks) { return raw ?? string.Empty; }
        public static string CleanSource(string windowTitle) { return windowTitle ?? string.Empty; }
    }

    public static class ScoreReader
    {
        public static void Guess(string text, out string assessor, out string role, out string org, out string date)
        { assessor = role = org = date = string.Empty; }
        public static string Sentence(List<ScoreRow> rows, string first, string years, string who, string role, string org, string date) { return string.Empty; }
        public static string Ordinal(string percentile) { return percentile; }
    }

    public static class ThinkPack
    {
        public static void FetchIfNewer(string manifest) { }
    }

    // Placeholder for the pictures issue.
    public static class PicturePreview
    {
        public static void PopVideo(Bitmap lastFrame, string file, CaseInfo info, string source, TimeSpan length) { }
    }
}
