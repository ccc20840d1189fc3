using System;
using System.Collections.Generic;

namespace BatteryAnalyzer {
    // Replacement-battery suggestions from the lanmelio.com lookup API.
    internal static class OnlineLookup {
        public static void Run(AnalysisResult r, Uri apiBase) {
            throw new NotImplementedException();
        }

        public static OnlineOutcome Lookup(Uri api, string partNumber, string manufacturer, long? designMWh, string laptopModel, string laptopName) {
            throw new NotImplementedException();
        }

        public static void Apply(AnalysisResult r, OnlineOutcome outcome) {
            throw new NotImplementedException();
        }
    }

    // The answer of one lookup: a result, or the short reason why there is none.
    internal sealed class OnlineOutcome {
        public OnlineResult Result { get; set; }
        public string Error { get; set; }
    }

    internal sealed class OnlineResult {
        public OnlineResult() { Batteries = new List<OnlineBattery>(); }

        public string Query { get; set; }
        public OnlineLaptop Laptop { get; set; }
        public List<OnlineBattery> Batteries { get; private set; }
        public OnlinePart Part { get; set; }
        public string SearchUrl { get; set; }
        public string GuideUrl { get; set; }
    }

    internal sealed class OnlineBattery {
        public OnlineBattery() { TopModels = new List<string>(); }

        public string PartNumber { get; set; }
        public string Title { get; set; }
        // "original" or "compatible".
        public string Kind { get; set; }
        public string Brand { get; set; }
        public double? VoltageV { get; set; }
        public double? CapacityWh { get; set; }
        public int? CapacityMah { get; set; }
        public int? Cells { get; set; }
        public string Technology { get; set; }
        public int? ModelCount { get; set; }
        public List<string> TopModels { get; private set; }
        public string Url { get; set; }
    }

    internal sealed class OnlineLaptop {
        public string Name { get; set; }
        public string Url { get; set; }
        public int? BatteryCount { get; set; }
    }

    internal sealed class OnlinePart {
        public string PartNumber { get; set; }
        public string Url { get; set; }
        public int? BatteryCount { get; set; }
    }
}
