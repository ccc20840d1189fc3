/*
 * Holds the window's fixed colours and maps health status and charge level onto them. Status,
 * StatusSoft and StatusLine give the strong colour, the pale fill and the outline of the same
 * colour family for one HealthStatus. Excellent and Good map alike in all three. Unknown, or any
 * other value, falls back to a neutral grey or to the border colour.
 */
using System.Drawing;

namespace BatteryAnalyzer.Gui
{
    // The window's colours, the same family as the HTML report's CSS.
    internal static class Palette
    {
        public static readonly Color Page = Hex(0xf4f6fb);
        public static readonly Color Card = Hex(0xffffff);
        public static readonly Color Border = Hex(0xe5e8f0);
        public static readonly Color Text = Hex(0x172033);
        public static readonly Color Muted = Hex(0x667085);
        public static readonly Color Faint = Hex(0x98a2b3);
        public static readonly Color Track = Hex(0xeceff6);
        public static readonly Color GreySoft = Hex(0xf2f4f8);

        public static readonly Color Green = Hex(0x10b26c);
        public static readonly Color GreenDark = Hex(0x0c9a5c);
        public static readonly Color GreenLine = Hex(0xb5e8d0);
        public static readonly Color GreenSoft = Hex(0xe3f7ee);
        public static readonly Color Indigo = Hex(0x5b5bf6);
        public static readonly Color IndigoSoft = Hex(0xe6e6fe);
        public static readonly Color Amber = Hex(0xf59e0b);
        public static readonly Color AmberLine = Hex(0xfdd3a8);
        public static readonly Color AmberSoft = Hex(0xfff3dc);
        public static readonly Color Red = Hex(0xef4444);
        public static readonly Color RedLine = Hex(0xf8b4b4);
        public static readonly Color RedSoft = Hex(0xfde8e8);

        // Excellent and Good share green, as in the HTML report; unknown is grey.
        public static Color Status(HealthStatus s)
        {
            switch (s)
            {
                case HealthStatus.Excellent:
                case HealthStatus.Good: return Green;
                case HealthStatus.Worn: return Amber;
                case HealthStatus.ReplaceSoon: return Red;
                default: return Faint;
            }
        }

        /// <summary>
        /// This is the pale tint of Status's colour. Unknown uses GreySoft.
        /// </summary>
        public static Color StatusSoft(HealthStatus s)
        {
            switch (s)
            {
                case HealthStatus.Excellent:
                case HealthStatus.Good: return GreenSoft;
                case HealthStatus.Worn: return AmberSoft;
                case HealthStatus.ReplaceSoon: return RedSoft;
                default: return GreySoft;
            }
        }

        /// <summary>
        /// This is the outline shade of the same family. Unknown uses the plain Border colour.
        /// </summary>
        public static Color StatusLine(HealthStatus s)
        {
            switch (s)
            {
                case HealthStatus.Excellent:
                case HealthStatus.Good: return GreenLine;
                case HealthStatus.Worn: return AmberLine;
                case HealthStatus.ReplaceSoon: return RedLine;
                default: return Border;
            }
        }

        // Charge level colour: red at 15 % and below, amber up to 35 %, green above.
        public static Color ForCharge(int percent)
        {
            // The bounds are inclusive: 15 gives red, 16 and 35 give amber, and 36 gives green.
            // Zero and negative values are red.
            if (percent <= 15) return Red;
            if (percent <= 35) return Amber;
            return Green;
        }

        /// <summary>
        /// Color.FromArgb(int) reads 0xRRGGBB with an alpha byte of zero, which would be fully
        /// transparent. Passing it through FromArgb(255, ...) makes the colour opaque.
        /// </summary>
        private static Color Hex(int rgb) { return Color.FromArgb(255, Color.FromArgb(rgb)); }
    }
}
