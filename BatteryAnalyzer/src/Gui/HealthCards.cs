/*
 * Draws three fixed-height cards, each rendering one AnalysisResult: a circular health gauge, a
 * capacity bar and a cycle count on a 0 to 1000 scale. Each card stores the result passed to
 * SetData and invalidates itself, so all drawing happens later in PaintContent, inside the base
 * class's ContentRect. CapacityCard and CyclesCard draw nothing but their frame until a result is
 * set, while GaugeCard still draws an empty track with "n/a". The layout runs top to bottom, with
 * a y cursor advanced by measured text heights and theme-scaled gaps.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BatteryAnalyzer.Gui
{
    // Circular gauge of health with the status in the centre.
    internal sealed class GaugeCard : CardBase
    {
        private AnalysisResult result;

        public GaugeCard(Theme t) : base(t) { Title = "Battery health"; }

        public void SetData(AnalysisResult r) { result = r; Invalidate(); }
        /// <summary>
        /// The height is fixed whatever the width; the gauge then sizes itself to whatever
        /// ContentRect allows.
        /// </summary>
        public override int MeasureHeight(int width) { return T.S(262); }

        protected override void PaintContent(Graphics g)
        {
            Rectangle c = ContentRect;
            float stroke = T.F(15);
            int captionHeight = Ui.Measure("Wear", T.Small).Height;
            // Reserve room beneath the centre block for the wear caption at ~45 degrees.
            float diameter = Math.Min(c.Width - T.F(4), 2 * (c.Height - stroke / 2 - captionHeight - T.F(6)) / 1.72f);
            // The line above keeps about 0.86 of the diameter (the radius plus 0.707 of the
            // radius, down to the wear caption) within the usable height. For example, a height of
            // 200 with stroke 15 and caption 15 gives 2 × 171.5 / 1.72 ≈ 199.
            diameter = Math.Min(diameter, T.F(205)); // a lone gauge is the biggest thing in this card
            // When the gauge would be smaller than 60 units, the content area is left blank.
            if (diameter < T.F(60)) return;

            float centreX = c.Left + c.Width / 2f;
            // The arc rectangle is inset by half the stroke on each side, so the thick pen stays
            // within the diameter and its top edge touches the content top.
            RectangleF arc = new RectangleF(centreX - diameter / 2 + stroke / 2, c.Top + stroke / 2,
                diameter - stroke, diameter - stroke);

            using (Pen track = new Pen(Palette.Track, stroke))
            {
                track.StartCap = LineCap.Round;
                track.EndCap = LineCap.Round;
                // GDI+ angles run clockwise from the x axis, so starting at 135 degrees and
                // sweeping 270 begins at the lower left and leaves the bottom quarter open.
                g.DrawArc(track, arc, 135, 270);
            }

            double? health = result == null ? (double?)null : result.HealthPercent;
            HealthStatus status = result == null ? HealthStatus.Unknown : result.Status;
            Color tone = Palette.Status(status);
            // Missing or zero health draws no value arc, and values above 100 are capped so the
            // arc never runs past the track.
            if (health.HasValue && health.Value > 0)
            {
                // For example, 82% health gives a sweep of 270 × 0.82 = 221.4 degrees.
                float sweep = (float)(270.0 * Math.Min(100, health.Value) / 100.0);
                using (Pen value = new Pen(tone, stroke))
                {
                    value.StartCap = LineCap.Round;
                    value.EndCap = LineCap.Round;
                    // The half-degree minimum keeps a very small positive value visible as a
                    // round-capped dot.
                    g.DrawArc(value, arc, 135, Math.Max(0.5f, sweep));
                }
            }

            float centreY = arc.Top + arc.Height / 2;
            float radius = arc.Width / 2;
            string pct = health.HasValue ? Fmt.Pct(health.Value) : "n/a";
            Size bigSize = Ui.Measure(pct, T.Huge);
            Ui.TextAt(g, pct, T.Huge, Palette.Text, (int)(centreX - bigSize.Width / 2), (int)(centreY - bigSize.Height / 2 - T.F(10)));
            string label = Analyzer.StatusLabel(status);
            Size labelSize = Ui.Measure(label, T.BodyBold);
            Ui.TextAt(g, label, T.BodyBold, tone, (int)(centreX - labelSize.Width / 2), (int)(centreY + bigSize.Height / 2 - T.F(8)));

            // The secondary figure sits along the 45 degree arc so it reads as part of the gauge.
            if (result != null && result.WearPercent.HasValue)
            {
                string wear = "Wear " + Fmt.Pct(result.WearPercent.Value);
                Size wearSize = Ui.Measure(wear, T.Small);
                // Radius × 0.707 is the height of the 45 degree arc ends below the centre; half
                // the stroke and a 4-unit gap put the caption just under them, inside the open
                // bottom of the ring.
                Ui.TextAt(g, wear, T.Small, Palette.Muted,
                    (int)(centreX - wearSize.Width / 2), (int)(centreY + radius * 0.707f + stroke / 2 + T.F(4)));
            }
        }
    }

    // Full charge capacity as a large figure over a two segment bar: what the battery holds now against its design.
    internal sealed class CapacityCard : CardBase
    {
        private AnalysisResult result;

        public CapacityCard(Theme t) : base(t) { Title = "Capacity"; }

        public void SetData(AnalysisResult r) { result = r; Invalidate(); }
        public override int MeasureHeight(int width) { return T.S(262); }

        protected override void PaintContent(Graphics g)
        {
            if (result == null) return;
            Rectangle c = ContentRect;
            int y = c.Top + T.S(2);
            Color accent = Palette.Status(result.Status);

            // Absolute figures need both the full and the design capacity; otherwise the card
            // falls back to the health percentage, and then to a notice.
            if (result.FullMWh.HasValue && result.DesignMWh.HasValue)
            {
                long full = result.FullMWh.Value, design = result.DesignMWh.Value;
                string big = Fmt.Wh(full);
                Size bigSize = Ui.Measure(big, T.Big);
                Ui.TextAt(g, big, T.Big, Palette.Text, c.Left, y);
                y += bigSize.Height + T.S(2);
                Ui.TextFit(g, "full charge of " + Fmt.Wh(design) + " design", T.Body, Palette.Muted, c.Left, y, c.Width);

                int barY = y + Ui.Measure("A", T.Body).Height + T.S(16);
                // The fraction is clamped to 0..1, and a design of zero gives an empty bar. For
                // example, 42,000 of 50,000 mWh fills 0.84 of the bar.
                float fraction = design > 0 ? Math.Max(0f, Math.Min(1f, full / (float)design)) : 0f;
                RectangleF bar = new RectangleF(c.Left, barY, c.Width, T.F(16));
                DrawSplitBar(g, bar, fraction, accent, Palette.RedSoft);

                y = barY + T.S(16) + T.S(12);
                Ui.Dot(g, accent, c.Left + T.F(5), y + T.F(8), T.F(4.5));
                Ui.TextAt(g, "Full charge", T.Small, Palette.Muted, c.Left + T.S(14), y);
                // The loss never goes below zero, even when the full capacity exceeds the design;
                // mWh are divided by 1000, so 8,000 mWh lost shows as 8.0 Wh lost.
                string lost = Fmt.F("{0:0.0} Wh lost", Math.Max(0L, design - full) / 1000.0);
                Size lostSize = Ui.Measure(lost, T.SmallBold);
                Ui.TextAt(g, lost, T.SmallBold, Palette.Red, c.Right - lostSize.Width, y);
                // The red dot sits 10 units left of where the right-aligned loss text begins.
                Ui.Dot(g, Palette.RedLine, c.Right - lostSize.Width - T.F(10), y + T.F(8), T.F(4.5));

                y += lostSize.Height + T.S(12);
                Ui.TextFit(g, Fmt.F("{0:N0} of {1:N0} mWh", full, design), T.Small, Palette.Faint, c.Left, y, c.Width);
                return;
            }

            if (result.HealthPercent.HasValue)
            {
                string pct = Fmt.Pct(result.HealthPercent.Value);
                Size pctSize = Ui.Measure(pct, T.Big);
                Ui.TextAt(g, pct, T.Big, Palette.Text, c.Left, y);
                y += pctSize.Height + T.S(2);
                Ui.TextFit(g, "of the original capacity", T.Body, Palette.Muted, c.Left, y, c.Width);

                int barY = y + Ui.Measure("A", T.Body).Height + T.S(16);
                DrawSplitBar(g, new RectangleF(c.Left, barY, c.Width, T.F(16)),
                    (float)Math.Min(1.0, result.HealthPercent.Value / 100.0), accent, Palette.RedSoft);

                y = barY + T.S(28);
                Ui.Wrapped(g, "This report gives only a percentage, so capacities in Wh are not shown.",
                    T.Small, Palette.Muted, new Rectangle(c.Left, y, c.Width, c.Bottom - y));
                return;
            }

            Ui.Wrapped(g, "Capacity is not reported by this data source.", T.Body, Palette.Muted,
                new Rectangle(c.Left, y, c.Width, c.Height));
        }

        /// <summary>
        /// Paints the whole rounded bar in the rest colour, then clips to the same rounded shape
        /// and fills the left fraction. The filled part keeps the rounded left end and ends square;
        /// a fraction of zero leaves only the rest colour.
        /// </summary>
        private void DrawSplitBar(Graphics g, RectangleF bar, float fraction, Color fill, Color rest)
        {
            Ui.Fill(g, rest, bar, bar.Height / 2);
            using (GraphicsPath clip = Ui.Rounded(bar, bar.Height / 2))
            {
                GraphicsState state = g.Save();
                g.SetClip(clip);
                using (SolidBrush brush = new SolidBrush(fill))
                    g.FillRectangle(brush, bar.X, bar.Y, bar.Width * fraction, bar.Height);
                g.Restore(state);
            }
        }
    }

    // Cycle count placed on a typical 0-1000 lifetime range with the useful zone called out.
    internal sealed class CyclesCard : CardBase
    {
        private AnalysisResult result;

        public CyclesCard(Theme t) : base(t) { Title = "Charge cycles"; }

        public void SetData(AnalysisResult r) { result = r; Invalidate(); }
        public override int MeasureHeight(int width) { return T.S(262); }

        protected override void PaintContent(Graphics g)
        {
            if (result == null) return;
            Rectangle c = ContentRect;
            int y = c.Top + T.S(2);
            string caption = "A typical laptop battery lasts 300–1000 cycles.";

            if (!result.CycleCount.HasValue)
            {
                Size dashSize = Ui.Measure(Glyph.EmDash, T.Big);
                Ui.TextAt(g, Glyph.EmDash, T.Big, Palette.Faint, c.Left, y);
                y += dashSize.Height + T.S(2);
                Ui.TextFit(g, "Not reported by this battery", T.Body, Palette.Muted, c.Left, y, c.Width);
                y += T.S(34);
                Ui.Wrapped(g, caption, T.Small, Palette.Muted, new Rectangle(c.Left, y, c.Width, c.Bottom - y));
                return;
            }

            int cycles = result.CycleCount.Value;
            string big = cycles.ToString(Fmt.Inv);
            Size bigSize = Ui.Measure(big, T.Big);
            Ui.TextAt(g, big, T.Big, Palette.Text, c.Left, y);
            y += bigSize.Height + T.S(2);
            // The singular form is used only for exactly one cycle.
            Ui.TextFit(g, cycles == 1 ? "charge cycle" : "charge cycles", T.Body, Palette.Muted, c.Left, y, c.Width);

            int barY = y + Ui.Measure("A", T.Body).Height + T.S(20);
            float h = T.F(8);
            RectangleF bar = new RectangleF(c.Left, barY, c.Width, h);
            using (GraphicsPath clip = Ui.Rounded(bar, h / 2))
            {
                GraphicsState state = g.Save();
                g.SetClip(clip);
                // The zones are plain rectangles on the 0 to 1000 scale, drawn under the rounded
                // clip, so only the two outer ends of the bar are rounded.
                FillZone(g, bar, 0, 300, Palette.GreenLine);
                FillZone(g, bar, 300, 800, Palette.IndigoSoft);
                FillZone(g, bar, 800, 1000, Palette.AmberLine);
                g.Restore(state);
            }

            // The marker colour follows the zones: above 800 is amber, 300 to 800 is indigo and
            // below 300 is green, so exactly 800 is still indigo.
            Color markerColor = cycles > 800 ? Palette.Amber : (cycles >= 300 ? Palette.Indigo : Palette.Green);
            float marker = bar.Left + bar.Width * Math.Min(1000, cycles) / 1000f;
            // Counts above 1000 pin to the right end, and the marker is kept 7 units inside each
            // end so its 13-unit ring fits. For example, 450 cycles on a 300-wide bar lands 135
            // from the left.
            marker = Math.Max(bar.Left + T.F(7), Math.Min(bar.Right - T.F(7), marker));
            // The value is a white dot inside a ring in the zone's colour so it stands out against the bar.
            Ui.Dot(g, Color.White, marker, bar.Top + h / 2, T.F(8));
            using (Pen ring = new Pen(markerColor, T.F(3)))
                g.DrawEllipse(ring, marker - T.F(6.5f), bar.Top + h / 2 - T.F(6.5f), T.F(13), T.F(13));

            y = barY + (int)h + T.S(10);
            TickLabel(g, "0", bar, 0, y, 0);
            TickLabel(g, "300", bar, 300, y, 1);
            int right800 = TickLabel(g, "800", bar, 800, y, 1);
            // The right-aligned "1000+" label is dropped when it would start within 6 units of the
            // right edge of the "800" label, which happens on narrow cards.
            if (bar.Right - Ui.Measure("1000+", T.Small).Width > right800 + T.S(6))
                TickLabel(g, "1000+", bar, 1000, y, 2);

            y += T.S(26);
            string reading = cycles > 800 ? "High: beyond the typical rated life"
                : (cycles >= 300 ? "Normal for a battery in regular use" : "Low: plenty of cycles left");
            Ui.TextFit(g, reading, T.SmallBold, markerColor, c.Left, y, c.Width);
            y += T.S(20);
            // The caption gets 4 extra units below the content bottom, or zero height once the
            // cursor is more than 4 units past it.
            Ui.Wrapped(g, caption, T.Small, Palette.Muted, new Rectangle(c.Left, y, c.Width, Math.Max(0, c.Bottom - y + T.S(4))));
        }

        private static void FillZone(Graphics g, RectangleF bar, int from, int to, Color color)
        {
            // Cycle values map to x on the same value / 1000 scale used by the marker and the tick
            // labels.
            using (SolidBrush brush = new SolidBrush(color))
                g.FillRectangle(brush, bar.Left + bar.Width * from / 1000f, bar.Top,
                    bar.Width * (to - from) / 1000f, bar.Height);
        }

        // 0 = left edge, 1 = centred, 2 = right aligned. Returns the right edge of the drawn label, so the
        // caller can skip a label that would sit on top of its neighbour.
        private int TickLabel(Graphics g, string text, RectangleF bar, int value, int y, int align)
        {
            Size size = Ui.Measure(text, T.Small);
            float at = bar.Left + bar.Width * value / 1000f;
            // For example, a 24-wide "300" label centred at x = 90 starts at 78, and the method
            // returns 102.
            int x = align == 2 ? (int)(at - size.Width) : (align == 0 ? (int)at : (int)(at - size.Width / 2f));
            Ui.TextAt(g, text, T.Small, Palette.Faint, x, y);
            return x + size.Width;
        }
    }

}
