/*
 * Plain data holders that Analyzer.Analyze fills in one pass and that JsonReport and the other
 * outputs only read. A null number means the value is not known, and JsonReport writes it as null.
 * AnalysisResult holds the whole-battery figures and the lists. LiveAnalysis, RuntimeEstimate,
 * HistoryPoint, TrendInfo and Projection describe its parts.
 */
using System;
using System.Collections.Generic;

namespace BatteryAnalyzer {
    // Everything the console, HTML, JSON and the window show about one data source.
    internal sealed class AnalysisResult {
        /// <summary>
        /// The lists are created here and their setters are private, so callers add items and never
        /// find a null list.
        /// </summary>
        public AnalysisResult() {
            Warnings = new List<string>();
            Runtimes = new List<RuntimeEstimate>();
            History = new List<HistoryPoint>();
        }

        public BatteryData Data { get; set; }
        public DateTime GeneratedAt { get; set; }
        /// <summary>
        /// These are sums over every unit that reports the value. They stay null when no unit does.
        /// </summary>
        public long? DesignMWh { get; set; }
        public long? FullMWh { get; set; }
        /// <summary>
        /// This is either full over design, or the data's own override. Wear is 100 minus health,
        /// never below zero.
        /// </summary>
        public double? HealthPercent { get; set; }
        public double? WearPercent { get; set; }
        public HealthStatus Status { get; set; }
        /// <summary>
        /// This is the highest positive count over all units. When every unit reports zero or
        /// nothing, CycleCount stays null and CycleCountReported is false.
        /// </summary>
        public int? CycleCount { get; set; }
        public bool CycleCountReported { get; set; }
        public string BatteryName { get; set; }
        public string Manufacturer { get; set; }
        public string LaptopModel { get; set; }
        public string LaptopName { get; set; }
        public List<string> Warnings { get; private set; }
        public double? UsableWh { get; set; }
        public List<RuntimeEstimate> Runtimes { get; private set; }
        public List<HistoryPoint> History { get; private set; }
        /// <summary>
        /// This counts capacity history entries that were dropped as glitches.
        /// </summary>
        public int IgnoredHistoryEntries { get; set; }
        public TrendInfo Trend { get; set; }
        public string Recommendation { get; set; }
        public string ReplacementUrl { get; set; }
        public LiveAnalysis Live { get; set; }

        // Filled by the online lookup: "ok", "unavailable", "offline", "skipped" or "pending".
        public OnlineResult Online { get; set; }
        public string OnlineStatus { get; set; }
        public string OnlineMessage { get; set; }
    }

    internal sealed class LiveAnalysis {
        /// <summary>
        /// The reported charge is used first; otherwise it is worked out from remaining over full
        /// capacity.
        /// </summary>
        public int? ChargePercent { get; set; }
        public string State { get; set; }
        public bool IsCharging { get; set; }
        public bool IsDischarging { get; set; }
        public bool Critical { get; set; }
        public bool? OnAc { get; set; }
        public double? PowerWatts { get; set; }
        // "charge" or "discharge".
        public string PowerDirection { get; set; }
        /// <summary>
        /// Only one of these is set: TimeToEmptyMinutes while discharging, TimeToFullMinutes while
        /// charging.
        /// </summary>
        public double? TimeToEmptyMinutes { get; set; }
        public double? TimeToFullMinutes { get; set; }
        public int? WindowsEstimateMinutes { get; set; }
        public long? RemainingMWh { get; set; }
        public double? VoltageV { get; set; }
        public bool IsSimulated { get; set; }
        public bool IsSnapshot { get; set; }
    }

    internal sealed class RuntimeEstimate {
        public string Profile { get; set; }
        public double Watts { get; set; }
        public double Minutes { get; set; }
    }

    internal sealed class HistoryPoint {
        /// <summary>
        /// Analyze sets Date equal to End, so each point is dated by the end of its period.
        /// </summary>
        public DateTime Date { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public long FullMWh { get; set; }
        public long DesignMWh { get; set; }
        public double HealthPercent { get; set; }
    }

    internal sealed class TrendInfo {
        public bool Available { get; set; }
        public string Message { get; set; }
        public double? WearPerMonthPercent { get; set; }
        public Projection To80 { get; set; }
        public Projection To65 { get; set; }
    }

    // When health reaches a threshold, projected from the capacity history.
    internal sealed class Projection {
        public DateTime? Date { get; set; }
        public bool AlreadyReached { get; set; }
        /// <summary>
        /// This counts months from the last history date, not from the time of analysis.
        /// </summary>
        public double? MonthsFromAnchor { get; set; }
        public string Text { get; set; }
    }
}
