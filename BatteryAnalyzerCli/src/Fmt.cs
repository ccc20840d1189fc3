/*
 * Every number, size, duration and date the outputs show is formatted here with the invariant
 * culture, through F, so a result does not change with the machine's regional settings. It also
 * maps format codes and chemistry codes to readable names, and wraps text into lines of a given
 * width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BatteryAnalyzer {
    // The one place for formatting numbers and dates: always the invariant culture, so output
    // reads the same on every machine.
    internal static class Fmt {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string F(string format, params object[] args) { return string.Format(Inv, format, args); }

        /// <summary>
        /// One decimal is kept: 88.364 gives "88.4%".
        /// </summary>
        public static string Pct(double percent) { return F("{0:0.0}%", percent); }

        // Capacities are kept in mWh: 44180 becomes "44.18 Wh".
        public static string Wh(long mWh) { return F("{0:0.00} Wh", mWh / 1000.0); }
        /// <summary>
        /// The invariant culture's N0 uses comma grouping, so 44180 gives "44,180 mWh".
        /// </summary>
        public static string MWh(long mWh) { return F("{0:N0} mWh", mWh); }
        public static string WattHours(double wh) { return F("{0:0.0} Wh", wh); }
        public static string Watts(double watts) { return F("{0:0.0} W", watts); }
        /// <summary>
        /// The second decimal shows only when needed: 11.4 gives "11.4 V", and 15.12 gives "15.12
        /// V".
        /// </summary>
        public static string Volts(double volts) { return F("{0:0.0#} V", volts); }

        // 205 minutes becomes "3 h 25 min", 45 becomes "45 min".
        public static string Duration(double minutes) {
            // Negative input counts as 0. Rounding happens before the split, so 59.6 gives "1 h 0
            // min".
            long total = (long)Math.Round(Math.Max(0, minutes));
            if (total < 60) return F("{0} min", total);
            return F("{0} h {1} min", total / 60, total % 60);
        }

        public static string Months(double months) {
            long m = (long)Math.Round(Math.Max(0, months));
            // The switch tests the rounded count but formats the unrounded months: 30 gives "2.5
            // years", and 23.6 rounds to 24 and gives "2 years".
            if (m >= 24) return F("{0:0.#} years", months / 12.0);
            // Values below 0.5 round to 0 and give "0 months".
            return m == 1 ? "1 month" : F("{0} months", m);
        }

        public static string Date(DateTime d) { return d.ToString("yyyy-MM-dd", Inv); }
        public static string DateTimeText(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm", Inv); }
        /// <summary>
        /// The invariant culture gives English month abbreviations.
        /// </summary>
        public static string MonthYear(DateTime d) { return d.ToString("MMM yyyy", Inv); }

        public static string FormatName(string format) {
            switch (format) {
                case "powercfg-xml": return "powercfg battery report, XML";
                case "powercfg-html": return "powercfg battery report, HTML";
                case "upower": return "Linux upower output";
                case "system_profiler": return "macOS system_profiler output";
                // A null format gives "unknown format"; any other unknown code is returned as it
                // is.
                default: return format ?? "unknown format";
            }
        }

        // Reports name the chemistry in short codes: "LIon" is shown as "Lithium-ion (LIon)".
        public static string ChemistryText(string chemistry) {
            if (string.IsNullOrEmpty(chemistry)) return chemistry;
            string name;
            // Case, spaces and hyphens are ignored, so "Li-ion" and "li ion" both become "LIION".
            // Empty or null input is returned unchanged.
            switch (chemistry.Trim().ToUpperInvariant().Replace("-", string.Empty).Replace(" ", string.Empty)) {
                case "LION": case "LIION": case "LITHIUMION": name = "Lithium-ion"; break;
                case "LIP": case "LIPO": case "LIPOLY": case "LITHIUMPOLYMER": name = "Lithium-polymer"; break;
                case "NIMH": name = "Nickel-metal hydride"; break;
                case "NICD": name = "Nickel-cadmium"; break;
                case "PBAC": name = "Lead-acid"; break;
                default: return chemistry;
            }
            // The code is not repeated when the input is already the full name: "lithium-ion"
            // gives "Lithium-ion".
            return string.Equals(name, chemistry, StringComparison.OrdinalIgnoreCase) ? name : name + " (" + chemistry + ")";
        }

        // Word wrap for the recommendation; a word longer than the width gets a line of its own.
        public static List<string> Wrap(string text, int width) {
            List<string> lines = new List<string>();
            StringBuilder line = new StringBuilder();
            foreach (string word in (text ?? string.Empty).Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)) {
                // A break comes before a word that would push the line past the width. With width
                // 10, "aaaa bbbb cc" gives "aaaa bbbb" and "cc". Null or blank text gives an empty
                // list.
                if (line.Length > 0 && line.Length + 1 + word.Length > width) {
                    lines.Add(line.ToString());
                    line.Clear();
                }
                if (line.Length > 0) line.Append(' ');
                line.Append(word);
            }
            if (line.Length > 0) lines.Add(line.ToString());
            return lines;
        }
    }
}
