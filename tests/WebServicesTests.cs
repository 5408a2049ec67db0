/*
 * Exercises the updater, the info pack and the two online look-ups against a local web server. The
 * server serves the web folder under HOME, which each test fills before it triggers a request.
 * Helpers build an installer that records its arguments, wait for a toast by title and body start,
 * wait for the updater to settle, and stop or start the server through its setup script. Requests
 * reach the program through WebWindowTests.Post, and replies come back through
 * WebWindowTests.Wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TextSnap.Tests
{
    // The update server, Grokipedia and Lumipedia, answered by the stand-in that tests/run starts
    // (stubs/web) from the folder web in the test's home: release files in downloads, pages in pages.
    public class WebServicesTests
    {
        static string Web(string name) { return Path.Combine(Environment.GetEnvironmentVariable("HOME"), "web", name); }

        /// <summary>
        /// Runs the setup script, at a fixed path relative to the test assembly, with the verb and
        /// the web folder. The script must print nothing.
        /// </summary>
        static void StandIn(string what) { Assert.Equal(string.Empty, Ui.Run(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(WebServicesTests).Assembly.Location), "../../../stubs/web/setup")), what + " \"" + Path.GetDirectoryName(Web("x")) + "\"")); }

        static Toast Note(string title, string body)
        {
            Toast t = null;
            // Waits up to 40 seconds for the newest toast that is not disposed, has the title, and
            // has a body that begins with the text. Matching only the start lets the rest of the
            // body vary.
            Assert.True(Ui.WaitFor(() => (t = Application.OpenForms.OfType<Toast>().LastOrDefault(x => x.Title == title && x.Body.StartsWith(body) && !x.IsDisposed)) != null, 40000), "no note “" + title + "”");
            return t;
        }

        /// <summary>
        /// Waits until no check or download is under way, so a test does not start a request while
        /// another is running.
        /// </summary>
        static void Settled() { Assert.True(Ui.WaitFor(() => Updater.Status != "checking" && Updater.Status != "downloading", 40000)); }

        // An installer of the test's own, which writes what it was started with beside itself.
        static void Release(string version)
        {
            // The installer writes its arguments, joined by spaces, into installed.txt in its own
            // folder.
            string exe = Ui.Program("setup.exe", @"class Setup { static void Main(string[] a) {
    System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, ""installed.txt""), string.Join("" "", a)); } }");
            // It is copied under the file name the server offers for that version, replacing any
            // earlier copy.
            File.Copy(exe, Web("downloads/TextSnap-Setup-" + version + ".exe"), true);
        }

        [Fact]
        public void NewerReleaseIsFoundDownloadedCheckedAgainAfterAChangeAndInstalled()
        {
            Release("2.9.0");
            // A text file of the same name holds the release notes, one per line.
            File.WriteAllText(Web("downloads/TextSnap-Setup-2.9.0.txt"), "Snippets come by group\nTables read faster\n");
            Settled();
            // The program's own check, which its timer makes 45 seconds after the start.
            Timer timer = (Timer)Ui.Field(typeof(Updater), "timer");
            // OnTick is invoked by reflection on the updater's timer, so the check runs now
            // instead of waiting for the timer.
            Ui.Do(() => typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(timer, new object[] { EventArgs.Empty }));
            Note("Valtatra Snap 2.9.0 is ready", "See what's new");
            Assert.Equal("available", Updater.Status);
            // Notes holds a single entry, a dictionary whose notes list keeps the file's lines in
            // order.
            Dictionary<string, object> notes = (Dictionary<string, object>)Updater.Notes.Single();
            Assert.Equal(new[] { "Snippets come by group", "Tables read faster" }, ((System.Collections.IEnumerable)notes["notes"]).Cast<string>());

            // The updates view's check says so too; then the file changes before the download.
            WebWindowTests.Post("update.check");
            Note("Valtatra Snap 2.9.0 is ready", "Open Updates");
            // The installer changes after the check and before the download. The test still
            // expects the ready status and a sha256 line in the log.
            File.AppendAllText(Web("downloads/TextSnap-Setup-2.9.0.exe"), "rebuilt");
            WebWindowTests.Post("update.download");
            Assert.True(Ui.WaitFor(() => Updater.Status == "ready", 40000), Updater.Status + " " + Updater.Error);
            Assert.Contains("Update: sha256 ", File.ReadAllText(Path.Combine(Native.DataDir, "log.txt")));
            // The updater runs the installer from this temp folder with /S as its only argument,
            // and it saves the version it updated from.
            string installed = Path.Combine(Path.GetTempPath(), "TextSnap update", "installed.txt");
            Assert.True(Ui.WaitFor(() => File.Exists(installed), 20000));
            Assert.Equal("/S", File.ReadAllText(installed));
            Assert.Equal("2.8.12", Settings.Str("UpdatedFrom", string.Empty));
        }

        [Fact]
        public void NewerPackComesWithTheCheckAndExplainUsesIt()
        {
            // An installer is made only when none is present, so the check finds a release.
            if (!Directory.GetFiles(Web("downloads"), "TextSnap-Setup-*.exe").Any()) Release("2.8.12");
            File.WriteAllText(Web("downloads/think-pack-2027.1.json"),
                "{\"version\":\"2027.1\",\"terms\":[{\"term\":\"scaled score\",\"text\":\"A score where 10 is average.\"}]}");
            Settled();
            WebWindowTests.Post("update.check");
            // The same check fetches the pack, and Version changes once the pack is loaded.
            Assert.True(Ui.WaitFor(() => ThinkPack.Version == "2027.1", 40000));
            // Explaining a page that contains the term shows a toast with the term and its text.
            CaptureTests.Capture("explain", CaptureTests.Page("Her scaled score was 7"));
            Note("What it means", "scaled score: A score where 10 is average.");
            CaptureTests.CloseAll<Toast>();
        }

        [Fact]
        public void LookUpsAnswerFromTheStandInsPages()
        {
            // Each page file holds a title line and then body text. The question about phase 5
            // must return that paragraph and nothing from the other page.
            File.WriteAllText(Web("pages/phonics.txt"), "Phonics\nPhonics links the sounds of speech to letters.\n\nAt phase 5 children learn other spellings for the sounds they know.\n");
            File.WriteAllText(Web("pages/working-memory.txt"), "Working memory\nWorking memory holds what is needed for a task in mind.\n");
            Dictionary<string, object> grok = WebWindowTests.Wait(WebWindowTests.Post("grok", "q", "phonics"), "grok");
            Assert.Null(grok["error"]);
            Assert.Contains("\"title\": \"Phonics\"", (string)grok["page"]);
            Assert.Contains("Phonics links the sounds", (string)grok["page"]);
            Dictionary<string, object> lumi = WebWindowTests.Wait(WebWindowTests.Post("lumi", "q", "which spellings come at phase 5"), "lumi");
            Assert.Null(lumi["error"]);
            Assert.Contains("At phase 5 children learn other spellings", (string)lumi["json"]);
            Assert.DoesNotContain("Working memory", (string)lumi["json"]);
        }

        [Fact]
        public void WithTheStandInStoppedEachSaysItCouldntReachTheService()
        {
            Settled();
            // The server is stopped for the checks and restarted in finally, so later tests can
            // reach it even when an assertion fails.
            StandIn("stop");
            try
            {
                WebWindowTests.Post("update.check");
                // Each service reports the failure its own way: the updater by a toast and the
                // error status, the look-ups by a non-empty error, and explain by a toast.
                Note("Couldn't check for updates", "TextSnap couldn't reach valtatra.com");
                Assert.Equal("error", Updater.Status);
                Assert.NotEmpty((string)WebWindowTests.Wait(WebWindowTests.Post("grok", "q", "phonics"), "grok")["error"]);
                Assert.NotEmpty((string)WebWindowTests.Wait(WebWindowTests.Post("lumi", "q", "phonics"), "lumi")["error"]);
                CaptureTests.Capture("explain", CaptureTests.Page("Wechsler Individual Achievement Test"));
                Note("Couldn't look that up", "Grokipedia didn't answer: ");
            }
            finally { StandIn("start"); }
            CaptureTests.CloseAll<Toast>();
        }
    }
}
