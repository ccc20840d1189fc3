using System;

namespace BatteryAnalyzer {
    internal static class JsonReport {
        public static string Build(AnalysisResult r) { throw new NotImplementedException(); }
        public static string Error(string error, string message) { throw new NotImplementedException(); }
        public static string Error(string error, string message, string code, string details) { throw new NotImplementedException(); }
        public static string Error(string error, string message, string code, string details, object extra) { throw new NotImplementedException(); }
        public static object UpsJson(UpsInfo ups) { throw new NotImplementedException(); }
    }
}
