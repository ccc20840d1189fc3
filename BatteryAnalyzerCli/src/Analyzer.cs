/*
 * Turns a BatteryData into an AnalysisResult in one pass. Analyze sums capacities across the
 * units, derives health, wear and status, picks the cycle count and names, and warns about
 * implausible readings. It then estimates runtimes, filters and sorts the capacity history, fits a
 * trend and writes the advice. The order matters: Recommendation reads Status, CycleCount and
 * Trend, which must be set before it runs. AnalyzeLive turns the momentary live state, with the
 * summed full capacity, into charge, power, time estimates and a state text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BatteryAnalyzer {
    // Turns what a data source says into health, wear, runtime, history, trend and advice.
    internal static class Analyzer {
        // Batteries keep a reserve at both ends of the charge, so about 92% of a full charge is usable.
        public const double UsableShare = 0.92;
        /// <summary>
        /// This is about 30.44 days, the mean month length over four years that include one leap
        /// year.
        /// </summary>
        private const double DaysPerMonth = 365.25 / 12;
        // Fewer days than this give no trend: weekly noise would swamp the slope.
        private const double MinTrendDays = 28;
        // Projections further out than this are not dated.
        private const double MaxProjectionDays = 3652;

        // Typical laptop loads; the names fit the console's 22-column key.
        private static readonly KeyValuePair<string, double>[] Profiles = {
            new KeyValuePair<string, double>("Light (reading, web)", 7),
            new KeyValuePair<string, double>("Office work", 11),
            new KeyValuePair<string, double>("Video playback", 15),
            new KeyValuePair<string, double>("Video calls", 22),
            new KeyValuePair<string, double>("Heavy load, gaming", 40)
        };

        /// <summary>
        /// data.Units and data.CapacityHistory are enumerated without null checks, so both must be
        /// non-null, though they may be empty.
        /// </summary>
        public static AnalysisResult Analyze(BatteryData data, DateTime now) {
            AnalysisResult r = new AnalysisResult { Data = data, GeneratedAt = now };
            // This is null when there are no units. Name and maker come only from the first unit.
            BatteryUnit primary = data.Units.FirstOrDefault();

            // Several batteries add up, as Windows counts them together.
            List<BatteryUnit> withDesign = data.Units.Where(u => u.DesignCapacityMWh != null).ToList();
            List<BatteryUnit> withFull = data.Units.Where(u => u.FullChargeCapacityMWh != null).ToList();
            if (withDesign.Count > 0) r.DesignMWh = withDesign.Sum(u => u.DesignCapacityMWh.Value);
            if (withFull.Count > 0) r.FullMWh = withFull.Sum(u => u.FullChargeCapacityMWh.Value);
            // The lifted comparison is false when design is null or zero, and then the override is
            // used. For example, full 44180 over design 50000 gives 88.36%, which is Good.
            if (r.DesignMWh > 0 && r.FullMWh != null) {
                r.HealthPercent = 100.0 * r.FullMWh.Value / r.DesignMWh.Value;
            } else if (data.HealthPercentOverride != null) {
                r.HealthPercent = data.HealthPercentOverride;
            }
            // A health above 100, such as 103, gives wear 0 rather than -3.
            if (r.HealthPercent != null) r.WearPercent = Math.Max(0, 100 - r.HealthPercent.Value);
            r.Status = StatusOf(r.HealthPercent);

            // Many batteries report 0 when they don't count cycles, so 0 counts as not reported.
            int[] cycles = data.Units.Where(u => u.CycleCount > 0).Select(u => u.CycleCount.Value).ToArray();
            r.CycleCountReported = cycles.Length > 0;
            if (r.CycleCountReported) r.CycleCount = cycles.Max();

            r.BatteryName = primary != null ? primary.Id : null;
            r.Manufacturer = primary != null ? primary.Manufacturer : null;
            r.LaptopModel = LaptopModel(data);
            r.LaptopName = data.ComputerName;

            // This allows 5% over design: with design 50000, anything above 52500 warns.
            if (r.FullMWh != null && r.DesignMWh > 0 && r.FullMWh.Value > r.DesignMWh.Value * 1.05) {
                r.Warnings.Add("The full-charge capacity (" + Fmt.Wh(r.FullMWh.Value) + ") is above the design capacity (" + Fmt.Wh(r.DesignMWh.Value) +
                    "). The battery may report wrong values, for example after a replacement with a third-party battery.");
            }
            // Lifted equality is false for null, so a missing capacity raises neither warning.
            if (r.FullMWh == 0) r.Warnings.Add("The battery reports a full-charge capacity of 0 mWh: it may be failing, or the reading is wrong.");
            if (r.DesignMWh == 0) r.Warnings.Add("The battery reports a design capacity of 0 mWh, so its health cannot be worked out.");

            if (r.FullMWh > 0) {
                // For example, 44180 mWh gives 44180 × 0.92 / 1000 = 40.65 usable Wh. Office work
                // at 11 W then lasts 40.65 / 11 × 60, about 222 minutes.
                r.UsableWh = r.FullMWh.Value * UsableShare / 1000.0;
                foreach (KeyValuePair<string, double> p in Profiles) {
                    r.Runtimes.Add(new RuntimeEstimate { Profile = p.Key, Watts = p.Value, Minutes = r.UsableWh.Value / p.Value * 60 });
                }
            }

            // Sorting by End makes the first and last points the earliest and latest, which Trend
            // relies on.
            foreach (CapacityHistoryEntry e in data.CapacityHistory.OrderBy(e => e.End)) {
                // Entries without both capacities, or with a capacity far above design, are glitches.
                if (!(e.FullChargeCapacityMWh > 0) || !(e.DesignCapacityMWh > 0) || e.FullChargeCapacityMWh > e.DesignCapacityMWh * 1.5) {
                    r.IgnoredHistoryEntries++;
                    continue;
                }
                r.History.Add(new HistoryPoint {
                    Date = e.End,
                    Start = e.Start,
                    End = e.End,
                    FullMWh = e.FullChargeCapacityMWh.Value,
                    DesignMWh = e.DesignCapacityMWh.Value,
                    HealthPercent = 100.0 * e.FullChargeCapacityMWh.Value / e.DesignCapacityMWh.Value
                });
            }
            r.Trend = Trend(r.History, r.HealthPercent);
            r.Recommendation = Recommendation(r);
            r.ReplacementUrl = r.BatteryName != null
                ? Program.Website + "/search?q=" + Uri.EscapeDataString(r.BatteryName) + "&utm_source=analyzer"
                : Program.Website + "/?utm_source=analyzer";
            // The summed full capacity of all units is used here, not the first unit's alone.
            r.Live = AnalyzeLive(data.Live, r.FullMWh);
            return r;
        }

        public static LiveAnalysis AnalyzeLive(LiveState s, long? fullMWh) {
            // When none of these fields is set, the result is null. Critical, voltage or the
            // Windows estimate alone do not count as live data.
            if (s == null || (s.ChargePercent == null && s.RemainingCapacityMWh == null && s.PowerOnline == null
                && s.Charging == null && s.Discharging == null && s.DischargeRateMW == null && s.ChargeRateMW == null)) return null;

            LiveAnalysis a = new LiveAnalysis {
                IsSimulated = s.IsSimulated,
                IsSnapshot = s.IsSnapshot,
                OnAc = s.PowerOnline,
                IsCharging = s.Charging == true,
                IsDischarging = s.Discharging == true,
                Critical = s.Critical == true,
                RemainingMWh = s.RemainingCapacityMWh,
                VoltageV = s.VoltageMV != null ? s.VoltageMV.Value / 1000.0 : (double?)null,
                WindowsEstimateMinutes = s.WindowsRunTimeMinutes,
                ChargePercent = s.ChargePercent
            };
            if (a.ChargePercent == null && s.RemainingCapacityMWh != null && fullMWh > 0) {
                // For example, 30000 remaining over 44180 full gives 67.9, which rounds to 68. The
                // result is capped at 100.
                a.ChargePercent = (int)Math.Round(Math.Min(100.0, 100.0 * s.RemainingCapacityMWh.Value / fullMWh.Value));
            }

            // Discharging is checked first, so it wins if both flags are set. A rate of zero or
            // null gives no power value at all.
            if (a.IsDischarging && s.DischargeRateMW > 0) {
                a.PowerWatts = s.DischargeRateMW.Value / 1000.0;
                a.PowerDirection = "discharge";
                // Remaining energy over the draw.
                if (s.RemainingCapacityMWh != null) a.TimeToEmptyMinutes = 60.0 * s.RemainingCapacityMWh.Value / s.DischargeRateMW.Value;
            } else if (a.IsCharging && s.ChargeRateMW > 0) {
                a.PowerWatts = s.ChargeRateMW.Value / 1000.0;
                a.PowerDirection = "charge";
                // Missing energy over the charge rate; charging slows near full, hence "approx.".
                if (s.RemainingCapacityMWh != null && fullMWh > s.RemainingCapacityMWh) {
                    // For example, full 44180, remaining 30000 and 20000 mW give 14180 / 20000 ×
                    // 60, about 42.5 minutes.
                    a.TimeToFullMinutes = 60.0 * (fullMWh.Value - s.RemainingCapacityMWh.Value) / s.ChargeRateMW.Value;
                }
            }

            a.State = a.IsCharging ? "Charging"
                : a.IsDischarging ? "Discharging"
                : a.OnAc == true ? (a.ChargePercent >= 99 ? "Fully charged" : "Plugged in, not charging")
                : "Unknown";
            if (a.Critical) a.State += " (critical)";
            return a;
        }

        /// <summary>
        /// These labels also appear as the JSON "status" value.
        /// </summary>
        public static string StatusLabel(HealthStatus status) {
            switch (status) {
                case HealthStatus.Excellent: return "Excellent";
                case HealthStatus.Good: return "Good";
                case HealthStatus.Worn: return "Worn";
                case HealthStatus.ReplaceSoon: return "Replace soon";
                default: return "Unknown";
            }
        }

        // The help's thresholds: Excellent >= 90%, Good >= 80%, Worn >= 65%, Replace soon < 65%.
        private static HealthStatus StatusOf(double? health) {
            // Each bound is inclusive: 80.0 is Good, and 79.99 is Worn.
            if (health == null) return HealthStatus.Unknown;
            if (health.Value >= 90) return HealthStatus.Excellent;
            if (health.Value >= 80) return HealthStatus.Good;
            if (health.Value >= 65) return HealthStatus.Worn;
            return HealthStatus.ReplaceSoon;
        }

        /// <summary>
        /// The maker is not repeated when the product name already starts with it, ignoring case.
        /// Maker "ABC" with product "abc 15" gives "abc 15"; with product "X1" it gives "ABC X1".
        /// </summary>
        private static string LaptopModel(BatteryData d) {
            string maker = d.SystemManufacturer, product = d.SystemProduct;
            if (string.IsNullOrEmpty(product)) return string.IsNullOrEmpty(maker) ? null : maker;
            if (string.IsNullOrEmpty(maker) || product.StartsWith(maker, StringComparison.OrdinalIgnoreCase)) return product;
            return maker + " " + product;
        }

        // A least-squares line through health over time gives the wear rate; the thresholds are
        // projected from the latest health along that rate.
        private static TrendInfo Trend(List<HistoryPoint> points, double? currentHealth) {
            TrendInfo t = new TrendInfo();
            // With fewer than three points, Available is false and neither projection is made.
            if (points.Count < 3) {
                t.Message = points.Count == 0 ? "No capacity history in this data."
                    : Fmt.F("Only {0} capacity history {1}; at least 3 are needed for a chart and a trend.", points.Count, points.Count == 1 ? "entry" : "entries");
                return t;
            }
            HistoryPoint first = points[0], last = points[points.Count - 1];
            // The analysed health is preferred; the latest history point is used only when that
            // health is null.
            double current = currentHealth ?? last.HealthPercent;
            double span = (last.Date - first.Date).TotalDays;
            double? slope = null;
            // Below 28 days the slope stays null. At 28 days or more, the first and last dates
            // differ, so sxx is above zero.
            if (span >= MinTrendDays) {
                double meanX = points.Average(p => (p.Date - first.Date).TotalDays), meanY = points.Average(p => p.HealthPercent);
                double sxy = points.Sum(p => ((p.Date - first.Date).TotalDays - meanX) * (p.HealthPercent - meanY));
                double sxx = points.Sum(p => Math.Pow((p.Date - first.Date).TotalDays - meanX, 2));
                slope = sxy / sxx;
                // The slope is in percent per day. A slope of -0.01 gives 0.01 × 30.44, about
                // 0.30% wear per month.
                t.WearPerMonthPercent = -slope.Value * DaysPerMonth;
            }
            // A null slope compares as false, so no slope means Available is false.
            t.Available = slope < 0;
            t.Message = slope == null ? "The capacity history covers less than four weeks, too little for a trend."
                : slope < 0 ? Fmt.F("Projected from {0} entries over {1}.", points.Count, Fmt.Months(span / DaysPerMonth))
                : "Capacity has not declined over this history, so no dates can be projected.";
            // Projections are made even with no usable slope, so a threshold that is already
            // passed is still reported.
            t.To80 = Project(points, current, 80, slope, last.Date);
            t.To65 = Project(points, current, 65, slope, last.Date);
            return t;
        }

        private static Projection Project(List<HistoryPoint> points, double current, double threshold, double? slopePerDay, DateTime anchor) {
            Projection p = new Projection();
            if (current <= threshold) {
                p.AlreadyReached = true;
                // The first entry at or below the threshold dates the crossing, unless the history starts below it.
                int at = points.FindIndex(x => x.HealthPercent <= threshold);
                if (at > 0) p.Date = points[at].Date;
                p.Text = p.Date != null ? "already reached (" + Fmt.MonthYear(p.Date.Value) + ")" : "already reached";
                return p;
            }
            if (slopePerDay == null) { p.Text = "not enough history to project"; return p; }
            if (slopePerDay.Value >= 0) { p.Text = "no measurable decline"; return p; }
            // For example, health 85, threshold 80 and a slope of -0.01 per day give 500 days,
            // about 16.4 months after the last entry.
            double days = (current - threshold) / -slopePerDay.Value;
            if (days > MaxProjectionDays) { p.Text = "more than 10 years away"; return p; }
            p.Date = anchor.AddDays(days);
            p.MonthsFromAnchor = days / DaysPerMonth;
            p.Text = "~" + Fmt.MonthYear(p.Date.Value) + " (in about " + Fmt.Months(p.MonthsFromAnchor.Value) + ")";
            return p;
        }

        private static string Recommendation(AnalysisResult r) {
            if (r.HealthPercent == null) {
                return "The battery's health could not be worked out from this data. Create a battery report on the laptop " +
                       "(powercfg /batteryreport /xml) to see its capacity and wear.";
            }
            string pct = Fmt.Pct(r.HealthPercent.Value);
            // A null cycle count compares as false, so no cycle note is added.
            string cycles = r.CycleCount > 800 ? Fmt.F(" With {0} charge cycles it is past the typical rated life, so keep an eye on it.", r.CycleCount.Value) : string.Empty;
            switch (r.Status) {
                case HealthStatus.Excellent:
                    return "Your battery is in excellent condition: it still holds " + pct + " of its design capacity. No replacement is needed." + cycles;
                case HealthStatus.Good:
                    return "Your battery is in good condition with " + pct + " of its design capacity left. A full charge lasts a little less than when new, " +
                           "but no replacement is needed yet." + cycles;
                case HealthStatus.Worn:
                    Projection to65 = r.Trend != null ? r.Trend.To65 : null;
                    return "Your battery is noticeably worn: it holds " + pct + " of its design capacity, so a full charge lasts clearly less than when new. " +
                           "Plan a replacement" + (to65 != null && to65.Date != null && !to65.AlreadyReached ? ", at the latest when health nears 65% (around " + Fmt.MonthYear(to65.Date.Value) + ")" : string.Empty) + ".";
                // Unknown cannot reach this point, because a non-null health always gives a real
                // status; so this branch is Replace soon.
                default:
                    return "Your battery holds only " + pct + " of its design capacity. Replace it soon: the runtime is short, and a worn battery " +
                           "can shut the laptop down without warning under load.";
            }
        }
    }
}
