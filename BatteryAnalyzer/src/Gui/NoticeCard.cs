using System;
using System.Collections.Generic;
using System.Drawing;

namespace BatteryAnalyzer.Gui
{
    // The dashboard's top notice: the analysis warnings and, for a damaged report, that it was
    // read only in part. Hidden when there is nothing to say.
    internal sealed class NoticeCard : CardBase
    {
        private readonly List<string> lines = new List<string>();

        public NoticeCard(Theme t) : base(t)
        {
            Title = "Please note";
            Surface = Palette.AmberSoft;
            Edge = Palette.AmberLine;
            Accent = Palette.Amber;
        }

        public bool HasContent { get { return lines.Count > 0; } }

        public void SetData(AnalysisResult r)
        {
            lines.Clear();
            if (r.Data != null && r.Data.Recovered)
                lines.Add("The report is damaged and was read only in part; the results use the values that could be read.");
            lines.AddRange(r.Warnings);
            Invalidate();
        }

        // Lines wrap past the bullet, which takes 16 of the width.
        private int TextWidth(int width) { return Math.Max(T.S(100), width - Pad * 2 - T.S(16)); }

        public override int MeasureHeight(int width)
        {
            int h = Pad * 2 + TitleHeight;
            foreach (string line in lines) h += Ui.WrappedHeight(line, T.Body, TextWidth(width)) + T.S(6);
            return h;
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle c = ContentRect;
            int w = TextWidth(Width);
            int y = c.Top;
            int lineH = Ui.Measure("A", T.Body).Height;
            foreach (string line in lines)
            {
                int h = Ui.WrappedHeight(line, T.Body, w);
                Ui.Dot(g, Palette.Amber, c.Left + T.F(4), y + lineH / 2f, T.F(3.5));
                Ui.Wrapped(g, line, T.Body, Palette.Text, new Rectangle(c.Left + T.S(16), y, w, h + T.S(2)));
                y += h + T.S(6);
            }
        }
    }
}
