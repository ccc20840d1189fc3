/*
 * Builds the --json output as nested Dictionary<string, object> trees and serializes them with
 * JavaScriptSerializer. Build flattens an AnalysisResult and its Data into one document that
 * starts with result "ok". Error builds the failure document and can take UpsJson's object as its
 * ups field. The Round and Time helpers keep numbers at a fixed precision and times as invariant
 * text, and both keep null as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace BatteryAnalyzer {
    // --json: one document of the whole analysis, or of why there is none. Field names are
    // lower_case and stable; values are numbers, booleans, strings or null, never localized.
    internal static class JsonReport {
        /// <summary>
        /// r.Data, its Units list, and Online.Batteries when Online is set are all read without
        /// null checks.
        /// </summary>
        public static string Build(AnalysisResult r) {
            BatteryData d = r.Data;
            Dictionary<string, object> doc = new Dictionary<string, object>();
            doc["result"] = "ok";
            doc["generator"] = Program.Banner;
            doc["generated_at"] = Time(r.GeneratedAt);
            doc["source"] = new Dictionary<string, object> {
                { "mode", d.Mode },
                { "path", d.SourcePath },
                { "format", d.Format },
                { "report_time", Time(d.ReportTime) },
                { "sources", d.Sources },
                { "recovered", d.Recovered }
            };
            doc["laptop"] = new Dictionary<string, object> { { "model", r.LaptopModel }, { "computer_name", r.LaptopName } };
            // These are each unit's raw readings. The top-level capacities below are the sums
            // across units.
            doc["batteries"] = d.Units.Select(u => new Dictionary<string, object> {
                { "id", u.Id },
                { "manufacturer", u.Manufacturer },
                { "serial_number", u.SerialNumber },
                { "chemistry", u.Chemistry },
                { "design_voltage_mv", u.DesignVoltageMV },
                { "design_capacity_mwh", u.DesignCapacityMWh },
                { "full_charge_capacity_mwh", u.FullChargeCapacityMWh },
                { "cycle_count", u.CycleCount }
            }).ToList();
            doc["design_capacity_mwh"] = r.DesignMWh;
            doc["full_charge_capacity_mwh"] = r.FullMWh;
            // Round keeps one decimal: 88.364 gives 88.4.
            doc["health_percent"] = Round(r.HealthPercent);
            doc["wear_percent"] = Round(r.WearPercent);
            doc["status"] = Analyzer.StatusLabel(r.Status);
            doc["condition"] = d.Condition;
            doc["cycle_count"] = r.CycleCount;
            doc["cycle_count_reported"] = r.CycleCountReported;
            doc["live"] = Live(r.Live);
            doc["usable_wh"] = Round(r.UsableWh);
            // Minutes are whole numbers here: 221.7 gives 222. Watts are written as they are.
            doc["runtimes"] = r.Runtimes.Select(e => new Dictionary<string, object> {
                { "profile", e.Profile }, { "watts", e.Watts }, { "minutes", Math.Round(e.Minutes) }
            }).ToList();
            doc["history"] = r.History.Select(p => new Dictionary<string, object> {
                { "start", Time(p.Start) },
                { "end", Time(p.End) },
                { "full_charge_capacity_mwh", p.FullMWh },
                { "design_capacity_mwh", p.DesignMWh },
                { "health_percent", Round(p.HealthPercent) }
            }).ToList();
            doc["ignored_history_entries"] = r.IgnoredHistoryEntries;
            doc["trend"] = r.Trend == null ? null : new Dictionary<string, object> {
                { "available", r.Trend.Available },
                { "message", r.Trend.Message },
                { "wear_per_month_percent", r.Trend.WearPerMonthPercent != null ? Math.Round(r.Trend.WearPerMonthPercent.Value, 2) : (double?)null },
                { "to_80", Projection(r.Trend.To80) },
                { "to_65", Projection(r.Trend.To65) }
            };
            doc["recommendation"] = r.Recommendation;
            doc["replacement_url"] = r.ReplacementUrl;
            // This object is always present; only its inner result is null when there is no lookup
            // result.
            doc["online"] = new Dictionary<string, object> {
                { "status", r.OnlineStatus },
                { "message", r.OnlineMessage },
                { "result", Online(r.Online) }
            };
            doc["warnings"] = r.Warnings;
            doc["notes"] = d.Notes;
            return Serialize(doc);
        }

        // The "error" field holds the stable code (ReportException.Code where there is one);
        // details and the UPS facts are added only when given.
        public static string Error(string result, string message, string code = null, string details = null, object ups = null) {
            Dictionary<string, object> doc = new Dictionary<string, object>();
            doc["result"] = result;
            // With no code given, the error field repeats the result value.
            doc["error"] = code ?? result;
            doc["message"] = message;
            // Details and ups are left out entirely, not written as null.
            if (details != null) doc["details"] = details;
            if (ups != null) doc["ups"] = ups;
            return Serialize(doc);
        }

        /// <summary>
        /// ups must be non-null, since its members are read directly.
        /// </summary>
        public static object UpsJson(UpsInfo ups) {
            return new Dictionary<string, object> {
                { "name", ups.Name },
                { "charge_percent", ups.ChargePercent },
                { "on_mains", ups.OnMains },
                { "run_time_minutes", ups.RunTimeMinutes }
            };
        }

        private static object Live(LiveAnalysis a) {
            if (a == null) return null;
            return new Dictionary<string, object> {
                { "charge_percent", a.ChargePercent },
                { "state", a.State },
                { "charging", a.IsCharging },
                { "discharging", a.IsDischarging },
                { "critical", a.Critical },
                { "on_ac", a.OnAc },
                { "power_watts", Round(a.PowerWatts) },
                { "power_direction", a.PowerDirection },
                { "time_to_empty_minutes", Round(a.TimeToEmptyMinutes, 0) },
                { "time_to_full_minutes", Round(a.TimeToFullMinutes, 0) },
                { "windows_estimate_minutes", a.WindowsEstimateMinutes },
                { "remaining_mwh", a.RemainingMWh },
                { "voltage_v", a.VoltageV },
                { "simulated", a.IsSimulated },
                { "snapshot", a.IsSnapshot }
            };
        }

        private static object Projection(Projection p) {
            if (p == null) return null;
            return new Dictionary<string, object> {
                { "date", p.Date != null ? p.Date.Value.ToString("yyyy-MM-dd", Fmt.Inv) : null },
                { "already_reached", p.AlreadyReached },
                { "months", Round(p.MonthsFromAnchor) },
                { "text", p.Text }
            };
        }

        private static object Online(OnlineResult o) {
            if (o == null) return null;
            return new Dictionary<string, object> {
                { "query", o.Query },
                { "laptop", o.Laptop == null ? null : new Dictionary<string, object> {
                    { "name", o.Laptop.Name }, { "url", o.Laptop.Url }, { "battery_count", o.Laptop.BatteryCount } } },
                { "batteries", o.Batteries.Select(b => new Dictionary<string, object> {
                    { "part_number", b.PartNumber },
                    { "title", b.Title },
                    { "kind", b.Kind },
                    { "brand", b.Brand },
                    { "voltage_v", b.VoltageV },
                    { "capacity_wh", b.CapacityWh },
                    { "capacity_mah", b.CapacityMah },
                    { "cells", b.Cells },
                    { "technology", b.Technology },
                    { "model_count", b.ModelCount },
                    { "top_models", b.TopModels },
                    { "url", b.Url }
                }).ToList() },
                { "part", o.Part == null ? null : new Dictionary<string, object> {
                    { "part_number", o.Part.PartNumber }, { "url", o.Part.Url }, { "battery_count", o.Part.BatteryCount } } },
                { "search_url", o.SearchUrl },
                { "guide_url", o.GuideUrl }
            };
        }

        /// <summary>
        /// Math.Round's default rounds halves to even, so 0.25 at one decimal gives 0.2.
        /// </summary>
        private static double? Round(double? v, int decimals = 1) { return v != null ? Math.Round(v.Value, decimals) : (double?)null; }

        /// <summary>
        /// Times go in as preformatted strings, so JavaScriptSerializer's own DateTime encoding is
        /// never used. No offset is written: "2024-03-01T14:05:00" reads as local time.
        /// </summary>
        private static string Time(DateTime? t) { return t != null ? t.Value.ToString("yyyy-MM-dd'T'HH:mm:ss", Fmt.Inv) : null; }

        private static string Serialize(object doc) {
            // The serializer throws when its output passes the default MaxJsonLength, so the limit
            // is raised to int.MaxValue to let a long history still serialize.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(doc);
        }
    }
}
