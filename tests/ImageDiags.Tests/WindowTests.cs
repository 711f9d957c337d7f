/*
 * Drives the program's wizard window inside the test process by calling the non-public
 * Program.Main through reflection and feeding it scripted steps. RunMain starts a WinForms timer
 * on the calling thread before Main's message loop runs, and each tick calls the step at the head
 * of the queue. A step that returns false is tried again on the next tick; one that returns true
 * is dropped. Steps find controls by name, click them asynchronously, and read the static MainForm
 * field to see which page is shown. Afterwards the tests check the exit code and the newest
 * IDR_*.zip in the application folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ImageDiags.UI;
using ImageDiags.UI.Controls;
using ImageDiags.UI.Pages;
using Xunit;

namespace ImageDiags.Tests
{
    /// <summary>
    /// The window, driven the way a user drives it, while Program.Main runs in this process
    /// (the tests run under xvfb-run).
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Program is found by name in the assembly that holds Util.
        /// </summary>
        private static readonly Type program = typeof(Util).Assembly.GetType("ImageDiags.Program");

        private static FormMain MainForm
        {
            get { return (FormMain)program.GetField("MainForm").GetValue(null); }
        }

        /// <summary>
        /// Runs Program.Main with the arguments; each step then runs on a timer tick of the
        /// window's thread, again and again until it returns true.
        /// </summary>
        private static int RunMain(string[] args, params Func<bool>[] steps)
        {
            Queue<Func<bool>> queue = new Queue<Func<bool>>(steps);
            DateTime end = DateTime.Now.AddMinutes(3);
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // After three minutes the message loop is told to end, so Main returns and the
                // Assert.Empty below fails if any steps remain.
                if (DateTime.Now > end)
                    Application.Exit();
                else if (queue.Count > 0 && queue.Peek()())
                    queue.Dequeue();
            };
            // The timer is created and started on this thread, so its ticks run inside the message
            // loop that Main pumps here.
            timer.Start();
            try
            {
                return (int)program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            }
            finally
            {
                timer.Dispose();
                // MainForm is cleared so that the next test does not see the closed form from this
                // run.
                program.GetField("MainForm").SetValue(null, null);
                Assert.Empty(queue);
            }
        }

        private static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches every descendant and takes the first control with the name; it throws if
            // there is none.
            return (T)parent.Controls.Find(name, true).First();
        }

        /// <summary>
        /// Clicks the button once the step has returned, so a dialog it opens does not hold the
        /// step up.
        /// </summary>
        private static bool Click(Control parent, string button)
        {
            Button b = Find<Button>(parent, button);
            if (!b.Enabled)
                return false;
            // BeginInvoke posts the click to the message queue, so the step returns true before a
            // modal dialog the click opens can block it.
            b.BeginInvoke(new Action(b.PerformClick));
            return true;
        }

        private static bool OnPage(string title)
        {
            // A page counts as shown when it has a parent control; the form must also exist and be
            // visible.
            return MainForm != null && MainForm.Visible && MainForm.Pages[title].Parent != null;
        }

        private static string NewestArchive()
        {
            // The archives are sorted by last write time, so the current run's archive is chosen
            // over older ones.
            return new DirectoryInfo(Util.ApplicationPath).GetFiles("IDR_*.zip").OrderBy(f => f.LastWriteTime).Last().FullName;
        }

        [Fact]
        public void Wizard_RunsTheToolsOfTheTickedAreaAndHonoursTheSettingsLogPath()
        {
            string logPath = Path.Combine(Util.ApplicationPath, "runs", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(logPath);
            bool closingRefused = false;
            int overallMax = 0, overallValue = 0;

            int exitCode = RunMain(new[] { "-SKIPUPDATE" },
                () => OnPage("TestPage") && Click(MainForm, "buttonNext"),
                () =>
                {
                    var areas = Find<ImageDiags.UI.Controls.CheckedListBox>(MainForm.Pages["Problem Areas"], "checkedListBox");
                    areas.Items.First(i => i.Text == "Network").Checked = true;
                    Find<CheckBox>(MainForm, "checkBoxSpecificOptions").Checked = true;
                    return Click(MainForm, "buttonNext");
                },
                () => OnPage("Options") && Click(MainForm, "buttonSettings"),
                () =>
                {
                    FormSettings settings = Application.OpenForms.OfType<FormSettings>().First();
                    Find<TextBox>(settings, "textBoxLOGPATH").Text = logPath;
                    return Click(settings, "buttonOK");
                },
                () => OnPage("Options") && Click(MainForm, "buttonNext"),
                () =>
                {
                    // Close is tried on every tick until the Progress page shows, and
                    // closingRefused keeps the result from that last tick, when the form must
                    // still be visible.
                    MainForm.Close();
                    closingRefused = MainForm.Visible;
                    return OnPage("Progress");
                },
                () =>
                {
                    var overall = Find<CustomProgressBar>(MainForm, "overallProgressBar");
                    overallMax = overall.Max;
                    overallValue = overall.Value;
                    // buttonNext stays disabled until the run ends, so the bars are read again on
                    // every tick, and the values kept are the ones read on the tick when it became
                    // enabled.
                    return Click(MainForm, "buttonNext");
                });

            Assert.Equal(0, exitCode);
            Assert.True(closingRefused);
            Assert.True(overallMax > 0 && overallValue == overallMax);
            string archive = NewestArchive();
            string logName = Path.ChangeExtension(Path.GetFileName(archive), ".log");
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                string log = new StreamReader(zip.GetEntry(logName).Open()).ReadToEnd();
                Assert.Contains("Collection Type: Specific Options", log);
                Assert.Contains("[Network Settings]", log);
                Assert.Contains("[Computer]", log);
                // Only Network was ticked, so there is no audio section, yet the [Computer]
                // section is still written.
                Assert.DoesNotContain("[Audio Devices]", log);
            }
            Assert.True(File.Exists(Path.Combine(logPath, logName)));
        }

        [Fact]
        public void HelpSwitch_OpensTheHelpWindow()
        {
            string help = null;

            int exitCode = RunMain(new[] { "-SKIPUPDATE", "-?" }, () =>
            {
                FormHelp form = Application.OpenForms.OfType<FormHelp>().FirstOrDefault();
                if (form == null)
                    return false;
                help = Find<TextBox>(form, "textBoxHelp").Text;
                return Click(form, "buttonClose");
            });

            // Sets the "?" setting back to false, so later in-process runs do not open the help
            // window again.
            Util.SetBoolConfigSetting("?", false);
            Assert.Equal(0, exitCode);
            Assert.Equal(Util.HelpMessage, help);
        }

        [Fact]
        public void ProblemAreas_BackAfterDefaultOptionsOff_ListsEachAreaOnceAndUntickingSpecificOptionsClearsIt()
        {
            int areasAfterBack = 0;
            bool defaultOptionsOffAfterUntick = true;

            int exitCode = RunMain(new[] { "-SKIPUPDATE" },
                () => OnPage("TestPage") && Click(MainForm, "buttonNext"),
                () =>
                {
                    Find<CheckBox>(MainForm, "checkBoxSpecificOptions").Checked = true;
                    Find<CheckBox>(MainForm, "checkBoxDefaultOptionsOFF").Checked = true;
                    return Click(MainForm, "buttonNext");
                },
                () => OnPage("Options") && Click(MainForm, "buttonBack"),
                () =>
                {
                    if (!OnPage("Problem Areas"))
                        return false;
                    areasAfterBack = Find<ImageDiags.UI.Controls.CheckedListBox>(MainForm, "checkedListBox").Items.Count;
                    Find<CheckBox>(MainForm, "checkBoxSpecificOptions").Checked = false;
                    defaultOptionsOffAfterUntick = Find<CheckBox>(MainForm, "checkBoxDefaultOptionsOFF").Checked;
                    return Click(MainForm, "buttonCancel");
                });

            Assert.Equal(0, exitCode);
            // Nine items after going back means the areas were not added a second time.
            Assert.Equal(9, areasAfterBack);
            Assert.False(defaultOptionsOffAfterUntick);
        }

        [Fact]
        public void FailedUpdate_ClosesTheUpdateWindowForTheWizard()
        {
            // The newer version is announced but its executable can't be downloaded.
            using (UpdateServer server = new UpdateServer(Path.Combine(Util.ApplicationPath, "runs", Guid.NewGuid().ToString("N"))))
            {
                // A version higher than this build makes the program try to fetch the newer
                // executable, which the server answers with 404.
                File.WriteAllText(Path.Combine(server.Folder, "ImageDiagsVersion.txt"), "99.00.000.00");
                TextWriter console = Console.Out;
                StringWriter output = new StringWriter();
                // Console output is captured to look for the failure message, and it is restored
                // in finally even if Main throws.
                Console.SetOut(output);
                int exitCode;
                try
                {
                    // -SKIPUPDATE:false turns the update check back on and -UPDATEURL points it at
                    // this server; the only step cancels the wizard from its first page.
                    exitCode = RunMain(new[] { "-SKIPUPDATE:false", "-newVersionRunning:false", "-UPDATEURL:" + server.Url },
                        () => OnPage("TestPage") && Click(MainForm, "buttonCancel"));
                }
                finally
                {
                    Console.SetOut(console);
                }

                Assert.Equal(0, exitCode);
                Assert.Contains("Unable to download latest version of ImageDiags.", output.ToString());
            }
        }
    }
}
