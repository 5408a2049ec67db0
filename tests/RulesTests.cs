/*
 * Pins rules shared across the app, mostly as direct input and expected output checks. The store
 * tests instead write real files in the data folder and reload them to see what survives.
 * ReloadHistory clears the history store's cached list so that its file is read again. Tests that
 * change the environment or the registered roots set them back, so later tests see the app as it
 * started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace TextSnap.Tests
{
    // The rules the start and the shared pieces rest on.
    public class RulesTests
    {
        /// <summary>
        /// Capitalised surnames become title case, including after an apostrophe, and the
        /// surname-comma form is turned round. A reference is taken from before or after the name,
        /// and a trailing all-capitals word on a plain name goes into neither name nor reference.
        /// </summary>
        [Theory]
        [InlineData("Mina Castell 12.03.2016", "Mina Castell", "", "name-dob")]
        [InlineData("Castell, Mina AB12345", "Mina Castell", "AB12345", "surname-ref")]
        [InlineData("CASTELL Joe", "Joe Castell", "", "surname")]
        [InlineData("123456 - Aoife O'BRIEN", "Aoife O'Brien", "123456", "ref-name")]
        [InlineData("Sam Smith-Jones EHCNA", "Sam Smith-Jones", "", "name")]
        public void CaseFolderNamesAreRead(string folder, string name, string reference, string pattern)
        {
            // Parsing needs only the folder name here; the pattern tells which layout matched.
            CaseInfo c = Cases.Parse(null, "", folder);
            Assert.Equal(name, c.Name);
            Assert.Equal(reference, c.Ref);
            Assert.Equal(pattern, c.Pattern);
        }

        [Fact]
        public void CaseDepthIsFoundUnderSchoolFoldersAndTitlesFindTheLongestName()
        {
            string root = Path.Combine(Path.GetTempPath(), "Depth " + Guid.NewGuid().ToString("N"));
            // Case folders sit inside school folders, and two of the names share a prefix.
            foreach (string p in new[] { "Oak Primary School/Sam Lee 01.02.2017", "Oak Primary School/Sam Leeson 03.04.2016", "Elm Academy/Castell, Mina" })
                Directory.CreateDirectory(Path.Combine(root, p));
            // Case folders are found one level below the root.
            Assert.Equal(1, Cases.DetectDepth(root));
            Ui.Do(() => Cases.AddRoot(root));
            // Both Sam Lee and Sam Leeson begin the title; the longer name wins, and its school
            // folder becomes the group.
            CaseInfo found = Cases.FromTitle("Sam Leeson advice.docx - Word");
            Assert.Equal("Sam Leeson", found.Name);
            Assert.Equal("Oak Primary School", found.Group);
            // A title naming no case gives null.
            Assert.Null(Cases.FromTitle("Notepad"));
            Ui.Do(() => { Cases.Roots.RemoveAll(r => r.Path == root); Cases.SaveRoots(); });
        }

        [Fact]
        public void HotkeyTextAndItsSavedForm()
        {
            // The text spells out each modifier and then the key; a key code of zero reads Not
            // set, whatever the modifiers.
            Assert.Equal("Ctrl Shift Page Down", new Hotkey("x", "X", Native.MOD_CONTROL | Native.MOD_SHIFT, 0x22).Text);
            Assert.Equal("Alt F12", new Hotkey("x", "X", Native.MOD_ALT, 0x7B).Text);
            Assert.Equal("Not set", new Hotkey("x", "X", Native.MOD_ALT, 0).Text);
            Settings.Set("Key_broken", "ctrl+k");
            // Modifier 2 with key 0x4B are the defaults Load keeps here, shown as Ctrl K.
            Hotkey h = new Hotkey("broken", "B", 2, 0x4B);
            h.Load();                                    // not "mods,vk": the defaults stay
            Assert.Equal("Ctrl K", h.Text);
        }

        [Fact]
        public void VaultLocksAndUnlocksAndReadsOldPlainFiles()
        {
            byte[] plain = Encoding.UTF8.GetBytes("Mina Castell, Year 4");
            // Locked bytes carry a marker that IsLocked recognises and don't contain the plain
            // text.
            byte[] locked = Vault.Lock(plain);
            Assert.True(Vault.IsLocked(locked));
            Assert.DoesNotContain("Mina", Encoding.UTF8.GetString(locked));
            Assert.Equal(plain, Vault.Unlock(locked));
            // Unlock passes bytes with no lock marker back unchanged, which lets old plain files
            // still be read.
            Assert.Equal(plain, Vault.Unlock(plain));
        }

        /// <summary>
        /// Sets the store's private static list to null; the tests below rely on the next read of
        /// Items loading the file again.
        /// </summary>
        static void ReloadHistory() { typeof(HistoryStore).GetField("items", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null); }

        [Fact]
        public void HistoryFileIsLockedAndItsOldFormatsStillLoad()
        {
            string file = Path.Combine(Native.DataDir, "history.dat");
            Ui.Do(() =>
            {
                // Clearing and then adding one item rewrites the history file, which is checked as
                // locked next.
                HistoryStore.Clear();
                HistoryStore.Add(new CaptureItem { When = new DateTime(2026, 3, 5), Kind = "table", CaseKey = "/c/Mina", Source = "Word", Text = "a\tb", Extra = "<table>" });
            });
            Assert.True(Vault.WasLocked(file));
            ReloadHistory();
            CaptureItem back = HistoryStore.Items.Single();
            // Every field written comes back after the reload.
            Assert.Equal(new object[] { "table", "/c/Mina", "Word", "a\tb", "<table>" }, new object[] { back.Kind, back.CaseKey, back.Source, back.Text, back.Extra });

            // Writes the old plain format: ticks, a tab and the Base64 of the UTF-8 text on each
            // line. A row whose ticks don't parse is skipped.
            string B(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
            File.WriteAllText(file, new DateTime(2025, 1, 1).Ticks + "\t" + B("oldest") + "\n" + "bad\trow\n");
            ReloadHistory();
            Assert.Equal("oldest", HistoryStore.Items.Single().Text);
            // After loading a plain file, the store reports that it still needs locking.
            Assert.True(HistoryStore.NeedsLock);
            Ui.Do(() => HistoryStore.Clear());
        }

        [Fact]
        public void HistoryNotesAndSnippetsThatCantBeReadAreSetAsideNotWrittenOver()
        {
            // The current data home is kept, then replaced with a fresh temp path, which moves
            // Native.DataDir so the real stores aren't touched.
            string mine = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "Unread " + Guid.NewGuid().ToString("N")));
            try
            {
                Directory.CreateDirectory(Native.DataDir);
                // Content the stores can't read, written to all three store files.
                byte[] unread = Encoding.ASCII.GetBytes("TSV1 locked on another computer");
                string[] names = { "history.dat", "notes.dat", "snippets.dat" };
                foreach (string name in names) File.WriteAllBytes(Path.Combine(Native.DataDir, name), unread);
                ReloadHistory();
                Ui.Do(() =>
                {
                    // Each store gets new content and saves it, which would otherwise replace the
                    // unread file.
                    HistoryStore.Add(new CaptureItem { When = DateTime.Now, Text = "new capture" });
                    NoteStore.Load();
                    NoteStore.Put(0, "New note", "Seen today\n");
                    Snippets.Load();
                    Snippets.Save();
                });
                // Each unreadable file is set aside, byte for byte, under its name plus a suffix
                // ending in .unread.
                foreach (string name in names)
                    Assert.Equal(unread, File.ReadAllBytes(Directory.GetFiles(Native.DataDir, name + ".*.unread").Single()));
                ReloadHistory();
                // The history file now holds only the new capture.
                Assert.Equal("new capture", HistoryStore.Items.Single().Text);
            }
            finally
            {
                // The real data home is put back and all three stores reload from it.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", mine);
                ReloadHistory();
                Ui.Do(() => { NoteStore.Load(); Snippets.Load(); });
            }
        }

        [Fact]
        public void SnippetsAreSeededOnceAndKeptLocked()
        {
            string file = Path.Combine(Native.DataDir, "snippets.dat");
            Assert.True(File.Exists(file));              // the start seeded the sign-off
            Assert.True(Vault.WasLocked(file));
            Snippet s = Snippets.Add("Report attached", "Dear {cursor}", "", "Emails");
            Assert.Same(s, Snippets.ByKey(s.Key));       // a key of its own
            // Reloading from the locked file brings the snippet back with its name and text.
            Snippets.Load();
            Assert.Contains(Snippets.All, x => x.Name == "Report attached" && x.Text == "Dear {cursor}");
            File.Delete(file);
            Snippets.Load();                             // deleted on purpose: not seeded again
            Assert.Empty(Snippets.All);
        }

        [Fact]
        public void LogScrubTakesOutPathsAndAddresses()
        {
            // Windows and Unix paths become a placeholder naming the file's extension, and an
            // email address becomes [email]. Version numbers and fractions with dots or slashes
            // are left alone.
            Assert.Equal("Couldn't open [a docx file path]", LogScrub.Clean(@"Couldn't open C:\Users\amy\Mina Castell.docx"));
            Assert.Equal("Sent by [email]: [a png file path]", LogScrub.Clean("Sent by amy@school.org: /home/amy/pic.png"));
            Assert.Equal("Version 2.8.12 of 3/4", LogScrub.Clean("Version 2.8.12 of 3/4"));
        }

        [Fact]
        public void FilesAreNamedAndPlacedByCase()
        {
            string folder = Path.Combine(Path.GetTempPath(), "Mina " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "02 Background info"));
            CaseInfo mina = new CaseInfo { Name = "Mina Castell", Folder = folder };
            // A case's background folder is its existing 02 Background info subfolder.
            Assert.Equal(Path.Combine(folder, "02 Background info"), App.BackgroundFolder(mina));
            // With no case, the default folder is TextSnap inside the user's personal folder.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TextSnap"), App.Folder(null));
            // A child file name is the case name, the kind, and the time as year-month-day
            // followed by hours and minutes with no separator.
            Assert.Equal("Mina Castell Evidence 2026-03-05 1430", App.ChildFileName(mina, "Evidence", new DateTime(2026, 3, 5, 14, 30, 0)));
            // Characters not allowed in file names and trailing dots go and spaces are collapsed;
            // a name left empty becomes Capture.
            Assert.Equal("Report Word a b", App.SafeName("Report: Word <a|b>..."));
            Assert.Equal("Capture", App.SafeName("?*"));
        }

        [Fact]
        public void SavedFileAndThumbnailComeFromExtra()
        {
            // For a picture, Extra holds the saved file and the thumbnail separated by a bar.
            CaptureItem pic = new CaptureItem { Kind = "picture", Extra = "/c/Mina/shot.png|/data/pictures/7.thumb.png" };
            Assert.Equal("/c/Mina/shot.png", App.FileOf(pic));
            Assert.Equal("/data/pictures/7.thumb.png", App.ThumbOf(pic));
            // Other kinds give neither, even when Extra contains a bar.
            CaptureItem text = new CaptureItem { Kind = "table", Extra = "<table>|x.png" };
            Assert.Equal(string.Empty, App.FileOf(text));
            Assert.Equal(string.Empty, App.ThumbOf(text));
        }

        [Fact]
        public void CopiedTextGoesOnTheClipboardWithItsHtmlAndSource()
        {
            CaptureItem it = new CaptureItem { When = new DateTime(2026, 3, 5), Source = "Word, Mina advice.docx", Text = "Mina reads well.\r\n" };
            // The source and the capture day are added after a blank line.
            Assert.Equal("Mina reads well.\r\n\r\n(Source: Word, Mina advice.docx, 5 March 2026)", App.WithSource(it));
            Ui.Do(() => Ui.App.SetClipboard("a\tb", "<table><tr><td>a</td><td>b</td></tr></table>", "Copied the table", ""));
            // The plain text passed to SetClipboard is what GetText reads back.
            Assert.Equal("a\tb", Ui.Do(() => Clipboard.GetText()));
            // é takes two bytes in UTF-8, so the fragment offsets are checked as byte positions.
            // Each offset is the ten characters after its label, and the bytes between the two
            // must decode to the fragment.
            string html = App.CfHtml("<b>é</b>");
            int start = int.Parse(html.Substring(html.IndexOf("StartFragment:") + 14, 10));
            int end = int.Parse(html.Substring(html.IndexOf("EndFragment:") + 12, 10));
            Assert.Equal("<b>é</b>", Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(html), start, end - start));
        }

        [Fact]
        public void ThemeSettingPicksThePaletteAndMessagesCarryTheirFields()
        {
            Settings.Set("Theme", "dark");
            Assert.True(Palette.Current.Dark);
            Settings.Set("Theme", "light");
            Assert.False(Palette.Current.Dark);
            // In the light palette, area 5 is the teal colour.
            Assert.Equal(Palette.Current.Teal, Palette.Current.Area(5));
            // Msg takes a type, then alternating keys and values; values keep their own type, so
            // days stays an int.
            Dictionary<string, object> m = HomeWindow.Msg("licence", "status", "trial", "days", 14);
            Assert.Equal("licence", m["type"]);
            Assert.Equal(14, m["days"]);
            HomeWindow.Push("meta");                     // no page open: nothing to tell
        }
    
        [Fact]
        public void SnippetFieldsShowWhatIsMissingAndTheCursorCountsFromTheEnd()
        {
            Settings.Set("AssessorName", string.Empty);
            int after;
            // Field names match regardless of case, missing values show as bracketed prompts, and
            // the cursor marker is taken out.
            Assert.Equal("Dear , [first name] ([reference]) and [clipboard].\n**[your name]**", Fields.Fill("Dear {cursor}, {FIRST} ({ref}) and {clipboard}.\n**{assessor}**", null, null, out after));
            // after counts the characters from the cursor to the end of the plain text, so the
            // bold markers around the assessor prompt aren't counted.
            Assert.Equal(", [first name] ([reference]) and [clipboard].\n[your name]".Length, after);
            Fields.Fill("No cursor here", null, "x", out after);
            // With no cursor marker, after is 0.
            Assert.Equal(0, after);
            // Plain drops the bold markers and the trailing left-to-right mark.
            Assert.Equal("Kind regards\nAda", Fields.Plain("Kind regards\n**Ada**\u200E"));
            // Html turns bold markers into b tags, escapes the ampersand, and turns CRLF into br.
            Assert.Equal("<b>Ada</b> &amp; Co<br>x", Fields.Html("**Ada** & Co\r\nx"));
        }

        [Fact]
        public void PastedHtmlKeepsOnlyThePickersTags()
        {
            string word = "<html><head><style>p { margin: 0 }</style></head><body><!--[if gte mso 9]>x<![endif]-->" +
                "<p class=MsoNormal style='color:red'><span lang=EN-GB>Mina <b>reads</b></span><o:p></o:p></p><p>&nbsp;</p>" +
                "<a href=\"https://example.org\" onclick=\"steal()\">link</a><img src=x></body></html>";
            // Paragraphs become div and an empty paragraph becomes a div holding br. The b tag and
            // a link's href stay. Styles, comments, spans, namespaced tags, event handlers and
            // images are dropped.
            Assert.Equal("<div>Mina <b>reads</b></div><div><br></div><a href=\"https://example.org\">link</a>", Fields.CleanHtml(word));
            Assert.Equal(string.Empty, Fields.CleanHtml(null));
        }

        [Fact]
        public void UpdateManifestsAreRefusedUnlessNewerSafeAndChecked()
        {
            // Versions compare part by part as numbers, so 11 beats 9; a missing part counts as 0,
            // and text that isn't a version compares lower.
            Assert.True(Updater.Compare("2.8.11", "2.8.9") > 0);
            Assert.Equal(0, Updater.Compare("2.8", "2.8.0"));
            Assert.Equal(-1, Updater.Compare("two", "2.8.0"));
            // A download must be https on the expected domain or one of its subdomains. A
            // lookalike name, or the domain used as a label of another host, fails.
            Assert.True(Updater.SafeUrl("https://downloads.valtatra.com/a.exe"));
            Assert.False(Updater.SafeUrl("http://valtatra.com/a.exe"));
            Assert.False(Updater.SafeUrl("https://notvaltatra.com/a.exe"));
            Assert.False(Updater.SafeUrl("https://valtatra.com.evil.org/a.exe"));
            string sha = new string('b', 64);
            // Parse returns a message for each refusal, and null when the version is not newer.
            Assert.Equal("The update information couldn't be read", Updater.Parse("not json"));
            Assert.Equal("The download address isn't on valtatra.com", Updater.Parse("{\"version\":\"3.0.0\",\"url\":\"https://example.org/a.exe\",\"sha256\":\"" + sha + "\"}"));
            Assert.Equal("The update has no checksum, so Valtatra Snap won't install it", Updater.Parse("{\"version\":\"3.0.0\",\"url\":\"https://valtatra.com/a.exe\"}"));
            Assert.Null(Updater.Parse("{\"version\":\"2.8.12\",\"url\":\"nowhere\"}"));   // nothing newer, nothing checked
        }

        /// <summary>
        /// Months count only when complete. A birthday on the 20th against a reference day of the
        /// 10th leaves the last month short, giving 7 years 11 months. Exact years drop the months,
        /// one year keeps 0 months, under a year shows only months, and a birth after the reference
        /// day gives empty text.
        /// </summary>
        [Theory]
        [InlineData(2015, 3, 20, 2023, 3, 10, "7 years 11 months")]
        [InlineData(2015, 3, 10, 2023, 3, 10, "8 years")]
        [InlineData(2022, 3, 10, 2023, 3, 10, "1 year 0 months")]
        [InlineData(2022, 10, 10, 2023, 3, 10, "5 months")]
        [InlineData(2023, 3, 11, 2023, 3, 10, "")]
        public void AgeIsInYearsAndMonthsAsReportsSayIt(int y, int m, int d, int oy, int om, int od, string age)
        {
            Assert.Equal(age, Work.Age(new DateTime(y, m, d), new DateTime(oy, om, od)));
        }
}
}
