using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TextSnap
{
    // The pack of explanations the explain mode reads first: plain words for the terms reports
    // use, kept in the data folder as think-pack.json:
    //   { "version": "2026.1", "terms": [ { "term": "standard score", "also": ["SS"], "text": "…" } ] }
    // A newer pack comes with the update manifest, under "pack": { "version", "url", "sha256" },
    // and is taken only from valtatra.com and only when its checksum matches, as an update is.
    public static class ThinkPack
    {
        static string FilePath { get { return Path.Combine(Native.DataDir, "think-pack.json"); } }
        static Dictionary<string, object> pack;

        static Dictionary<string, object> Pack
        {
            get
            {
                if (pack == null)
                {
                    pack = new Dictionary<string, object>();
                    try { if (File.Exists(FilePath)) pack = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? pack; }
                    catch (Exception e) { Native.Log("Explanations pack: " + e.Message); }
                }
                return pack;
            }
        }

        public static string Version { get { object v; return Pack.TryGetValue("version", out v) ? Convert.ToString(v) : string.Empty; } }

        // The explanation of the longest term (or other name for it) found in the text, as
        // "Term: what it means"; null when the pack holds none of them.
        public static string Explain(string text)
        {
            object raw;
            if (string.IsNullOrEmpty(text) || !Pack.TryGetValue("terms", out raw) || !(raw is System.Collections.IEnumerable)) return null;
            string best = null; int bestLength = 0;
            foreach (object o in (System.Collections.IEnumerable)raw)
            {
                Dictionary<string, object> t = o as Dictionary<string, object>;
                if (t == null || !t.ContainsKey("term") || !t.ContainsKey("text")) continue;
                List<string> names = new List<string> { Convert.ToString(t["term"]) };
                object also;
                if (t.TryGetValue("also", out also) && also is System.Collections.IEnumerable && !(also is string))
                    foreach (object a in (System.Collections.IEnumerable)also) names.Add(Convert.ToString(a));
                foreach (string n in names)
                    if (n.Length > bestLength && Regex.IsMatch(text, @"(?<![\p{L}\d])" + Regex.Escape(n) + @"(?![\p{L}\d])", RegexOptions.IgnoreCase))
                    {
                        best = Convert.ToString(t["term"]) + ": " + Convert.ToString(t["text"]);
                        bestLength = n.Length;
                    }
            }
            return best;
        }

        // Takes the pack the update manifest names when it is newer than the one kept.
        public static void FetchIfNewer(string manifest)
        {
            try
            {
                Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(manifest);
                object o;
                Dictionary<string, object> p = d != null && d.TryGetValue("pack", out o) ? o as Dictionary<string, object> : null;
                if (p == null || !p.ContainsKey("version") || !p.ContainsKey("url") || !p.ContainsKey("sha256")) return;
                string version = Convert.ToString(p["version"]), url = Convert.ToString(p["url"]);
                string sha = Convert.ToString(p["sha256"]).Trim().ToLowerInvariant();
                if (Version.Length > 0 && Updater.Compare(version, Version) <= 0) return;
                if (!Updater.SafeUrl(url) || sha.Length != 64) { Native.Log("Explanations pack: not from valtatra.com or without a checksum"); return; }
                byte[] data;
                using (System.Net.WebClient c = new System.Net.WebClient()) data = c.DownloadData(url);
                string got;
                using (SHA256 h = SHA256.Create()) got = BitConverter.ToString(h.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
                if (got != sha) { Native.Log("Explanations pack: sha256 " + got + " expected " + sha); return; }
                new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));   // it must read
                string tmp = FilePath + ".tmp";
                File.WriteAllBytes(tmp, data);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
                pack = null;
                Native.Log("Explanations pack " + version + " taken");
            }
            catch (Exception e) { Native.Log("Explanations pack: " + e.Message); }
        }
    }
}
