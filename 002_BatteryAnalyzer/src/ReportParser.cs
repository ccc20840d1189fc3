using System;

namespace BatteryAnalyzer {
    internal static class ReportParser {
        public static BatteryData Parse(string text) { throw new NotImplementedException(); }
        public static BatteryData ParseFile(string path) { throw new NotImplementedException(); }
    }
}
