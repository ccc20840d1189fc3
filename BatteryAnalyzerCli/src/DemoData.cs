/*
 * Loads the built-in demo report from an embedded resource and runs it through the same
 * ReportParser used for saved reports. Load then marks the parsed data as demo and attaches a
 * fixed, simulated live reading. ReadXml throws when the resource is not in the build.
 */
using System;
using System.IO;
using System.Text;

namespace BatteryAnalyzer {
    // The same data as samples\battery-report-sample.xml, embedded as a resource
    // so "demo" works in an exe with no files next to it.
    internal static class DemoData {
        public const string ResourceName = "BatteryAnalyzer.DemoReport.xml";

        public static string ReadXml() {
            using (Stream s = typeof(DemoData).Assembly.GetManifestResourceStream(ResourceName)) {
                if (s == null) throw new InvalidOperationException("The demo report is missing from this build (resource " + ResourceName + ").");
                // UTF-8 is the default; the true flag lets a byte-order mark select another
                // encoding.
                using (StreamReader r = new StreamReader(s, Encoding.UTF8, true)) return r.ReadToEnd();
            }
        }

        public static BatteryData Load() {
            BatteryData d = ReportParser.Parse(ReadXml());
            d.Mode = "demo";
            d.SourcePath = null;
            // The fixed values make demo output the same on every run, and SourcePath is cleared
            // because no file was read.
            d.Live = new LiveState {
                IsSimulated = true,
                ChargePercent = 76,
                PowerOnline = false,
                Charging = false,
                Discharging = true,
                Critical = false,
                DischargeRateMW = 9800,
                RemainingCapacityMWh = 33577,
                VoltageMV = 15420,
                WindowsRunTimeMinutes = 198
            };
            return d;
        }
    }
}
