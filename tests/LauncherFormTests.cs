/*
 * Drives a real LauncherForm through Application.Run, with a timer that acts on the open windows.
 * The constructor deletes settings.ini and game.log and clears VIDEO_CONTROLLERS; xUnit builds a
 * new instance for each test, so every test starts as a first run with no adapters. The tests
 * cover the wizard saving its choices, the compatibility default taken from the GPU, a full start,
 * and a start that fails for lack of an archive. The Pak helpers come from PakInserterTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The form tests share the launcher folder and VIDEO_CONTROLLERS with each other and with
// GpuDetectorTests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaltaBex.Tests
{
    public class LauncherFormTests
    {
        // The launcher folder under the test runner is the test's output folder, which holds the
        // stand-in Game.exe.
        private static readonly string _baseDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string _pak = Path.Combine(_baseDir, "data.pak");
        private static readonly string _patchDir = Path.Combine(_baseDir, "patch");
        private static readonly string _conf = Path.Combine(_baseDir, "dgVoodoo.conf");
        private static readonly string _gameLog = Path.Combine(_baseDir, "game.log");

        public LauncherFormTests()
        {
            // File.Delete does not throw for a missing file, so this works on a clean folder.
            File.Delete(Path.Combine(_baseDir, "settings.ini"));
            File.Delete(_gameLog);
            Environment.SetEnvironmentVariable("VIDEO_CONTROLLERS", null);
        }

        [Fact]
        public void FirstRunWizardSavesTheChoicesForTheNextStart()
        {
            var form = new LauncherForm();
            Run(form, () =>
            {
                // Runs inside the wizard's modal loop, opened from OnShown because _firstRun is
                // still true. Buttons are found by their text, which is why the later clicks use
                // the Japanese labels.
                var wizard = Application.OpenForms.OfType<SetupWizard>().Single();
                Click(wizard, "日本語");
                Click(wizard, "▶");
                Click(wizard, LauncherForm.Skins[1].Name);
                foreach (var box in Descendants(wizard).OfType<CheckBox>())
                    box.Checked = true;
                // "完了" is the Japanese Finish (T(40)), the label it has once Japanese is chosen.
                // Finish is the step that saves settings.ini.
                Click(wizard, "完了");
            });

            // A new form only reads settings.ini in its constructor. It is never shown, so no
            // wizard opens.
            var next = new LauncherForm();
            Assert.False(next._firstRun);
            Assert.Equal("jp", next._currentLang);
            Assert.Equal(1, next._skinIndex);
            Assert.True(next._windowMode && next._netStatus && next._compatMode);
        }

        [Fact]
        public void FirstRunTakesTheCompatibilityAdviceFromTheGpu()
        {
            string list = Path.GetTempFileName();
            File.WriteAllText(list, "Intel(R) UHD Graphics 620");
            Environment.SetEnvironmentVariable("VIDEO_CONTROLLERS", list);

            // Never shown, so the constructor's first-run branch is all that runs. The assertion
            // implies that Detect advises DisableDgVoodoo for this adapter.
            using var form = new LauncherForm();
            Assert.True(form._compatMode);
            Assert.Contains("Intel(R) UHD Graphics 620", Status(form));
            File.Delete(list);
        }

        [Fact]
        public void StartPatchesTheArchiveSetsDgVoodooAndStartsTheGame()
        {
            // Writes an archive with no entries, so the single entry afterwards must come from the
            // patch folder. Its name is lower-cased, as in PakInserterTests.
            PakInserterTests.WritePak(_pak);
            Directory.CreateDirectory(_patchDir);
            File.WriteAllText(Path.Combine(_patchDir, "Hello.txt"), "hi");
            File.WriteAllText(_conf, "[DirectX]\r\n");

            // The initializer runs after the constructor but before Run, so OnShown skips the
            // wizard and Start uses these switches.
            var form = new LauncherForm { _firstRun = false, _windowMode = true, _netStatus = true, _compatMode = true };
            // Uses T(0) so the click finds the Start button in whatever language the form is set
            // to.
            Run(form, () => Click(form, form.T(0)));

            var entry = Assert.Single(PakInserterTests.ReadPak(_pak));
            Assert.Equal("hello.txt", entry.Name);
            Assert.Empty(Directory.GetFiles(_patchDir));
            Assert.Contains("DisableAndPassThru = true", File.ReadAllText(_conf));
            // Process.Start does not wait, so this polls for the game's log every 100 ms, for up
            // to 20 s.
            for (int i = 0; i < 200 && !File.Exists(_gameLog); i++)
                Thread.Sleep(100);
            Assert.Equal("-windowed -netstatus", File.ReadAllText(_gameLog).Trim());
        }

        [Fact]
        public void StartWithoutTheArchiveSaysSoAndStartsNothing()
        {
            File.Delete(_pak);
            var form = new LauncherForm { _firstRun = false };
            string status = null;
            Run(form, () =>
            {
                Click(form, form.T(0));
                // Read inside Run, while the form still exists, because the failed start leaves it
                // open until the timer's next tick closes it.
                status = Status(form);
            });

            Assert.Equal("PAK not found: " + _pak, status);
            // Gives a game that had been started time to write its log, so the missing log shows
            // that nothing ran.
            Thread.Sleep(1000);
            Assert.False(File.Exists(_gameLog));
        }

        // Runs the form's message loop as Program does. `drive` runs inside it, and so inside the
        // wizard's modal loop on first run; the form is closed after it if still open.
        private static void Run(LauncherForm form, Action drive)
        {
            Exception failure = null;
            bool driven = false;
            using var timer = new System.Windows.Forms.Timer { Interval = 300 };
            // The first tick runs drive; the next one closes the form if it is still open. Timer
            // ticks are still dispatched inside a modal dialog's loop, which is how drive reaches
            // the wizard.
            timer.Tick += (s, e) =>
            {
                if (driven)
                {
                    timer.Stop();
                    form.Close();
                    return;
                }
                // Set before drive runs, so a tick that arrives while drive is still running, for
                // example inside a modal loop it opened, closes the form instead of driving it a
                // second time.
                driven = true;
                try
                {
                    drive();
                }
                catch (Exception ex)
                {
                    failure = ex;
                    // Closing the wizard ends its modal loop, so OnShown returns and the next tick
                    // can close the form and let Run return.
                    foreach (var wizard in Application.OpenForms.OfType<SetupWizard>().ToList())
                        wizard.Close();
                }
            };
            timer.Start();
            Application.Run(form);
            if (failure != null)
                throw new Exception("Driving the form failed", failure);
        }

        private static void Click(Control root, string text)
        {
            // Single throws when no button, or more than one, carries the text, so a label that is
            // missing or ambiguous fails the test.
            Descendants(root).OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        private static string Status(Control form)
        {
            // The status line is the form's only Label, so Single finds it.
            return Descendants(form).OfType<Label>().Single().Text;
        }

        private static IEnumerable<Control> Descendants(Control root)
        {
            // Lists every control depth-first, each parent before its children.
            return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }
    }
}
