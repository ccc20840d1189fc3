/*
 * Feeds ReportParser each text format it recognizes: the powercfg XML and HTML battery reports,
 * upower output and SystemProfiler output. The tests check the BatteryData each one gives,
 * including unit conversions. Parse takes text, while ParseFile takes a path and adds file checks.
 * Every failure is a ReportException whose Problem says why, and the Problem helper extracts it.
 * Html is internal so other tests in the assembly can reuse it.
 */
using System;
using System.IO;
using Xunit;

namespace BatteryAnalyzer.Tests {
    public class ReportParserTests {
        /// <summary>
        /// The numbers carry thousands separators and units, the report time is split across two
        /// spans, and the second history row uses dashes. Those dashes must be read as a null full
        /// charge capacity.
        /// </summary>
        internal const string Html = @"<!DOCTYPE html><html><head><title>Battery report</title></head><body><h1>Battery report</h1>
<table><tr><td>COMPUTER NAME</td><td>OFFICE-NB7</td></tr><tr><td>SYSTEM PRODUCT NAME</td><td>HP EliteBook 840 G5</td></tr>
<tr><td>REPORT TIME</td><td><span class=""date"">2026-11-20 </span><span class=""time"">14:05:11</span></td></tr></table>
<h2>Installed batteries</h2><table><thead><tr><td> </td><td>BATTERY 1</td></tr></thead>
<tr><td><span class=""label"">NAME</span></td><td>HT03XL</td></tr><tr><td><span class=""label"">MANUFACTURER</span></td><td>Hewlett-Packard</td></tr>
<tr><td><span class=""label"">CHEMISTRY</span></td><td>LIon</td></tr><tr><td><span class=""label"">DESIGN CAPACITY</span></td><td>50,000 mWh</td></tr>
<tr><td><span class=""label"">FULL CHARGE CAPACITY</span></td><td>29,950 mWh</td></tr><tr><td><span class=""label"">CYCLE COUNT</span></td><td>903</td></tr></table>
<h2>Battery capacity history</h2><table><thead><tr><td>PERIOD</td><td>FULL CHARGE CAPACITY</td><td>DESIGN CAPACITY</td></tr></thead>
<tr><td>2026-08-03 - 2026-08-10</td><td>34,120 mWh</td><td>50,000 mWh</td></tr><tr><td>2026-10-05 - 2026-11-02</td><td>-</td><td>-</td></tr>
</table></body></html>";

        /// <summary>
        /// Energy is given in Wh and rate in W. For example, 56.16 Wh must become 56160 mWh and 10
        /// W must become 10000 mW. Charge-cycles N/A must give a null cycle count.
        /// </summary>
        private const string Upower = @"  native-path:          BAT0
  vendor:               SANYO
  model:                45N1029
  power supply:         yes
  battery
    state:               discharging
    energy:              30.1 Wh
    energy-full:         52.3 Wh
    energy-full-design:  56.16 Wh
    energy-rate:         10 W
    voltage:             12.41 V
    charge-cycles:       N/A
    percentage:          57%
    technology:          lithium-ion
";

        /// <summary>
        /// Charging appears twice, Yes under Charge Information and No under AC Charger
        /// Information. Maximum Capacity gives health directly as 61 percent.
        /// </summary>
        private const string SystemProfiler = @"Power:

    Battery Information:

      Model Information:
          Manufacturer: DP
          Device Name: bq20z451
      Charge Information:
          Charging: Yes
          State of Charge (%): 64
      Health Information:
          Cycle Count: 1036
          Condition: Service Recommended
          Maximum Capacity: 61%
      Amperage (mA): 2000
      Voltage (mV): 12000

    AC Charger Information:

          Connected: Yes
          Charging: No
";

        [Fact]
        public void PowercfgXmlSampleIsTheDemo() {
            // Cli.RepoRoot locates the samples folder, so this test reads the repository's own
            // sample report file.
            BatteryData d = ReportParser.ParseFile(Path.Combine(Cli.RepoRoot, "samples", "battery-report-sample.xml"));
            Assert.Equal("powercfg-xml", d.Format);
            Assert.Equal("01AV431", d.Units[0].Id);
            Assert.Equal(44180, d.Units[0].FullChargeCapacityMWh);
            Assert.Equal(70, d.CapacityHistory.Count);
            Assert.Equal(new DateTime(2026, 12, 7, 9, 42, 10), d.ReportTime);
            Assert.Equal("LENOVO", d.SystemManufacturer);
        }

        [Fact]
        public void PowercfgHtml() {
            BatteryData d = ReportParser.Parse(Html);
            Assert.Equal("powercfg-html", d.Format);
            Assert.Equal("Hewlett-Packard", d.Units[0].Manufacturer);
            Assert.Equal(50000, d.Units[0].DesignCapacityMWh);
            Assert.Equal(903, d.Units[0].CycleCount);
            Assert.Equal(new DateTime(2026, 11, 20, 14, 5, 11), d.ReportTime);
            Assert.Equal(2, d.CapacityHistory.Count);
            Assert.Null(d.CapacityHistory[1].FullChargeCapacityMWh);
        }

        [Fact]
        public void UpowerKeepsASnapshotOfTheLiveValues() {
            BatteryData d = ReportParser.Parse(Upower);
            Assert.Equal(56160, d.Units[0].DesignCapacityMWh);
            Assert.Null(d.Units[0].CycleCount);
            // A upower reading is a single moment in time, so Live is marked as a snapshot rather
            // than a live reading.
            Assert.True(d.Live.IsSnapshot);
            Assert.Equal(10000, d.Live.DischargeRateMW);
            // The state line says discharging, so PowerOnline must be false rather than null.
            Assert.Equal(false, d.Live.PowerOnline);
            // A peripheral's battery does not power the computer.
            Assert.False(ReportParser.Parse(Upower.Replace("power supply:         yes", "power supply:         no")).HasBatteryData);
        }

        [Fact]
        public void SystemProfilerGivesHealthAsAPercentage() {
            BatteryData d = ReportParser.Parse(SystemProfiler);
            // SystemProfiler gives no capacities, so health comes from Maximum Capacity through
            // HealthPercentOverride.
            Assert.Equal(61, d.HealthPercentOverride);
            Assert.Equal("Service Recommended", d.Condition);
            Assert.Equal(1036, d.Units[0].CycleCount);
            // "Charging" stands under two headings; the battery's own one counts.
            Assert.True(d.Live.Charging);
            // Charge rate is 2000 mA times 12000 mV divided by 1000, which gives 24000 mW.
            Assert.Equal(24000, d.Live.ChargeRateMW);
            Assert.Equal(true, d.Live.PowerOnline);
        }

        [Fact]
        public void TruncatedHistoryIsRecoveredButTruncatedBatteriesAreDamaged() {
            string sample = File.ReadAllText(Path.Combine(Cli.RepoRoot, "samples", "battery-report-sample.xml"));
            // Cutting 500 characters before the closing History tag leaves the history
            // unterminated. The parser still returns the data, sets Recovered and adds a note
            // containing damaged.
            BatteryData d = ReportParser.Parse(sample.Substring(0, sample.IndexOf("</History>", StringComparison.Ordinal) - 500));
            Assert.True(d.Recovered);
            Assert.Single(d.Units);
            Assert.Contains(d.Notes, n => n.Contains("damaged"));
            // Cutting before the first CycleCount ends the text inside the battery section. That
            // is not recovered; it is thrown as Damaged.
            Assert.Equal(ReportProblem.Damaged, Problem(() => ReportParser.Parse(sample.Substring(0, sample.IndexOf("<CycleCount>", StringComparison.Ordinal)))));
        }

        [Fact]
        public void EachProblemHasItsOwnReason() {
            // Cli.TempFile writes a file and returns its path. Its folder serves as an existing
            // directory for the Folder case and as the place where missing.xml is absent.
            string dir = Path.GetDirectoryName(Cli.TempFile("x.txt", "x"));
            Assert.Equal(ReportProblem.NotFound, Problem(() => ReportParser.ParseFile(Path.Combine(dir, "missing.xml"))));
            Assert.Equal(ReportProblem.Folder, Problem(() => ReportParser.ParseFile(dir)));
            // A file holding only whitespace counts as Empty, not Unrecognized.
            Assert.Equal(ReportProblem.Empty, Problem(() => ReportParser.ParseFile(Cli.TempFile("e.xml", " \r\n"))));
            string binary = Path.Combine(dir, "b.png");
            // Written as raw bytes rather than text, this file must be rejected as Binary before
            // any format is tried.
            File.WriteAllBytes(binary, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0, 0, 0, 0x0D });
            Assert.Equal(ReportProblem.Binary, Problem(() => ReportParser.ParseFile(binary)));
            // Well-formed XML or HTML without battery content is NotBatteryReport. Plain text that
            // matches no format is Unrecognized.
            Assert.Equal(ReportProblem.NotBatteryReport, Problem(() => ReportParser.Parse("<?xml version=\"1.0\"?><project/>")));
            Assert.Equal(ReportProblem.NotBatteryReport, Problem(() => ReportParser.Parse("<html><body>Hello</body></html>")));
            Assert.Equal(ReportProblem.Unrecognized, Problem(() => ReportParser.Parse("hello world")));
        }

        private static ReportProblem Problem(Action parse) {
            // Assert.Throws requires exactly a ReportException, not a subclass, and returns it, so
            // the helper can read its Problem.
            return Assert.Throws<ReportException>(parse).Problem;
        }
    }
}
