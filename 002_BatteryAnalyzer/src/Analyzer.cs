using System;

namespace BatteryAnalyzer {
    internal static class Analyzer {
        public static AnalysisResult Analyze(BatteryData data, DateTime now) { throw new NotImplementedException(); }
        public static LiveAnalysis AnalyzeLive(LiveState state, long? fullMWh) { throw new NotImplementedException(); }
        public static string StatusLabel(HealthStatus status) { throw new NotImplementedException(); }
    }
}
