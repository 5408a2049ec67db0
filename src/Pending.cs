using System;
using System.Collections.Generic;
using System.Drawing;

namespace TextSnap
{
    // Placeholder for the pictures issue.
    public static class PicturePreview
    {
        public static void PopVideo(Bitmap lastFrame, string file, CaseInfo info, string source, TimeSpan length) { }
    }
}
