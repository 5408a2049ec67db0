/*
 * Drives the settings window on the program's UI thread through Ui. Each test opens the window at
 * a named section, finds controls by type and caption, and checks what each page changes in the
 * running App, the saved settings, the case roots, the history or the registry. Each test closes
 * the window it opened once its checks pass. Key presses go straight into the window's key handler
 * by reflection, not through the message loop, so recording a shortcut works without keyboard
 * focus.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TextSnap.Tests
{
    // The Settings window's jobs, done in the window the tray opens.
    public class SettingsTests
    {
        /// <summary>
        /// Opens the window at the section and then looks it up in a second call, so the lookup
        /// runs after ShowWindow has returned. Open gives the last open SettingsWindow.
        /// </summary>
        static SettingsWindow Show(string section)
        {
            Ui.Do(() => SettingsWindow.ShowWindow(section));
            return Ui.Do(() => Ui.Open<SettingsWindow>());
        }

        /// <summary>
        /// Searches every nested control of the form, depth first, on the UI thread and returns the
        /// first match. First throws when nothing matches, which fails the test at that point.
        /// </summary>
        static T Find<T>(Form f, Func<T, bool> which) where T : Control
        {
            return Ui.Do(() => Ui.All(f).OfType<T>().First(which));
        }

        static void PressKey(Form f, Keys keys)
        {
            // The method is inherited and protected, so GetMethod needs NonPublic and Instance to
            // find it. Its result is ignored, and the effect is read from the button caption and
            // the App instead.
            MethodInfo m = typeof(SettingsWindow).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance);
            Ui.Do(() => { object[] args = { new Message(), keys }; m.Invoke(f, args); });
        }

        [Fact]
        public void ShortcutChangedInSettingsIsRegisteredAndKeptAfterARestart()
        {
            App app = Ui.App;
            SettingsWindow w = Show("Shortcuts");
            // The speak shortcut's button is found by its caption, which must equal the text the
            // App reports for that hotkey.
            FlatButton b = Find<FlatButton>(w, x => x.Text == app.Key("speak").Text);
            Ui.Do(() => b.PerformClick());
            // Clicking starts recording, and the caption shows it.
            Assert.Equal("Press the keys", Ui.Do(() => b.Text));
            PressKey(w, Keys.K);                                   // a plain letter is refused
            Assert.Equal("Press the keys", Ui.Do(() => b.Text));
            // With modifiers the combination is taken. The caption, the App's text and the
            // registration change together, and the empty Failed list shows that the new key
            // registered.
            PressKey(w, Keys.K | Keys.Control | Keys.Alt);
            Assert.Equal("Ctrl Alt K", Ui.Do(() => b.Text));
            Assert.Equal("Ctrl Alt K", app.KeyText("speak"));
            Assert.Empty(HotkeyHost.Failed);
            // A fresh Hotkey for the same id gets its Text only from Load, so a match shows that
            // the key was stored and not just held in the live object.
            Hotkey again = new Hotkey("speak", "Read", 0, 0);      // what the next start reads
            again.Load();
            Assert.Equal("Ctrl Alt K", again.Text);

            // A key still recording when another page is chosen is dropped: the keys pressed there
            // are not taken for it.
            b = Find<FlatButton>(w, x => x.Text == "Ctrl Alt K");
            Ui.Do(() => b.PerformClick());
            // Recording starts again, then the section list moves to its third entry before any
            // key arrives.
            Ui.Do(() => Find<ListBox>(w, x => true).SelectedIndex = 2);
            PressKey(w, Keys.J | Keys.Control | Keys.Alt);
            // The key pressed after the page change was not recorded.
            Assert.Equal("Ctrl Alt K", app.KeyText("speak"));
            Ui.Do(() => w.Close());
        }

        [Fact]
        public void AreaFolderIsCountedRecolouredRenamedAndRemoved()
        {
            // A unique temporary root holds two case-like folders and a Templates folder. The
            // label check below expects 2 cases, so Templates is not counted.
            string root = Path.Combine(Path.GetTempPath(), "Cases " + Guid.NewGuid().ToString("N"));
            foreach (string child in new[] { "Mina Castell 12.03.2016", "CASTELL Joe 04.11.2015", "Templates" })
                Directory.CreateDirectory(Path.Combine(root, child));
            // The list is cleared first so that Single below sees only this root.
            Ui.Do(() => { Cases.Roots.Clear(); Cases.AddRoot(root); });
            CaseRoot r = Cases.Roots.Single();
            SettingsWindow w = Show("Case folders");
            Assert.Contains(Ui.Do(() => Ui.All(w).OfType<Label>().Select(l => l.Text).ToList()), t => t == root + "  ·  2 cases");

            // The colour button's caption is the name of the current colour taken modulo 4. Each
            // click steps one colour on and wraps, so colour 3 becomes 0.
            string colour = Palette.AreaColourNames[r.Colour % 4];
            int before = r.Colour;
            Ui.Do(() => Ui.All(w).OfType<FlatButton>().First(x => x.Text == colour).PerformClick());
            Assert.Equal((before + 1) % 4, r.Colour);
            // The saved CaseRoots string already holds the new colour and the path, separated by
            // bars.
            Assert.Contains("|" + r.Colour + "|" + root, Settings.Str("CaseRoots", ""));

            // Rename asks for the name in a small dialog.
            Ui.Later(() => Ui.All(Ui.Open<SettingsWindow>()).OfType<FlatButton>().First(x => x.Text == "Rename").PerformClick());
            // Rename is clicked with Later because its dialog is modal and would block Invoke. The
            // test then waits for the visible dialog by its title.
            Assert.True(Ui.WaitFor(() => Application.OpenForms.OfType<ThemedForm>().Any(f => f.Text == "Valtatra Snap" && f.Visible)));
            Ui.Do(() =>
            {
                Form ask = Application.OpenForms.OfType<ThemedForm>().First(f => f.Text == "Valtatra Snap");
                // The name is typed with spaces around it, and the check below expects it trimmed.
                Ui.All(ask).OfType<TextBox>().First().Text = "  North area ";
                Ui.All(ask).OfType<FlatButton>().First(x => x.Text == "Save").PerformClick();
            });
            Assert.True(Ui.WaitFor(() => r.Name == "North area"));
            // The name is saved at the start of the root's entry.
            Assert.StartsWith("North area|", Settings.Str("CaseRoots", ""));

            // Remove is clicked with Do and checked straight after, so the root goes without any
            // dialog.
            Ui.Do(() => Ui.All(Ui.Open<SettingsWindow>()).OfType<FlatButton>().First(x => x.Text == "Remove").PerformClick());
            Assert.DoesNotContain(r, Cases.Roots);
            // Comparing against a non-empty default tells an empty saved value apart from the
            // default.
            Assert.Equal(string.Empty, Settings.Str("CaseRoots", "x"));
            Ui.Do(() => Ui.Open<SettingsWindow>().Close());
        }

        [Fact]
        public void ReadingPageListsTheEnginesLanguagesAndSavesItsSwitches()
        {
            App app = Ui.App;
            // The language table maps eng to English, and eng is the current language, so the
            // combo box must show English.
            Assert.Equal("English", app.Languages["eng"]);
            Assert.Equal("eng", app.Language);
            SettingsWindow w = Show("Reading text");
            ComboBox lang = Find<ComboBox>(w, x => true);
            Assert.Equal("English", Ui.Do(() => (string)lang.SelectedItem));
            // The switch is found by its AccessibleName, the same key it writes.
            Switch keep = Find<Switch>(w, x => x.AccessibleName == "KeepLineBreaks");
            Ui.Do(() => keep.Checked = false);
            // Each read uses the opposite default, so the check passes only if the switch wrote
            // the value.
            Assert.False(Settings.Bool("KeepLineBreaks", true));
            Ui.Do(() => keep.Checked = true);
            Assert.True(Settings.Bool("KeepLineBreaks", false));
            Ui.Do(() => w.Close());
        }

        [Fact]
        public void HearItSpeaksWithTheVoiceStandIn()
        {
            string dir = Path.Combine(Path.GetTempPath(), "speech");
            // Counting existing wav files first lets the wait tell a new file from files left by
            // earlier runs.
            int before = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.wav").Length : 0;
            SettingsWindow w = Show("Read aloud");
            Ui.Do(() => Find<FlatButton>(w, x => x.Text == "Hear it").PerformClick());
            // Waits up to 15 seconds for one more wav file, and for the file whose name sorts last
            // to exceed 10000 bytes, so an empty or barely started file does not pass.
            Assert.True(Ui.WaitFor(() => Directory.Exists(dir) && Directory.GetFiles(dir, "*.wav").Length > before
                && new FileInfo(Directory.GetFiles(dir, "*.wav").Max()).Length > 10000, 15000));
            Ui.Do(() => w.Close());
        }

        [Fact]
        public void DeleteAllHistoryAsksFirstThenEmptiesIt()
        {
            // One item is added so that the delete has something to remove.
            Ui.Do(() => HistoryStore.Add(new CaptureItem { When = DateTime.Now, Text = "Mina reads well" }));
            SettingsWindow w = Show("History");
            // The delete button opens a modal confirmation, so it is clicked with Later and the
            // test waits for any visible modal form.
            Ui.Later(() => Ui.All(Ui.Open<SettingsWindow>()).OfType<FlatButton>().First(x => x.Text == "Delete all history").PerformClick());
            Assert.True(Ui.WaitFor(() => Application.OpenForms.Cast<Form>().Any(f => f.Modal && f.Visible)));
            // Setting DialogResult to OK closes the modal as accepted, and only then does the
            // history empty.
            Ui.Do(() => Application.OpenForms.Cast<Form>().First(f => f.Modal).DialogResult = DialogResult.OK);
            Assert.True(Ui.WaitFor(() => HistoryStore.Items.Count == 0));
            Ui.Do(() => Ui.Open<SettingsWindow>().Close());
        }

        [Fact]
        public void StartWithWindowsSwitchWritesTheRunKey()
        {
            SettingsWindow w = Show("About");
            Switch s = Find<Switch>(w, x => x.AccessibleName == "StartWithWindowsUi");
            Ui.Do(() => s.Checked = true);
            Assert.True(Ui.App.StartsWithWindows);
            // Switching on writes a value named for the program under the current user's Run key,
            // a quoted path to the program's exe.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith("TextSnap.exe\"", (string)k.GetValue("TextSnap"));
            Ui.Do(() => s.Checked = false);
            Assert.False(Ui.App.StartsWithWindows);
            Ui.Do(() => w.Close());
        }
    }
}
