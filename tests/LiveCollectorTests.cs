/*
 * Runs LiveCollector.Collect and LiveCollector.ReadSample against example files in a stubs folder,
 * found by walking up from the test assembly directory. The constructor puts stubs/powercfg first
 * on PATH, points STUB_POWERCFG_REPORT at the laptop report and points STUB_WMI_FILE at the laptop
 * WMI file. A test may then repoint STUB_WMI_FILE to another example, or to an edited copy in a
 * temporary file that belongs to that test instance. Dispose restores PATH, clears both variables
 * and deletes that file. These tests change process-wide environment variables, so they depend on
 * xUnit running the tests of one class one after another.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BatteryAnalyzer.Tests {
    // Live analysis through the stand-ins of stubs/: WMI instances from STUB_WMI_FILE, the
    // battery report from the powercfg script on PATH.
    public class LiveCollectorTests : IDisposable {
        /// <summary>
        /// Resolved once, when the class is first used. If no stubs folder exists above the
        /// assembly, FindStubs throws during type initialization and every test in the class fails.
        /// </summary>
        private static readonly string Stubs = FindStubs();
        /// <summary>
        /// Captured before the constructor body changes PATH, so Dispose can put it back. If PATH
        /// was unset, this is null, and setting null removes the variable again.
        /// </summary>
        private readonly string originalPath = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// A new GUID in the name gives each test instance its own file. Only UseChanged creates
        /// it, and File.Delete in Dispose does not throw when the file was never written.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "live-test-" + Guid.NewGuid().ToString("N") + ".txt");

        public LiveCollectorTests() {
            // Prepending to PATH, rather than replacing it, makes the powercfg script in stubs the
            // first match while other programs on PATH stay reachable.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "powercfg") + Path.PathSeparator + originalPath);
            Environment.SetEnvironmentVariable("STUB_POWERCFG_REPORT", Path.Combine(Stubs, "powercfg", "laptop-report.xml"));
            // Every test starts from the laptop example unless it calls UseWmi or UseChanged
            // itself.
            UseWmi("laptop");
        }

        public void Dispose() {
            Environment.SetEnvironmentVariable("PATH", originalPath);
            Environment.SetEnvironmentVariable("STUB_WMI_FILE", null);
            Environment.SetEnvironmentVariable("STUB_POWERCFG_REPORT", null);
            File.Delete(temp);
        }

        [Fact]
        public void CollectsTheExampleLaptop() {
            DateTime before = DateTime.Now;
            // Collect gathers both WMI and the powercfg report in one call, so all the assertions
            // below come from a single reading.
            BatteryData d = LiveCollector.Collect();
            Assert.Equal("live", d.Mode);
            // When both sources succeed they are listed in this order. FailingPowercfgBecomesANote
            // shows that a failed report leaves only WMI.
            Assert.Equal(new[] { "WMI", "powercfg battery report" }, d.Sources);
            Assert.Equal("Contoso Book 14 G3", d.SystemProduct);
            BatteryUnit u = Assert.Single(d.Units);
            Assert.Equal("CB14-4C52", u.Id);
            Assert.Equal("Voltari", u.Manufacturer);
            Assert.Equal("LIon", u.Chemistry);
            Assert.Equal(57000, u.DesignCapacityMWh);
            Assert.Equal(46120, u.FullChargeCapacityMWh);
            Assert.Equal(312, u.CycleCount);
            Assert.Equal(15400, u.DesignVoltageMV);
            Assert.Equal(67, d.Live.ChargePercent);
            Assert.False(d.Live.PowerOnline);
            Assert.Equal(9800, d.Live.DischargeRateMW);
            Assert.Equal(30900, d.Live.RemainingCapacityMWh);
            Assert.Equal(189, d.Live.WindowsRunTimeMinutes);
            // Only laptop-report.xml supplies the twelve history rows, so this count proves the
            // powercfg output was found through PATH and parsed.
            Assert.Equal(12, d.CapacityHistory.Count);
            // The time of the reading, not the battery report's own date.
            Assert.InRange(d.ReportTime.Value, before, DateTime.Now);
            Assert.Null(d.Ups);
        }

        [Fact]
        public void DesktopHasNoBatteryAndSaysWhatWasChecked() {
            UseWmi("desktop");
            BatteryData d = LiveCollector.Collect();
            // The desktop example has no battery, so HasBatteryData is false and Notes records
            // which class was checked.
            Assert.False(d.HasBatteryData);
            Assert.Null(d.Ups);
            Assert.Contains(d.Notes, n => n.Contains("Win32_Battery: no battery"));
            // ReadSample, the lighter per-reading call, must also report Found as false when there
            // is no battery.
            Assert.False(LiveCollector.ReadSample().Found);
        }

        [Fact]
        public void UpsIsReportedAsUpsNotAsBattery() {
            UseWmi("ups");
            BatteryData d = LiveCollector.Collect();
            Assert.False(d.HasBatteryData);
            // The UPS is reported in its own Ups object, with charge, mains state and run time
            // taken from the WMI file.
            Assert.Equal("Office UPS 900", d.Ups.Name);
            Assert.Equal(100, d.Ups.ChargePercent);
            Assert.True(d.Ups.OnMains);
            Assert.Equal(38, d.Ups.RunTimeMinutes);

            // On a mobile PC only the name tells a UPS from the laptop's own battery.
            UseChanged("ups", "PCSystemType = 1", "PCSystemType = 2");
            // After PCSystemType is switched to 2, Collect must still classify the device as a UPS
            // by its name alone.
            Assert.Equal("Office UPS 900", LiveCollector.Collect().Ups.Name);
        }

        [Fact]
        public void WatchSampleFollowsTheInstanceFile() {
            // Passing empty strings skips the replace and its assertion. The laptop file is simply
            // copied to the temporary file so the test can edit it later.
            UseChanged("laptop", "", "");
            LiveSample first = LiveCollector.ReadSample();
            Assert.True(first.Found);
            Assert.Equal(67, first.State.ChargePercent);
            Assert.Equal(46120, first.FullMWh);

            // Editing the file between two calls shows that ReadSample rereads STUB_WMI_FILE on
            // every call instead of keeping the first result.
            File.WriteAllText(temp, File.ReadAllText(temp).Replace("EstimatedChargeRemaining = 67", "EstimatedChargeRemaining = 41"));
            Assert.Equal(41, LiveCollector.ReadSample().State.ChargePercent);
        }

        [Fact]
        public void UnknownRunTimeIsIgnored() {
            UseChanged("laptop", "EstimatedRunTime = 189", "EstimatedRunTime = 71582788");
            // The changed EstimatedRunTime must come back as null rather than as a number of
            // minutes.
            Assert.Null(LiveCollector.ReadSample().State.WindowsRunTimeMinutes);
        }

        [Fact]
        public void FailingPowercfgBecomesANote() {
            // With the report variable unset, the powercfg script fails with exit code 1. Collect
            // must still return the WMI data and turn the failure into a note.
            Environment.SetEnvironmentVariable("STUB_POWERCFG_REPORT", null);
            BatteryData d = LiveCollector.Collect();
            Assert.True(d.HasBatteryData);
            Assert.Empty(d.CapacityHistory);
            Assert.Equal(new[] { "WMI" }, d.Sources);
            Assert.Contains(d.Notes, n => n.StartsWith("powercfg battery report not made (exit code 1): Unable to perform operation."));

            // With no powercfg on PATH, the process cannot start at all. This produces a different
            // note from a non-zero exit code.
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            Assert.Contains(LiveCollector.Collect().Notes, n => n.StartsWith("powercfg could not be started"));
        }

        [Fact]
        public void MissingBatteryStatusFallsBackToWin32Battery() {
            // Renaming the section header hides the root\wmi BatteryStatus class. State then comes
            // only from Win32_Battery, which gives no discharge rate.
            UseChanged("laptop", "[root\\wmi BatteryStatus]", "[root\\wmi SomethingElse]");
            LiveSample s = LiveCollector.ReadSample();
            Assert.Contains(s.Notes, n => n.StartsWith("BatteryStatus (root\\WMI) could not be read: Invalid class"));
            // Win32_Battery.BatteryStatus 1: discharging, not on mains.
            Assert.False(s.State.PowerOnline);
            Assert.True(s.State.Discharging);
            Assert.Null(s.State.DischargeRateMW);
        }

        /// <summary>
        /// Takes the example file unchanged from stubs/wmi.
        /// </summary>
        private static void UseWmi(string name) {
            Environment.SetEnvironmentVariable("STUB_WMI_FILE", Path.Combine(Stubs, "wmi", name + ".txt"));
        }

        // An example file with one change, written to a temporary file.
        private void UseChanged(string name, string from, string to) {
            string text = File.ReadAllText(Path.Combine(Stubs, "wmi", name + ".txt"));
            // An empty from string means copy without change. Otherwise the Assert.Contains makes
            // the test fail if the example no longer holds the text to replace, so the edit cannot
            // silently do nothing.
            if (from.Length > 0) {
                Assert.Contains(from, text);
                text = text.Replace(from, to);
            }
            File.WriteAllText(temp, text);
            Environment.SetEnvironmentVariable("STUB_WMI_FILE", temp);
        }

        private static string FindStubs() {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            if (dir == null) throw new DirectoryNotFoundException("No stubs folder above the test assembly.");
            return Path.Combine(dir, "stubs");
        }
    }
}
