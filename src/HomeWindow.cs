using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace TextSnap
{
    // The web window: the page in ui\index.html inside WebView2. The page posts messages; Handle
    // answers each one, and Push sends the parts that changed.
    public class HomeWindow : ThemedForm
    {
        static HomeWindow open;
        readonly WebView2 web;
        readonly string first;
        readonly long firstId;

        HomeWindow(string view, long id)
        {
            Text = "Valtatra Snap";
            first = view; firstId = id;
            CentreOnCursorScreen(S(1180), S(800));
            MinimumSize = new System.Drawing.Size(S(760), S(520));
            web = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(web);
            Shown += delegate { Begin(); };
        }

        async void Begin()
        {
            try
            {
                await web.EnsureCoreWebView2Async(null);
                // The page is served from the program's own folder under a name of its own, never
                // from the internet.
                web.CoreWebView2.SetVirtualHostNameToFolderMapping("textsnap.app", Path.Combine(WebUi.LibDir, "ui"),
                    Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Deny);
                web.CoreWebView2.WebMessageReceived += delegate(object s, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
                {
                    Dictionary<string, object> m = null;
                    try { m = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); } catch { }
                    if (m != null) Handle(m, Post);
                };
                web.CoreWebView2.Navigate("https://textsnap.app/index.html");
                Go(first, firstId);
            }
            catch (Exception e)
            {
                WebUi.Failed(e.Message);
                Close();
                WebUi.Open(first, firstId, null);
            }
        }

        void Post(Dictionary<string, object> msg)
        {
            try { if (!IsDisposed && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(msg)); }
            catch (Exception e) { Native.Log("Web window: " + e.Message); }
        }

        void Go(string view, long id) { Post(Msg("go", "view", view, "id", id)); }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (open == this) open = null;
            base.OnFormClosed(e);
        }

        // One message for the page: its type, then names and values in turn.
        // Example: Msg("update", "status", "current") gives { type: "update", status: "current" }.
        public static Dictionary<string, object> Msg(string type, params object[] pairs)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["type"] = type;
            for (int i = 0; i + 1 < pairs.Length; i += 2) d[Convert.ToString(pairs[i])] = pairs[i + 1];
            return d;
        }

        // Sends the named parts ("meta", "notes", "snippets", "collect") to the open page; with no
        // page open there is nobody to tell.
        public static void Push(string parts)
        {
            if (open == null || open.IsDisposed) return;
            foreach (string p in parts.Split(',')) open.Post(Part(p.Trim()));
        }

        // The views the plain windows hold go to them, as WebUi's fallback does; the others open
        // in the one web window.
        public static void Open(string view, long id, string caseKey)
        {
            switch (view)
            {
                case "settings": SettingsWindow.ShowWindow(null); return;
                case "folders": SettingsWindow.ShowWindow("Case folders"); return;
                case "collect": App.Instance.SetCollecting(true); return;
                case "history": HistoryWindow.ShowWindow(); return;
            }
            if (open == null || open.IsDisposed) { open = new HomeWindow(view, id); open.Show(); }
            else { open.Go(view, id); open.Activate(); }
            // The picker opens where the person was typing, kept on that screen.
            if (view == "snippets")
            {
                System.Drawing.Point at = Win.CaretOrMouse(Win.SourceWindow());
                System.Drawing.Rectangle area = Screen.FromPoint(at).WorkingArea;
                open.Location = new System.Drawing.Point(Math.Max(area.Left, Math.Min(at.X, area.Right - open.Width)), Math.Max(area.Top, Math.Min(at.Y, area.Bottom - open.Height)));
            }
        }

        // The state of one part of the page.
        public static Dictionary<string, object> Part(string name)
        {
            switch (name)
            {
                case "notes": return Msg("notes", "notes", NoteStore.State(), "bin", NoteStore.BinState());
                case "snippets":
                    List<object> list = new List<object>();
                    foreach (Snippet s in Snippets.All)
                        list.Add(Msg("snippet", "id", s.Id, "name", s.Name, "key", s.Key, "group", s.Group, "text", s.Text, "uses", s.Uses));
                    return Msg("snippets", "snippets", list, "groups", Snippets.Groups);
                case "collect":
                    return Msg("collect", "count", App.Instance == null ? 0 : App.Instance.Collected.Count, "on", App.Instance != null && App.Instance.State.Collecting);
                default:
                    return Msg("meta", "sync", NoteSync.State(), "licence", License.State(), "update", Updater.State(), "word", Work.Word, "profession", Work.Profession);
            }
        }

        static string Str(Dictionary<string, object> m, string k) { object v; return m.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : string.Empty; }
        static long Id(Dictionary<string, object> m) { long id; long.TryParse(Str(m, "id"), out id); return id; }

        // Answers a message from the page. reply may be called later, on the UI thread, for what
        // takes a while (a look-up, a file search).
        public static void Handle(Dictionary<string, object> m, Action<Dictionary<string, object>> reply)
        {
            Control ui = App.Instance == null ? null : App.Instance.UiControl;
            Action<Dictionary<string, object>> later = d => { if (ui != null && ui.IsHandleCreated) ui.BeginInvoke(reply, d); else reply(d); };
            Action<ThreadStart> work = a => { Thread t = new Thread(a) { IsBackground = true }; t.Start(); };
            try
            {
                switch (Str(m, "type"))
                {
                    case "ready": reply(Part("meta")); reply(Part("notes")); reply(Part("snippets")); break;
                    // The stores push "notes" to the page themselves when they save.
                    case "note.save": reply(Msg("saved", "id", NoteStore.Put(Id(m), Str(m, "title"), Str(m, "body")).Id)); break;
                    case "note.delete": NoteStore.Delete(Id(m)); break;
                    case "note.restore": NoteStore.Restore(Id(m)); break;
                    case "note.purge": NoteStore.Purge(Id(m)); break;
                    case "note.remind":
                        DateTime when;
                        Reminders.Move(Id(m), DateTime.TryParseExact(Str(m, "when"), "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out when) ? when : DateTime.MinValue);
                        break;
                    case "pic.paste":
                    case "pic.file":
                        string pic = Str(m, "type") == "pic.paste" ? NotePics.FromBase64(Str(m, "data")) : NotePics.FromFile(Str(m, "path"));
                        reply(pic == null ? Msg("error", "message", "That picture couldn't be read") : Msg("pic", "name", pic, "markdown", "![](notepic:" + pic + ")"));
                        break;
                    case "pic.get":
                        byte[] bytes = NotePics.Read(Str(m, "name"));
                        if (bytes != null) reply(Msg("pic.data", "name", Str(m, "name"), "data", "data:image/" + (Str(m, "name").EndsWith(".jpg") ? "jpeg" : "png") + ";base64," + Convert.ToBase64String(bytes)));
                        break;
                    case "files":
                        string q = Str(m, "q");
                        FileSearch.Find(q, hits => later(Msg("files", "q", q, "hits", hits)));
                        break;
                    case "file.open":
                        if (FileSearch.Allowed(Str(m, "path"))) Native.Open(Str(m, "path"));
                        else reply(Msg("error", "message", "Only files in your case folders open from here"));
                        break;
                    case "grok":
                        string gq = Str(m, "q");
                        work(delegate { string search, page, err; Grok.Look(gq, out search, out page, out err); later(Msg("grok", "q", gq, "search", search, "page", page, "error", err)); });
                        break;
                    case "lumi":
                        string lq = Str(m, "q");
                        work(delegate { string json, err; Lumi.Ask(lq, out json, out err); later(Msg("lumi", "q", lq, "json", json, "error", err)); });
                        break;
                    case "sync.join":
                        string error = NoteSync.Join(Str(m, "folder"), Str(m, "pass"));
                        reply(Msg("sync.joined", "error", error)); reply(Part("meta"));
                        break;
                    case "sync.leave": NoteSync.Leave(); reply(Part("meta")); break;
                    case "licence.activate": reply(Msg("said", "view", "licence", "message", License.Activate(Str(m, "key")))); reply(Part("meta")); break;
                    case "licence.remove": License.Remove(); reply(Part("meta")); break;
                    case "buy": Native.Open(License.BuyUrl); break;
                    // The updater pushes "meta" to the page itself at each step.
                    case "update.check": Updater.Check(false); break;
                    case "update.download": Updater.Download(); break;
                    case "update.install": Updater.Install(); break;
                    case "support.report":
                        string report = Support.SendReport(Str(m, "what"));
                        reply(Msg("said", "view", "support", "message", "The report is saved in Documents\\TextSnap as “" + Path.GetFileName(report) + "”. Attach it to the email that opened.", "file", report));
                        break;
                    case "support.backup":
                    case "support.restore":
                        string said = Str(m, "type") == "support.backup" ? Support.Backup(open) : Support.Restore(open);
                        if (said != null) { reply(Msg("said", "view", "support", "message", said)); reply(Part("meta")); }
                        break;
                    case "work.set": Work.Set(Str(m, "profession"), Str(m, "word")); reply(Part("meta")); break;
                    case "work.starters":
                        int added = Work.AddStarters(Str(m, "profession"));
                        reply(Msg("said", "view", "work", "message", added == 0 ? "You have all the starter snippets already" : "Added " + added + (added == 1 ? " starter snippet" : " starter snippets")));
                        break;
                    case "snippet.paste": App.Instance.Paste(Snippets.Find(Id(m))); break;
                    case "snippet.new": App.Instance.SnippetFromClipboard(); break;
                    case "open": Open(Str(m, "view"), Id(m), null); break;
                    default: reply(Msg("error", "message", "Valtatra Snap doesn't know “" + Str(m, "type") + "”")); break;
                }
            }
            catch (Exception e)
            {
                Native.Log("Web window: " + e.Message);
                reply(Msg("error", "message", e.Message));
            }
        }
    }
}
