using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TextSnap
{
    public static class Reminders
    {
        // A `[remind: 2026-09-30T09:00]` line anywhere in a note's body. Local
        // time, because that is what the user typed.
        static readonly Regex Line = new Regex(@"^\[remind: (\d{4}-\d\d-\d\dT\d\d:\d\d)\]\s*$", RegexOptions.Multiline);

        static Timer timer;

        public static void Start()
        {
            // Calling Start again does nothing.
            if (timer != null) return;
            timer = new Timer { Interval = 30000 };
            timer.Tick += delegate { Check(); };
            timer.Start();
            // A one-shot check after 8 s, so reminders already due at start do not wait for the
            // first 30-second tick.
            var first = new Timer { Interval = 8000 };
            first.Tick += delegate { first.Stop(); first.Dispose(); Check(); };
            first.Start();
        }

        static List<string> Fired()
        {
            string all = Settings.Str("RemindersFired", string.Empty);
            return new List<string>(all.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
        }

        static void MarkFired(string key)
        {
            var f = Fired();
            if (f.Contains(key)) return;
            f.Add(key);
            // The newest 200 keys are kept and the oldest are dropped first.
            if (f.Count > 200) f.RemoveRange(0, f.Count - 200);   // keep it bounded
            Settings.Set("RemindersFired", string.Join(";", f.ToArray()));
        }

        public static void Check()
        {
            try
            {
                var fired = Fired();
                DateTime now = DateTime.Now;
                foreach (NoteRec r in NoteStore.All)
                {
                    if (r.Deleted) continue;
                    // Each remind line of the note is checked, so a later line that is due isn't
                    // hidden by an earlier one that isn't yet.
                    foreach (Match m in Line.Matches(r.Body ?? string.Empty))
                    {
                        DateTime when;
                        // Parsed exactly and read as local time, to be compared with DateTime.Now.
                        if (!DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out when)) continue;
                        if (when > now) continue;
                        if (now - when > TimeSpan.FromDays(7)) continue;    // long past: do not resurrect it
                        // The key includes the time text, so a snoozed reminder gets a new key and
                        // fires again.
                        string key = r.Guid + "@" + m.Groups[1].Value;
                        if (fired.Contains(key)) continue;
                        MarkFired(key);
                        Show(r, when);
                        return;   // one at a time; the next one waits thirty seconds
                    }
                }
            }
            catch (Exception e) { Native.Log("Reminders: " + e.Message); }
        }

        static void Show(NoteRec n, DateTime at)
        {
            // Only the id is kept. Each toast action looks the note up again when it is clicked.
            long id = n.Id;
            string body = SnapBridge.Plain(n.Body);
            int nl = body.IndexOf('\n');
            // The first line is left out. The rest, cut to 120 characters, becomes the toast text.
            // If nothing is left, the due time is shown instead.
            body = nl >= 0 ? body.Substring(nl + 1).Trim() : string.Empty;
            if (body.Length > 120) body = body.Substring(0, 120).TrimEnd() + "…";
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
            Toast.Pop("Reminder: " + (string.IsNullOrEmpty(n.Title) ? "a note" : n.Title),
                      body.Length > 0 ? body : "Set for " + at.ToString("dddd d MMMM, HH:mm"),
                      "remind",
                      new[] {
                          new ToastAction("Open", true, delegate { WebUi.Open("notes", id, null); }),
                          new ToastAction("In an hour", false, delegate { Move(id, DateTime.Now.AddHours(1)); }),
                          // Done: remove the line, so it cannot fire next week.
                          new ToastAction("Done", false, delegate { Move(id, DateTime.MinValue); })
                      });
        }

        /// <summary>
        /// DateTime.MinValue means remove the reminder and add none. Every remind line in the body
        /// is removed before any new one is added.
        /// </summary>
        public static void Move(long id, DateTime to)
        {
            foreach (NoteRec n in NoteStore.All)
            {
                if (n.Id != id || n.Deleted) continue;
                string body = Line.Replace(n.Body ?? string.Empty, string.Empty).Replace("\n\n\n", "\n\n");
                if (to != DateTime.MinValue)
                {
                    string line = "[remind: " + to.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture) + "]";
                    // A `#tag` line at the foot stays the last line, so clicking a
                    // tag still works after the reminder has been snoozed.
                    string[] lines = body.TrimEnd().Split('\n');
                    string last = lines[lines.Length - 1].Trim();
                    // A foot line made only of tags, such as "#court #visit", stays last.
                    if (Regex.IsMatch(last, @"^(#[^\s#]+\s*)+$"))
                        body = string.Join("\n", lines, 0, lines.Length - 1).TrimEnd() + "\n\n" + line + "\n\n" + last + "\n";
                    else
                        body = body.TrimEnd() + "\n\n" + line + "\n";
                }
                // Only the first live note with this id is changed. If none has it, nothing is
                // written or pushed.
                NoteStore.Put(n.Id, n.Title, body);
                WebUi.Push("notes");
                return;
            }
        }
    }
}
