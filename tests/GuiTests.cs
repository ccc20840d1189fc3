extern alias gui;
using System;
using System.Collections.Generic;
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
                Model.AnalysisResult r = new Model.AnalysisResult { Data = new Model.BatteryData() };
                notice.SetData(r);
                Assert.False(notice.HasContent);

                r.Data.Recovered = true;
                notice.SetData(r);
                Assert.True(notice.HasContent);
                int oneLine = notice.MeasureHeight(600);

                r.Warnings.Add("The battery reports a full-charge capacity of 0 mWh.");
                notice.SetData(r);
                Assert.True(notice.MeasureHeight(600) > oneLine);

                r.Data.Recovered = false;
                r.Warnings.Clear();
                notice.SetData(r);
                Assert.False(notice.HasContent);
            }
        }

        [Fact]
        public void WindowStartsOnTheDemoDashboardOrOnTheReportProblem() {
            Assert.True(Shown<Gui.GaugeCard>("--demo", "--offline"));
            Assert.True(Shown<Gui.MessageCard>("--report", "/no/such/battery-report.xml"));
        }

        // Starts the window as its Main does and waits until a card of the kind is visible.
        private static bool Shown<T>(params string[] args) where T : Control {
            Model.Options options;
            string error;
            Assert.True(Model.Options.TryParse(args, out options, out error));
            using (Gui.MainForm form = new Gui.MainForm(options)) {
                form.Show();
                DateTime until = DateTime.Now.AddSeconds(20);
                while (DateTime.Now < until) {
                    Application.DoEvents();
                    if (All(form).OfType<T>().Any(c => c.Visible && c.Height > 0)) return true;
                    Thread.Sleep(20);
                }
                return false;
            }
        }

        private static IEnumerable<Control> All(Control parent) {
            foreach (Control c in parent.Controls) {
                yield return c;
                foreach (Control child in All(c)) yield return child;
            }
        }
    }
}
