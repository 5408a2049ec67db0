/*
 * Defines the note record and two static lookups over HTTP. Each lookup fills out parameters with
 * raw response text and an error string instead of throwing, and logs failures through Native.Log.
 * Grok.Look makes two GET calls in order: a full-text search, then a preview of the first slug
 * found in that search. Lumi.Ask makes a single POST of a fixed-shape JSON body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TextSnap
{
    // ------------------------------------------------------------------ the store

    public class NoteRec
    {
        /// <summary>
        /// SnapBridge.Add passes 0 to NoteStore.Put when it creates a note, and an existing Id when
        /// it appends to one.
        /// </summary>
        public long Id;
        public DateTime Created;
        public DateTime Updated;
        public bool Pinned;
        /// <summary>
        /// Deleted notes stay in NoteStore.All; the bridge's search and its /v1/note lookup skip
        /// them.
        /// </summary>
        public bool Deleted;
        public long SyncedAt;
        public string Title = string.Empty;
        public string Body = string.Empty;
        /// <summary>
        /// Each new instance gets a fresh value in "N" format, which is 32 hex digits with no
        /// hyphens.
        /// </summary>
        public string Guid = System.Guid.NewGuid().ToString("N");
    }

    // Looks a subject up on Grokipedia. Failures are logged and handed back, never thrown.
    public static class Grok
    {
        /// <summary>
        /// Synchronous GET that returns the body decoded as UTF-8; ms sets both the response and
        /// the read/write timeouts. A non-2xx status makes GetResponse throw, and the exception
        /// passes up to Look.
        /// </summary>
        static string Get(string url, int ms)
        {
            // Adds TLS 1.2 to the process-wide protocol set without removing others; a failure
            // here is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = "GET"; r.Accept = "application/json"; r.Timeout = ms; r.ReadWriteTimeout = ms;
            r.UserAgent = "ValtatraSnap/2.8.12 (Windows)";
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        // Two calls: find the subject's page, then ask for its content. Returns the raw JSON of
        // each.
        public static void Look(string q, out string search, out string page, out string err)
        {
            // Outputs start null, so a caller can tell how far it got: search set and page null
            // means no slug matched or the second call failed.
            search = null; page = null; err = null;
            try
            {
                search = Get("https://grokipedia.com/api/full-text-search?query=" + Uri.EscapeDataString(q) + "&limit=4&offset=0", 12000);
                // Takes the first "slug" string value, allowing backslash-escaped characters
                // inside the quotes; Regex.Unescape then undoes escapes such as \/ before the slug
                // is URL-escaped again.
                Match m = Regex.Match(search, "\"slug\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                if (m.Success)
                {
                    string slug = Regex.Unescape(m.Groups[1].Value);
                    page = Get("https://grokipedia.com/api/page-preview?slug=" + Uri.EscapeDataString(slug) + "&content=1", 20000);
                }
            }
            catch (Exception e)
            {
                // Only the message is kept; search may still hold the first response.
                err = e.Message;
                Native.Log("Grokipedia: " + e.Message);
            }
        }
    }

    // Asks the Lumipedia synthesis function for an answer, in one call with the role of an
    // educational psychologist.
    public static class Lumi
    {
        const string Api = "https://YOUR_PROJECT_ID.supabase.co/functions/v1/lumipedia-crawl?mode=synth";
        public static void Ask(string q, out string json, out string err)
        {
            json = null; err = null;
            try
            {
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                JavaScriptSerializer js = new JavaScriptSerializer();
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["q"] = q;
                body["lang"] = "en";
                body["country"] = "uk";
                body["role"] = "Educational psychologist";
                // "local" is sent as an empty JSON array and "only" as false.
                body["local"] = new object[0];
                body["only"] = false;
                byte[] data = Encoding.UTF8.GetBytes(js.Serialize(body));
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Api);
                r.Method = "POST"; r.ContentType = "application/json"; r.Accept = "application/json";
                // 180000 ms is three minutes, well above the 12 and 20 second limits used by Grok.
                r.Timeout = 180000; r.ReadWriteTimeout = 180000;
                r.UserAgent = "ValtatraSnap/2.8.12 (Windows)";
                r.Headers["Origin"] = "https://encyclopedia-site.example";
                r.Referer = "https://encyclopedia-site.example/lumipedia/";
                // ContentLength is set before GetRequestStream, so the body goes out with a fixed
                // length.
                r.ContentLength = data.Length;
                using (Stream rs = r.GetRequestStream()) rs.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    json = sr.ReadToEnd();
            }
            catch (WebException e)
            {
                // A non-2xx answer lands here with its body still on the response, so the caller
                // gets that body and a short error. Request ids are stripped from the logged body.
                if (e.Response != null)
                {
                    // Reading the error body is best effort; if it fails, json stays null and only
                    // the status is reported.
                    try { using (StreamReader sr = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8)) json = sr.ReadToEnd(); }
                    catch { }
                    // For example, a 500 answer gives err "HTTP 500".
                    err = "HTTP " + (int)((HttpWebResponse)e.Response).StatusCode;
                }
                else err = e.Status + " " + e.Message;
            }
            catch (Exception e) { err = e.Message; }
            // The body is added to the log line only when it is shorter than 300 characters; for
            // example "req_ab12" is logged as "req".
            if (err != null) Native.Log("Lumipedia: " + err + (json != null && json.Length < 300 ? " " + Regex.Replace(json, @"req_[A-Za-z0-9]+", "req") : string.Empty));
        }
    }

}
