using System;
using System.Collections.Generic;
using System.Drawing;

namespace TextSnap
{
    // Placeholders for the hub's members whose jobs have issues of their own (capture, pictures,
    // pages, collecting, recording, clipboard history); each gets its behaviour there.
    public partial class App
    {
        void SpeakLast() { }

        public void RecordCopy(string text, string html, string source, string caseKey) { }
        public void RecordCopiedImage(Bitmap bitmap, string source, string caseKey) { }
        public void SaveCaptureDoc(CaptureItem it) { }
    }
}
