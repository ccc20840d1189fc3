extern alias gui;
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
    }
}
