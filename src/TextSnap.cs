using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace TextSnap
{

/// <summary>
/// Thin wrappers over user32 and kernel32. Every helper catches its own exceptions and falls back
/// to a neutral value: null, zero, empty or false.
/// </summary>
public static class Win
{
	[DllImport("user32.dll", SetLastError = true)]
	public static extern bool AddClipboardFormatListener(IntPtr hwnd);
	[DllImport("user32.dll", SetLastError = true)]
	public static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
	[DllImport("user32.dll")]
	public static extern uint GetClipboardSequenceNumber();

	[DllImport("user32.dll")]
	public static extern bool IsClipboardFormatAvailable(uint format);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern uint RegisterClipboardFormat(string name);

	[DllImport("user32.dll")] public static extern bool OpenClipboard(IntPtr owner);
	[DllImport("user32.dll")] public static extern bool CloseClipboard();
	[DllImport("user32.dll")] public static extern IntPtr GetClipboardData(uint format);
	[DllImport("kernel32.dll")] public static extern IntPtr GlobalLock(IntPtr h);
	[DllImport("kernel32.dll")] public static extern bool GlobalUnlock(IntPtr h);
	[DllImport("kernel32.dll")] public static extern UIntPtr GlobalSize(IntPtr h);

	// Reads the raw Windows HTML Format block as UTF-8, which Word's CF_HTML is,
	// where the .NET clipboard reader assumes ANSI and mangles the punctuation.
	public static string ClipboardHtmlUtf8()
	{
		try
		{
			if (!OpenClipboard(IntPtr.Zero)) return null;
			try
			{
				IntPtr handle = GetClipboardData(RegisterClipboardFormat("HTML Format"));
				if (handle == IntPtr.Zero) return null;
				IntPtr ptr = GlobalLock(handle);
				if (ptr == IntPtr.Zero) return null;
				try
				{
					// GlobalSize can report more than the payload holds. The cap of 2,000,000
					// bytes keeps one huge copy from being read at all.
					int size = (int)GlobalSize(handle).ToUInt64();
					if (size <= 0 || size > 2000000) return null;
					byte[] bytes = new byte[size];
					Marshal.Copy(ptr, bytes, 0, size);
					// CF_HTML ends with a NUL. Anything after the first zero byte is padding and
					// must not reach the decoder. With no NUL the whole block is used.
					int end = Array.IndexOf(bytes, (byte)0);
					if (end < 0) end = size;
					return Encoding.UTF8.GetString(bytes, 0, end);
				}
				finally { GlobalUnlock(handle); }
			}
			finally { CloseClipboard(); }
		}
		catch { return null; }
	}
	[DllImport("user32.dll")]
	public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

	[StructLayout(LayoutKind.Sequential)]
	public struct GUITHREADINFO
	{
		public int cbSize;
		public int flags;
		public IntPtr hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
		public Native.RECT rcCaret;
	}
	[DllImport("user32.dll")] public static extern bool GetGUIThreadInfo(uint thread, ref GUITHREADINFO info);
	[DllImport("user32.dll")] public static extern bool ClientToScreen(IntPtr hwnd, ref Native.POINT p);

	// SetForegroundWindow alone does nothing when the caller is not the foreground:
	// Windows quietly lets it pass, so the focus stays where it was. Focus only moves
	// when the foreground thread lets it move, which it does if our thread is attached.
	[DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
	[DllImport("user32.dll")] static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
	[DllImport("user32.dll")] static extern bool BringWindowToTop(IntPtr hwnd);
	[DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
	[DllImport("user32.dll")] static extern IntPtr SetFocus(IntPtr hwnd);
	[DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);

	[DllImport("user32.dll")] public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

	public static void ForceFront(IntPtr hwnd)
	{
		try
		{
			IntPtr fg = Native.GetForegroundWindow();
			if (fg == hwnd) return;
			uint otherPid;
			// With no foreground window, the thread id stays 0 and no attach is tried.
			uint other = fg == IntPtr.Zero ? 0 : GetWindowThreadProcessId(fg, out otherPid);
			uint me = GetCurrentThreadId();
			// Attaching only when another thread holds the foreground. Attaching a thread to
			// itself fails. The finally detaches again so the two input queues never stay joined.
			bool attached = other != 0 && other != me && AttachThreadInput(me, other, true);
			try { BringWindowToTop(hwnd); SetForegroundWindow(hwnd); SetFocus(hwnd); }
			finally { if (attached) AttachThreadInput(me, other, false); }
		}
		catch { }
	}

	// Topmost is not vanity: the bar is found by a blind paste, so anything in
	// front of it when the user presses one of its shortcuts steals the focus.
	public static void OnTop(IntPtr hwnd)
	{
		// No SWP_NOACTIVATE: re-asserting topmost is what gets the bar back if an
		// app above it has taken the zoom.
		try { SetWindowPos(hwnd, new IntPtr(-1), 0, 0, 0, 0, 0x0040 /*SHOWWINDOW*/ | 0x0001 /*NOSIZE*/ | 0x0002 /*NOMOVE*/); } catch { }
	}

	public static string ClassOf(IntPtr hwnd)
	{
		// Class names longer than 127 characters come back cut short.
		try { var sb = new StringBuilder(128); GetClassName(hwnd, sb, 128); return sb.ToString(); }
		catch { return string.Empty; }
	}
	[DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

	[DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Native.POINT p);
	[DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
	[DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hwnd);
	[DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hwnd, int index);
	[DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);

	// Whether the key is held down right now.
	public static bool Down(int vk) { try { return (GetAsyncKeyState(vk) & 0x8000) != 0; } catch { return false; } }

	public static bool Has(string format)
	{
		try { return IsClipboardFormatAvailable(RegisterClipboardFormat(format)); }
		catch { return false; }
	}

	// The formats have to be READ, not merely present: some apps advertise
	// CanIncludeInClipboardHistory with a value that still allows the copy.
	public static bool PrivateCopy()
	{
		// Either of these formats marks the copy as private just by being present. The history
		// formats below have to be read.
		if (Has("ExcludeClipboardContentFromMonitorProcessing") || Has("Clipboard Viewer Ignore")) return true;
		if (Has("CanIncludeInClipboardHistory") || Has("CanUploadToCloudClipboard"))
		{
			bool no = false;
			try
			{
				if (OpenClipboard(IntPtr.Zero))
				{
					try
					{
						// Only the history flag is read. A copy that advertises
						// CanUploadToCloudClipboard and nothing else is not treated as private.
						foreach (string f in new string[] { "CanIncludeInClipboardHistory" })
						{
							IntPtr h = GetClipboardData(RegisterClipboardFormat(f));
							if (h == IntPtr.Zero) continue;
							IntPtr p = GlobalLock(h);
							if (p == IntPtr.Zero) continue;
							// A DWORD of zero in CanIncludeInClipboardHistory means the copy must
							// be kept out of history.
							if (Marshal.ReadInt32(p) == 0) no = true;
							GlobalUnlock(h);
						}
					}
					finally { CloseClipboard(); }
				}
			}
			catch { }
			if (no) return true;
		}
		return false;
	}
	public static string ProcessName(IntPtr hwnd)
	{
		try { uint pid; GetWindowThreadProcessId(hwnd, out pid); if (pid == 0) return string.Empty; using (var p = Process.GetProcessById((int)pid)) return p.ProcessName; }
		catch { return string.Empty; }
	}

	public static bool IsOwn(IntPtr hwnd)
	{
		try { uint pid; GetWindowThreadProcessId(hwnd, out pid); return pid == Process.GetCurrentProcess().Id; }
		catch { return false; }
	}
	public static IntPtr WindowAt(Point at)
	{
		try
		{
			IntPtr hit = WindowFromPoint(new Native.POINT { X = at.X, Y = at.Y });
			if (hit == IntPtr.Zero) return IntPtr.Zero;
			IntPtr root = GetAncestor(hit, 2 /*GA_ROOT*/);   // owner frame, not the popup
			if (root == IntPtr.Zero) root = hit;
			return IsOwn(root) ? IntPtr.Zero : root;
		}
		catch { return IntPtr.Zero; }
	}

	public static IntPtr SourceWindow()
	{
		IntPtr w = Native.GetForegroundWindow();
		int guard = 0;
		// The guard is shared by both loops, so the walk stops after 400 steps in total. If every
		// window below ours is skipped, the result is IntPtr.Zero.
		while (w != IntPtr.Zero && IsOwn(w) && guard++ < 400)
		{
			IntPtr next = GetWindow(w, 2 /*GW_HWNDNEXT*/);
			// Walks down the z-order past windows a user would not call the source: hidden ones,
			// our own, untitled ones and tool windows.
			while (next != IntPtr.Zero && (!IsWindowVisible(next) || IsOwn(next)
				|| Native.WindowTitle(next).Length == 0 || (GetWindowLong(next, -20 /*GWL_EXSTYLE*/) & 0x80 /*TOOLWINDOW*/) != 0) && guard++ < 400)
				next = GetWindow(next, 2);
			w = next;
		}
		return w;
	}

	// Where the user was working: the text caret if there is one, else the cursor.
	public static Point CaretOrMouse(IntPtr target)
	{
		try
		{
			uint pid; uint t = GetWindowThreadProcessId(target, out pid);
			var gti = new GUITHREADINFO(); gti.cbSize = Marshal.SizeOf(typeof(GUITHREADINFO));
			if (GetGUIThreadInfo(t, ref gti) && gti.hwndCaret != IntPtr.Zero)
			{
				// The bottom-left of the caret, so whatever is placed there sits just below the
				// line being typed.
				var p = new Native.POINT { X = gti.rcCaret.Left, Y = gti.rcCaret.Bottom };
				// A point of (0,0) is taken as a failed lookup, and the cursor position is used
				// instead.
				if (ClientToScreen(gti.hwndCaret, ref p) && (p.X != 0 || p.Y != 0)) return new Point(p.X, p.Y);
			}
		}
		catch { }
		return Cursor.Position;
	}

	// Shift Ctrl Alt Win: none of these belongs to the paste
	public static bool KeysHeld()
	{
		// Shift, Ctrl, Alt, then left and right Win.
		foreach (int k in new int[] { 0x10, 0x11, 0x12, 0x5B, 0x5C })
			if ((GetAsyncKeyState(k) & 0x8000) != 0) return true;
		return false;
	}

	// Presses and releases the key, with Ctrl held around it when asked.
	public static void Press(byte vk, bool ctrl)
	{
		// Ctrl goes down before the key and comes up after it. Otherwise the target would see a
		// bare keypress.
		if (ctrl) keybd_event(0x11, 0, 0, UIntPtr.Zero);
		keybd_event(vk, 0, 0, UIntPtr.Zero);
		keybd_event(vk, 0, 0x0002, UIntPtr.Zero);
		if (ctrl) keybd_event(0x11, 0, 0x0002, UIntPtr.Zero);
	}

}
public class Snippet
{
	public long Id;
	public string Name = string.Empty;
	public string Key = string.Empty;          // single letter
	public string Group = string.Empty;
	public string Text = string.Empty;         // plain, may contain {fields} and **markup**
	public string Html = string.Empty;         // rich form of the same
	public int Uses;
	public DateTime LastUsed;
}

public static class Snippets
{
	public static List<Snippet> All = new List<Snippet>();
	public static readonly string[] Groups = new string[] { "Signatures", "Report phrases", "Instructions", "Emails", "Other" };
	static long next = 1;
	public static bool NeedsLock;

	static string FilePath { get { return Path.Combine(Native.DataDir, "snippets.dat"); } }

	public static void Load()
	{
		All.Clear();
		try
		{
			if (File.Exists(FilePath))
			{
				// Stays true after loading a file that Vault did not report as locked, until the
				// next successful Save clears it.
				NeedsLock = !Vault.WasLocked(FilePath);
				foreach (string line in Vault.ReadLines(FilePath))
				{
					// One record per line, seven tab-separated fields. The text fields are Base64,
					// so tabs and newlines inside a snippet cannot split a record. Shorter lines
					// are skipped.
					string[] f = line.TrimEnd('\r').Split('\t');
					if (f.Length < 7) continue;
					Snippet s = new Snippet();
					// Ids are not stored. They are handed out fresh on every load from a counter
					// that never resets, so they are unique only within this run.
					s.Id = next++;
					s.Name = FromBase64(f[0]);
					s.Key = FromBase64(f[1]);
					s.Group = FromBase64(f[2]);
					s.Text = Fields.NoMarks(Fields.Repair(FromBase64(f[3])));
					s.Html = Fields.CleanHtml(FromBase64(f[4]));
					// An unreadable count leaves Uses at 0. Likewise, bad or non-positive ticks
					// leave LastUsed at its default.
					int.TryParse(f[5], out s.Uses);
					if (s.Group == "For Claude")
						s.Group = "Instructions";   // renamed: same place, better name
					long ticks; if (long.TryParse(f[6], out ticks) && ticks > 0) s.LastUsed = new DateTime(ticks);
					All.Add(s);
				}
			}
			else if (!Settings.Bool("SnippetsSeeded", false))
			{
				// Once, and then never again: a snippet you have deleted must stay deleted.
				Snippet s = new Snippet();
				s.Id = next++;
				s.Name = "Sign-off";
				s.Key = "S";
				s.Group = "Signatures";
				s.Text = "Kind regards,\n\n**{assessor}**";
				All.Add(s);
				Settings.Set("SnippetsSeeded", true);
				Save();
			}
		}
		catch (Exception ex)
		{
			Native.Log("Snippets load: " + ex.Message);
			Vault.SetAside(FilePath);   // so the next save doesn't write over the snippets it holds
		}
	}

	static string ToBase64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? string.Empty)); }
	/// <summary>
	/// Invalid Base64 becomes an empty string instead of failing the whole load.
	/// </summary>
	static string FromBase64(string s) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); } catch { return string.Empty; } }

	public static void Save()
	{
		try
		{
			StringBuilder sb = new StringBuilder();
			foreach (Snippet s in All)
				sb.Append(ToBase64(s.Name)).Append('\t').Append(ToBase64(s.Key)).Append('\t').Append(ToBase64(s.Group)).Append('\t')
				  .Append(ToBase64(s.Text)).Append('\t').Append(ToBase64(s.Html)).Append('\t').Append(s.Uses).Append('\t')
				  .Append(s.LastUsed.Ticks).Append('\n');
			Vault.WriteText(FilePath, sb.ToString());
			NeedsLock = false;
		}
		catch (Exception ex) { Native.Log("Snippets save: " + ex.Message); }
		// The page is told to refresh even when the write failed.
		WebUi.Push("snippets");
	}

	public static Snippet Find(long id) { foreach (Snippet s in All) if (s.Id == id) return s; return null; }
	public static Snippet ByKey(string key)
	{
		foreach (Snippet s in All)
			if (string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase)) return s;
		return null;
	}

	public static string FreeKey(string name)
	{
		string pref = (name ?? string.Empty).ToUpperInvariant();
		// The name's own letters are tried first, then the rest of the alphabet. For "Report": R,
		// E, then P is skipped, then O. Characters outside A–Z are passed over, and if all 24
		// usable keys are taken the result is empty.
		foreach (char c in pref + "ABCDEFGHIJKLMOQRSTUVWXYZ")   // N and P are the picker's own keys
			if (c >= 'A' && c <= 'Z' && c != 'P' && c != 'N' && ByKey(c.ToString()) == null) return c.ToString();
		return string.Empty;
	}

	public static Snippet Add(string name, string text, string html, string group)
	{
		Snippet s = new Snippet();
		s.Id = next++;
		s.Name = string.IsNullOrEmpty(name) ? "Snippet" : name;
		s.Text = text ?? string.Empty;
		s.Html = html ?? string.Empty;
		s.Group = string.IsNullOrEmpty(group) ? "Other" : group;
		s.Key = FreeKey(s.Name);
		All.Add(s);
		Save();
		return s;
	}

	public static string NameFrom(string text)
	{
		// Keep the words, and never cut one in half.
		string t = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
		if (t.Length <= 40) return t;
		// Searches backwards from index 40. A space past index 15 is cut at. Otherwise the cut
		// falls hard at 40, because the first words are too long to keep whole.
		int space = t.LastIndexOf(' ', 40);
		return t.Substring(0, space > 15 ? space : 40) + "…";
	}
}

public static class Fields
{
	// {year}/{school} have to be derived the way the record derives them.
	public static string Year(CaseInfo c)
	{
		if (c == null || !c.HasDob) return null;
		string phrase = SchoolYear.Phrase(SchoolYear.YearGroup(c.Dob, DateTime.Today));
		Match m = Regex.Match(phrase, @"Year (\d+)");
		// A phrase containing "Year 4" yields just "4". Any other phrase is returned with "In "
		// removed.
		return m.Success ? m.Groups[1].Value : phrase.Replace("In ", string.Empty);
	}

	public static string School(CaseInfo c)
	{
		if (c == null || string.IsNullOrEmpty(c.Group)) return null;
		string[] parts = c.Group.Split('›');
		// Runs from the last segment back to the first, so the deepest matching level of the group
		// path wins.
		for (int i = parts.Length - 1; i >= 0; i--)
			if (Regex.IsMatch(parts[i], "school|primary|academy|college|infant|junior|high|nursery|CE|C of E", RegexOptions.IgnoreCase))
				return parts[i].Trim();
		return null;
	}

	public static string Assessor()
	{
		string a = Settings.Str("AssessorName", string.Empty);
		return a.Length > 0 ? a : null;
	}

	// Replaces each {field}. When the field has nothing behind it, a bracketed note of
	// what is missing takes its place, so the assessor can see the gap.
	public static string Fill(string text, CaseInfo c, string clip, out int after)
	{
		string t = text ?? string.Empty;
		Dictionary<string, string> val = new Dictionary<string, string>();
		val["first"] = c == null ? null : c.First;
		val["name"] = c == null ? null : c.Name;
		val["year"] = Year(c);
		val["school"] = School(c);
		val["ref"] = c == null || c.Ref.Length == 0 ? null : c.Ref;
		val["date"] = DateTime.Today.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("en-GB"));
		val["assessor"] = Assessor();
		val["clipboard"] = clip;
		val["age"] = c != null && c.HasDob ? Work.Age(c.Dob, DateTime.Today) : null;
		val["dob"] = c != null && c.HasDob ? c.Dob.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("en-GB")) : null;
		string[] names = new string[] { "first", "name", "year", "school", "ref", "date", "assessor", "clipboard", "age", "dob" };
		string[] missing = new string[] { "first name", "name", "year", "school", "reference", "date", "your name", "clipboard", "age", "date of birth" };
		for (int i = 0; i < names.Length; i++)
		{
			// A for-loop variable is one shared variable across all iterations. Each delegate
			// needs its own copy, even though this one runs immediately.
			int j = i;
			// Names match in any case, so {School} also works. An empty field shows its note, so
			// {school} with no school becomes "[school]".
			t = Regex.Replace(t, "\\{" + names[j] + "\\}",
				delegate(Match m) { string v = val[names[j]]; return v == null ? "[" + missing[j] + "]" : v; },
				RegexOptions.IgnoreCase);
		}
		// Only the first {cursor} is taken, after the fields are filled. For "Hi {cursor}**Bob**",
		// after is Plain("**Bob**").Length = 3. A CRLF counts as one character.
		int cur = t.IndexOf("{cursor}", StringComparison.OrdinalIgnoreCase);
		after = 0;
		if (cur >= 0)
		{
			t = t.Remove(cur, 8);
			after = Plain(t.Substring(cur)).Replace("\r\n", "\n").Length;
		}
		return t;
	}

	// The plain form of a filled snippet: the bold markup and the bidi marks removed.
	public static string Plain(string t) { return NoMarks(Regex.Replace(t ?? string.Empty, @"\*\*(.+?)\*\*", "$1")); }

	// The bidi marks Java dialogues smuggle in: a snippet must arrive clean, or pasting
	// one into a report carries gibberish nobody typed there.
	public static string NoMarks(string t)
	{
		// LRM and RLM, the embedding and override marks U+202A–202E, and the isolates U+2066–2069.
		return Regex.Replace(t ?? string.Empty, "[\u200E\u200F\u202A-\u202E\u2066-\u2069]", string.Empty);
	}

	// Fixes writing that was stored while it carried the wrong alphabet inside it.
	public static string Repair(string t)
	{
		if (string.IsNullOrEmpty(t)) return t;
		// These sequences are how UTF-8 text looks after being read as code page 1252. Without
		// them, the text is returned untouched.
		if (t.IndexOf("â€") < 0 && t.IndexOf("Ã") < 0) return t;
		try
		{
			string fixedText = Encoding.UTF8.GetString(Encoding.GetEncoding(1252).GetBytes(t));
			// A replacement character means the round trip did not recover real UTF-8, so the
			// original is kept. If code page 1252 is unavailable, the original is kept as well.
			return fixedText.IndexOf('\uFFFD') < 0 ? fixedText : t;
		}
		catch { return t; }
	}

	// What survives from another application's formatting, down to the few tags the
	// picker itself uses.
	public static string CleanHtml(string html)
	{
		if (string.IsNullOrEmpty(html)) return string.Empty;
		string t = NoMarks(Repair(html));
		// Comments go first so tags inside them vanish with them. Style and script blocks then go
		// with their contents, or their text would survive the tag stripping below.
		t = Regex.Replace(t, @"<!--.*?-->", string.Empty, RegexOptions.Singleline);
		t = Regex.Replace(t, @"<(style|script|head|title|meta|xml)[^>]*>.*?</\1>", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase);
		t = Regex.Replace(t, @"<(meta|link|o:p|/o:p|\?xml)[^>]*>", string.Empty, RegexOptions.IgnoreCase);
		string[] keep = { "b", "strong", "i", "em", "u", "br", "p", "div", "a", "ul", "ol", "li", "table", "tr", "td", "th", "tbody", "thead" };
		// Unknown tags are dropped but their text stays. Every attribute goes, except an a tag's
		// href.
		t = Regex.Replace(t, @"<(/?)([a-zA-Z][a-zA-Z0-9:]*)([^>]*)>", delegate(Match m)
		{
			string name = m.Groups[2].Value.ToLowerInvariant();
			if (Array.IndexOf(keep, name) < 0) return string.Empty;
			bool closing = m.Groups[1].Value == "/";
			if (closing) return "</" + name + ">";
			if (name == "a")
			{
				Match href = Regex.Match(m.Groups[3].Value, @"href\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
				return href.Success ? "<a href=\"" + href.Groups[1].Value + "\">" : "<a>";
			}
			if (name == "br") return "<br>";
			return "<" + name + ">";
		});
		// An empty paragraph becomes a div with a br so the blank line keeps its height.
		t = Regex.Replace(t, @"<p>\s*(&nbsp;|\u00A0)?\s*</p>", "<div><br></div>");
		t = t.Replace("<p>", "<div>").Replace("</p>", "</div>");
		return t.Trim();
	}

	// Plain text becomes HTML for the rich paste only — line breaks and the bold marker
	// become real markup, so the rich paste lands formatted.
	public static string Html(string t)
	{
		// Encoding comes before the markup, so a "<" the user typed stays text while the inserted
		// b and br stay tags.
		string h = WebUtility.HtmlEncode(t ?? string.Empty);
		h = Regex.Replace(h, @"\*\*(.+?)\*\*", "<b>$1</b>");
		h = h.Replace("\r\n", "\n").Replace("\n", "<br>");
		return h;
	}
}

// A hidden message-only window that hears WM_CLIPBOARDUPDATE.
public class ClipWatcher : NativeWindow, IDisposable
{
	public ClipWatcher()
	{
		CreateParams cp = new CreateParams();
		cp.Caption = string.Empty;             // Mono cannot title a window with null
		// -3 is HWND_MESSAGE.
		if (Environment.OSVersion.Platform == PlatformID.Win32NT) cp.Parent = new IntPtr(-3);            // message-only window, which Mono's X11 driver can't make
		CreateHandle(cp);
		try { if (!Win.AddClipboardFormatListener(Handle)) Native.Log("Clipboard listener not added: " + Marshal.GetLastWin32Error()); }
		catch (Exception ex) { Native.Log("Clipboard listener: " + ex.Message); }
		delay = new System.Windows.Forms.Timer();
		// Debounce. A burst of updates keeps restarting the timer, so the clipboard is read once,
		// 150 ms after the last update.
		delay.Interval = 150;
		delay.Tick += delegate { delay.Stop(); Read(); };
	}

	System.Windows.Forms.Timer delay;
	public DateTime PausedUntil = DateTime.MinValue;
	public uint OwnSequence;
	public bool Paused { get { return DateTime.Now < PausedUntil; } }
	string lastText = string.Empty;
	public static bool On { get { return Settings.Bool("KeepClipboard", true); } }

	const int WM_CLIPBOARDUPDATE = 0x031D;
	protected override void WndProc(ref Message m)
	{
		if (m.Msg == WM_CLIPBOARDUPDATE) { delay.Stop(); delay.Start(); }
		base.WndProc(ref m);
	}

	// Password managers put the secret in the clipboard.
	public static string[] DefaultIgnored = new string[] { "Bitwarden", "1Password", "KeePass", "KeePassXC", "LastPass", "Dashlane", "NordPass", "Keeper" };

	public static List<string> Ignored()
	{
		string raw = Settings.Str("ClipIgnoreApps", string.Join(",", DefaultIgnored));
		List<string> list = new List<string>();
		foreach (string p in raw.Split(','))
			if (p.Trim().Length > 0) list.Add(p.Trim());
		return list;
	}
	void Read()
	{
		try
		{
			if (!On || Paused) return;
			uint seq = 0; try { seq = Win.GetClipboardSequenceNumber(); } catch { }
			// A sequence number of 0 means it could not be read. The own-copy check is skipped
			// then.
			if (seq != 0 && seq == OwnSequence) return;      // we wrote this ourselves
			if (Win.PrivateCopy()) return;      // a password manager, correctly declining

			IntPtr hwnd = Native.GetForegroundWindow();
			string proc = Win.ProcessName(hwnd);
			// Our own windows are ruled out before the ignore list. Ignore entries match as
			// substrings, so "KeePass" also covers "KeePassXC".
			if (Win.IsOwn(hwnd)) return;
			foreach (string p in Ignored())
				if (proc.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return;

			string titleNow = Native.WindowTitle(hwnd);
			string source = TextTidy.CleanSource(titleNow);
			string app = AppName(proc);
			if (source.Length == 0) source = app;
			else if (app.Length > 0 && source.IndexOf(app, StringComparison.OrdinalIgnoreCase) < 0) source = app + ", " + source;

			CaseInfo ci = Cases.FromTitle(titleNow);
			// Some apps put the clipboard in a state that makes GetDataObject throw, and it is
			// not a clean race: the same app can refuse on one paste and be fine on the next.
			// A few tries, each after a short breath for it to settle.
			IDataObject d = null;
			// At most four tries, with 40 ms after each failure.
			for (int attempt = 0; attempt < 4 && d == null; attempt++)
			{
				try { d = Clipboard.GetDataObject(); }
				catch { Thread.Sleep(40); }
			}
			if (d == null) return;

			if (d.GetDataPresent(DataFormats.UnicodeText) || d.GetDataPresent(DataFormats.Text))
			{
				string t = d.GetData(DataFormats.UnicodeText) as string ?? d.GetData(DataFormats.Text) as string;
				// Blank copies and copies over 400,000 characters are not kept.
				if (string.IsNullOrEmpty(t) || t.Trim().Length == 0 || t.Length > 400000) return;
				t = Fields.NoMarks(t);
				string html = string.Empty;
				try
				{
					// Decode before fragment extraction. Windows' HTML coordinates are
					// byte offsets, so cutting the reader's string copy places the
					// header and fragment boundaries in the wrong positions.
					string raw = Win.ClipboardHtmlUtf8();
					// HTML is read only alongside text, and a payload of 300,000 characters or
					// more is skipped.
					if (raw != null && raw.Length < 300000)
						html = Fields.CleanHtml(Fragment(raw));
				}
				catch { }
				App.Instance.RecordCopy(t, html, source, ci == null ? string.Empty : ci.Folder);
				lastText = t;
			}
			else if (d.GetDataPresent(DataFormats.FileDrop))
			{
				string[] files = d.GetData(DataFormats.FileDrop) as string[];
				if (files == null || files.Length == 0) return;
				// Names, joined as text: dragging a batch of files onto another app must give
				// that app something to receive — an empty clipboard is exactly what it refuses.
				App.Instance.RecordCopy(string.Join("\r\n", files), string.Empty, source, ci == null ? string.Empty : ci.Folder);
			}
			else if (d.GetDataPresent(DataFormats.Bitmap) && Settings.Bool("ClipPictures", true))
			{
				using (Image img = Clipboard.GetImage())
				{
					if (img == null) return;
					App.Instance.RecordCopiedImage((Bitmap)img, source, ci == null ? string.Empty : ci.Folder);
				}
			}
		}
		catch (Exception ex) { Native.Log("Clipboard history: " + ex.Message); }
	}

	// The program's own name, from its executable, because a window title rarely says it
	// plainly.
	static string AppName(string proc)
	{
		switch ((proc ?? string.Empty).ToLowerInvariant())
		{
			case "winword": return "Word";
			case "excel": return "Excel";
			case "outlook": case "olk": return "Outlook";
			case "msedge": return "Edge";
			case "chrome": return "Chrome";
			case "firefox": return "Firefox";
			case "ms-teams": case "teams": return "Teams";
			case "acrord32": case "acrobat": return "Acrobat";
			case "notepad": return "Notepad";
			case "explorer": return "File Explorer";
			case "claude": return "Claude";
			case "powerpnt": return "PowerPoint";
		}
		return proc ?? string.Empty;
	}

	// The body of a CF_HTML payload, without its byte-offset header.
	public static string Fragment(string raw)
	{
		int a = raw.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
		int b = raw.IndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
		// 20 is the length of "<!--StartFragment-->". Without both markers, everything from the
		// first tag on is used, which skips the header.
		if (a >= 0 && b > a) return raw.Substring(a + 20, b - a - 20);
		int open = raw.IndexOf('<');
		return open >= 0 ? raw.Substring(open) : string.Empty;
	}

	public void Dispose()
	{
		try { Win.RemoveClipboardFormatListener(Handle); } catch { }
		if (delay != null) delay.Dispose();
		try { DestroyHandle(); } catch (InvalidCastException) { ReleaseHandle(); }   // as HotkeyHost.Dispose, for Mono
	}
}

}
