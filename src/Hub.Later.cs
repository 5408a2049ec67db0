using System;
using System.Collections.Generic;
using System.Drawing;

namespace TextSnap
{
    // Placeholders for the hub's members whose jobs have issues of their own (capture, pictures,
    // pages, collecting, recording, clipboard history); each gets its behaviour there.
    public partial class App
    {
        void AddPage() { }
        void SpeakLast() { }
        void Record() { }


        public readonly List<PdfPage> Pages = new List<PdfPage>();
        public string PagesCaseKey = string.Empty, PagesSource = string.Empty;
        public bool TakingAll;
        // The key that turns the viewer's page: pgdn, click, right or space.
        public static string TurnKey { get { return Settings.Str("PageTurnKey", "pgdn"); } }
        public void AddPageFromBar() { }
        public void AddPageFromPanel() { }
        public void TakeAllPages() { }
        public void StopTakingAll(string why) { }
        public void MakePdf() { }
        public void OpenPagesPanel() { }
        public void StartPagesAgain() { }
        public void RemoveLastPage() { }
        public void ChangePageArea() { }
        public void ClearPages() { }
        public void SetPagesCase(string key) { }

        public readonly List<CaptureItem> Collected = new List<CaptureItem>();
        public string CollectCaseKey = string.Empty;
        public CaseInfo CollectCase() { return Cases.Find(CollectCaseKey); }
        public void SetCollectCase(string key) { }
        public void SetCollecting(bool on) { }
        public void AddToCollected(CaptureItem it) { }
        public void CopyBundle() { }
        public void SaveBundle(string kind) { }
        public int TextPieces { get { return 0; } }

        public void RecordVideo(string file, string source, string caseKey, TimeSpan length) { }
        public void RecordCopy(string text, string html, string source, string caseKey) { }
        public void RecordCopiedImage(Bitmap bitmap, string source, string caseKey) { }
        public void SaveCaptureDoc(CaptureItem it) { }
    }

    // A page kept for the PDF.
    public class PdfPage
    {
        public Bitmap Image;
    }
}
