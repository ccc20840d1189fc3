/*
 * Checks Analyzer on hand-built BatteryData measured against a fixed Now. Report builds one unit
 * and an optional capacity history. Analyze turns it into an AnalysisResult whose status,
 * warnings, history and wear trend are asserted. AnalyzeLive and the Fmt formatters are checked
 * directly.
 */
using System;
using System.Linq;
using Xunit;

namespace BatteryAnalyzer.Tests {
    public class AnalyzerTests {
        private static readonly DateTime Now = new DateTime(2026, 12, 1);

        /// <summary>
        /// Each history value becomes a week-long entry starting 28 days after the one before.
        /// Every entry carries the unit's design capacity, so an entry's health is value / design ×
        /// 100 (43500 of 50000 is 87%).
        /// </summary>
        private static BatteryData Report(long design, long full, int? cycles = null, params long[] history) {
            BatteryData d = new BatteryData { Mode = "report" };
            d.Units.Add(new BatteryUnit { Id = "AB12", DesignCapacityMWh = design, FullChargeCapacityMWh = full, CycleCount = cycles });
            for (int i = 0; i < history.Length; i++) {
                DateTime start = new DateTime(2026, 1, 5).AddDays(28 * i);
                d.CapacityHistory.Add(new CapacityHistoryEntry { Start = start, End = start.AddDays(7), FullChargeCapacityMWh = history[i], DesignCapacityMWh = design });
            }
            return d;
        }

        [Theory]
        [InlineData(45000, "Excellent")]
        [InlineData(40000, "Good")]
        [InlineData(39999, "Worn")]
        [InlineData(32500, "Worn")]
        [InlineData(32499, "Replace soon")]
        public void StatusFollowsTheHelpThresholds(long full, string status) {
            // With a design of 50000 the cases sit on the edges: 45000 is 90%, 40000 is 80% and
            // 32500 is 65%, while 39999 and 32499 fall just below. Each band therefore includes
            // its lower edge.
            Assert.Equal(status, Analyzer.StatusLabel(Analyzer.Analyze(Report(50000, full), Now).Status));
        }

        [Fact]
        public void HealthWithoutCapacitiesComesFromThePercentage() {
            // There are no capacities, only the override, so health is taken from it. 61 is below
            // 65, hence ReplaceSoon, and with no capacity there is no usable energy.
            BatteryData d = new BatteryData { HealthPercentOverride = 61 };
            d.Units.Add(new BatteryUnit());
            AnalysisResult r = Analyzer.Analyze(d, Now);
            Assert.Equal(61, r.HealthPercent);
            Assert.Equal(HealthStatus.ReplaceSoon, r.Status);
            Assert.Null(r.UsableWh);
            Assert.Equal(HealthStatus.Unknown, Analyzer.Analyze(Report(0, 0), Now).Status);
        }

        [Fact]
        public void ZeroCyclesAndImpossibleCapacitiesAreFlagged() {
            // A cycle count of 0 counts as not reported. A full charge of 60000 above a design of
            // 50000 raises a warning.
            AnalysisResult r = Analyzer.Analyze(Report(50000, 60000, 0), Now);
            Assert.False(r.CycleCountReported);
            Assert.Null(r.CycleCount);
            Assert.Contains(r.Warnings, w => w.Contains("above the design capacity"));
        }

        [Fact]
        public void InvalidHistoryEntriesAreIgnoredAndShortHistoriesGiveAMessage() {
            // Of 45000 (90%), 0 and 90000 (180%), only the first is kept. That leaves one entry,
            // counts two as ignored and gives too few points for a trend.
            AnalysisResult r = Analyzer.Analyze(Report(50000, 40000, null, 45000, 0, 90000), Now);
            Assert.Single(r.History);
            Assert.Equal(2, r.IgnoredHistoryEntries);
            Assert.Contains("at least 3", r.Trend.Message);
        }

        [Fact]
        public void TrendProjectsTheThresholdsFromTheWearRate() {
            // One point of health lost every 28 days.
            AnalysisResult r = Analyzer.Analyze(Report(50000, 42000, null, 43500, 43000, 42500, 42000), Now);
            // Healths of 87, 86, 85 and 84 fall one point every 28 days, and 30.4375 days a month
            // over 28 gives 1.087. Projections start from the last entry's End, its Start plus 7
            // days. From 84, the 80% mark is 4 points away (4 × 28 days) and the 65% mark is 19
            // points away (19 × 28 days, in average months).
            Assert.True(r.Trend.Available);
            Assert.Equal(1.087, r.Trend.WearPerMonthPercent.Value, 2);
            Assert.Equal(new DateTime(2026, 4, 6).AddDays(4 * 28), r.Trend.To80.Date);
            Assert.Equal(19 * 28 / (365.25 / 12), r.Trend.To65.MonthsFromAnchor.Value, 3);

            // The healths run 82%, 78% and then 60%, so both marks are already passed. The 80%
            // date is the End of the second entry, the first one below 80.
            AnalysisResult worn = Analyzer.Analyze(Report(50000, 30000, null, 41000, 39000, 30000), Now);
            Assert.True(worn.Trend.To80.AlreadyReached);
            Assert.Equal(new DateTime(2026, 2, 9), worn.Trend.To80.Date);
            Assert.True(worn.Trend.To65.AlreadyReached);

            // Healths of 90, 90 and 91 never decline, so there is no wear rate.
            AnalysisResult flat = Analyzer.Analyze(Report(50000, 45000, null, 45000, 45000, 45500), Now);
            Assert.False(flat.Trend.Available);
            Assert.Equal("no measurable decline", flat.Trend.To65.Text);
        }

        [Fact]
        public void LiveTimesComeFromEnergyAndRate() {
            // 25000 mWh at 10000 mW lasts 2.5 h, which is 150 min. 25000 of the 50000 mWh full
            // charge is 50%.
            LiveAnalysis draining = Analyzer.AnalyzeLive(new LiveState { Discharging = true, DischargeRateMW = 10000, RemainingCapacityMWh = 25000 }, 50000);
            Assert.Equal(150, draining.TimeToEmptyMinutes);
            Assert.Equal(50, draining.ChargePercent);
            Assert.Equal("discharge", draining.PowerDirection);
            // The missing 20000 mWh at 20000 mW takes 60 min.
            LiveAnalysis charging = Analyzer.AnalyzeLive(new LiveState { Charging = true, PowerOnline = true, ChargeRateMW = 20000, RemainingCapacityMWh = 30000 }, 50000);
            Assert.Equal(60, charging.TimeToFullMinutes);
            Assert.Equal("charge", charging.PowerDirection);
            Assert.Null(charging.TimeToEmptyMinutes);
            Assert.Null(Analyzer.AnalyzeLive(new LiveState(), 50000));
        }

        [Fact]
        public void NumbersAndDatesIgnoreTheMachineCulture() {
            var previous = System.Threading.Thread.CurrentThread.CurrentCulture;
            // German formatting would use a decimal comma and a dot between thousands, so these
            // strings prove the formatters ignore the thread culture. The culture is restored in
            // finally.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try {
                Assert.Equal("44.18 Wh", Fmt.Wh(44180));
                Assert.Equal("57,000 mWh", Fmt.MWh(57000));
                Assert.Equal("3 h 25 min", Fmt.Duration(205));
                Assert.Equal("Dec 2026", Fmt.MonthYear(Now));
            } finally {
                System.Threading.Thread.CurrentThread.CurrentCulture = previous;
            }
        }
    }
}
