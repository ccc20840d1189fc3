/*
 * Drives the Windows Forms front end, referenced through the gui alias, inside the test process.
 * Start parses arguments and shows a MainForm the way Main does. Pump runs the message loop until
 * a condition holds or 20 s pass. All walks the control tree so cards are found by type. Live data
 * comes from the file named in STUB_WMI_FILE; each test clears that variable in finally so later
 * windows read no leftover file.
 */
extern alias gui;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Gui = gui::BatteryAnalyzer.Gui;
using Model = gui::BatteryAnalyzer;

namespace BatteryAnalyzer.Tests {
    // Needs a display under Mono: run with xvfb-run.
    public class GuiTests {
        [Fact]
        public void NoticeShowsOnlyWithWarningsOrAPartlyReadReport() {
            using (Gui.Theme theme = new Gui.Theme(96))
            using (Gui.NoticeCard notice = new Gui.NoticeCard(theme)) {
                // An empty result, neither recovered nor warned, leaves the card with nothing to
                // show.
                Model.AnalysisResult r = new Model.AnalysisResult { Data = new Model.BatteryData() };
                notice.SetData(r);
                Assert.False(notice.HasContent);

                r.Data.Recovered = true;
                notice.SetData(r);
                Assert.True(notice.HasContent);
                // The single line for a partly read report sets the baseline height at width 600,
                // and adding a warning must make the card taller.
                int oneLine = notice.MeasureHeight(600);

                r.Warnings.Add("The battery reports a full-charge capacity of 0 mWh.");
                notice.SetData(r);
                Assert.True(notice.MeasureHeight(600) > oneLine);

                // Clearing both reasons must hide the card again, so SetData judges only the
                // result it is given.
                r.Data.Recovered = false;
                r.Warnings.Clear();
                notice.SetData(r);
                Assert.False(notice.HasContent);
            }
        }

        [Fact]
        public void WindowStartsOnTheDemoDashboardOrOnAMessage() {
            Assert.True(Shown<Gui.GaugeCard>("--demo", "--offline"));
            Assert.True(Shown<Gui.MessageCard>("--report", "/no/such/battery-report.xml"));
            // The desktop and UPS examples must lead to different live subtitles in the header.
            Assert.Equal("Live · this PC runs on mains power", LiveSubtitle("desktop.txt"));
            Assert.Equal("Live · UPS detected · 100%", LiveSubtitle("ups.txt"));
        }

        [Fact]
        public void LiveCardSaysWhenTheBatteryIsGone() {
            string laptop = File.ReadAllText(Path.Combine(Cli.RepoRoot, "stubs", "wmi", "laptop.txt"));
            string wmi = Cli.TempFile("laptop.txt", laptop);
            Environment.SetEnvironmentVariable("STUB_WMI_FILE", wmi);
            try {
                using (Gui.MainForm form = Start()) {
                    Gui.LiveCard live = All(form).OfType<Gui.LiveCard>().Single();
                    // The title note is recorded only once the card is visible and laid out.
                    Assert.True(Pump(() => live.Visible && live.Height > 0));
                    string shown = live.TitleNote;
                    // Removes the Win32_Battery section, from its header up to the first root\wmi
                    // header. Remove(from, to - from) needs that header to come after it.
                    int from = laptop.IndexOf("[root\\cimv2 Win32_Battery]"), to = laptop.IndexOf("[root\\wmi");
                    File.WriteAllText(wmi, laptop.Remove(from, to - from));
                    // The 5 s timer reads again and the card says the battery is missing.
                    Assert.True(Pump(() => live.TitleNote != shown));
                }
            } finally {
                Environment.SetEnvironmentVariable("STUB_WMI_FILE", null);
            }
        }

        // The header's source line once the window has started on the WMI stand-in's example file.
        private static string LiveSubtitle(string example) {
            Environment.SetEnvironmentVariable("STUB_WMI_FILE", Path.Combine(Cli.RepoRoot, "stubs", "wmi", example));
            try {
                using (Gui.MainForm form = Start()) {
                    Gui.HeaderBar header = All(form).OfType<Gui.HeaderBar>().Single();
                    // Pump's result is not checked: if no live subtitle appears within 20 s,
                    // whatever is shown is returned and the caller's Assert.Equal fails on it.
                    Pump(() => (header.Subtitle ?? string.Empty).StartsWith("Live · "));
                    return header.Subtitle;
                }
            } finally {
                Environment.SetEnvironmentVariable("STUB_WMI_FILE", null);
            }
        }

        // Whether a card of the kind comes into view in the window started on the arguments.
        private static bool Shown<T>(params string[] args) where T : Control {
            using (Gui.MainForm form = Start(args)) {
                // A card counts only when it is Visible and laid out with a height above zero.
                return Pump(() => All(form).OfType<T>().Any(c => c.Visible && c.Height > 0));
            }
        }

        // Starts the window as its Main does.
        private static Gui.MainForm Start(params string[] args) {
            Model.Options options;
            string error;
            // A parse failure fails the test here, before any window exists.
            Assert.True(Model.Options.TryParse(args, out options, out error));
            Gui.MainForm form = new Gui.MainForm(options);
            form.Show();
            return form;
        }

        // Pumps the window's events until done holds, for at most 20 s.
        private static bool Pump(Func<bool> done) {
            DateTime until = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < until) {
                // DoEvents handles queued messages on this thread, timer ticks included, so the
                // form's timers and layout run while the test waits.
                Application.DoEvents();
                if (done()) return true;
                Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>
        /// Yields each control before its children, at every depth, so cards inside panels are
        /// found too.
        /// </summary>
        private static IEnumerable<Control> All(Control parent) {
            foreach (Control c in parent.Controls) {
                yield return c;
                foreach (Control child in All(c)) yield return child;
            }
        }
    }
}
