using System;
using System.Collections.Generic;

namespace TextSnap
{
    // The web window: the page in ui\index.html inside WebView2.
    public class HomeWindow : ThemedForm
    {
        static HomeWindow open;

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
            open.Send(parts);
        }

        // Placeholder until the web window's own issue: nothing here opens the page yet, so
        // WebUi falls back to the plain windows.
        public static void Open(string view, long id, string caseKey)
        {
            throw new NotSupportedException("the web window isn't built yet");
        }

        void Send(string parts) { }
    }
}
