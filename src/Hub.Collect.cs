using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security;
using System.Text;

namespace TextSnap
{
    // Collecting for one child: the pieces, in order, copied or saved together with their sources.
    public partial class App
    {
        /// <summary>
        /// Kept in the order added, which is the order they are copied and saved in.
        /// </summary>
        public readonly List<CaptureItem> Collected = new List<CaptureItem>();
        /// <summary>
        /// Empty means no child chosen. It survives turning collecting off and on, so a later start
        /// keeps the same child.
        /// </summary>
        public string CollectCaseKey = string.Empty;
        CollectPanel collectPanel;

        public CaseInfo CollectCase() { return Cases.Find(CollectCaseKey); }

        // Shows or hides the one panel, and keeps the bar's Collect and the tray in step.
        public void SetCollecting(bool on)
        {
            // Returns before anything changes, so a refused licence leaves State.Collecting false;
            // AddToCollected relies on that.
            if (on && !License.Allows("collect")) return;
            State.Collecting = on;
            // Only the first start, or a start after the key was cleared, takes the chosen case.
            // An existing choice is kept.
            if (on && CollectCaseKey.Length == 0) CollectCaseKey = State.CaseKey ?? string.Empty;
            // The panel is made again if it was closed and disposed, so it is never null after
            // this line.
            if (collectPanel == null || collectPanel.IsDisposed) collectPanel = new CollectPanel();
            if (on) { collectPanel.RefreshList(); collectPanel.Show(); }
            else collectPanel.Hide();
            State.Redraw();
            RefreshTray();
        }

        // A piece at the end of the list; the first one decides the child when none is chosen.
        public void AddToCollected(CaptureItem it)
        {
            // SetCollecting may be refused by the licence, so the state is checked again before
            // the piece is added.
            if (!State.Collecting) { SetCollecting(true); if (!State.Collecting) return; }
            // Reached only when no case was chosen when collecting began, since SetCollecting
            // already took State.CaseKey when there was one.
            if (Collected.Count == 0 && CollectCaseKey.Length == 0) CollectCaseKey = it.CaseKey ?? string.Empty;
            Collected.Add(it);
            collectPanel.RefreshList();
            State.Redraw();
        }

        public void SetCollectCase(string key)
        {
            CollectCaseKey = key ?? string.Empty;
            if (collectPanel != null && !collectPanel.IsDisposed) collectPanel.RefreshList();
        }

        // The pieces that are words rather than saved files.
        public int TextPieces { get { return Collected.FindAll(it => !it.IsSavedFile && (it.Text ?? string.Empty).Trim().Length > 0).Count; } }

        /// <summary>
        /// A saved file contributes its CollectLine, and words contribute their trimmed text.
        /// </summary>
        static string Line(CaptureItem it) { return it.IsSavedFile ? it.CollectLine : (it.Text ?? string.Empty).Trim(); }

        static string SourceOf(CaptureItem it)
        {
            // The date is always day, full month name and year in British English, whatever the
            // machine's culture.
            return "Source: " + (string.IsNullOrEmpty(it.Source) ? "the screen" : it.Source) + ", " + it.When.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("en-GB"));
        }

        // All pieces in order, each with its source, as plain text and as HTML.
        public void CopyBundle()
        {
            StringBuilder text = new StringBuilder(), html = new StringBuilder();
            foreach (CaptureItem it in Collected)
            {
                // Each piece is followed by a blank line. TrimEnd below drops the one after the
                // last piece.
                text.Append(Line(it)).Append("\r\n(").Append(SourceOf(it)).Append(")\r\n\r\n");
                // Encoding comes before the <br> tags are added, or they would be escaped too.
                // CRLF becomes LF first so that one line break gives one <br>, not two.
                html.Append("<p>").Append(WebUtility.HtmlEncode(Line(it)).Replace("\r\n", "\n").Replace("\n", "<br>"))
                    .Append("<br><i>").Append(WebUtility.HtmlEncode(SourceOf(it))).Append("</i></p>");
            }
            // With nothing collected this still copies, an empty bundle noted as "Copied 0
            // pieces".
            SetClipboard(text.ToString().TrimEnd(), html.ToString(), "Copied " + Collected.Count + (Collected.Count == 1 ? " piece" : " pieces") + ", with their sources",
                CollectCase() != null ? "For " + CollectCase().Name : string.Empty);
        }

        // The pieces in a Word document or a PDF in the child's Background folder (Documents\TextSnap
        // with no child), named as the panel's footer says.
        public void SaveBundle(string kind)
        {
            CaseInfo ci = CollectCase();
            try
            {
                string dir = ci == null ? Folder(null) : BackgroundFolder(ci);
                Directory.CreateDirectory(dir);
                // Any kind other than "pdf" gives a Word document.
                string path = FreeName(dir, ChildFileName(ci, "Evidence", DateTime.Now), kind == "pdf" ? ".pdf" : ".docx");
                string title = "Evidence" + (ci != null ? " for " + ci.Name : string.Empty);
                if (kind == "pdf")
                {
                    PdfWriter pdf = new PdfWriter();
                    // The block tags are "h" for the title, "p" for a piece and "i" for its
                    // source, in reading order.
                    List<KeyValuePair<string, string>> blocks = new List<KeyValuePair<string, string>>();
                    blocks.Add(new KeyValuePair<string, string>("h", title));
                    foreach (CaptureItem it in Collected)
                    {
                        blocks.Add(new KeyValuePair<string, string>("p", Line(it)));
                        blocks.Add(new KeyValuePair<string, string>("i", SourceOf(it)));
                    }
                    pdf.AddText(blocks);
                    pdf.Save(path);
                }
                else WriteDocx(path, title, Collected);
                SavedNote("Saved as " + (kind == "pdf" ? "a PDF" : "a Word document") + (ci != null ? " in " + ci.First + "'s Background folder" : string.Empty), path);
            }
            catch (Exception e)
            {
                // The whole exception is logged, stack included, and only its message is shown.
                Native.Log("Save collected: " + e);
                Toast.Pop("Couldn't save the pieces", e.Message, "warn");
            }
        }

        // The plainest Word document: the title, then each piece's lines and its source in italics.
        static void WriteDocx(string path, string title, List<CaptureItem> pieces)
        {
            // SecurityElement.Escape turns &, <, >, quotes and apostrophes into entities, so a
            // piece cannot break the XML. xml:space="preserve" keeps leading and trailing spaces.
            Func<string, string, string> para = (text, props) =>
                "<w:p><w:r>" + (props.Length > 0 ? "<w:rPr>" + props + "</w:rPr>" : string.Empty) + "<w:t xml:space=\"preserve\">" + SecurityElement.Escape(text) + "</w:t></w:r></w:p>";
            // Size is in half-points, so 32 gives a 16 pt bold title.
            StringBuilder body = new StringBuilder(para(title, "<w:b/><w:sz w:val=\"32\"/>"));
            foreach (CaptureItem it in pieces)
            {
                // A w:t keeps no line breaks, so each line of a piece becomes its own paragraph.
                foreach (string line in Line(it).Replace("\r\n", "\n").Split('\n')) body.Append(para(line, string.Empty));
                body.Append(para(SourceOf(it), "<w:i/><w:color w:val=\"666666\"/>"));
            }
            // ZipArchiveMode.Create opens the file as new and fails if it exists, so an existing
            // file is deleted first.
            if (File.Exists(path)) File.Delete(path);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Action<string, string> part = (name, xml) =>
                {
                    // UTF-8 without a byte-order mark, since each part begins with its own XML
                    // declaration.
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                        w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
                };
                // These three parts are the least a Word package needs: the content types, the
                // root relationship, and the document.
                part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                    "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
                part("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                // The page size is in twentieths of a point: 11906 by 16838 is 210 by 297 mm (A4).
                // Margins of 1134 are 2 cm each.
                part("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + body +
                    "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"1134\" w:right=\"1134\" w:bottom=\"1134\" w:left=\"1134\"/></w:sectPr></w:body></w:document>");
            }
        }
    }
}
