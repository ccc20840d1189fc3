using System;
using System.Collections.Generic;

namespace BatteryAnalyzer {
    // What one data source (this PC, a saved report or the demo) says about the batteries.
    internal sealed class BatteryData {
        public BatteryData() {
            Sources = new List<string>();
            Notes = new List<string>();
            Units = new List<BatteryUnit>();
            CapacityHistory = new List<CapacityHistoryEntry>();
        }

        // "live", "report" or "demo".
        public string Mode { get; set; }
        public string SourcePath { get; set; }
        // The report format, named for display by Fmt.FormatName.
        public string Format { get; set; }
        public List<string> Sources { get; private set; }
        public List<string> Notes { get; private set; }
        public string ParseDetails { get; set; }
        // Set when a damaged report could still be read in part.
        public bool Recovered { get; set; }
        public DateTime? ReportTime { get; set; }
        public string ComputerName { get; set; }
        public string SystemManufacturer { get; set; }
        public string SystemProduct { get; set; }
        public string Condition { get; set; }
        // Health as a percentage only, for reports without capacities in mWh.
        public double? HealthPercentOverride { get; set; }
        public List<BatteryUnit> Units { get; private set; }
        public List<CapacityHistoryEntry> CapacityHistory { get; private set; }
        public LiveState Live { get; set; }
        public UpsInfo Ups { get; set; }

        public bool HasBatteryData { get { return Units.Count > 0; } }
    }

    internal sealed class BatteryUnit {
        // Name or part number.
        public string Id { get; set; }
        public string Manufacturer { get; set; }
        public string SerialNumber { get; set; }
        public string Chemistry { get; set; }
        public long? DesignVoltageMV { get; set; }
        public long? DesignCapacityMWh { get; set; }
        public long? FullChargeCapacityMWh { get; set; }
        public int? CycleCount { get; set; }
    }

    // One period of the capacity history, as the report lists it.
    internal sealed class CapacityHistoryEntry {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public long? FullChargeCapacityMWh { get; set; }
        public long? DesignCapacityMWh { get; set; }
    }

    // Charge, power and state as the battery reports them: read live from this PC, captured in a
    // report (IsSnapshot) or made up for the demo (IsSimulated).
    internal sealed class LiveState {
        public bool IsSimulated { get; set; }
        public bool IsSnapshot { get; set; }
        public int? ChargePercent { get; set; }
        public bool? PowerOnline { get; set; }
        public bool? Charging { get; set; }
        public bool? Discharging { get; set; }
        public bool? Critical { get; set; }
        public long? DischargeRateMW { get; set; }
        public long? ChargeRateMW { get; set; }
        public long? RemainingCapacityMWh { get; set; }
        public long? VoltageMV { get; set; }
        public int? WindowsRunTimeMinutes { get; set; }
    }

    internal sealed class UpsInfo {
        public string Name { get; set; }
        public int? ChargePercent { get; set; }
        public bool? OnMains { get; set; }
        public int? RunTimeMinutes { get; set; }
    }
}
