/*
 * Turns an AnalysisResult into console text, either as a full report or as a compact summary.
 * Render writes the banner and source line, then each section in a fixed order. Every write goes
 * through a ConsoleOut, so the colors chosen here are dropped when color is off. The sections
 * share one layout: a ruled heading from Section, then key/value rows whose keys are padded to a
 * common column. Bars, the capacity chart and the colors come from the shared glyph set and from
 * health figures already held in the result, which is only read here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BatteryAnalyzer {
    // =====================================================================
    // CLI output in sections: Battery -> Health -> Live status ->
    // Runtime estimates -> Capacity history -> Recommendation ->
    // Replacement batteries.
    // =====================================================================
    internal static class ConsoleRenderer {
        /// <summary>
        /// Column the keys are padded to. 22 fits the longest key, "Full charge capacity" (20
        /// characters), plus a two-space gap.
        /// </summary>
        private const int KeyWidth = 22;
        /// <summary>
        /// Target width of a section heading line. Section fills the rule up to this width, or
        /// draws three rule characters when the title is too long.
        /// </summary>
        private const int RuleWidth = 70;
        private const int HealthBarWidth = 30;
        private const int ChargeBarWidth = 20;
        /// <summary>
        /// Bar widths are in characters; the runtime bar is the length given to the longest
        /// estimate.
        /// </summary>
        private const int RuntimeBarWidth = 26;

        private const ConsoleColor Heading = ConsoleColor.Cyan;
        private const ConsoleColor Dim = ConsoleColor.DarkGray;

        public static void Banner(ConsoleOut o) {
            o.Line(Program.Banner, Heading);
        }

        /// <summary>
        /// Sections are written in this order whatever data is present; each section prints its own
        /// "not available" text instead of being left out.
        /// </summary>
        public static void Render(AnalysisResult r, ConsoleOut o, bool verbose) {
            Banner(o);
            o.Line(SourceText(r), Dim);
            RenderBattery(r, o);
            RenderHealth(r, o);
            RenderLive(r, o);
            RenderRuntime(r, o);
            RenderHistory(r, o);
            RenderRecommendation(r, o);
            RenderReplacements(r, o);
            RenderNotes(r, o, verbose);
            o.Line();
        }

        // Compact summary output.
        public static void Summary(AnalysisResult r, ConsoleOut o) {
            // Unlike Render, this prints no sections: one line of battery name, health and cycles,
            // then a second line only when the online lookup status is "unavailable".
            o.Line(SourceText(r), Dim);
            o.Write("Battery " + (r.BatteryName ?? "(unknown)") + ": ");
            if (r.HealthPercent != null) {
                o.Write("health " + Fmt.Pct(r.HealthPercent.Value) + " ");
                o.Write("(" + Analyzer.StatusLabel(r.Status) + ")", StatusColor(r.Status));
            } else {
                o.Write("health unknown");
            }
            if (r.CycleCount != null) o.Write(Fmt.F(", {0} cycles", r.CycleCount.Value));
            o.Line();
            if (r.OnlineStatus == "unavailable") {
                o.Line("Online lookup unavailable (" + r.OnlineMessage + ")", Dim);
            }
        }

        /// <summary>
        /// The mode string picks the wording: "demo" and "report" are matched exactly, and any
        /// other mode is described as this PC.
        /// </summary>
        public static string SourceText(AnalysisResult r) {
            BatteryData d = r.Data;
            string text;
            if (d.Mode == "demo") {
                text = "Source: built-in demo data (same as samples\\battery-report-sample.xml)";
            } else if (d.Mode == "report") {
                text = "Source: " + d.SourcePath + " (" + Fmt.FormatName(d.Format) + ")";
            } else {
                text = "Source: this PC" + (d.Sources.Count > 0 ? " - " + string.Join(", ", d.Sources) : string.Empty);
            }
            // Saved and demo data show the report's own time when it is known, while live data
            // shows when the analysis was generated.
            if (d.Mode != "live" && d.ReportTime.HasValue) {
                text += " | report time " + Fmt.DateTimeText(d.ReportTime.Value);
            }
            if (d.Mode == "live") text += " | " + Fmt.DateTimeText(r.GeneratedAt);
            return text;
        }

        // ---------------------------------------------------------------
        // Sections
        // ---------------------------------------------------------------
        private static void Section(ConsoleOut o, string title) {
            o.Line();
            // Example: for "Health" the head is "── Health " (10 characters), so 60 more rule
            // characters follow and the line is 70 wide.
            string head = new string(Glyph.HLine, 2) + " " + title + " ";
            o.Line(head + new string(Glyph.HLine, Math.Max(3, RuleWidth - head.Length)), Heading);
        }

        /// <summary>
        /// PadRight never truncates, so a key longer than KeyWidth pushes its value to the right
        /// instead of being cut.
        /// </summary>
        private static void KV(ConsoleOut o, string key, string value) {
            o.Write("  " + key.PadRight(KeyWidth));
            o.Line(value);
        }

        private static void KV(ConsoleOut o, string key, string value, ConsoleColor color) {
            o.Write("  " + key.PadRight(KeyWidth));
            o.Line(value, color);
        }

        // ---------------------------------------------------------------
        // Battery
        // ---------------------------------------------------------------
        private static void RenderBattery(AnalysisResult r, ConsoleOut o) {
            BatteryData d = r.Data;
            Section(o, "Battery");

            // With no units the loop below writes nothing, so this row keeps the section from
            // being empty.
            if (d.Units.Count == 0) {
                KV(o, "Battery", "no details available");
            }
            for (int i = 0; i < d.Units.Count; i++) {
                BatteryUnit u = d.Units[i];
                // The numbered subheading appears only when there is more than one battery, so a
                // single battery's rows sit directly under the section heading.
                if (d.Units.Count > 1) o.Line(Fmt.F("  Battery {0}", i + 1), Heading);
                KV(o, "Name / model", u.Id ?? "unknown");
                if (u.Manufacturer != null) KV(o, "Manufacturer", u.Manufacturer);
                if (u.SerialNumber != null) KV(o, "Serial number", u.SerialNumber);
                if (u.Chemistry != null) KV(o, "Chemistry", Fmt.ChemistryText(u.Chemistry));
                // Millivolts are converted to volts, for example 15420 mV becomes 15.42 V.
                if (u.DesignVoltageMV != null) KV(o, "Design voltage", Fmt.Volts(u.DesignVoltageMV.Value / 1000.0));
                // Per-battery capacities only when there are several batteries.
                if (d.Units.Count > 1) {
                    KV(o, "Capacity", Fmt.F("{0} of {1} design",
                        u.FullChargeCapacityMWh != null ? Fmt.Wh(u.FullChargeCapacityMWh.Value) : "?",
                        u.DesignCapacityMWh != null ? Fmt.Wh(u.DesignCapacityMWh.Value) : "?"));
                }
            }

            string laptop = LaptopText(d);
            if (laptop != null) KV(o, "Laptop", laptop);
            if (!string.IsNullOrEmpty(d.ComputerName)) KV(o, "Computer name", d.ComputerName);
        }

        /// <summary>
        /// Returns null when both names are empty, and the caller then omits the Laptop row.
        /// </summary>
        private static string LaptopText(BatteryData d) {
            string manufacturer = d.SystemManufacturer;
            string product = d.SystemProduct;
            // Without a product, the manufacturer alone is shown.
            if (string.IsNullOrEmpty(product)) return string.IsNullOrEmpty(manufacturer) ? null : manufacturer;
            // Products often already start with the manufacturer name.
            if (string.IsNullOrEmpty(manufacturer) || product.StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase)) {
                return product;
            }
            // Example: manufacturer "M" and product "Z1" give "M Z1", while a product "m Z1" is
            // returned unchanged because the prefix test ignores case.
            return manufacturer + " " + product;
        }

        // ---------------------------------------------------------------
        // Health
        // ---------------------------------------------------------------
        private static void RenderHealth(AnalysisResult r, ConsoleOut o) {
            Section(o, "Health");
            KV(o, "Design capacity",
                r.DesignMWh != null ? Fmt.Wh(r.DesignMWh.Value) + "   (" + Fmt.MWh(r.DesignMWh.Value) + ")" : "unknown");
            KV(o, "Full charge capacity",
                r.FullMWh != null ? Fmt.Wh(r.FullMWh.Value) + "   (" + Fmt.MWh(r.FullMWh.Value) + ")" : "unknown");

            // One color is shared by the bar, the percentage and the status label, so all three
            // always agree.
            ConsoleColor statusColor = StatusColor(r.Status);
            if (r.HealthPercent != null) {
                o.Write("  " + "Health".PadRight(KeyWidth));
                WriteBar(o, r.HealthPercent.Value, HealthBarWidth, statusColor);
                o.Line(" " + Fmt.Pct(r.HealthPercent.Value), statusColor);
                string lost = string.Empty;
                // The "lost" amount appears only when design exceeds full charge; a battery at or
                // above its design capacity shows wear alone.
                if (r.DesignMWh != null && r.FullMWh != null && r.DesignMWh.Value > r.FullMWh.Value) {
                    lost = "   (" + Fmt.Wh(r.DesignMWh.Value - r.FullMWh.Value) + " lost)";
                }
                // A missing wear figure is shown as 0% rather than hidden.
                KV(o, "Wear", Fmt.Pct(r.WearPercent ?? 0) + lost);
            } else {
                KV(o, "Health", "unknown");
            }

            KV(o, "Cycle count", r.CycleCount != null
                ? r.CycleCount.Value.ToString(Fmt.Inv)
                : "not reported by this battery");
            if (!string.IsNullOrEmpty(r.Data.Condition)) KV(o, "Condition", r.Data.Condition);

            o.Write("  " + "Status".PadRight(KeyWidth));
            o.Line(Analyzer.StatusLabel(r.Status).ToUpperInvariant(), statusColor);

            // This note appears only when health was taken from the report's percentage and no
            // full-charge capacity is known.
            if (r.Data.HealthPercentOverride != null && r.FullMWh == null) {
                o.Line("  Health comes from the report's percentage; capacities in Wh are not available.", Dim);
            }
            // Flagged readings are warnings; show them even without --verbose.
            foreach (string warning in r.Warnings) o.Line("  ! " + warning, ConsoleColor.Red);
        }

        // ---------------------------------------------------------------
        // Live status
        // ---------------------------------------------------------------
        private static void RenderLive(AnalysisResult r, ConsoleOut o) {
            Section(o, "Live status");
            LiveAnalysis live = r.Live;
            // A null Live means nothing can be shown; the message depends on whether the data came
            // from this PC or from a saved report.
            if (live == null) {
                if (r.Data.Mode == "live") {
                    o.Line("  Live data is not available (Windows did not report charge or rate values).", Dim);
                } else {
                    o.Line("  Not available: this is a saved report. Live data is read only from this PC's own battery.", Dim);
                }
                return;
            }
            // Simulated is checked first, so data marked both simulated and snapshot reads as
            // simulated.
            if (live.IsSimulated) o.Line("  (simulated values for the demo)", Dim);
            else if (live.IsSnapshot) o.Line("  (values captured when the report was created)", Dim);

            if (live.ChargePercent != null) {
                // Below 20% is red, 20 to 49% yellow, and 50% and up green; for example 76% is
                // green.
                ConsoleColor chargeColor = live.ChargePercent.Value < 50
                    ? (live.ChargePercent.Value < 20 ? ConsoleColor.Red : ConsoleColor.Yellow)
                    : ConsoleColor.Green;
                o.Write("  " + "Charge".PadRight(KeyWidth));
                WriteBar(o, live.ChargePercent.Value, ChargeBarWidth, chargeColor);
                o.Line(Fmt.F(" {0}%", live.ChargePercent.Value), chargeColor);
            }
            // Critical takes priority over charging, so a critical battery shows red even while it
            // charges.
            KV(o, "State", live.State ?? "unknown", live.Critical ? ConsoleColor.Red
                : (live.IsCharging ? ConsoleColor.Green : ConsoleColor.Gray));

            if (live.PowerWatts != null) {
                // Only the direction "charge" gets the "Charge rate" label; any other direction is
                // labeled as a draw.
                KV(o, live.PowerDirection == "charge" ? "Charge rate" : "Power draw", Fmt.Watts(live.PowerWatts.Value));
            } else {
                // OnAc is a nullable flag: only true gives the AC text, while false and null both
                // read "not reported".
                KV(o, "Power draw", live.OnAc == true ? "n/a (on AC power)" : "n/a (not reported)");
            }
            if (live.TimeToEmptyMinutes != null) {
                KV(o, "Time to empty", Fmt.Duration(live.TimeToEmptyMinutes.Value) + " at the current draw");
            }
            if (live.TimeToFullMinutes != null) {
                KV(o, "Time to full", Fmt.Duration(live.TimeToFullMinutes.Value) + " (approx.)");
            }
            if (live.WindowsEstimateMinutes != null) {
                KV(o, "Windows estimate", Fmt.Duration(live.WindowsEstimateMinutes.Value) + " remaining");
            }
            if (live.RemainingMWh != null) KV(o, "Remaining energy", Fmt.Wh(live.RemainingMWh.Value));
            if (live.VoltageV != null) KV(o, "Voltage", Fmt.Volts(live.VoltageV.Value));
        }

        // ---------------------------------------------------------------
        // Runtime estimates
        // ---------------------------------------------------------------
        private static void RenderRuntime(AnalysisResult r, ConsoleOut o) {
            Section(o, "Runtime estimates");
            const int typeColumn = 22;

            // Without usable energy or any estimate there is nothing to scale the bars against, so
            // the section stops here.
            if (r.UsableWh == null || r.Runtimes.Count == 0) {
                o.Line("  Not available: the full-charge capacity in Wh is unknown.", Dim);
                return;
            }
            // UsableShare is a fraction and is printed as a whole percentage.
            KV(o, "Usable energy", Fmt.F("{0}  ({1:0}% of {2} full charge)", Fmt.WattHours(r.UsableWh.Value),
                Analyzer.UsableShare * 100, Fmt.Wh(r.FullMWh.Value)));

            // The longest runtime fills the full bar width and the others are scaled to it; for
            // example, 150 minutes against a maximum of 300 gives round(0.5 × 26) = 13 blocks.
            // Math.Max keeps at least one block visible.
            double max = r.Runtimes.Max(e => e.Minutes);
            foreach (RuntimeEstimate e in r.Runtimes) {
                o.Write("  " + e.Profile.PadRight(KeyWidth));
                // Watts are right-aligned in three characters with no decimals.
                o.Write(Fmt.F("{0,3:0} W   ", e.Watts), Dim);
                // The duration is padded to 13 characters (22 − 9) so that the bars start in one
                // column.
                o.Write(Fmt.Duration(e.Minutes).PadRight(typeColumn - 9));
                int bar = Math.Max(1, (int)Math.Round(e.Minutes / max * RuntimeBarWidth));
                o.Line(new string(Glyph.Block, bar), ConsoleColor.Blue);
            }
        }

        // ---------------------------------------------------------------
        // Capacity history
        // ---------------------------------------------------------------
        private static void RenderHistory(AnalysisResult r, ConsoleOut o) {
            Section(o, "Capacity history");
            TrendInfo trend = r.Trend;
            // With fewer than three points no chart or figures are drawn; only the trend message,
            // or a fallback text when there is no trend, is shown.
            if (r.History.Count < 3) {
                o.Line("  " + (trend != null ? trend.Message : "No capacity history."), Dim);
                return;
            }
            RenderChart(r.History, o);
            o.Line();

            HistoryPoint first = r.History[0];
            HistoryPoint last = r.History[r.History.Count - 1];
            KV(o, "Entries", Fmt.F("{0}  ({1} - {2}){3}", r.History.Count, Fmt.Date(first.Start), Fmt.Date(last.End),
                r.IgnoredHistoryEntries > 0 ? Fmt.F(", {0} invalid ignored", r.IgnoredHistoryEntries) : string.Empty));
            // The change is in mWh; the sign is written separately and the magnitude converted to
            // Wh, so −2500 prints as "-2.50 Wh".
            long delta = last.FullMWh - first.FullMWh;
            KV(o, "Capacity change", Fmt.F("{0} {1} {2}   ({3}{4:0.00} Wh)", Fmt.Wh(first.FullMWh), Glyph.Arrow, Fmt.Wh(last.FullMWh),
                delta < 0 ? "-" : "+", Math.Abs(delta) / 1000.0));
            if (trend.WearPerMonthPercent != null) {
                string wear = trend.WearPerMonthPercent.Value > 0
                    ? Fmt.F("{0:0.00}% of design capacity per month", trend.WearPerMonthPercent.Value)
                    : "no measurable decline";
                KV(o, "Average wear", wear);
            }
            // A threshold already reached is colored, yellow for 80% and red for 65%; one still
            // ahead stays gray.
            KV(o, "Health reaches 80%", trend.To80.Text, trend.To80.AlreadyReached ? ConsoleColor.Yellow : ConsoleColor.Gray);
            KV(o, "Health reaches 65%", trend.To65.Text, trend.To65.AlreadyReached ? ConsoleColor.Red : ConsoleColor.Gray);
            if (!trend.Available) o.Line("  " + trend.Message, Dim);
        }

        // Bar chart of full-charge capacity. More than 48 points are averaged
        // into 48 columns.
        private static void RenderChart(List<HistoryPoint> points, ConsoleOut o) {
            // Eight text rows, each split into eighths by the partial-block glyphs, give 64 height
            // levels.
            const int height = 8;
            int n = points.Count;

            // Either every point gets a column of its own, or the points are
            // averaged into 48 buckets.
            List<double> values = new List<double>();
            List<double> healths = new List<double>();
            int barWidth;
            if (n <= 48) {
                // Bars widen when there are few points, from 1 to 4 columns: 10 points give 48 /
                // 10 = 4, 20 give 2, 30 give 1, and 3 points would give 16 but are capped at 4.
                barWidth = Math.Max(1, Math.Min(4, 48 / n));
                foreach (HistoryPoint p in points) {
                    values.Add(p.FullMWh / 1000.0);
                    healths.Add(p.HealthPercent);
                }
            } else {
                barWidth = 1;
                for (int b = 0; b < 48; b++) {
                    // Bucket b covers points [b·n/48, (b+1)·n/48) in integer division, with the
                    // long cast keeping the product from overflowing. For n = 100, bucket 0 takes
                    // points 0 and 1 and bucket 1 takes points 2 and 3. The Max keeps every bucket
                    // at least one point wide so the averages never divide by zero.
                    int from = (int)((long)b * n / 48);
                    int to = Math.Max(from + 1, (int)((long)(b + 1) * n / 48));
                    double sum = 0, health = 0;
                    for (int i = from; i < to; i++) {
                        sum += points[i].FullMWh / 1000.0;
                        health += points[i].HealthPercent;
                    }
                    values.Add(sum / (to - from));
                    healths.Add(health / (to - from));
                }
            }

            // The largest design capacity in Wh sets both the threshold lines and a lower bound
            // for the top of the axis.
            double design = points.Max(p => p.DesignMWh) / 1000.0;
            // The top is the next whole Wh at or above both design and the highest bar, and the
            // bottom is 94% of the lowest bar, rounded down. For example, design 56.0 and bars
            // from 48.0 to 52.3 give top 56 and bottom floor(45.12) = 45.
            double max = Math.Ceiling(Math.Max(design, values.Max()));
            double minV = Math.Floor(values.Min() * 0.94);
            // At least 4 Wh of span keeps small changes from filling the chart, and the bottom
            // never drops below zero.
            if (max - minV < 4) minV = max - 4;
            if (minV < 0) minV = 0;
            double range = max - minV;

            // Wider bars draw one column fewer than their width and leave one blank, so 4 gives 3
            // drawn plus 1 gap; width 1 draws a single column with no gap.
            int drawWidth = barWidth > 1 ? barWidth - 1 : 1;  // drawn columns of a bar
            int barGap = barWidth - drawWidth;                // blank columns after a bar
            int chartWidth = values.Count * barWidth;

            // Rows for 80% and 65% of design; −1 means that threshold is off the chart and no line
            // is drawn.
            int row80 = ThresholdRow(design * 0.8, minV, range, height);
            int row65 = ThresholdRow(design * 0.65, minV, range, height);

            for (int row = height - 1; row >= 0; row--) {
                string label;
                // Only the top, bottom and middle rows get a value; row 4 shows its row's
                // midpoint, for example 45 + 11 × 4.5 / 8 ≈ 51.2 Wh. Each label is 10 characters,
                // the same as the blank label, so the axis stays in one column.
                if (row == height - 1) label = Fmt.F("{0,6:0.0} Wh ", max);
                else if (row == 0) label = Fmt.F("{0,6:0.0} Wh ", minV);
                else if (row == 4) label = Fmt.F("{0,6:0.0} Wh ", minV + range * (row + 0.5) / height);
                else label = new string(' ', 10);
                bool hasLabel = label.Trim().Length > 0;

                o.Write("  " + label, Dim);
                o.Write(hasLabel ? Glyph.AxisTick.ToString() : Glyph.VLine.ToString(), Dim);

                bool thresholdRow = row == row80 || row == row65;
                for (int i = 0; i < values.Count; i++) {
                    // Bar height in eighths of a row.
                    double eighths = (values[i] - minV) / range * height * 8.0;
                    // The bar height in eighths, minus the eighths below this row, leaves what
                    // falls in this row, clamped to 0–8. Example: 51.2 Wh with bottom 45 and range
                    // 11 gives round(6.2 / 11 × 64) = 36, so rows 0–3 are full, row 4 gets 4
                    // eighths (a half block) and rows above are empty.
                    int cell = (int)Math.Round(eighths) - row * 8;
                    if (cell < 0) cell = 0;
                    if (cell > 8) cell = 8;

                    // Dotted threshold line shows through where the bar stops.
                    string drawn = cell == 0 && thresholdRow
                        ? new string(Glyph.Dot, drawWidth)
                        : new string(Glyph.Eighths[cell], drawWidth);
                    // On a threshold row an empty cell shows a dim dot, while any part of a bar
                    // covers the line and keeps the health color of its period.
                    if (cell == 0 && thresholdRow) o.Write(drawn, Dim);
                    else o.Write(drawn, HealthColor(healths[i]));

                    // Gap columns also carry dots on threshold rows, so the line is unbroken
                    // between bars.
                    if (barGap > 0) o.Write(new string(thresholdRow ? Glyph.Dot : ' ', barGap), Dim);
                }
                if (row == row80) o.Write(" 80%", ConsoleColor.Yellow);
                // When both thresholds land on the same row, only the 80% label is printed.
                if (row == row65 && row65 != row80) o.Write(" 65%", ConsoleColor.Red);
                o.Line();
            }

            // The 10 spaces match the label column so the corner sits under the vertical axis.
            o.Line("  " + new string(' ', 10) + Glyph.Corner + new string(Glyph.HLine, chartWidth), Dim);
            string firstLabel = Fmt.MonthYear(points[0].Date);
            string lastLabel = Fmt.MonthYear(points[n - 1].Date);
            // The space left between the two month labels decides whether the last label fits;
            // with fewer than two spaces only the first label is printed.
            int between = chartWidth + 1 - firstLabel.Length - lastLabel.Length;
            o.Line("  " + new string(' ', 11) + firstLabel +
                (between > 1 ? new string(' ', between) + lastLabel : string.Empty), Dim);
            o.Line("  " + new string(' ', 11) + "full-charge capacity per period; dotted line = health threshold", Dim);
        }

        // Row index (0 = bottom) where value sits on the chart; -1 if not drawn.
        private static int ThresholdRow(double value, double lo, double range, int height) {
            // A value on or beyond either edge returns −1. Inside, for example bottom 40, range 16
            // and value 44.8 give floor(4.8 / 16 × 8) = 2.
            if (value <= lo || value >= lo + range) return -1;
            return (int)Math.Floor((value - lo) / range * height);
        }

        // ---------------------------------------------------------------
        // Recommendation
        // ---------------------------------------------------------------
        private static void RenderRecommendation(AnalysisResult r, ConsoleOut o) {
            Section(o, "Recommendation");
            // The wrap width is two less than the text width to leave room for the indent.
            foreach (string line in Fmt.Wrap(r.Recommendation, TextWidth() - 2)) o.Line("  " + line);
            o.Line();
            o.Write("  Find a replacement battery: ");
            o.Line(r.ReplacementUrl, ConsoleColor.Green);
        }

        // ---------------------------------------------------------------
        // Online lookup
        // ---------------------------------------------------------------
        private static void RenderReplacements(AnalysisResult r, ConsoleOut o) {
            Section(o, "Replacement batteries (lanmelio.com)");
            // Status "offline" and "skipped" each get their own message; any other status except
            // "ok", or a missing result, is reported as unavailable.
            if (r.OnlineStatus == "offline") {
                o.Line("  Online lookup disabled (--offline).", Dim);
                return;
            }
            if (r.OnlineStatus == "skipped") {
                o.Line("  Online lookup skipped: " + (r.OnlineMessage ?? "nothing to look up") + ".", Dim);
                return;
            }
            OnlineResult online = r.Online;
            if (r.OnlineStatus != "ok" || online == null) {
                o.Line("  Online lookup unavailable" + (string.IsNullOrEmpty(r.OnlineMessage) ? "." : " (" + r.OnlineMessage + ")."), Dim);
                return;
            }

            if (online.Laptop != null) {
                o.Write("  " + "Your laptop".PadRight(KeyWidth));
                o.Write(online.Laptop.Name, ConsoleColor.White);
                if (online.Laptop.BatteryCount != null) {
                    o.Write(Fmt.F("  ({0} compatible batteries)", online.Laptop.BatteryCount.Value));
                }
                o.Line();
                if (online.Laptop.Url != null) o.Line("  " + new string(' ', KeyWidth) + online.Laptop.Url, ConsoleColor.Green);
                o.Line();
            }

            if (online.Batteries.Count == 0) {
                o.Line("  No matching batteries were found on lanmelio.com for " + (online.Query ?? r.BatteryName) + ".", Dim);
            }
            // At most five batteries are listed, and the count of the rest follows the list.
            int shown = Math.Min(5, online.Batteries.Count);
            for (int i = 0; i < shown; i++) {
                OnlineBattery b = online.Batteries[i];
                o.Write(Fmt.F("  {0}. ", i + 1), Dim);
                // The heading falls back from part number to title to the word "battery".
                o.Write(b.PartNumber ?? b.Title ?? "battery", ConsoleColor.White);
                // The kind "original" is green in any letter case; every other kind is cyan.
                if (b.Kind != null) o.Write("  " + b.Kind, string.Equals(b.Kind, "original", StringComparison.OrdinalIgnoreCase) ? ConsoleColor.Green : ConsoleColor.Cyan);
                List<string> details = new List<string>();
                if (b.VoltageV != null) details.Add(Fmt.F("{0:0.##} V", b.VoltageV.Value));
                if (b.CapacityWh != null) details.Add(Fmt.F("{0:0.#} Wh", b.CapacityWh.Value));
                if (b.CapacityMah != null) details.Add(Fmt.F("{0} mAh", b.CapacityMah.Value));
                // The word is singular only for exactly one model.
                if (b.ModelCount != null) details.Add(Fmt.F("{0} {1}", b.ModelCount.Value, b.ModelCount.Value == 1 ? "model" : "models"));
                if (details.Count > 0) o.Write("  " + string.Join(", ", details));
                o.Line();
                if (b.Title != null) o.Line("     " + b.Title, Dim);
                if (b.Url != null) o.Line("     " + b.Url, ConsoleColor.Green);
            }
            if (online.Batteries.Count > shown) {
                o.Line(Fmt.F("  ... and {0} more on the site.", online.Batteries.Count - shown), Dim);
            }

            o.Line();
            if (online.Part != null && online.Part.Url != null) {
                string count = online.Part.BatteryCount != null ? Fmt.F("  ({0} batteries)", online.Part.BatteryCount.Value) : string.Empty;
                o.Write("  " + "Part page".PadRight(KeyWidth));
                o.Line(online.Part.Url + count, ConsoleColor.Green);
            }
            if (online.SearchUrl != null) {
                o.Write("  " + "Search".PadRight(KeyWidth));
                o.Line(online.SearchUrl, ConsoleColor.Green);
            }
            if (online.GuideUrl != null) {
                o.Write("  " + "Battery care guide".PadRight(KeyWidth));
                o.Line(online.GuideUrl, ConsoleColor.Green);
            }
        }

        // ---------------------------------------------------------------
        // Notes
        // ---------------------------------------------------------------
        private static void RenderNotes(AnalysisResult r, ConsoleOut o, bool verbose) {
            // Copying the notes lets parser details be appended without adding them to the data's
            // own list.
            List<string> all = new List<string>(r.Data.Notes);
            if (verbose && !string.IsNullOrEmpty(r.Data.ParseDetails)) all.Add("Parser details: " + r.Data.ParseDetails);
            if (all.Count == 0) return;
            o.Line();
            // Live data calls these diagnostics; saved reports and the demo call them notes.
            o.Line(r.Data.Mode == "live" ? "  Diagnostics:" : "  Notes:", Dim);
            foreach (string note in all) o.Line("  - " + note, Dim);
        }

        // ---------------------------------------------------------------
        // Bars and colors
        // ---------------------------------------------------------------
        public static void WriteBar(ConsoleOut o, double percent, int width, ConsoleColor color) {
            // The percent is clamped to 0–100 and rounded to whole cells, and the shaded remainder
            // keeps every bar exactly width characters long. For example, 87.4% at width 30 gives
            // 26 blocks and 4 shaded cells.
            double p = Math.Max(0, Math.Min(100, percent));
            int filled = (int)Math.Round(p / 100.0 * width);
            o.Write(new string(Glyph.Block, filled), color);
            o.Write(new string(Glyph.Shade, width - filled), Dim);
        }

        /// <summary>
        /// Excellent and Good share green, and any status not listed falls back to gray.
        /// </summary>
        public static ConsoleColor StatusColor(HealthStatus s) {
            switch (s) {
                case HealthStatus.Excellent:
                case HealthStatus.Good:
                    return ConsoleColor.Green;
                case HealthStatus.Worn:
                    return ConsoleColor.Yellow;
                case HealthStatus.ReplaceSoon:
                    return ConsoleColor.Red;
                default:
                    return ConsoleColor.Gray;
            }
        }

        /// <summary>
        /// Uses the same 80 and 65 cut points as the chart's threshold lines.
        /// </summary>
        private static ConsoleColor HealthColor(double health) {
            if (health >= 80) return ConsoleColor.Green;
            if (health >= 65) return ConsoleColor.Yellow;
            return ConsoleColor.Red;
        }

        /// <summary>
        /// The width is capped at 100 and one column less than the window; redirected output keeps
        /// 100. The result is never below 40.
        /// </summary>
        private static int TextWidth() {
            int width = 100;
            try {
                if (!Console.IsOutputRedirected) width = Math.Min(100, Console.WindowWidth - 1);
            } catch (IOException) {
                // No console attached.
            }
            return Math.Max(40, width);
        }
    }
}
