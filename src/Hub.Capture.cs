using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TextSnap
{
    // The capture run: an overlay on every screen, then what the chosen mode does with the area.
    public partial class App
    {
        IntPtr sourceWindow = IntPtr.Zero;
        string sourceTitle = string.Empty;
        // The newest capture of words, for the "speak" shortcut.
        public CaptureItem LastCapture;

        void Capture() { OpenOverlays(false, false, Captured, null, null); }

        // History's Capture button: the window steps aside first, and comes back afterwards.
        public void DelayedCapture(int ms, Action then)
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = Math.Max(1, ms) };
            t.Tick += delegate { t.Stop(); t.Dispose(); OpenOverlays(false, false, Captured, then, null); };
            t.Start();
        }

        // One overlay on every screen, all sharing State, closed together when one finishes. The
        // case is the one the working window's title names, else the one chosen before; the mode
        // is the one given, else the last one used.
        void OpenOverlays(bool areaOnly, bool recording, Action<CaptureEventArgs> done, Action then, string mode)
        {
            if (State.Overlays.Count > 0) return;
            sourceWindow = Win.SourceWindow();
            sourceTitle = Native.WindowTitle(sourceWindow);
            CaseInfo named = Cases.FromTitle(sourceTitle);
            if (named != null) State.CaseKey = named.Key;
            else if (Cases.Find(State.CaseKey) == null) State.CaseKey = string.Empty;
            if (mode == null) mode = Settings.Str("LastMode", "text");
            State.Mode = Array.IndexOf(Overlay.Modes, mode) >= 0 ? mode : "text";
            State.AreaOnly = areaOnly;
            State.Recording = recording;
            State.CollectCount = Collected.Count;
            Screen here = Screen.FromPoint(Cursor.Position);
            foreach (Screen s in Screen.AllScreens)
            {
                Overlay o = new Overlay(s, State) { HasBar = s.DeviceName == here.DeviceName };
                o.Done += delegate(object sender, CaptureEventArgs e)
                {
                    CloseOverlays();
                    try { done(e); } catch (Exception ex) { Native.Log("Capture: " + ex); }
                    if (then != null) then();
                };
                o.CaseMenuRequested += delegate
                {
                    CasePicker.Open(o, o.PointToScreen(Point.Round(o.CaseMenuPoint)), true, State.CaseKey,
                        key => { State.CaseKey = key; State.Redraw(); });
                };
                o.CollectToggled += delegate { SetCollecting(!State.Collecting); };
                o.PagesRequested += delegate { AddPage(); };
                o.HistoryRequested += delegate { WebUi.Open("history"); };
                o.RecordRequested += delegate { Record(); };
                State.Overlays.Add(o);
                o.Show();
            }
            Overlay main = State.Overlays.Find(x => x.HasBar) ?? State.Overlays[0];
            main.Activate();
            Win.ForceFront(main.Handle);
            Native.Log("Capture opened over " + State.Overlays.Count + " screens, mode " + State.Mode);
        }

        void CloseOverlays()
        {
            Overlay[] all = State.Overlays.ToArray();
            State.Overlays.Clear();
            foreach (Overlay o in all) o.Close();
        }

        // What the working window is called, as a source: its cleaned title, else its program.
        string SourceName()
        {
            string s = TextTidy.CleanSource(sourceTitle);
            return s.Length > 0 ? s : Win.ProcessName(sourceWindow);
        }

        void Captured(CaptureEventArgs e)
        {
            if (e.Cancelled || e.Image == null) return;      // Esc leaves no trace
            string mode = State.Mode, caseKey = State.CaseKey, source = SourceName();
            if (mode == "picture") { Picture(e.Image, Cases.Find(caseKey), source); return; }
            if (mode != "text" && mode != "explain" && !License.Allows("mode")) { e.Image.Dispose(); return; }
            if (mode == "qr") { ReadQr(e.Image, caseKey, source); return; }
            Bitmap shot = e.Image;
            string lang = Language;
            // Reading takes a moment; the windows stay responsive meanwhile.
            Thread t = new Thread(delegate()
            {
                OcrPage page = null; string error = null;
                try { page = OcrEngine.Read(shot, lang); }
                catch (Exception ex) { error = ex.Message; Native.Log("OCR: " + ex.Message); }
                finally { shot.Dispose(); }
                UiControl.BeginInvoke((Action)delegate { Read(mode, page, error, caseKey, source); });
            });
            t.IsBackground = true;
            t.Start();
        }

        // What each mode does with the words read.
        void Read(string mode, OcrPage page, string error, string caseKey, string source)
        {
            if (error != null) { Toast.Pop("The text couldn't be read", error, "warn"); return; }
            string text = page.Text(Settings.Bool("KeepLineBreaks", true));
            if (text.Trim().Length == 0) { Toast.Pop("No text found there", "Try a larger area, or zoom in first", "warn"); return; }
            CaseInfo ci = Cases.Find(caseKey);
            CaptureItem it = new CaptureItem { When = DateTime.Now, Kind = mode, CaseKey = caseKey, Source = source, Text = text };
            switch (mode)
            {
                case "table":
                    TableData table = TableData.FromPage(page);
                    it.Text = table.ToTsv().TrimEnd();
                    it.Extra = table.ToHtml();
                    Keep(it);
                    SetClipboard(it.Text, it.Extra, "Copied the table", table.Rows.Count + " rows, " + (table.Rows.Count > 0 ? table.Rows[0].Count : 0) + " columns");
                    break;
                case "scores":
                    Keep(it);
                    new ScoresWindow(it, ScoreReader.Read(text), ci).Show();
                    break;
                case "contact":
                    Keep(it);
                    new ContactWindow(it, ContactReader.Read(text), ci).Show();
                    break;
                case "explain":
                    Explain(text);
                    break;
                default:
                    it.Kind = "text";
                    Keep(it);
                    SetClipboard(text, null, null, null);
                    Noted(it, ci);
                    break;
            }
        }

        // Into history (when it is kept) and into the pieces being collected.
        void Keep(CaptureItem it)
        {
            if (!it.IsSavedFile) LastCapture = it;       // what "speak" reads: words, not a saved file
            if (Settings.Bool("KeepHistory", true)) HistoryStore.Add(it);
            if (State.Collecting) AddToCollected(it);
        }

        static readonly Regex Link = new Regex(@"\b(https?://|www\.)[^\s<>""]+[^\s<>"".,;:)]", RegexOptions.IgnoreCase);
        static readonly Regex Mail = new Regex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}");

        // The note after a capture: the text, Read aloud, and a link or email it holds.
        void Noted(CaptureItem it, CaseInfo ci)
        {
            List<ToastAction> actions = new List<ToastAction>();
            actions.Add(new ToastAction("Read aloud", false, () => Speech.Say(it.Text)));
            if (Settings.Bool("OfferLinks", true))
            {
                Match url = Link.Match(it.Text), mail = Mail.Match(it.Text);
                if (url.Success) { string u = url.Value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + url.Value : url.Value; actions.Insert(0, new ToastAction("Open the link", true, () => Native.Open(u))); }
                else if (mail.Success) actions.Insert(0, new ToastAction("Write an email", true, () => Native.Open("mailto:" + mail.Value)));
            }
            Toast.Pop("Copied" + (ci != null ? " for " + ci.Name : string.Empty), Short(it.Text), "ok", actions.ToArray());
        }

        static string Short(string s) { s = s.Trim(); return s.Length > 160 ? s.Substring(0, 160).TrimEnd() + "…" : s; }

        void ReadQr(Bitmap shot, string caseKey, string source)
        {
            ZXing.Result r;
            using (shot)
            {
                ZXing.BarcodeReader reader = new ZXing.BarcodeReader { AutoRotate = true };
                reader.Options.TryHarder = true;
                reader.Options.PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE };
                r = reader.Decode(shot);
            }
            if (r == null || string.IsNullOrEmpty(r.Text)) { Toast.Pop("No QR code found there", "Draw round the whole code, with a little space", "warn"); return; }
            CaptureItem it = new CaptureItem { When = DateTime.Now, Kind = "qr", CaseKey = caseKey, Source = source, Text = r.Text };
            Keep(it);
            SetClipboard(r.Text, null, null, null);
            Match url = Link.Match(r.Text);
            if (url.Success) Toast.Pop("Copied the QR code's address", Short(r.Text), "ok", new ToastAction("Open it", true, () => Native.Open(url.Value)));
            else Toast.Pop("Copied the QR code", Short(r.Text), "ok");
        }

        // The pack's explanation of a term the text holds, else the page Grokipedia finds for it.
        void Explain(string text)
        {
            string known = ThinkPack.Explain(text);
            if (known != null) { Explained(known); return; }
            string q = Regex.Replace(text, @"\s+", " ").Trim();
            if (q.Length > 80) q = q.Substring(0, 80);
            Thread t = new Thread(delegate()
            {
                string search, page, err;
                Grok.Look(q, out search, out page, out err);
                UiControl.BeginInvoke((Action)delegate
                {
                    if (err != null) Toast.Pop("Couldn't look that up", "Grokipedia didn't answer: " + err, "warn");
                    else if (page == null) Toast.Pop("Nothing found for “" + Short(q) + "”", "Grokipedia has no page on it", "warn");
                    else Explained(Summary(page));
                });
            });
            t.IsBackground = true;
            t.Start();
        }

        void Explained(string what)
        {
            Toast.Pop("What it means", Short(what.Length > 400 ? what.Substring(0, 400) : what), "ok",
                new ToastAction("Read aloud", false, () => Speech.Say(what)));
        }

        // A page preview's title and its description, or the first sentences of its content.
        static string Summary(string pageJson)
        {
            Dictionary<string, object> d = null;
            try { d = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(pageJson); } catch { }
            if (d == null) return string.Empty;
            object inner;
            if (d.TryGetValue("page", out inner) && inner is Dictionary<string, object>) d = (Dictionary<string, object>)inner;
            Func<string, string> get = k => { object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v).Trim() : string.Empty; };
            string about = get("description");
            if (about.Length == 0) about = get("summary");
            if (about.Length == 0)
            {
                string content = Regex.Replace(Regex.Replace(get("content"), @"(?m)^#+\s.*$", string.Empty), @"\s+", " ").Trim();
                Match two = Regex.Match(content, @"^(.+?[.!?])\s+(.+?[.!?])(\s|$)");
                about = two.Success ? two.Groups[1].Value + " " + two.Groups[2].Value : content;
            }
            string title = get("title");
            return title.Length > 0 ? title + ": " + about : about;
        }
    }
}
