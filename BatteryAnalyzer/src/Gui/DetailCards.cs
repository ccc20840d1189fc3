/*
 * Five dashboard cards built on CardBase, each fed through SetData, which stores the analysis in
 * fields (plus title note or colours) and calls Invalidate so PaintContent redraws from the stored
 * state. The parent lays the cards out by calling MeasureHeight for a width. Where a card's height
 * depends on content, MeasureHeight repeats the spacing PaintContent or LayoutChildren use, so the
 * two must change together. LiveCard draws charge and power state, IdentityCard a grid of five
 * labelled values, RuntimeCard one bar per load profile, and HistoryCard a capacity chart with an
 * optional forecast. RecommendationCard adds a button that opens the replacement URL of the stored
 * result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace BatteryAnalyzer.Gui
{
    // Live status of the battery.
    internal sealed class LiveCard : CardBase
    {
        /// <summary>
        /// Latest live analysis; null means there is nothing live to draw, and PaintContent then
        /// picks its message from mode.
        /// </summary>
        private LiveAnalysis live;
        private string mode;
        private DateTime updated;
        /// <summary>
        /// When set, PaintContent shows only the missing-battery message, whatever live holds; the
        /// next SetData clears it.
        /// </summary>
        private bool batteryMissing;

        public LiveCard(Theme t) : base(t) { Title = "Live status"; }

        /// <summary>
        /// The title note prefers "simulated" over "from report", and only genuinely live data
        /// shows the invariant-culture update time; a null analysis clears the note.
        /// </summary>
        public void SetData(LiveAnalysis a, string sourceMode, DateTime updatedAt)
        {
            live = a;
            mode = sourceMode;
            updated = updatedAt;
            batteryMissing = false;
            TitleNote = a == null ? null
                : a.IsSimulated ? "simulated"
                : a.IsSnapshot ? "from report"
                : "updated " + updatedAt.ToString("HH:mm:ss", Fmt.Inv);
            Invalidate();
        }

        // Windows no longer has the battery in its battery list.
        public void SetBatteryMissing(DateTime at)
        {
            batteryMissing = true;
            updated = at;
            TitleNote = "updated " + at.ToString("HH:mm:ss", Fmt.Inv);
            Invalidate();
        }

        /// <summary>
        /// Fixed height for any width; Row drops rows that would not fit instead of growing the
        /// card.
        /// </summary>
        public override int MeasureHeight(int width) { return T.S(262); }

        protected override void PaintContent(Graphics g)
        {
            var c = ContentRect;
            int y = c.Top + T.S(2);

            // Checked before live so a vanished battery hides any old values.
            if (batteryMissing)
            {
                Ui.Wrapped(g, "Windows does not report the battery right now.",
                    T.Body, Palette.Muted, new Rectangle(c.Left, y, c.Width, c.Height));
                return;
            }

            if (live == null)
            {
                // Mode "live" means Windows was asked and gave nothing; any other mode is treated
                // as a saved report, which never has live data.
                string msg = mode == "live"
                    ? "Windows did not report live charge data for this battery."
                    : "Live values are shown when the app analyzes the laptop it runs on. " +
                      "A saved report has no live data.";
                Ui.Wrapped(g, msg, T.Body, Palette.Muted, new Rectangle(c.Left, y, c.Width, c.Height));
                return;
            }

            // Clamped to 0..100, so 104 draws as 100 and -3 as 0; an unknown charge becomes 0 here
            // but is still labelled "n/a" below.
            int pct = live.ChargePercent == null ? 0 : Math.Max(0, Math.Min(100, live.ChargePercent.Value));
            Color level = Palette.ForCharge(pct);

            // Battery outline + value.
            var bodyRect = new RectangleF(c.Left, y + T.F(4), T.F(66), T.F(32));
            // With no charge reading the battery icon is drawn empty rather than guessing a level.
            Ui.Battery(g, bodyRect, live.ChargePercent == null ? 0f : pct / 100f, level, Palette.Text,
                T.F(2.2), live.IsCharging);

            string big = live.ChargePercent == null ? "n/a" : Fmt.F("{0}%", pct);
            Size bigSize = Ui.Measure(big, T.Big);
            // The percentage is vertically centred on the battery body and placed 14 units to its
            // right.
            Ui.TextAt(g, big, T.Big, Palette.Text, (int)bodyRect.Right + T.S(14),
                (int)(bodyRect.Top + bodyRect.Height / 2f - bigSize.Height / 2f));

            y += T.S(50);
            string stateLabel; Color stateColor;
            // State priority: charging, then discharging, then on AC, then the raw State text or
            // "Unknown". "Fully charged" needs pct of at least 99, so an unknown charge (pct 0)
            // shows plain "Plugged in".
            if (live.IsCharging) { stateLabel = "Charging"; stateColor = Palette.Green; }
            else if (live.IsDischarging) { stateLabel = "On battery"; stateColor = Palette.Indigo; }
            else if (live.OnAc == true) { stateLabel = pct >= 99 ? "Plugged in, fully charged" : "Plugged in"; stateColor = Palette.Green; }
            else { stateLabel = live.State ?? "Unknown"; stateColor = Palette.Muted; }
            // Critical is appended to whichever state won and always switches the dot to red.
            if (live.Critical) { stateLabel += " · critical"; stateColor = Palette.Red; }

            Ui.Dot(g, stateColor, c.Left + T.F(5), y + T.F(9), T.F(5));
            Ui.TextFit(g, stateLabel, T.BodyBold, Palette.Text, c.Left + T.S(16), y, c.Width - T.S(16));
            y += T.S(34);

            // Rows as labelled values.
            string pLabel = live.PowerDirection == "charge" ? "Charge rate" : "Power draw";
            // Without a wattage, the AC case says so explicitly to separate "not measured on AC"
            // from plain missing data.
            string pValue = live.PowerWatts != null ? Fmt.Watts(live.PowerWatts.Value)
                : (live.OnAc == true ? "n/a on AC" : "n/a");

            Row(g, c, ref y, pLabel, pValue);

            // Time priority: time to empty, then time to full (shown with "~"), then the Windows
            // estimate; with none of them the row shows an em dash under "Time left".
            string timeLabel = "Time left"; string timeValue = Glyph.EmDash;
            if (live.TimeToEmptyMinutes != null) { timeLabel = "Time to empty"; timeValue = Fmt.Duration(live.TimeToEmptyMinutes.Value); }
            else if (live.TimeToFullMinutes != null) { timeLabel = "Time to full"; timeValue = "~" + Fmt.Duration(live.TimeToFullMinutes.Value); }
            else if (live.WindowsEstimateMinutes != null) { timeLabel = "Time left (Windows)"; timeValue = Fmt.Duration(live.WindowsEstimateMinutes.Value); }
            Row(g, c, ref y, timeLabel, timeValue);

            // The voltage row appears only when a reading exists, so the card can show two or
            // three rows.
            if (live.VoltageV != null)
                Row(g, c, ref y, "Voltage", Fmt.Volts(live.VoltageV.Value));
        }

        /// <summary>
        /// Draws a muted label on the left and a bold value right-aligned to the content edge,
        /// underlines the row, and advances the shared y by 31 units.
        /// </summary>
        private void Row(Graphics g, Rectangle c, ref int y, string label, string value)
        {
            // A row whose 20-unit text would end more than 6 units past the content bottom is
            // skipped; y is not advanced, so every later row is skipped too.
            if (y + T.S(20) > c.Bottom + T.S(6)) return;
            Ui.TextAt(g, label, T.Body, Palette.Muted, c.Left, y);
            Size vs = Ui.Measure(value, T.BodyBold);
            Ui.TextAt(g, value, T.BodyBold, Palette.Text, c.Right - vs.Width, y);
            using (var line = new Pen(Palette.Track, 1f))
                g.DrawLine(line, c.Left, y + T.S(25), c.Right, y + T.S(25));
            y += T.S(31);
        }
    }

    // Battery identification - model name, manufacturer, chemistry, serial.
    internal sealed class IdentityCard : CardBase
    {
        /// <summary>
        /// Ordered label/value pairs; a null value is drawn as an em dash in the faint colour.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();

        public IdentityCard(Theme t) : base(t) { }

        /// <summary>
        /// Rebuilds the list with exactly five entries, matching the fixed count in MeasureHeight.
        /// With no units, primary is null and chemistry and serial stay empty.
        /// </summary>
        public void SetData(AnalysisResult r)
        {
            items.Clear();
            BatteryData d = r.Data;
            BatteryUnit primary = d.Units.FirstOrDefault();

            string name = r.BatteryName;
            // For example, a result with three units turns the name into "Name  (+2 more)"; a null
            // name stays null.
            if (name != null && d.Units.Count > 1) name += Fmt.F("  (+{0} more)", d.Units.Count - 1);

            string laptop = r.LaptopModel;
            // Model and laptop name are joined with " · " when both exist, and either alone is
            // used as is; an empty result becomes null below.
            if (r.LaptopName != null) laptop = laptop == null ? r.LaptopName : laptop + " · " + r.LaptopName;

            items.Add(new KeyValuePair<string, string>("NAME / MODEL", name));
            items.Add(new KeyValuePair<string, string>("MANUFACTURER", r.Manufacturer));
            items.Add(new KeyValuePair<string, string>("CHEMISTRY",
                primary != null ? Fmt.ChemistryText(primary.Chemistry) : null));
            items.Add(new KeyValuePair<string, string>("SERIAL NUMBER", primary != null ? primary.SerialNumber : null));
            items.Add(new KeyValuePair<string, string>("LAPTOP", string.IsNullOrEmpty(laptop) ? null : laptop));
            Invalidate();
        }

        /// <summary>
        /// Width breakpoints for the grid: at least 860 units gives five columns (one row), at
        /// least 520 gives three, anything narrower gives two.
        /// </summary>
        private int Columns(int width)
        {
            if (width >= T.S(860)) return 5;
            if (width >= T.S(520)) return 3;
            return 2;
        }

        public override int MeasureHeight(int width)
        {
            int cols = Columns(width);
            // Ceiling division of the five items: 5 columns give 1 row, 3 give 2, and 2 give 3.
            // Height is rows of 44 units plus 10-unit gaps between them.
            int rows = (5 + cols - 1) / cols;
            return Pad * 2 + rows * T.S(44) + (rows - 1) * T.S(10);
        }

        protected override void PaintContent(Graphics g)
        {
            if (items.Count == 0) return;
            // Uses the full control width from Pad rather than ContentRect, so it has to agree
            // with the width passed to MeasureHeight.
            int cols = Columns(Width);
            int contentW = Width - Pad * 2;
            // Integer division; leftover pixels stay unused at the right edge.
            int colW = contentW / cols;

            for (int i = 0; i < items.Count; i++)
            {
                int col = i % cols;
                int row = i / cols;
                int x = Pad + col * colW;
                int y = Pad + row * (T.S(44) + T.S(10));

                // A vertical separator sits 10 units left of every column except the first,
                // spanning the label and value lines.
                if (col > 0)
                {
                    using (var pen = new Pen(Palette.Border, 1f))
                        g.DrawLine(pen, x - T.S(10), y + T.S(2), x - T.S(10), y + T.S(40));
                }

                // The label gets 16 units less than the column and the value 20 less, which keeps
                // text clear of the next separator.
                Ui.TextFit(g, items[i].Key, T.Label, Palette.Muted, x, y, colW - T.S(16));
                Ui.TextFit(g, items[i].Value ?? Glyph.EmDash, T.BodyBold,
                    items[i].Value == null ? Palette.Faint : Palette.Text,
                    x, y + T.S(19), colW - T.S(20));
            }
        }
    }

    // Estimated runtime at typical loads.
    internal sealed class RuntimeCard : CardBase
    {
        /// <summary>
        /// Stored result; null or incomplete data makes the card show a single message.
        /// </summary>
        private AnalysisResult result;

        public RuntimeCard(Theme t) : base(t) { Title = "Runtime estimates"; }

        public void SetData(AnalysisResult r) { result = r; Invalidate(); }

        /// <summary>
        /// Requires both a usable Wh value and at least one runtime, which guards the .Value read
        /// and the Max call during painting.
        /// </summary>
        private bool Available { get { return result != null && result.UsableWh.HasValue && result.Runtimes.Count > 0; } }

        public override int MeasureHeight(int width)
        {
            // The message state reserves 48 units; the chart state reserves a 30-unit subtitle
            // plus 33 units per runtime row, matching the row height h used in painting.
            if (!Available) return Pad * 2 + TitleHeight + T.S(48);
            return Pad * 2 + TitleHeight + T.S(30) + result.Runtimes.Count * T.S(33);
        }

        protected override void PaintContent(Graphics g)
        {
            var c = ContentRect;
            if (!Available)
            {
                Ui.Wrapped(g, "Not available: the full-charge capacity in Wh is unknown.",
                    T.Body, Palette.Muted, c);
                return;
            }

            // The subtitle sits 6 units above the content top. The share is printed as a
            // percentage, so a share of 0.9 reads "90%".
            Ui.TextFit(g, Fmt.F("{0} usable · {1:0}% of {2} full charge",
                Fmt.WattHours(result.UsableWh.Value), Analyzer.UsableShare * 100, Fmt.Wh(result.FullMWh.Value)),
                T.Small, Palette.Muted, c.Left, c.Top - T.S(6), c.Width);

            int y = c.Top + T.S(24);
            // The profile column takes the smaller of 150 units and 38% of the content width.
            int profileW = Math.Min(T.S(150), (int)(c.Width * 0.38));
            int wattsW = T.S(38);
            int timeW = T.S(84);
            // The bar starts after the profile and watts columns plus an 8-unit gap; the duration
            // column is reserved on the right.
            int barLeft = c.Left + profileW + wattsW + T.S(8);
            // Never narrower than 20 units, even when the card is very narrow.
            int barMaxW = Math.Max(T.S(20), c.Right - timeW - T.S(10) - barLeft);
            // The longest runtime fills the whole bar and the others scale to it; with a maximum
            // of 300 minutes, a 150-minute profile gets half the width.
            double maxMinutes = result.Runtimes.Max(e => e.Minutes);
            int h = T.S(33);

            foreach (RuntimeEstimate e in result.Runtimes)
            {
                Size nameSize = Ui.Measure(e.Profile, T.Body);
                // Each text item is centred in the 33-unit row and nudged up 2 units, consistent
                // with the bar offset.
                int textY = y + (h - nameSize.Height) / 2 - T.S(2);
                Ui.TextFit(g, e.Profile, T.Body, Palette.Text, c.Left, textY, profileW - T.S(4));

                string wattsText = Fmt.F("{0:0} W", e.Watts);
                Size wattsSize = Ui.Measure(wattsText, T.Small);
                // The wattage is right-aligned against the end of its 38-unit column.
                Ui.TextAt(g, wattsText, T.Small, Palette.Faint, c.Left + profileW + wattsW - wattsSize.Width, y + (h - wattsSize.Height) / 2 - T.S(2));

                float barH = T.F(10);
                var bg = new RectangleF(barLeft, y + (h - barH) / 2f - T.F(2), barMaxW, barH);
                Ui.Fill(g, Palette.Track, bg, barH / 2f);
                // Kept at least one bar height wide so the rounded fill stays a full pill shape
                // even for very short runtimes.
                float w = (float)Math.Max(barH, barMaxW * e.Minutes / maxMinutes);
                var fill = new RectangleF(bg.X, bg.Y, w, barH);
                // The brush rectangle is padded by 1 on each side and kept at least 2 wide so it
                // is never empty, and the indigo-to-green gradient spans only the filled part.
                using (var br = new LinearGradientBrush(
                    new RectangleF(bg.X - 1, bg.Y, Math.Max(2, w + 2), barH), Palette.Indigo, Palette.Green, 0f))
                using (var path = Ui.Rounded(fill, barH / 2f))
                    g.FillPath(br, path);

                string t = Fmt.Duration(e.Minutes);
                Size ts = Ui.Measure(t, T.BodyBold);
                Ui.TextAt(g, t, T.BodyBold, Palette.Text, c.Right - ts.Width, y + (h - ts.Height) / 2 - T.S(2));

                y += h;
            }
        }
    }

    // Battery capacity-history chart.
    internal sealed class HistoryCard : CardBase
    {
        /// <summary>
        /// Stored result; History and Trend feed both the chart and the forecast row.
        /// </summary>
        private AnalysisResult result;

        public HistoryCard(Theme t) : base(t) { Title = "Capacity history"; }

        /// <summary>
        /// The title note is set only when a chart is drawn, because HistoryNote indexes the first
        /// and last entries.
        /// </summary>
        public void SetData(AnalysisResult r) { result = r; TitleNote = HasChart ? HistoryNote(r) : null; Invalidate(); }

        /// <summary>
        /// Summarises the count and the range from the first entry's start to the last entry's end,
        /// then appends the number of ignored entries when it is positive.
        /// </summary>
        private static string HistoryNote(AnalysisResult r)
        {
            string note = Fmt.F("{0} entries · {1} – {2}",
                r.History.Count, Fmt.MonthYear(r.History[0].Start),
                Fmt.MonthYear(r.History[r.History.Count - 1].End));
            if (r.IgnoredHistoryEntries > 0)
                note += Fmt.F(" · {0} invalid ignored", r.IgnoredHistoryEntries);
            return note;
        }

        /// <summary>
        /// Fewer than three history points shows the explanatory box instead of a chart.
        /// </summary>
        private bool HasChart { get { return result != null && result.History.Count >= 3; } }

        private int ChartHeight { get { return T.S(214); } }

        public override int MeasureHeight(int width)
        {
            if (!HasChart) return Pad * 2 + TitleHeight + T.S(96);
            // Chart, a 14-unit gap and 56 units for the three-column forecast row; the layout in
            // PaintContent uses the same offsets.
            return Pad * 2 + TitleHeight + ChartHeight + T.S(14) + T.S(56);
        }

        protected override void PaintContent(Graphics g)
        {
            if (result == null) return;
            var c = ContentRect;
            TrendInfo tr = result.Trend;

            // Shows the trend's own message when there is one, which can explain why no chart is
            // possible.
            if (!HasChart)
            {
                var r = new RectangleF(c.Left, c.Top, c.Width, T.F(84));
                Ui.Fill(g, Palette.GreySoft, r, T.F(10));
                string msg = tr != null ? tr.Message : "No capacity history.";
                Ui.TextFit(g, msg, T.BodyBold, Palette.Muted, c.Left + T.S(16), c.Top + T.S(18), c.Width - T.S(32));
                Ui.TextFit(g, "Windows records capacity history weekly; it appears in reports after a few weeks of use.",
                    T.Small, Palette.Faint, c.Left + T.S(16), c.Top + T.S(46), c.Width - T.S(32));
                return;
            }

            // Draws into the top ChartHeight units; the forecast row goes below at the same offset
            // MeasureHeight reserves.
            DrawChart(g, new Rectangle(c.Left, c.Top, c.Width, ChartHeight));

            // Forecast row.
            int y = c.Top + ChartHeight + T.S(14);
            int colW = c.Width / 3;
            // Null wear shows "n/a", zero or negative shows "no decline", otherwise two decimals,
            // so 0.4567 prints "0.46%".
            string wearVal = tr.WearPerMonthPercent == null ? "n/a"
                : tr.WearPerMonthPercent.Value > 0 ? Fmt.F("{0:0.00}%", tr.WearPerMonthPercent.Value) : "no decline";
            Stat(g, c.Left, y, colW, "AVG WEAR / MONTH", wearVal, Palette.Text, "of design capacity");
            // A threshold already passed is highlighted, amber for 80% and red for 65%.
            Stat(g, c.Left + colW, y, colW, "HEALTH 80%", Headline(tr.To80), tr.To80 != null && tr.To80.AlreadyReached ? Palette.Amber : Palette.Text,
                Detail(tr.To80));
            Stat(g, c.Left + colW * 2, y, colW, "HEALTH 65%", Headline(tr.To65), tr.To65 != null && tr.To65.AlreadyReached ? Palette.Red : Palette.Text,
                Detail(tr.To65));
        }

        /// <summary>
        /// Label, value and note are stacked 17 and 37 units below y, each clipped 10 units inside
        /// the column.
        /// </summary>
        private void Stat(Graphics g, int x, int y, int w, string label, string value, Color color, string note)
        {
            Ui.TextFit(g, label, T.Label, Palette.Muted, x, y, w - T.S(10));
            Ui.TextFit(g, value, T.BodyBold, color, x, y + T.S(17), w - T.S(10));
            Ui.TextFit(g, note, T.Small, Palette.Faint, x, y + T.S(37), w - T.S(10));
        }

        /// <summary>
        /// A reached threshold shows its month without "~" (or "reached" when no date is known); a
        /// projected one gets "~" to mark it as an estimate.
        /// </summary>
        private static string Headline(Projection p)
        {
            if (p == null) return "n/a";
            if (p.AlreadyReached) return p.Date == null ? "reached" : Fmt.MonthYear(p.Date.Value);
            return p.Date == null ? "n/a" : "~" + Fmt.MonthYear(p.Date.Value);
        }

        /// <summary>
        /// The detail falls back to the projection's own text when there is no usable date or month
        /// count.
        /// </summary>
        private static string Detail(Projection p)
        {
            if (p == null) return "not enough data";
            if (p.AlreadyReached) return "already reached";
            if (p.Date != null && p.MonthsFromAnchor != null) return "projected, in about " + Fmt.Months(p.MonthsFromAnchor.Value);
            return p.Text;
        }

        /// <summary>
        /// Draws gridlines, reference lines, the filled capacity line, an optional forecast and
        /// date labels, all from one shared scale; plot is filled in once the value range is known.
        /// </summary>
        private void DrawChart(Graphics g, Rectangle area)
        {
            var plot = default(RectangleF);
            List<HistoryPoint> pts = result.History;
            DateTime firstDate = pts[0].Date;
            DateTime lastDate = pts[pts.Count - 1].Date;

            // Optionally extend the X axis up to the point where forecast reaches 65%.
            double design = pts.Max(p => p.DesignMWh) / 1000.0;
            double maxFull = Math.Max(design, pts.Max(p => p.FullMWh) / 1000.0);
            double minFull = Math.Min(pts.Min(p => p.FullMWh) / 1000.0, design * 0.8);
            DateTime? projectionEnd = null;
            Projection p65 = result.Trend != null ? result.Trend.To65 : null;
            // The axis is extended only for a future, not-yet-reached 65% projection that lies
            // after the last measured point.
            if (result.Trend != null && result.Trend.Available && p65 != null && p65.Date != null
                && !p65.AlreadyReached && p65.Date.Value > lastDate)
            {
                // A projection more than three years ahead is not charted, so the measured history
                // keeps most of the width.
                if ((p65.Date.Value - lastDate).TotalDays <= 365.25 * 3)
                {
                    projectionEnd = p65.Date.Value;
                    lastDate = projectionEnd.Value;
                    // Lowers the range so the forecast target at 65% lands inside the plot.
                    minFull = Math.Min(minFull, design * 0.65);
                }
            }

            // Aims at about four gridline intervals. With minFull 40, maxFull 50 and a step of 2:
            // lo = floor(38.8/2)*2 = 38 and hi = ceil(51/2)*2 = 52, with small margins and never
            // below zero.
            double step = Ui.NiceStep((maxFull - minFull) / 4.0);
            double lo = Math.Max(0, Math.Floor(minFull * 0.97 / step) * step);
            double hi = Math.Ceiling(maxFull * 1.02 / step) * step;
            // Guards against a zero-height range, which would divide by zero in Y.
            if (hi <= lo) hi = lo + step;

            // Left margin sized for a typical "888 Wh" label; the 58 units on the right hold the
            // reference-line labels.
            Size labelSize = Ui.Measure("888 Wh", T.Small);
            plot.X = area.Left + labelSize.Width + T.F(10);
            plot.Y = area.Top + T.F(8);
            plot.Width = area.Right - T.F(58) - plot.Left;
            plot.Height = area.Bottom - T.F(26) - plot.Top;
            // Too small to read, so nothing is drawn at all.
            if (plot.Width < T.F(80) || plot.Height < T.F(60)) return;

            // At least one day, so identical dates do not divide by zero.
            double spanDays = Math.Max(1, (lastDate - firstDate).TotalDays);
            Func<DateTime, float> X = d => (float)(plot.Left + (d - firstDate).TotalDays / spanDays * plot.Width);
            // Maps values inverted, with hi at the top and lo at the bottom of the plot.
            Func<double, float> Y = v => (float)(plot.Top + (hi - v) / (hi - lo) * plot.Height);

            // Gridlines + Y labels.
            using (var gridPen = new Pen(Palette.Track, 1f))
                for (double v = lo; v <= hi + step / 2; v += step)
                {
                    float y = Y(v);
                    g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
                    string lbl = Fmt.F("{0:0.#} Wh", v);
                    Size ls = Ui.Measure(lbl, T.Small);
                    Ui.TextAt(g, lbl, T.Small, Palette.Faint, (int)(plot.Left - T.F(8) - ls.Width), (int)(y - ls.Height / 2f));
                }

            // Reference lines: design, 80%, 65%.
            RefLine(g, plot, Y(design), Palette.Faint, "Design");
            RefLine(g, plot, Y(design * 0.8), Palette.Amber, "80%");
            // The 65% line is drawn only when it falls within the range; the design and 80% lines
            // always do because of the range widening above.
            if (design * 0.65 >= lo)
                RefLine(g, plot, Y(design * 0.65), Palette.Red, "65%");

            var pointsF = pts.Select(p => new PointF(X(p.Date), Y(p.FullMWh / 1000.0))).ToArray();

            // Filled area under the line.
            using (var path = new GraphicsPath())
            {
                // The area is outlined by the data polyline, a drop to the plot bottom, a run back
                // to the first point's x, and a close.
                path.AddLines(pointsF);
                path.AddLine(pointsF[pointsF.Length - 1], new PointF(pointsF[pointsF.Length - 1].X, plot.Bottom));
                path.AddLine(new PointF(pointsF[pointsF.Length - 1].X, plot.Bottom), new PointF(pointsF[0].X, plot.Bottom));
                path.CloseFigure();
                // A vertical 90-degree gradient from alpha 70 at the top to 6 at the bottom; the
                // brush rectangle is padded by 1 so edge rows are covered.
                using (var br = new LinearGradientBrush(
                    new RectangleF(plot.Left, plot.Top - 1, plot.Width, plot.Height + 2),
                    Color.FromArgb(70, Palette.Indigo), Color.FromArgb(6, Palette.Indigo), 90f))
                    g.FillPath(br, path);
            }

            // Main line.
            using (var pen = new Pen(Palette.Indigo, T.F(2.5)) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLines(pen, pointsF);

            // Forecast: dashed line from the latest measured point to where it reaches 65%.
            if (projectionEnd != null)
            {
                // The target is the 65% level at the projected date, which is now the right edge
                // because lastDate was moved to it.
                var target = new PointF(X(projectionEnd.Value), Y(design * 0.65));
                using (var pen = new Pen(Palette.Green, T.F(2)) { DashPattern = new float[] { 3f, 2.5f } })
                    g.DrawLine(pen, pointsF[pointsF.Length - 1], target);
                // A white dot with a green ring marks the target, and the approximate month is
                // labelled up and to its right.
                Ui.Dot(g, Color.White, target.X, target.Y, T.F(5));
                using (var pen = new Pen(Palette.Green, T.F(2))) g.DrawEllipse(pen, target.X - T.F(4.5), target.Y - T.F(4.5), T.F(9), T.F(9));
                string dl = "~" + Fmt.MonthYear(projectionEnd.Value);
                Size ds = Ui.Measure(dl, T.SmallBold);
                Ui.TextAt(g, dl, T.SmallBold, Palette.Green, (int)(target.X + T.F(8)), (int)(target.Y - ds.Height - T.F(4)));
            }

            // Points (drawn only when few enough to avoid clutter).
            if (pointsF.Length <= 60)
                foreach (var pt in pointsF)
                {
                    Ui.Dot(g, Color.White, pt.X, pt.Y, T.F(4));
                    using (var pen = new Pen(Palette.Indigo, T.F(2))) g.DrawEllipse(pen, pt.X - T.F(3.5), pt.Y - T.F(3.5), T.F(7), T.F(7));
                }

            // X labels at five evenly spaced dates.
            {
                // prev only suppresses a label equal to the one just drawn.
                string prev = null;
                // Pick five sample points and de-duplicate labels across them, which
                // matters when the whole range fits in one month.
                for (int i = 0; i <= 4; i++)
                {
                    // The five dates sit at 0, 25, 50, 75 and 100 percent of the span.
                    DateTime d = firstDate.AddDays(spanDays * i / 4.0);
                    string text = Fmt.MonthYear(d);
                    if (text == prev) continue;
                    prev = text;
                    Size s = Ui.Measure(text, T.Small);
                    float x = X(d);
                    // The first label is left-aligned and the last right-aligned so both stay
                    // inside the plot; the middle three are centred on their date.
                    int dx = i == 0 ? (int)x : i == 4 ? (int)(x - s.Width) : (int)(x - s.Width / 2f);
                    Ui.TextAt(g, text, T.Small, Palette.Faint, dx, (int)(plot.Bottom + T.F(8)));
                }
            }
        }

        /// <summary>
        /// A dashed horizontal line across the plot, with its label in the right margin vertically
        /// centred on the line.
        /// </summary>
        private void RefLine(Graphics g, RectangleF plot, float y, Color color, string label)
        {
            using (var pen = new Pen(color, T.F(1.4)) { DashPattern = new float[] { 4f, 3f } })
                g.DrawLine(pen, plot.Left, y, plot.Right, y);
            Size s = Ui.Measure(label, T.Small);
            Ui.TextAt(g, label, T.Small, color, (int)(plot.Right + T.F(6)), (int)(y - s.Height / 2f));
        }
    }

    // Recommendation + find a replacement battery.
    internal sealed class RecommendationCard : CardBase
    {
        private readonly FlatButton findButton;
        /// <summary>
        /// Null until SetData, so the button click and painting do nothing before data arrives.
        /// </summary>
        private AnalysisResult result;

        public RecommendationCard(Theme t) : base(t)
        {
            Title = "Recommendation";
            findButton = new FlatButton(t, "Find a replacement battery", ButtonKind.Primary, "\uE721");
            // Opens the URL of the result current at click time, using the owning form for
            // Links.Open.
            findButton.Click += delegate { if (result != null) Links.Open(FindForm(), result.ReplacementUrl); };
            AddButton(findButton);
        }

        /// <summary>
        /// Surface, edge and accent follow the status. The button background matches the surface,
        /// and LayoutChildren moves the button because the height of the text above it depends on
        /// the new recommendation.
        /// </summary>
        public void SetData(AnalysisResult r)
        {
            result = r;
            Surface = Palette.StatusSoft(r.Status);
            Edge = Palette.StatusLine(r.Status);
            Accent = Palette.Status(r.Status);
            findButton.BackColor = Surface;
            LayoutChildren();
            Invalidate();
        }

        /// <summary>
        /// Only repaints; the URL text is read from result during painting.
        /// </summary>
        public void RefreshLink() { Invalidate(); }

        /// <summary>
        /// Text width is never below 100 units; the 6-unit indent matches the text and button x
        /// offset.
        /// </summary>
        private int TextWidth(int width) { return Math.Max(T.S(100), width - Pad * 2 - T.S(6)); }

        /// <summary>
        /// Before data a fixed 120 units; afterwards title, wrapped text, an 18-unit gap and the
        /// button, the same sum LayoutChildren uses to place the button.
        /// </summary>
        public override int MeasureHeight(int width)
        {
            if (result == null) return T.S(120);
            int txt = Ui.WrappedHeight(result.Recommendation, T.Body, TextWidth(width));
            return Pad * 2 + TitleHeight + txt + T.S(18) + findButton.Height;
        }

        protected override void LayoutChildren()
        {
            if (result == null) return;
            int txt = Ui.WrappedHeight(result.Recommendation, T.Body, TextWidth(Width));
            findButton.Location = new Point(Pad + T.S(6), Pad + TitleHeight + txt + T.S(18));
        }

        protected override void PaintContent(Graphics g)
        {
            if (result == null) return;
            // The status chip is placed 10 units right of the measured title and raised 3 units to
            // line up with it.
            Size ts = Ui.Measure(Title, T.CardTitle);
            string status = Analyzer.StatusLabel(result.Status);
            Ui.Chip(g, T, status, Palette.Status(result.Status), Color.White,
                Pad + ts.Width + T.S(10), Pad - T.S(3));

            int w = TextWidth(Width);
            int textH = Ui.WrappedHeight(result.Recommendation, T.Body, w);
            // The text rectangle is 4 units taller than the measured height, so wrapping into it
            // does not cut the last line.
            Ui.Wrapped(g, result.Recommendation, T.Body, Palette.Text,
                new Rectangle(Pad + T.S(6), Pad + TitleHeight, w, textH + T.S(4)));

            // The URL is printed beside the button only when at least 60 units remain before the
            // right padding, centred on the button using a single letter's height.
            int linkX = findButton.Right + T.S(14);
            if (linkX < Width - Pad - T.S(60))
            {
                Size ls = Ui.Measure("A", T.Small);
                Ui.TextFit(g, result.ReplacementUrl, T.Small, Palette.Muted,
                    linkX, findButton.Top + (findButton.Height - ls.Height) / 2, Width - Pad - linkX);
            }
        }
    }
}
