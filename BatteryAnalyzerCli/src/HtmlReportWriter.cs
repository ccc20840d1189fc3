/*
 * Builds one HTML health report as a single string from an AnalysisResult and can save it to disk.
 * Build writes the head and the inline Css, then calls the section writers in a fixed order; each
 * appends a complete card to the same StringBuilder. Text goes through H and SVG numbers go
 * through N before they are appended. The history section measures the history points to scale an
 * SVG chart, and the chart reports back whether it drew a 65% projection so the legend can list
 * it. All methods are static and write only to the builder they are given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BatteryAnalyzer {
    /// <summary>
    /// Writes a standalone HTML health report: a self-contained page (inline CSS, inline SVG, no scripts,
    /// no external resources) with a gauge, design vs full capacity, runtime estimates, the capacity-history graph and links back to lanmelio.com.
    /// </summary>
    internal static class HtmlReportWriter {
        /// <summary>
        /// Hex colors for SVG strokes, gradient stops and legend swatches. Green and Indigo match
        /// the --green and --indigo CSS variables in Css, so change each pair together. Amber, Red
        /// and Grey exist only here.
        /// </summary>
        private const string Green = "#10b26c";
        private const string Indigo = "#5b5bf6";
        private const string Amber = "#f59e0b";
        private const string Red = "#ef4444";
        private const string Grey = "#98a2b3";

        /// <summary>
        /// Appended as-is inside the style element. The class names must match those the section
        /// writers emit, for example the b-* badge classes returned by StatusClass and the
        /// b-original / b-kind classes on replacement cards. Below 760px the media query stacks the
        /// hero, the two-column grid and the runtime bar rows into one column.
        /// </summary>
        private const string Css = @"
:root { --green:#10b26c; --green-dark:#0c9a5c; --indigo:#5b5bf6; --ink:#172033; --muted:#667085; --line:#e5e8f0; --bg:#f4f6fb; --card:#ffffff; --soft:#f7f8fc; }
* { box-sizing: border-box; }
html { -webkit-text-size-adjust: 100%; }
body { margin: 0; background: var(--bg); color: var(--ink); font: 15px/1.55 'Segoe UI', system-ui, -apple-system, Roboto, 'Helvetica Neue', Arial, sans-serif; }
a { color: var(--indigo); }
.wrap { max-width: 1000px; margin: 0 auto; padding: 28px 16px 40px; }
.top { display: flex; align-items: center; justify-content: space-between; gap: 16px; flex-wrap: wrap; margin-bottom: 20px; }
.brand { display: flex; align-items: center; gap: 12px; color: var(--ink); text-decoration: none; }
.logo { width: 42px; height: 42px; border-radius: 12px; background: linear-gradient(135deg, var(--indigo), var(--green)); display: flex; align-items: center; justify-content: center; box-shadow: 0 6px 18px rgba(91,91,246,.25); }
.brand b { display: block; font-size: 17px; letter-spacing: -.01em; }
.brand small { display: block; color: var(--muted); font-size: 12.5px; }
.meta { color: var(--muted); font-size: 12.5px; text-align: right; overflow-wrap: anywhere; }
.card { background: var(--card); border: 1px solid var(--line); border-radius: 18px; padding: 22px 24px; margin-bottom: 18px; box-shadow: 0 1px 2px rgba(16,24,40,.04), 0 8px 28px rgba(16,24,40,.05); }
.card h2 { margin: 0 0 14px; font-size: 16px; display: flex; align-items: center; gap: 9px; }
.card h2::before { content: ''; width: 8px; height: 8px; border-radius: 50%; background: var(--indigo); }
.sub { color: var(--muted); font-size: 13px; margin: -8px 0 14px; }
.hero { display: grid; grid-template-columns: 210px 1fr; gap: 26px; align-items: center; }
.gauge svg { width: 200px; height: 200px; display: block; margin: 0 auto; }
.g-val { font-size: 23px; font-weight: 700; fill: var(--ink); }
.g-lbl { font-size: 8.5px; fill: var(--muted); letter-spacing: .08em; text-transform: uppercase; }
.eyebrow { display: flex; align-items: center; flex-wrap: wrap; gap: 10px; color: var(--muted); font-size: 13px; }
h1 { margin: 8px 0 6px; font-size: 28px; letter-spacing: -.02em; line-height: 1.2; }
.lead { margin: 0 0 16px; color: #3b4558; }
.badge { display: inline-block; padding: 3px 12px; border-radius: 999px; font-weight: 600; font-size: 12.5px; }
.b-excellent, .b-good { background: #e3f7ee; color: #087a48; }
.b-worn { background: #fff3dc; color: #a15c07; }
.b-replace { background: #fde8e8; color: #b42318; }
.b-unknown { background: #eef0f5; color: #475467; }
.b-kind { background: #ececfe; color: #4343d8; }
.b-original { background: #e3f7ee; color: #087a48; }
.stats { display: grid; grid-template-columns: repeat(auto-fit, minmax(140px, 1fr)); gap: 10px; }
.stat { background: var(--soft); border: 1px solid var(--line); border-radius: 14px; padding: 11px 14px; }
.stat span { display: block; color: var(--muted); font-size: 11.5px; text-transform: uppercase; letter-spacing: .06em; }
.stat b { display: block; font-size: 20px; letter-spacing: -.01em; }
.stat small { color: var(--muted); font-size: 12px; }
.warn { list-style: none; margin: 14px 0 0; padding: 0; }
.warn li { background: #fff6ed; border: 1px solid #fdd3a8; color: #9a3412; border-radius: 12px; padding: 9px 13px; margin-top: 8px; font-size: 14px; }
.grid2 { display: grid; grid-template-columns: 1fr 1fr; gap: 18px; }
.grid2 .card { margin-bottom: 0; }
.grid2 { margin-bottom: 18px; }
table.kv { width: 100%; border-collapse: collapse; }
table.kv td { padding: 8px 0; border-bottom: 1px solid var(--line); vertical-align: top; }
table.kv tr:last-child td { border-bottom: 0; }
table.kv td.k { color: var(--muted); width: 44%; padding-right: 12px; }
table.kv td.v { font-weight: 600; overflow-wrap: anywhere; }
.muted { color: var(--muted); }
.bar-row { display: grid; grid-template-columns: 170px 52px 1fr 110px; gap: 12px; align-items: center; padding: 6px 0; }
.bar-row .w { color: var(--muted); font-size: 13px; text-align: right; }
.bar-row .t { font-weight: 600; text-align: right; white-space: nowrap; }
.track { height: 12px; background: #eceff6; border-radius: 999px; overflow: hidden; }
.track i { display: block; height: 100%; border-radius: 999px; background: linear-gradient(90deg, var(--indigo), var(--green)); }
.chart svg { width: 100%; height: auto; display: block; }
.legend { display: flex; flex-wrap: wrap; gap: 16px; color: var(--muted); font-size: 12.5px; margin-top: 6px; }
.legend i { display: inline-block; width: 18px; height: 3px; border-radius: 2px; vertical-align: middle; margin-right: 6px; }
.chips { display: grid; grid-template-columns: repeat(auto-fit, minmax(200px, 1fr)); gap: 10px; margin-top: 14px; }
.cta { background: linear-gradient(135deg, #eef0ff 0%, #e6f8ef 100%); }
.cta p { margin: 0 0 16px; color: #2b3446; }
.actions { display: flex; flex-wrap: wrap; gap: 10px; align-items: center; }
.btn { display: inline-block; background: var(--green); color: #fff; text-decoration: none; font-weight: 600; padding: 12px 22px; border-radius: 999px; box-shadow: 0 8px 20px rgba(16,178,108,.28); }
.btn:hover { background: var(--green-dark); }
.btn.alt { background: #fff; color: var(--indigo); border: 1px solid #d5d7fb; box-shadow: none; }
.btn.alt:hover { background: #f4f4ff; }
.btn.sm { padding: 8px 16px; font-size: 13.5px; }
.cards { display: grid; grid-template-columns: repeat(auto-fill, minmax(270px, 1fr)); gap: 14px; }
.pcard { border: 1px solid var(--line); border-radius: 16px; padding: 16px; display: flex; flex-direction: column; gap: 8px; background: var(--soft); }
.pcard h3 { margin: 0; font-size: 15px; line-height: 1.35; }
.pcard .pn { font-family: Consolas, 'SFMono-Regular', Menlo, monospace; font-size: 13px; color: var(--muted); }
.specs { display: flex; flex-wrap: wrap; gap: 6px; }
.specs span { background: #fff; border: 1px solid var(--line); border-radius: 8px; padding: 2px 8px; font-size: 12.5px; }
.models { color: var(--muted); font-size: 12.5px; margin: 0; }
.pcard .actions { margin-top: auto; padding-top: 4px; }
footer { text-align: center; color: var(--muted); font-size: 12.5px; margin-top: 26px; }
footer a { color: var(--muted); }
@media (max-width: 760px) {
  .hero { grid-template-columns: 1fr; justify-items: center; text-align: center; }
  .eyebrow { justify-content: center; }
  .grid2 { grid-template-columns: 1fr; }
  .bar-row { grid-template-columns: 1fr 70px; }
  .bar-row .w { display: none; }
  .bar-row .track { grid-column: 1 / -1; order: 3; }
  .meta { text-align: left; }
  .card { padding: 18px 16px; }
}
@media print { body { background: #fff; } .card { box-shadow: none; } .btn { box-shadow: none; } }
";

        /// <summary>
        /// Resolves the path to an absolute one and creates a missing parent folder. It then writes
        /// the whole page in one call, replacing any existing file, and returns the absolute path
        /// so the caller can show where the report went. The directory check is skipped when
        /// GetDirectoryName yields null or empty, as it does for a root path.
        /// </summary>
        public static string Write(AnalysisResult r, string path) {
            string full = Path.GetFullPath(path);
            string dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // UTF8Encoding(false) writes no byte-order mark; the page declares utf-8 in its own
            // meta charset.
            File.WriteAllText(full, Build(r), new UTF8Encoding(false));
            return full;
        }

        /// <summary>
        /// Returns the complete document. The 64 KB initial capacity only reduces buffer growth.
        /// The section calls below set the visual order of the page, and the wrap div opened with
        /// the style block is closed after the footer.
        /// </summary>
        public static string Build(AnalysisResult r) {
            StringBuilder sb = new StringBuilder(64 * 1024);
            // This fallback is used only in the title; the hero and recommendation sections read
            // r.BatteryName directly and skip their name text when it is null.
            string name = r.BatteryName ?? "Laptop battery";
            sb.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
            sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
            // The banner is encoded because it lands inside a quoted attribute.
            sb.Append("<meta name=\"generator\" content=\"").Append(H(Program.Banner)).Append("\">\n");
            sb.Append("<title>").Append(H("Battery health report — " + name)).Append("</title>\n");
            sb.Append("<style>").Append(Css).Append("</style>\n</head>\n<body>\n<div class=\"wrap\">\n");
            AppendHeader(sb, r);
            AppendHero(sb, r);
            AppendDetails(sb, r);
            AppendRuntime(sb, r);
            AppendHistory(sb, r);
            AppendRecommendation(sb, r);
            AppendReplacements(sb, r);
            AppendFooter(sb, r);
            sb.Append("</div>\n</body>\n</html>\n");
            return sb.ToString();
        }

        // ---------------- sections ----------------

        private static void AppendHeader(StringBuilder sb, AnalysisResult r) {
            sb.Append("<header class=\"top\">\n");
            // The URL passes through H like every other attribute value, so characters such as &
            // or quotes cannot break out of the href.
            sb.Append("<a class=\"brand\" href=\"").Append(H(SiteLink("/"))).Append("\" target=\"_blank\" rel=\"noopener\">");
            sb.Append("<span class=\"logo\"><svg viewBox=\"0 0 24 24\" width=\"24\" height=\"24\" fill=\"none\" stroke=\"#fff\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">");
            sb.Append("<rect x=\"2\" y=\"7\" width=\"17\" height=\"10\" rx=\"2.5\"/><path d=\"M22 11v2\"/><path d=\"M11.5 9l-2.5 3h4l-2.5 3\"/></svg></span>");
            sb.Append("<span><b>").Append(H(Program.ProductName)).Append("</b><small>Laptop battery health report ").Append(Glyph.Middot).Append(" lanmelio.com</small></span></a>\n");
            sb.Append("<div class=\"meta\">Generated ").Append(H(Fmt.DateTimeText(r.GeneratedAt))).Append("<br>").Append(H(ConsoleRenderer.SourceText(r))).Append("</div>\n");
            sb.Append("</header>\n");
        }

        /// <summary>
        /// Writes the hero card, with the gauge on the left and a right-hand column. That column
        /// holds the status badge, an identity line, a headline chosen from three cases, four stat
        /// tiles and any warnings. The div opened after the gauge is closed just before the section
        /// ends.
        /// </summary>
        private static void AppendHero(StringBuilder sb, AnalysisResult r) {
            string color = StatusColor(r.Status);
            sb.Append("<section class=\"card hero\">\n<div class=\"gauge\">");
            AppendGauge(sb, r.HealthPercent, color, r.Status);
            sb.Append("</div>\n<div>\n");
            sb.Append("<div class=\"eyebrow\"><span class=\"badge ").Append(StatusClass(r.Status)).Append("\">").Append(H(Analyzer.StatusLabel(r.Status))).Append("</span>");
            List<string> parts = new List<string>();
            if (r.BatteryName != null) parts.Add(r.BatteryName);
            if (r.Manufacturer != null) parts.Add(r.Manufacturer);
            // FirstOrDefault gives null when there are no units, so chemistry is then left out.
            // Here chemistry appears raw, while the details table passes it through
            // Fmt.ChemistryText.
            BatteryUnit first = r.Data.Units.FirstOrDefault();
            if (first != null && first.Chemistry != null) parts.Add(first.Chemistry);
            // Name, manufacturer and chemistry appear only when present, joined by a middle dot;
            // with none of them the span is omitted.
            if (parts.Count > 0) sb.Append("<span>").Append(H(string.Join(" · ", parts))).Append("</span>");
            sb.Append("</div>\n");

            // Three cases: a health value with both capacities gives the full sentence; a health
            // value without both gives the percentage-only note; no health value gives the unknown
            // headline.
            if (r.HealthPercent != null) {
                sb.Append("<h1>Battery health ").Append(H(Fmt.Pct(r.HealthPercent.Value))).Append("</h1>\n");
                if (r.DesignMWh != null && r.FullMWh != null)
                    sb.Append("<p class=\"lead\">A full charge now stores ").Append(H(Fmt.Wh(r.FullMWh.Value))).Append(" ").Append(Glyph.EmDash)
                      .Append(" ").Append(H(Fmt.Pct(r.HealthPercent.Value))).Append(" of the original ").Append(H(Fmt.Wh(r.DesignMWh.Value))).Append(" design capacity.</p>\n");
                else
                    sb.Append("<p class=\"lead\">Health is taken from the report's percentage; capacities in Wh are not available.</p>\n");
            } else {
                sb.Append("<h1>Battery health unknown</h1>\n<p class=\"lead\">The data source does not contain both the design and the full-charge capacity.</p>\n");
            }

            sb.Append("<div class=\"stats\">\n");
            // Each capacity tile shows Wh as its value and mWh as its detail, or "n/a" / "unknown"
            // when the capacity is null.
            Stat(sb, "Design capacity", r.DesignMWh != null ? Fmt.Wh(r.DesignMWh.Value) : "n/a", r.DesignMWh != null ? Fmt.MWh(r.DesignMWh.Value) : "unknown");
            Stat(sb, "Full charge", r.FullMWh != null ? Fmt.Wh(r.FullMWh.Value) : "n/a", r.FullMWh != null ? Fmt.MWh(r.FullMWh.Value) : "unknown");
            // The lost-energy detail appears only when design exceeds full. For example, 50000 and
            // 42000 mWh give Fmt.Wh(8000) + " lost". Equal or grown capacity, or a missing value,
            // falls back to the generic caption.
            string wearDetail = r.DesignMWh != null && r.FullMWh != null && r.DesignMWh.Value > r.FullMWh.Value
                ? Fmt.Wh(r.DesignMWh.Value - r.FullMWh.Value) + " lost" : "of design capacity";
            Stat(sb, "Wear", r.WearPercent != null ? Fmt.Pct(r.WearPercent.Value) : "n/a", wearDetail);
            // Counts above 800 replace the caption with "above 800"; 800 itself still reads
            // "charge cycles".
            Stat(sb, "Cycle count", r.CycleCount != null ? r.CycleCount.Value.ToString(Fmt.Inv) : "n/a",
                r.CycleCount != null && r.CycleCount.Value > 800 ? "above 800" : "charge cycles");
            sb.Append("</div>\n");

            // The warning list is emitted only when there is at least one warning, so an empty ul
            // never appears.
            if (r.Warnings.Count > 0) {
                sb.Append("<ul class=\"warn\">");
                foreach (string w in r.Warnings) sb.Append("<li>").Append(H(w)).Append("</li>");
                sb.Append("</ul>\n");
            }
            // Closes the right-hand column div and the hero section opened at the top of the
            // method.
            sb.Append("</div>\n</section>\n");
        }

        /// <summary>A circular gauge starting at the top, green / indigo / amber / red by status.</summary>
        private static void AppendGauge(StringBuilder sb, double? health, string color, HealthStatus status) {
            // The gauge uses a 120×120 viewBox centered at (60,60) with radius 52. Its
            // circumference, 2π·52 ≈ 326.7, is the full dash length of the ring.
            const double cx = 60, cy = 60, rad = 52, circumference = 2 * Math.PI * rad;
            // Clamps the arc to 0–100, so 112 draws a full ring and a null health draws none. The
            // text below still shows the unclamped value.
            double pct = health != null ? Math.Max(0, Math.Min(100, health.Value)) : 0;
            // For Excellent and Good the gradient runs indigo to green; for other statuses both
            // stops are the same color, so the arc is solid.
            string gradTo = status == HealthStatus.Excellent || status == HealthStatus.Good ? Indigo : color;
            string label = health != null ? "Battery health " + Fmt.Pct(health.Value) : "Battery health unknown";

            sb.Append("<svg viewBox=\"0 0 120 120\" role=\"img\" aria-label=\"").Append(H(label)).Append("\">");
            // SVG ids are shared across the whole HTML document, so the gauge gradient "gg" must
            // stay distinct from the chart gradient "hg".
            sb.Append("<defs><linearGradient id=\"gg\" x1=\"0\" y1=\"0\" x2=\"1\" y2=\"1\">");
            sb.Append("<stop offset=\"0\" stop-color=\"").Append(gradTo).Append("\"/><stop offset=\"1\" stop-color=\"").Append(color).Append("\"/></linearGradient></defs>");
            // Light grey background track for the full circle, drawn first so the colored arc sits
            // on top.
            sb.Append("<circle cx=\"").Append(N(cx)).Append("\" cy=\"").Append(N(cy)).Append("\" r=\"").Append(N(rad)).Append("\" fill=\"none\" stroke=\"#eceff6\" stroke-width=\"11\"/>");
            // The colored arc is drawn only for a positive value.
            if (pct > 0) {
                sb.Append("<circle cx=\"").Append(N(cx)).Append("\" cy=\"").Append(N(cy)).Append("\" r=\"").Append(N(rad)).Append("\" fill=\"none\" stroke=\"url(#gg)\" stroke-width=\"11\" stroke-linecap=\"round\"");
                // The dash length is the arc and the gap is a whole circumference, so exactly one
                // dash shows. At 80% the result is "261.4 326.7". The -90° rotation moves the
                // start of the circle's stroke from the 3 o'clock position to the top.
                sb.Append(" stroke-dasharray=\"").Append(N(circumference * pct / 100)).Append(' ').Append(N(circumference)).Append("\" transform=\"rotate(-90 ")
                  .Append(N(cx)).Append(' ').Append(N(cy)).Append(")\"/>");
            }
            // Shows the formatted health in the center, or "?" when it is unknown.
            sb.Append("<text x=\"").Append(N(cx)).Append("\" y=\"").Append(N(cy + 3)).Append("\" text-anchor=\"middle\" class=\"g-val\">").Append(H(health != null ? Fmt.Pct(health.Value) : "?")).Append("</text>");
            sb.Append("<text x=\"").Append(N(cx)).Append("\" y=\"").Append(N(cy + 20)).Append("\" text-anchor=\"middle\" class=\"g-lbl\">health</text></svg>");
        }

        /// <summary>
        /// One small tile with an uppercase label, a bold value and a muted caption. The hero stats
        /// and the history chips both use it, and all three texts are encoded.
        /// </summary>
        private static void Stat(StringBuilder sb, string label, string value, string small) {
            sb.Append("<div class=\"stat\"><span>").Append(H(label)).Append("</span><b>").Append(H(value)).Append("</b><small>").Append(H(small)).Append("</small></div>\n");
        }

        /// <summary>
        /// Writes a two-column grid with a Battery table on the left and a Live status card on the
        /// right.
        /// </summary>
        private static void AppendDetails(StringBuilder sb, AnalysisResult r) {
            BatteryData d = r.Data;

            sb.Append("<div class=\"grid2\">\n<section class=\"card\">\n<h2>Battery</h2>\n<table class=\"kv\">\n");
            // With no units, a single placeholder row keeps the table from being empty.
            if (d.Units.Count == 0) Row(sb, "Battery", "no details available");
            for (int i = 0; i < d.Units.Count; i++) {
                BatteryUnit u = d.Units[i];
                // Rows get numbered prefixes only when there are several units, for example
                // "Battery 2: Serial number". A single unit gets no prefix.
                string prefix = d.Units.Count > 1 ? Fmt.F("Battery {0}: ", i + 1) : string.Empty;
                Row(sb, prefix + "Name / model", u.Id ?? "unknown");
                if (u.Manufacturer != null) Row(sb, prefix + "Manufacturer", u.Manufacturer);
                if (u.SerialNumber != null) Row(sb, prefix + "Serial number", u.SerialNumber);
                if (u.Chemistry != null) Row(sb, prefix + "Chemistry", Fmt.ChemistryText(u.Chemistry));
                // Converts millivolts to volts, for example 11400 to 11.4.
                if (u.DesignVoltageMV != null) Row(sb, prefix + "Design voltage", Fmt.Volts(u.DesignVoltageMV.Value / 1000.0));
            }
            string laptop = d.SystemProduct;
            // The maker is prepended unless the product already starts with it, ignoring case.
            // With maker "Maker" and product "X1" the row reads "Maker X1"; with product "Maker
            // X1" it is unchanged; with no product it reads "Maker", because Trim removes the
            // trailing space.
            if (!string.IsNullOrEmpty(d.SystemManufacturer) && (laptop == null || !laptop.StartsWith(d.SystemManufacturer, StringComparison.OrdinalIgnoreCase)))
                laptop = (d.SystemManufacturer + " " + (laptop ?? string.Empty)).Trim();
            if (!string.IsNullOrEmpty(laptop)) Row(sb, "Laptop", laptop);
            if (!string.IsNullOrEmpty(d.ComputerName)) Row(sb, "Computer name", d.ComputerName);
            if (!string.IsNullOrEmpty(d.Condition)) Row(sb, "Condition", d.Condition);
            sb.Append("</table>\n</section>\n");

            sb.Append("<section class=\"card\">\n<h2>Live status</h2>\n");
            LiveAnalysis live = r.Live;
            // With no live analysis, the explanation depends on whether the data came from a live
            // reading ("live" mode) or a saved report.
            if (live == null) {
                sb.Append("<p class=\"muted\">").Append(d.Mode == "live"
                    ? "Windows did not report live charge or rate values."
                    : "Not available for a saved report: live data is read only from the PC the analyzer runs on.").Append("</p>\n");
            } else {
                // Simulated takes precedence over snapshot when both flags are set.
                if (live.IsSimulated) sb.Append("<p class=\"sub\">Simulated values for the demo.</p>\n");
                else if (live.IsSnapshot) sb.Append("<p class=\"sub\">Values captured when the report was created.</p>\n");
                sb.Append("<table class=\"kv\">\n");
                if (live.ChargePercent != null) Row(sb, "Charge", Fmt.F("{0}%", live.ChargePercent.Value));
                Row(sb, "State", live.State ?? "unknown");
                // Only a PowerDirection of exactly "charge" is labeled as a charge rate; any other
                // value, including null, reads as a power draw.
                if (live.PowerWatts != null) Row(sb, live.PowerDirection == "charge" ? "Charge rate" : "Power draw", Fmt.Watts(live.PowerWatts.Value));
                if (live.TimeToEmptyMinutes != null) Row(sb, "Time to empty", Fmt.Duration(live.TimeToEmptyMinutes.Value));
                if (live.TimeToFullMinutes != null) Row(sb, "Time to full", Fmt.Duration(live.TimeToFullMinutes.Value) + " (approx.)");
                if (live.WindowsEstimateMinutes != null) Row(sb, "Windows estimate", Fmt.Duration(live.WindowsEstimateMinutes.Value));
                if (live.RemainingMWh != null) Row(sb, "Remaining energy", Fmt.Wh(live.RemainingMWh.Value));
                if (live.VoltageV != null) Row(sb, "Voltage", Fmt.Volts(live.VoltageV.Value));
                sb.Append("</table>\n");
            }
            sb.Append("</section>\n</div>\n");
        }

        /// <summary>
        /// Writes one bar per runtime profile, with each bar scaled against the longest runtime.
        /// </summary>
        private static void AppendRuntime(StringBuilder sb, AnalysisResult r) {
            sb.Append("<section class=\"card\">\n<h2>Runtime estimates</h2>\n");
            // This early exit closes its own section, because the normal path's closing tag is
            // never reached.
            if (r.UsableWh == null || r.Runtimes.Count == 0) {
                sb.Append("<p class=\"muted\">Not available: the full-charge capacity in Wh is unknown.</p>\n</section>\n");
                return;
            }
            // Reads r.FullMWh.Value, so it relies on FullMWh having a value whenever UsableWh
            // does; a null here would throw.
            sb.Append("<p class=\"sub\">With the current full charge of ").Append(H(Fmt.Wh(r.FullMWh.Value))).Append(", about ").Append(H(Fmt.WattHours(r.UsableWh.Value))).Append(" is usable (92%). Real runtime depends on brightness, apps and power settings.</p>\n");
            double max = r.Runtimes.Max(e => e.Minutes);
            foreach (RuntimeEstimate e in r.Runtimes) {
                // Width is a percentage of the longest runtime, with a 2% floor so tiny values
                // stay visible. Runtimes of 300, 150 and 3 minutes give 100, 50 and 2.
                double width = Math.Max(2, e.Minutes / max * 100.0);
                sb.Append("<div class=\"bar-row\"><span>").Append(H(e.Profile)).Append("</span><span class=\"w\">").Append(H(Fmt.F("{0:0} W", e.Watts))).Append("</span>");
                sb.Append("<div class=\"track\"><i style=\"width:").Append(N(width)).Append("%\"></i></div><span class=\"t\">").Append(H(Fmt.Duration(e.Minutes))).Append("</span></div>\n");
            }
            sb.Append("</section>\n");
        }

        /// <summary>
        /// Summarizes the capacity history, draws the chart and legend, and then shows the
        /// average-wear and 80% / 65% projection tiles.
        /// </summary>
        private static void AppendHistory(StringBuilder sb, AnalysisResult r) {
            TrendInfo trend = r.Trend;
            sb.Append("<section class=\"card\">\n<h2>Capacity history</h2>\n");
            // Fewer than three points is treated as too little for a chart. The trend message is
            // shown instead, or a default when there is no trend. The chart code below relies on
            // this guard for a non-empty list.
            if (r.History.Count < 3) {
                sb.Append("<p class=\"muted\">").Append(H(trend != null ? trend.Message : "No capacity history.")).Append("</p>\n</section>\n");
                return;
            }
            // Treats index 0 as the earliest entry and the last index as the latest, both for this
            // summary and for the chart axis.
            HistoryPoint first = r.History[0];
            HistoryPoint last = r.History[r.History.Count - 1];
            sb.Append("<p class=\"sub\">").Append(H(Fmt.F("{0} entries from {1} to {2}: {3} {4} {5}.",
                r.History.Count, Fmt.Date(first.Start), Fmt.Date(last.End), Fmt.Wh(first.FullMWh), Glyph.Arrow, Fmt.Wh(last.FullMWh)))).Append("</p>\n");

            sb.Append("<div class=\"chart\">");
            // The chart must be written before the legend, because its return value decides
            // whether the Projection swatch is added.
            bool projected = AppendHistoryChart(sb, r);
            sb.Append("</div>\n<div class=\"legend\"><span><i style=\"background:").Append(Indigo).Append("\"></i>Full-charge capacity</span>")
              .Append("<span><i style=\"background:").Append(Grey).Append("\"></i>Design capacity</span>")
              .Append("<span><i style=\"background:").Append(Amber).Append("\"></i>80% health</span>")
              .Append("<span><i style=\"background:").Append(Red).Append("\"></i>65% health</span>");
            if (projected)
                sb.Append("<span><i style=\"background:").Append(Green).Append("\"></i>Projection</span>");
            sb.Append("</div>\n");

            sb.Append("<div class=\"chips\">\n");
            // A positive monthly wear shows with two decimals, zero or negative shows "no
            // decline", and a missing trend or value shows "n/a".
            Stat(sb, "Average wear", trend != null && trend.WearPerMonthPercent != null
                ? trend.WearPerMonthPercent.Value > 0 ? Fmt.F("{0:0.00}%", trend.WearPerMonthPercent.Value) : "no decline"
                : "n/a", "of design capacity per month");
            Stat(sb, "Health 80%", ProjectionHeadline(trend != null ? trend.To80 : null), ProjectionDetail(trend != null ? trend.To80 : null));
            Stat(sb, "Health 65%", ProjectionHeadline(trend != null ? trend.To65 : null), ProjectionDetail(trend != null ? trend.To65 : null));
            sb.Append("</div>\n");
            // When a trend exists but is not available, its message explains why the tiles above
            // are mostly "n/a".
            if (trend != null && !trend.Available)
                sb.Append("<p class=\"muted\">").Append(H(trend.Message)).Append("</p>\n");
            sb.Append("</section>\n");
        }

        /// <summary>
        /// Headline for a projection tile. An already reached threshold shows its month, or
        /// "reached" without a date. A future one shows "~" plus its month, or "n/a" without a
        /// date.
        /// </summary>
        private static string ProjectionHeadline(Projection p) {
            if (p == null) return "n/a";
            if (p.AlreadyReached) return p.Date == null ? "reached" : Fmt.MonthYear(p.Date.Value);
            return p.Date == null ? "n/a" : "~" + Fmt.MonthYear(p.Date.Value);
        }

        /// <summary>
        /// Caption paired with ProjectionHeadline. It uses the projection's own Text whenever there
        /// is no date to describe, and the months-from-anchor wording only when both the date and
        /// the month count are present.
        /// </summary>
        private static string ProjectionDetail(Projection p) {
            if (p == null) return "not enough data";
            if (p.AlreadyReached) return p.Date == null ? p.Text : "already reached";
            return p.Date != null && p.MonthsFromAnchor != null ? "projected, in about " + Fmt.Months(p.MonthsFromAnchor.Value) : p.Text;
        }

        /// <summary>Inline SVG line chart: capacity over time, design/80%/65% guides, projection to 65% health; true when the projection is drawn.</summary>
        private static bool AppendHistoryChart(StringBuilder sb, AnalysisResult r) {
            // The x axis runs from the first point's date to the last point's date, or to the
            // projected date when a projection is drawn. Values are converted from mWh to Wh for
            // the y axis.
            List<HistoryPoint> pts = r.History;
            DateTime t0 = pts[0].Date;
            DateTime xMax = pts[pts.Count - 1].Date;
            HistoryPoint last = pts[pts.Count - 1];
            // The design reference is the largest design capacity among the points, so a varying
            // design value never pushes the Design line below a reported design.
            double design = pts.Max(p => p.DesignMWh) / 1000.0;
            double capTop = Math.Max(design, pts.Max(p => p.FullMWh) / 1000.0);
            double capMin = pts.Min(p => p.FullMWh) / 1000.0;

            DateTime? proj = null;
            Projection to65 = r.Trend != null ? r.Trend.To65 : null;
            // A projection is drawn only when the trend is available and the 65% date is known and
            // not yet reached. That date must also fall after the last point and no more than 3 ×
            // 365.25 days beyond it; otherwise the axis ends at the last point.
            if (r.Trend != null && r.Trend.Available && to65 != null && to65.Date != null && !to65.AlreadyReached && to65.Date.Value > xMax && (to65.Date.Value - xMax).TotalDays <= 3 * 365.25)
                proj = to65.Date.Value;
            if (proj != null) xMax = proj.Value;

            // Lowers the bottom of the range so the 65% reference line always falls inside the
            // plot.
            capMin = Math.Min(capMin, design * 0.65);
            // Aims for about five gridlines. With design 50 Wh and full values between 40 and 48,
            // capMin becomes 32.5 and the raw step is 3.5, so the step is 5. Then lo =
            // floor(30.875 / 5) × 5 = 30 and hi = ceil(51 / 5) × 5 = 55.
            double step = NiceStep((capTop - capMin) / 5.0);
            double lo = Math.Max(0, Math.Floor(capMin * 0.95 / step) * step);
            double hi = Math.Ceiling(capTop * 1.02 / step) * step;
            // Keeps the range non-empty: if all capacities are zero, lo and hi both come out 0 and
            // hi becomes 1, avoiding a division by zero in Y.
            if (hi <= lo) hi = lo + step;
            // A one-day minimum span keeps X finite when every point falls on the same date.
            double spanDays = Math.Max(1, (xMax - t0).TotalDays);

            // The plot area is 760 − 62 − 70 = 628 by 300 − 18 − 40 = 242 units. The wider right
            // margin holds the reference-line labels drawn at x2 + 6.
            const double w = 760, h = 300, left = 62, right = 70, top = 18, bottom = 40;
            double plotW = w - left - right, plotH = h - top - bottom;
            // X maps dates linearly across the plot. Y is inverted so larger capacities sit
            // higher: Y(hi) = 18 and Y(lo) = 260.
            Func<DateTime, double> X = dt => left + (dt - t0).TotalDays / spanDays * plotW;
            Func<double, double> Y = v => top + (hi - v) / (hi - lo) * plotH;

            sb.Append("<svg viewBox=\"0 0 ").Append(N(w)).Append(" ").Append(N(h)).Append("\" role=\"img\" aria-label=\"Full-charge capacity history\" font-family=\"Segoe UI, system-ui, sans-serif\">");
            sb.Append("<defs><linearGradient id=\"hg\" x1=\"0\" y1=\"0\" x2=\"0\" y2=\"1\"><stop offset=\"0\" stop-color=\"").Append(Indigo).Append("\" stop-opacity=\"0.28\"/><stop offset=\"1\" stop-color=\"").Append(Indigo).Append("\" stop-opacity=\"0.02\"/></linearGradient></defs>");

            // The half-step tolerance absorbs floating-point drift from repeated addition, so the
            // top gridline at hi is still drawn.
            for (double v = lo; v <= hi + step / 2; v += step) {
                double yy = Y(v);
                sb.Append("<line x1=\"").Append(N(left)).Append("\" x2=\"").Append(N(w - right)).Append("\" y1=\"").Append(N(yy)).Append("\" y2=\"").Append(N(yy)).Append("\" stroke=\"#e9ecf3\"/>");
                sb.Append("<text x=\"").Append(N(left - 8)).Append("\" y=\"").Append(N(yy + 4)).Append("\" text-anchor=\"end\" font-size=\"11\" fill=\"#667085\">").Append(H(Fmt.F("{0:0.#} Wh", v))).Append("</text>");
            }

            // Dashed guides at design, 80% and 65% of design, each with a colored label to the
            // right of the plot.
            RefLine(sb, Y(design), left, w - right, Grey, "Design");
            RefLine(sb, Y(design * 0.8), left, w - right, Amber, "80%");
            RefLine(sb, Y(design * 0.65), left, w - right, Red, "65%");

            StringBuilder path = new StringBuilder();
            // The point list is built once and reused: closed down to the lo baseline for the
            // shaded area, and left open for the stroked line.
            for (int i = 0; i < pts.Count; i++) path.Append(i == 0 ? "M" : " L").Append(N(X(pts[i].Date))).Append(',').Append(N(Y(pts[i].FullMWh / 1000.0)));
            string area = path + " L" + N(X(last.Date)) + "," + N(Y(lo)) + " L" + N(X(pts[0].Date)) + "," + N(Y(lo)) + " Z";
            // The area is drawn before the line, and both before the point markers, because later
            // SVG elements paint over earlier ones.
            sb.Append("<path d=\"").Append(area).Append("\" fill=\"url(#hg)\"/>");
            sb.Append("<path d=\"").Append(path).Append("\" fill=\"none\" stroke=\"").Append(Indigo).Append("\" stroke-width=\"2.5\" stroke-linejoin=\"round\" stroke-linecap=\"round\"/>");

            if (proj != null) {
                double px = X(proj.Value), py = Y(design * 0.65);
                // A dashed segment from the last measured point to the projected date at the
                // 65%-of-design level, followed by a marker with a hover title and a "~month"
                // label.
                sb.Append("<path d=\"M").Append(N(X(last.Date))).Append(',').Append(N(Y(last.FullMWh / 1000.0))).Append(" L").Append(N(px)).Append(',').Append(N(py)).Append("\" fill=\"none\" stroke=\"").Append(Green).Append("\" stroke-width=\"2\" stroke-dasharray=\"6 5\"/>");
                sb.Append("<circle cx=\"").Append(N(px)).Append("\" cy=\"").Append(N(py)).Append("\" r=\"4.5\" fill=\"#fff\" stroke=\"").Append(Green).Append("\" stroke-width=\"2\"><title>").Append(H("Projected 65% health: " + Fmt.MonthYear(proj.Value))).Append("</title></circle>");
                sb.Append("<text x=\"").Append(N(px + 6)).Append("\" y=\"").Append(N(py - 9)).Append("\" text-anchor=\"start\" font-size=\"11\" font-weight=\"600\" fill=\"").Append(Green).Append("\">").Append(H("~" + Fmt.MonthYear(proj.Value))).Append("</text>");
            }

            // Every history point gets a marker whose title gives its date range, capacity and
            // health as a tooltip.
            foreach (HistoryPoint p in pts) {
                sb.Append("<circle cx=\"").Append(N(X(p.Date))).Append("\" cy=\"").Append(N(Y(p.FullMWh / 1000.0))).Append("\" r=\"3.5\" fill=\"#fff\" stroke=\"").Append(Indigo).Append("\" stroke-width=\"2\">");
                sb.Append("<title>").Append(H(Fmt.F("{0} - {1}: {2} ({3})", Fmt.Date(p.Start), Fmt.Date(p.End), Fmt.Wh(p.FullMWh), Fmt.Pct(p.HealthPercent)))).Append("</title></circle>");
            }

            string lastMonth = null;
            // Six tick positions at even fifths of the span. A tick is skipped when its month
            // label equals the one just written, so short spans do not repeat a month. The first
            // and last ticks anchor at start and end so their text stays inside the chart.
            for (int i = 0; i <= 5; i++) {
                DateTime td = t0.AddDays(spanDays * i / 5.0);
                string ld = Fmt.MonthYear(td);
                if (ld == lastMonth) continue;
                lastMonth = ld;
                string anchor = i == 0 ? "start" : (i == 5 ? "end" : "middle");
                sb.Append("<text x=\"").Append(N(X(td))).Append("\" y=\"").Append(N(h - 14)).Append("\" text-anchor=\"").Append(anchor).Append("\" font-size=\"11\" fill=\"#667085\">").Append(H(ld)).Append("</text>");
            }
            sb.Append("</svg>");
            return proj != null;
        }

        /// <summary>
        /// Draws one dashed horizontal guide from x1 to x2 and writes its label just past x2,
        /// vertically centered on the line.
        /// </summary>
        private static void RefLine(StringBuilder sb, double y, double x1, double x2, string color, string label) {
            sb.Append("<line x1=\"").Append(N(x1)).Append("\" x2=\"").Append(N(x2)).Append("\" y1=\"").Append(N(y)).Append("\" y2=\"").Append(N(y)).Append("\" stroke=\"").Append(color).Append("\" stroke-width=\"1.4\" stroke-dasharray=\"5 5\"/>");
            sb.Append("<text x=\"").Append(N(x2 + 6)).Append("\" y=\"").Append(N(y + 4)).Append("\" font-size=\"11\" fill=\"").Append(color).Append("\">").Append(H(label)).Append("</text>");
        }

        /// <summary>
        /// Rounds a raw step up to 1, 2 or 5 times a power of ten. For example, 3.5 becomes 5, 0.23
        /// becomes 0.5 and 12 becomes 20. Zero, negative or NaN input returns 1.
        /// </summary>
        internal static double NiceStep(double raw) {
            if (raw <= 0 || double.IsNaN(raw)) return 1;
            double pow = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double f = raw / pow;
            double nice = f <= 1 ? 1 : (f <= 2 ? 2 : (f <= 5 ? 5 : 10));
            return nice * pow;
        }

        /// <summary>
        /// The replacement button is always written, because H turns a null URL into an empty href.
        /// The guide button and the search hint appear only when their data exists.
        /// </summary>
        private static void AppendRecommendation(StringBuilder sb, AnalysisResult r) {
            sb.Append("<section class=\"card cta\">\n<h2>Recommendation</h2>\n<p>").Append(H(r.Recommendation)).Append("</p>\n");
            sb.Append("<div class=\"actions\">");
            sb.Append("<a class=\"btn\" href=\"").Append(H(r.ReplacementUrl)).Append("\" target=\"_blank\" rel=\"noopener\">Find a replacement battery</a>");
            if (r.Online != null && r.Online.GuideUrl != null)
                sb.Append("<a class=\"btn alt\" href=\"").Append(H(r.Online.GuideUrl)).Append("\" target=\"_blank\" rel=\"noopener\">How to make a battery last longer</a>");
            sb.Append("</div>\n");
            if (r.BatteryName != null)
                sb.Append("<p class=\"muted\" style=\"margin:12px 0 0;font-size:13px\">Search for ").Append(H(r.BatteryName)).Append(" on lanmelio.com, the laptop replacement-battery finder.</p>\n");
            sb.Append("</section>\n");
        }

        /// <summary>
        /// Lists up to six suggested batteries plus laptop, part and search buttons, or a status
        /// message when no usable online result exists.
        /// </summary>
        private static void AppendReplacements(StringBuilder sb, AnalysisResult r) {
            sb.Append("<section class=\"card\">\n<h2>Replacement batteries (lanmelio.com)</h2>\n");
            OnlineResult o = r.Online;
            // Anything other than an "ok" status with a result takes this branch. Statuses other
            // than offline, pending and skipped fall to the last message, which adds the online
            // message in parentheses when it is not empty.
            if (r.OnlineStatus != "ok" || o == null) {
                string m = r.OnlineStatus == "offline" ? "Online lookup was disabled (--offline)."
                    : r.OnlineStatus == "pending" ? "Online suggestions were still loading when this report was saved."
                    : r.OnlineStatus == "skipped" ? "Online lookup skipped: " + (r.OnlineMessage ?? "nothing to look up") + "."
                    : "Online lookup unavailable" + (string.IsNullOrEmpty(r.OnlineMessage) ? "." : " (" + r.OnlineMessage + ").");
                sb.Append("<p class=\"muted\">").Append(H(m)).Append(" Use the button above to search the site.</p>\n</section>\n");
                return;
            }
            if (o.Batteries.Count == 0) {
                sb.Append("<p class=\"muted\">No matching batteries were found for ").Append(H(o.Query ?? r.BatteryName ?? "this battery")).Append(".</p>\n");
            } else {
                sb.Append("<div class=\"cards\">\n");
                // Take(6) caps the cards; any further results are reachable only through the
                // buttons below.
                foreach (OnlineBattery b in o.Batteries.Take(6)) {
                    sb.Append("<article class=\"pcard\">");
                    sb.Append("<div class=\"eyebrow\">");
                    // The badge class is b-original when the kind equals "original" ignoring case,
                    // and b-kind for any other kind.
                    if (b.Kind != null) sb.Append("<span class=\"badge ").Append(string.Equals(b.Kind, "original", StringComparison.OrdinalIgnoreCase) ? "b-original" : "b-kind").Append("\">").Append(H(b.Kind)).Append("</span>");
                    if (b.Brand != null) sb.Append("<span>").Append(H(b.Brand)).Append("</span>");
                    sb.Append("</div>");
                    // The title falls back to the part number; if both are null, H yields an empty
                    // heading.
                    sb.Append("<h3>").Append(H(b.Title ?? b.PartNumber)).Append("</h3>");
                    if (b.PartNumber != null) sb.Append("<div class=\"pn\">").Append(H(b.PartNumber)).Append("</div>");
                    sb.Append("<div class=\"specs\">");
                    if (b.VoltageV != null) sb.Append("<span>").Append(H(Fmt.F("{0:0.##} V", b.VoltageV.Value))).Append("</span>");
                    if (b.CapacityWh != null) sb.Append("<span>").Append(H(Fmt.F("{0:0.#} Wh", b.CapacityWh.Value))).Append("</span>");
                    if (b.CapacityMah != null) sb.Append("<span>").Append(H(Fmt.F("{0} mAh", b.CapacityMah.Value))).Append("</span>");
                    if (b.Cells != null) sb.Append("<span>").Append(H(Fmt.F("{0} cells", b.Cells.Value))).Append("</span>");
                    if (b.Technology != null) sb.Append("<span>").Append(H(b.Technology)).Append("</span>");
                    sb.Append("</div>");
                    // With ModelCount 12 and five top models, at most three names are listed:
                    // "Fits 12 models: A, B, C and more". With ModelCount 1 and no names the text
                    // is "Fits 1 model". With names but no count, only the names are joined.
                    if (b.TopModels.Count > 0 || b.ModelCount != null) {
                        int shown = Math.Min(3, b.TopModels.Count);
                        string modelsText = string.Join(", ", b.TopModels.Take(shown));
                        if (b.ModelCount != null) modelsText = Fmt.F("Fits {0} {1}", b.ModelCount.Value, b.ModelCount.Value == 1 ? "model" : "models") + (modelsText.Length > 0 ? ": " + modelsText : string.Empty);
                        if (b.ModelCount != null && shown > 0 && b.ModelCount.Value > shown) modelsText += " and more";
                        sb.Append("<p class=\"models\">").Append(H(modelsText)).Append("</p>");
                    }
                    if (b.Url != null) sb.Append("<div class=\"actions\"><a class=\"btn sm\" href=\"").Append(H(b.Url)).Append("\" target=\"_blank\" rel=\"noopener\">View battery</a></div>");
                    sb.Append("</article>\n");
                }
                sb.Append("</div>\n");
            }
            // Each button appears only when its URL is present, so the row can be empty.
            sb.Append("<div class=\"actions\" style=\"margin-top:16px\">");
            if (o.Laptop != null && o.Laptop.Url != null) {
                // A null laptop name is allowed here; string concatenation treats it as empty.
                string txt = "Your laptop: " + o.Laptop.Name + (o.Laptop.BatteryCount != null ? Fmt.F(" — all {0} compatible batteries", o.Laptop.BatteryCount.Value) : string.Empty);
                sb.Append("<a class=\"btn\" href=\"").Append(H(o.Laptop.Url)).Append("\" target=\"_blank\" rel=\"noopener\">").Append(H(txt)).Append("</a>");
            }
            if (o.Part != null && o.Part.Url != null) {
                string txt = o.Part.BatteryCount != null ? Fmt.F("All {0} batteries for {1}", o.Part.BatteryCount.Value, o.Part.PartNumber ?? "this part") : "Part page";
                sb.Append("<a class=\"btn alt\" href=\"").Append(H(o.Part.Url)).Append("\" target=\"_blank\" rel=\"noopener\">").Append(H(txt)).Append("</a>");
            }
            if (o.SearchUrl != null)
                sb.Append("<a class=\"btn alt\" href=\"").Append(H(o.SearchUrl)).Append("\" target=\"_blank\" rel=\"noopener\">Search lanmelio.com</a>");
            sb.Append("</div>\n</section>\n");
        }

        /// <summary>
        /// Writes the product name and version with a site link. Any notes from the data source
        /// follow, one per line.
        /// </summary>
        private static void AppendFooter(StringBuilder sb, AnalysisResult r) {
            sb.Append("<footer>Generated by ").Append(H(Program.ProductName + " " + Program.Version)).Append(" ").Append(Glyph.Middot)
              .Append(" <a href=\"").Append(H(SiteLink("/"))).Append("\" target=\"_blank\" rel=\"noopener\">lanmelio.com</a> ")
              .Append(Glyph.EmDash).Append(" find the right replacement battery for your laptop.");
            if (r.Data.Notes.Count > 0) {
                sb.Append("<br>");
                foreach (string n in r.Data.Notes) sb.Append(H(n)).Append("<br>");
            }
            sb.Append("</footer>\n");
        }

        /// <summary>
        /// One key/value table row; both cells are encoded.
        /// </summary>
        private static void Row(StringBuilder sb, string key, string value) {
            sb.Append("<tr><td class=\"k\">").Append(H(key)).Append("</td><td class=\"v\">").Append(H(value)).Append("</td></tr>\n");
        }

        /// <summary>
        /// Appends a tracking query string to the given path, which therefore must not already
        /// contain its own query.
        /// </summary>
        private static string SiteLink(string path) { return Program.Website + path + "?utm_source=analyzer"; }

        /// <summary>
        /// Excellent and Good share green; any status not listed, such as unknown, gets grey.
        /// </summary>
        private static string StatusColor(HealthStatus s) {
            switch (s) {
                case HealthStatus.Excellent:
                case HealthStatus.Good: return Green;
                case HealthStatus.Worn: return Amber;
                case HealthStatus.ReplaceSoon: return Red;
                default: return Grey;
            }
        }

        /// <summary>
        /// The CSS styles b-excellent and b-good the same; the separate names only differ in
        /// markup.
        /// </summary>
        private static string StatusClass(HealthStatus s) {
            switch (s) {
                case HealthStatus.Excellent: return "b-excellent";
                case HealthStatus.Good: return "b-good";
                case HealthStatus.Worn: return "b-worn";
                case HealthStatus.ReplaceSoon: return "b-replace";
                default: return "b-unknown";
            }
        }

        /// <summary>
        /// Null becomes an empty string before encoding, so callers can pass nullable fields
        /// directly.
        /// </summary>
        private static string H(string s) { return WebUtility.HtmlEncode(s ?? string.Empty); }
        /// <summary>
        /// Formats SVG coordinates and sizes with Fmt.Inv and at most one decimal, for example
        /// 261.38 as "261.4" and 60 as "60".
        /// </summary>
        private static string N(double v) { return v.ToString("0.#", Fmt.Inv); }
    }
}
