using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;

namespace BatteryAnalyzer.Gui
{
    // Sizes and fonts for one monitor DPI. Every size in the window is written for 96 DPI and
    // scaled through S or F, so a new Theme is all a DPI change needs.
    internal sealed class Theme : IDisposable
    {
        private static string sansFamily;
        private static string monoFamily;

        public Theme(int dpi)
        {
            // A DPI of 0 comes from a failed query; the window then draws at 100 %.
            Dpi = dpi > 0 ? dpi : 96;
            Body = Make(Sans, 13f, FontStyle.Regular);
            BodyBold = Make(Sans, 13f, FontStyle.Bold);
            Small = Make(Sans, 12f, FontStyle.Regular);
            SmallBold = Make(Sans, 12f, FontStyle.Bold);
            Label = Make(Sans, 10.5f, FontStyle.Bold);
            CardTitle = Make(Sans, 15f, FontStyle.Bold);
            AppTitle = Make(Sans, 19f, FontStyle.Bold);
            Big = Make(Sans, 30f, FontStyle.Bold);
            Huge = Make(Sans, 34f, FontStyle.Bold);
            // The stand-in monospace fonts run wider than Consolas, so they get a smaller size
            // and the powercfg command still fits its box.
            Mono = Make(MonoFamily, MonoFamily == "Consolas" ? 13f : 12f, FontStyle.Regular);
        }

        public int Dpi { get; private set; }

        public Font Body { get; private set; }
        public Font BodyBold { get; private set; }
        public Font Small { get; private set; }
        public Font SmallBold { get; private set; }
        public Font Label { get; private set; }
        public Font CardTitle { get; private set; }
        public Font AppTitle { get; private set; }
        public Font Big { get; private set; }
        public Font Huge { get; private set; }
        public Font Mono { get; private set; }

        // 96-DPI pixels to this DPI: S(18) is 27 at 144 DPI.
        public int S(int px) { return (int)Math.Round(px * Dpi / 96.0); }
        public float F(double px) { return (float)(px * Dpi / 96.0); }

        // Fonts are sized in pixels, not points, so they follow the window's DPI rather than the
        // system DPI that point sizes are converted with.
        private Font Make(string family, float px, FontStyle style)
        {
            return new Font(family, F(px), style, GraphicsUnit.Pixel);
        }

        // Segoe UI and Consolas are missing off Windows; the generic families then stand in, so
        // Mono does not pick an arbitrary font by itself.
        private static string Sans
        {
            get { return sansFamily ?? (sansFamily = Pick("Segoe UI", FontFamily.GenericSansSerif)); }
        }

        private static string MonoFamily
        {
            get { return monoFamily ?? (monoFamily = Pick("Consolas", FontFamily.GenericMonospace)); }
        }

        internal static bool Installed(string family)
        {
            using (InstalledFontCollection fonts = new InstalledFontCollection())
                return fonts.Families.Any(f => string.Equals(f.Name, family, StringComparison.OrdinalIgnoreCase));
        }

        private static string Pick(string preferred, FontFamily fallback)
        {
            return Installed(preferred) ? preferred : fallback.Name;
        }

        public void Dispose()
        {
            foreach (Font f in new[] { Body, BodyBold, Small, SmallBold, Label, CardTitle, AppTitle, Big, Huge, Mono })
                f.Dispose();
        }
    }
}
