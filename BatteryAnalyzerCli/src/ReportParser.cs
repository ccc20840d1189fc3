/*
 * Turns a saved battery report into a BatteryData. ParseFile resolves and checks the path,
 * enforces the size limit, reads the bytes and decodes them, then hands the text to Parse. Parse
 * sniffs the format from the start of the text and passes it to one of four readers. Each reader
 * sets Format, fills Units and whatever else its format carries (history, system names, a Live
 * snapshot) and ends by writing a ParseDetails summary. The value helpers at the bottom return
 * null for missing or unreadable values instead of throwing, so one bad field leaves the rest of
 * the report usable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace BatteryAnalyzer {
    // Reads a saved battery report: powercfg /batteryreport as XML or HTML, Linux "upower -i"
    // output or macOS "system_profiler SPPowerDataType" output. Problems become a ReportException
    // with the ReportProblem that fits.
    internal static class ReportParser {
        // Real reports stay far below this, even with years of history.
        public const long MaxFileBytes = 50L * 1024 * 1024;

        /// <summary>
        /// Resolving to a full path first means messages and SourcePath show an absolute path. The
        /// checks that follow run in a set order: folder, then existence, then size, then read.
        /// </summary>
        public static BatteryData ParseFile(string path) {
            if (string.IsNullOrWhiteSpace(path)) throw new ReportException(ReportProblem.NotFound, "No file name was given.");
            string full;
            try {
                full = Path.GetFullPath(path);
            } catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException || ex is SecurityException) {
                // The path errors GetFullPath can raise are all reported as Unreadable, with the
                // original exception kept as the inner one.
                throw new ReportException(ReportProblem.Unreadable, "The path is not valid: " + path + " (" + ex.Message + ")", ex);
            }
            // This test must come before the File.Exists test, because File.Exists is false for a
            // folder, which would otherwise be reported as missing.
            if (Directory.Exists(full)) throw new ReportException(ReportProblem.Folder, full + " is a folder.");
            if (!File.Exists(full)) throw new ReportException(ReportProblem.NotFound, "No file at " + full);

            byte[] bytes;
            try {
                // The length is checked before ReadAllBytes, so an oversized file is rejected
                // without loading it. A 60 MB file (62,914,560 bytes) exceeds the 52,428,800-byte
                // limit.
                long length = new FileInfo(full).Length;
                if (length > MaxFileBytes) {
                    throw new ReportException(ReportProblem.TooLarge, Fmt.F("{0} is {1:N0} bytes; the limit is {2:N0}.", full, length, MaxFileBytes));
                }
                // An IOException raised here, such as a file removed or locked after the
                // File.Exists check, becomes Unreadable. Access errors become AccessDenied.
                bytes = File.ReadAllBytes(full);
            } catch (UnauthorizedAccessException ex) {
                throw new ReportException(ReportProblem.AccessDenied, ex.Message, ex);
            } catch (SecurityException ex) {
                throw new ReportException(ReportProblem.AccessDenied, ex.Message, ex);
            } catch (IOException ex) {
                throw new ReportException(ReportProblem.Unreadable, ex.Message, ex);
            }

            string text;
            // Decodes as UTF-8 unless a byte order mark says otherwise (powercfg may write UTF-16).
            using (StreamReader reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true)) text = reader.ReadToEnd();
            BatteryData d = Parse(text);
            // Parse works on text alone, so only this path sets SourcePath.
            d.SourcePath = full;
            return d;
        }

        /// <summary>
        /// The formats are tried in a fixed order: markup first, then upower keys, then the
        /// system_profiler heading. A text matching both text formats is read as upower.
        /// </summary>
        public static BatteryData Parse(string text) {
            if (text == null || text.Trim().Length == 0) throw new ReportException(ReportProblem.Empty, "The file has no text.");
            // Programs, pictures and archives hold NUL bytes; text reports never do.
            if (text.IndexOf('\0') >= 0) throw new ReportException(ReportProblem.Binary, "The file holds NUL characters, so it is not text.");

            // The BOM and leading whitespace are stripped only for sniffing; the readers receive
            // the whole original text.
            string head = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            BatteryData d = new BatteryData { Mode = "report" };
            if (head.StartsWith("<", StringComparison.Ordinal)) {
                // The HTML test searches the whole head rather than only its start, so a page
                // whose DOCTYPE or <html> tag follows a leading comment is still read as HTML.
                if (Regex.IsMatch(head, @"<!DOCTYPE\s+html|<html[\s>]", RegexOptions.IgnoreCase)) ParseHtml(text, d);
                else ParseXml(text, d);
            } else if (Regex.IsMatch(text, @"^\s*(native-path|energy-full-design|energy-full)\s*:", RegexOptions.Multiline)) {
                // Multiline anchoring lets the key stand on any line after indentation, as upower
                // indents its values.
                ParseUpower(text, d);
            } else if (Regex.IsMatch(text, @"^\s*Battery Information:\s*$", RegexOptions.Multiline)) {
                ParseSystemProfiler(text, d);
            } else {
                throw new ReportException(ReportProblem.Unrecognized,
                    "Not powercfg XML or HTML, upower output or system_profiler output. The file starts with: " + Snippet(head));
            }
            return d;
        }

        // ------------------------------------------------------------------ powercfg XML

        private static void ParseXml(string text, BatteryData d) {
            d.Format = "powercfg-xml";
            // With DTDs ignored and no resolver, the reader loads no external resource.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreComments = true };
            int skipped = 0;
            // This flag becomes true once the start tag of RuntimeEstimates or History is seen,
            // marking that the battery list is complete.
            bool batteriesDone = false;
            XmlReader reader = XmlReader.Create(new StringReader(text), settings);
            try {
                reader.MoveToContent();
                if (reader.LocalName != "BatteryReport") {
                    throw new ReportException(ReportProblem.NotBatteryReport, "The XML root element is <" + reader.Name + ">, not <BatteryReport>.");
                }
                // Cases that read a whole element already advance the reader, so they continue
                // without the Read at the bottom of the loop. HistoryEntry breaks to that Read
                // instead, because ToHistoryEntry reads only attributes and leaves the reader on
                // the element.
                while (!reader.EOF) {
                    if (reader.NodeType != XmlNodeType.Element) { reader.Read(); continue; }
                    switch (reader.LocalName) {
                        // LocalScanTime wins over ScanTime in either order: it overwrites unless
                        // unreadable, while ScanTime only fills a time that is still empty.
                        case "LocalScanTime": d.ReportTime = ToDate(reader.ReadElementContentAsString()) ?? d.ReportTime; continue;
                        case "ScanTime":
                            DateTime? scan = ToDate(reader.ReadElementContentAsString());
                            if (d.ReportTime == null) d.ReportTime = scan;
                            continue;
                        case "ComputerName": d.ComputerName = Clean(reader.ReadElementContentAsString()); continue;
                        case "SystemManufacturer": d.SystemManufacturer = Clean(reader.ReadElementContentAsString()); continue;
                        case "SystemProductName": d.SystemProduct = Clean(reader.ReadElementContentAsString()); continue;
                        case "Battery":
                            // XNode.ReadFrom consumes the whole Battery subtree and leaves the
                            // reader on the node after it. ToUnit then works on the element in
                            // memory.
                            d.Units.Add(ToUnit((XElement)XNode.ReadFrom(reader)));
                            continue;
                        case "HistoryEntry":
                            CapacityHistoryEntry entry = ToHistoryEntry(reader);
                            // Entries with neither date are counted, so the summary can report how
                            // many were dropped.
                            if (entry != null) d.CapacityHistory.Add(entry); else skipped++;
                            break;
                    }
                    // Everything after the battery list is extra: a break there still leaves a usable report.
                    if (reader.LocalName == "RuntimeEstimates" || reader.LocalName == "History") batteriesDone = true;
                    reader.Read();
                }
            } catch (XmlException ex) {
                // A file cut off inside History with one battery already read is kept, marked
                // Recovered, and given a note. Damage before that point, or with no battery, fails
                // as Damaged. The NotBatteryReport exception is not an XmlException, so it passes
                // straight out after the finally block closes the reader.
                if (!batteriesDone || d.Units.Count == 0) {
                    throw new ReportException(ReportProblem.Damaged, "XML error: " + ex.Message, ex);
                }
                d.Recovered = true;
                d.Notes.Add("The report is damaged or incomplete (" + ex.Message + "); only the part before the damage was read.");
            } finally {
                reader.Close();
            }
            // With 2 batteries, 30 entries and 1 skipped, this gives "powercfg XML: 2 battery
            // entries, 30 capacity history entries, 1 history entries without dates skipped."
            d.ParseDetails = Fmt.F("powercfg XML: {0} battery entries, {1} capacity history entries{2}{3}.",
                d.Units.Count, d.CapacityHistory.Count,
                skipped > 0 ? Fmt.F(", {0} history entries without dates skipped", skipped) : string.Empty,
                d.Recovered ? ", read up to a damaged part" : string.Empty);
        }

        private static BatteryUnit ToUnit(XElement battery) {
            // Children are matched by local name, so a namespace prefix does not matter. A missing
            // child converts to a null string and an empty one becomes null through Clean, so
            // ToLong then yields null.
            Func<string, string> value = name => Clean((string)battery.Elements().FirstOrDefault(e => e.Name.LocalName == name));
            return new BatteryUnit {
                Id = value("Id"),
                Manufacturer = value("Manufacturer"),
                SerialNumber = value("SerialNumber"),
                Chemistry = value("Chemistry"),
                DesignCapacityMWh = ToLong(value("DesignCapacity")),
                FullChargeCapacityMWh = ToLong(value("FullChargeCapacity")),
                CycleCount = (int?)ToLong(value("CycleCount"))
            };
        }

        private static CapacityHistoryEntry ToHistoryEntry(XmlReader reader) {
            // Local date attributes are preferred over plain ones. When only one date exists it is
            // copied to the other end, giving a period of zero length.
            DateTime? start = ToDate(reader.GetAttribute("LocalStartDate") ?? reader.GetAttribute("StartDate"));
            DateTime? end = ToDate(reader.GetAttribute("LocalEndDate") ?? reader.GetAttribute("EndDate"));
            if (start == null && end == null) return null;
            return new CapacityHistoryEntry {
                Start = start ?? end.Value,
                End = end ?? start.Value,
                FullChargeCapacityMWh = ToLong(reader.GetAttribute("FullChargeCapacity")),
                DesignCapacityMWh = ToLong(reader.GetAttribute("DesignCapacity"))
            };
        }

        // ------------------------------------------------------------------ powercfg HTML

        private static void ParseHtml(string text, BatteryData d) {
            if (!Regex.IsMatch(text, @"Battery report|Installed batteries", RegexOptions.IgnoreCase)) {
                throw new ReportException(ReportProblem.NotBatteryReport, "An HTML page without the sections of a powercfg battery report.");
            }
            d.Format = "powercfg-html";
            // The report is a series of tables under <h2> headings; rows before the first heading
            // describe the system.
            string[] sections = Regex.Split(text, @"<h2[^>]*>", RegexOptions.IgnoreCase);
            int skipped = 0;
            for (int s = 0; s < sections.Length; s++) {
                // The title is the heading's text with tags stripped, lowercased so it can be
                // compared against the lowercase prefixes below.
                string title = s == 0 ? string.Empty : CellText(sections[s].Split(new[] { "</h2>", "</H2>" }, 2, StringSplitOptions.None)[0]).ToLowerInvariant();
                foreach (List<string> row in Rows(sections[s])) {
                    // Rows with fewer than two cells, such as single-cell header or spacer rows,
                    // carry no label-value pair and are ignored.
                    if (row.Count < 2) continue;
                    string label = row[0].ToUpperInvariant();
                    if (title.StartsWith("installed batteries", StringComparison.Ordinal)) {
                        HtmlBatteryRow(d, label, row);
                    } else if (title.StartsWith("battery capacity history", StringComparison.Ordinal)) {
                        if (row.Count < 3) continue;
                        // A cell of the form "YYYY-MM-DD - YYYY-MM-DD" gives both ends; a single
                        // date gives Start only, and End copies it.
                        Match period = Regex.Match(row[0], @"(\d{4}-\d{2}-\d{2})(?:\s*-\s*(\d{4}-\d{2}-\d{2}))?");
                        // Rows whose first cell has digits but no date are counted as skipped.
                        // Rows without any digit, such as column headings, are dropped silently.
                        if (!period.Success) { if (Regex.IsMatch(row[0], @"\d")) skipped++; continue; }
                        DateTime start = ToDate(period.Groups[1].Value).Value;
                        d.CapacityHistory.Add(new CapacityHistoryEntry {
                            Start = start,
                            End = period.Groups[2].Success ? ToDate(period.Groups[2].Value).Value : start,
                            FullChargeCapacityMWh = ToLong(row[1]),
                            DesignCapacityMWh = ToLong(row[2])
                        });
                    } else if (title.Length == 0) {
                        if (label == "COMPUTER NAME") d.ComputerName = Clean(row[1]);
                        else if (label == "SYSTEM PRODUCT NAME") d.SystemProduct = Clean(row[1]);
                        else if (label == "REPORT TIME") d.ReportTime = ToDate(Regex.Replace(row[1], @"\s+", " "));
                    }
                }
            }
            d.ParseDetails = Fmt.F("powercfg HTML: {0} battery entries, {1} capacity history entries{2}.",
                d.Units.Count, d.CapacityHistory.Count,
                skipped > 0 ? Fmt.F(", {0} history rows with unreadable dates skipped", skipped) : string.Empty);
        }

        // Each value column is one battery. A table per battery repeats NAME, which starts new units.
        private static void HtmlBatteryRow(BatteryData d, string label, List<string> row) {
            // Each NAME row appends one unit per value column. Later rows then address the last
            // (row.Count - 1) units, which are the ones that table created.
            if (label == "NAME") {
                for (int i = 1; i < row.Count; i++) d.Units.Add(new BatteryUnit { Id = Clean(row[i]) });
                return;
            }
            // Suppose the units are [A, B, C] after a second table's NAME row with two values. A
            // MANUFACTURER row with two values then gives first = max(0, 3 - 2) = 1 and fills B
            // and C. With one unit and a row of two values, first is 0 and the loop stops after
            // unit 0. Before any NAME row, no unit exists and nothing is written.
            int first = Math.Max(0, d.Units.Count - (row.Count - 1));
            for (int i = 1; i < row.Count && first + i - 1 < d.Units.Count; i++) {
                BatteryUnit u = d.Units[first + i - 1];
                string v = Clean(row[i]);
                switch (label) {
                    case "MANUFACTURER": u.Manufacturer = v; break;
                    case "SERIAL NUMBER": u.SerialNumber = v; break;
                    case "CHEMISTRY": u.Chemistry = v; break;
                    case "DESIGN CAPACITY": u.DesignCapacityMWh = ToLong(v); break;
                    case "FULL CHARGE CAPACITY": u.FullChargeCapacityMWh = ToLong(v); break;
                    case "CYCLE COUNT": u.CycleCount = (int?)ToLong(v); break;
                }
            }
        }

        /// <summary>
        /// Rows are produced lazily. The non-greedy, Singleline match ends each row at its first
        /// &lt;/tr&gt;, and th cells count as cells just like td.
        /// </summary>
        private static IEnumerable<List<string>> Rows(string html) {
            foreach (Match tr in Regex.Matches(html, @"<tr[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline)) {
                List<string> cells = new List<string>();
                foreach (Match td in Regex.Matches(tr.Groups[1].Value, @"<t[dh][^>]*>(.*?)</t[dh]>", RegexOptions.IgnoreCase | RegexOptions.Singleline)) {
                    cells.Add(CellText(td.Groups[1].Value));
                }
                yield return cells;
            }
        }

        private static string CellText(string html) {
            // Tags are replaced by a space so text on either side does not merge: "57,000<br>mWh"
            // becomes "57,000 mWh". The no-break space produced by decoding &nbsp; is matched by
            // \s and collapsed with the other whitespace.
            string plain = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " "));
            return Regex.Replace(plain, @"\s+", " ").Trim();
        }

        // ------------------------------------------------------------------ upower -i

        private static void ParseUpower(string text, BatteryData d) {
            d.Format = "upower";
            bool? lineOnline = null;
            // "upower --dump" lists several devices, each starting with "Device:"; "upower -i" shows one.
            foreach (string block in Regex.Split(text, @"^\s*Device:.*$", RegexOptions.Multiline)) {
                // For "upower -i" output there is no Device line, so the single block holds
                // everything. Block 0 of a dump is the text before the first Device line.
                Dictionary<string, string> v = KeyValues(block);
                // A line-power block reports "online" without "percentage". Its value is kept as a
                // fallback, and the last such block seen wins.
                if (v.ContainsKey("online") && !v.ContainsKey("percentage")) { lineOnline = Yes(v, "online"); continue; }
                // A battery is recognised by a bare "battery" line or an energy-full-design key. A
                // missing "power supply" key yields null, which keeps the device.
                bool battery = Regex.IsMatch(block, @"^\s*battery\s*$", RegexOptions.Multiline) || v.ContainsKey("energy-full-design");
                // Mice and keyboards are batteries too, but they don't power the computer.
                if (!battery || Yes(v, "power supply") == false) continue;

                // Milli scales watt-hour text to milliwatt-hours: "57.0 Wh" gives 57000, and
                // "44,18 Wh" gives 44180.
                d.Units.Add(new BatteryUnit {
                    Id = Get(v, "model"),
                    Manufacturer = Get(v, "vendor"),
                    SerialNumber = Get(v, "serial"),
                    Chemistry = Get(v, "technology"),
                    DesignCapacityMWh = Milli(Get(v, "energy-full-design")),
                    FullChargeCapacityMWh = Milli(Get(v, "energy-full")),
                    CycleCount = (int?)ToLong(Get(v, "charge-cycles"))
                });
                // Only the first power-supply battery provides the live snapshot; later batteries
                // add units only.
                if (d.Live != null) continue;
                string state = Get(v, "state") ?? string.Empty;
                long? rate = Milli(Get(v, "energy-rate"));
                // In the discharging state, power counts as offline. In charging, fully-charged
                // and pending-charge it counts as online. Any other state leaves it null for the
                // line-power fallback. The energy rate lands in at most one field, and in neither
                // when the battery is fully charged.
                d.Live = new LiveState {
                    IsSnapshot = true,
                    ChargePercent = (int?)Round(Get(v, "percentage")),
                    Charging = state == "charging",
                    Discharging = state == "discharging",
                    PowerOnline = state == "discharging" ? false : (state == "charging" || state == "fully-charged" || state == "pending-charge" ? true : (bool?)null),
                    Critical = Get(v, "warning-level") == "critical" || Get(v, "warning-level") == "action",
                    DischargeRateMW = state == "discharging" ? rate : null,
                    ChargeRateMW = state == "charging" ? rate : null,
                    RemainingCapacityMWh = Milli(Get(v, "energy")),
                    VoltageMV = Milli(Get(v, "voltage"))
                };
            }
            if (d.Live != null && d.Live.PowerOnline == null) d.Live.PowerOnline = lineOnline;
            d.ParseDetails = Fmt.F("upower output: {0} power-supply batteries.", d.Units.Count);
        }

        // ------------------------------------------------------------------ system_profiler

        private static void ParseSystemProfiler(string text, BatteryData d) {
            d.Format = "system_profiler";
            // The same key can stand under several headings ("Charging" under Charge Information
            // and AC Charger Information), so keys are kept with their heading.
            Dictionary<string, string> v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each line ending in ":" starts a heading, so values are filed under the nearest
            // heading above them, for example "Model Information/Device Name".
            string heading = string.Empty;
            foreach (string raw in text.Split('\n')) {
                string line = raw.Trim();
                if (line.EndsWith(":", StringComparison.Ordinal)) { heading = line.TrimEnd(':'); continue; }
                // Splitting at the last ": " separates key from value. A colon at position 0, or
                // no separator at all, skips the line.
                int colon = line.LastIndexOf(": ", StringComparison.Ordinal);
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim(), value = line.Substring(colon + 2).Trim();
                // Each value is stored twice, under "heading/key" and under the bare key; the
                // first occurrence of each wins. "Charging: Yes" under Charge Information is
                // therefore found under both "Charge Information/Charging" and "Charging".
                if (!v.ContainsKey(heading + "/" + key)) v[heading + "/" + key] = value;
                if (!v.ContainsKey(key)) v[key] = value;
            }

            BatteryUnit u = new BatteryUnit {
                Id = Get(v, "Model Information/Device Name"),
                Manufacturer = Get(v, "Model Information/Manufacturer"),
                SerialNumber = Get(v, "Model Information/Serial Number"),
                CycleCount = (int?)ToLong(Get(v, "Cycle Count"))
            };
            d.Units.Add(u);
            d.Condition = Get(v, "Condition");
            // "89%" gives 89.0. A null value here leaves health to be computed some other way.
            d.HealthPercentOverride = ToDouble(Get(v, "Maximum Capacity"));

            long? mv = ToLong(Get(v, "Voltage (mV)"));
            long? ma = ToLong(Get(v, "Amperage (mA)"));
            long? remaining = ToLong(Get(v, "Remaining Capacity (mAh)"));
            long? fullMah = ToLong(Get(v, "Full Charge Capacity (mAh)"));
            double? charge = ToDouble(Get(v, "State of Charge (%)"));
            // 4000 mAh remaining of 5000 gives 80.0. A null fullMah makes the lifted comparison
            // false, so no division happens.
            if (charge == null && remaining != null && fullMah > 0) charge = 100.0 * remaining.Value / fullMah.Value;
            bool charging = Yes(v, "Charge Information/Charging") == true;
            bool? connected = Yes(v, "AC Charger Information/Connected");
            // Amperage is negative while the battery drains; power is amperage times voltage.
            long? power = ma != null && mv != null ? Math.Abs(ma.Value) * mv.Value / 1000 : (long?)null;
            // ma = -1500 and mv = 12000 give 1500 × 12000 / 1000 = 18000 mW. The comparison with a
            // null amperage is false, so discharging can then come only from a disconnected
            // charger with no charging.
            bool discharging = ma < 0 || (connected == false && !charging);
            // A rate is filled only when the sign of the amperage agrees with the state.
            // Discharging judged from the charger alone, with no amperage, carries no rate.
            d.Live = new LiveState {
                IsSnapshot = true,
                ChargePercent = charge != null ? (int?)Math.Round(charge.Value) : null,
                Charging = charging,
                Discharging = discharging,
                PowerOnline = connected,
                DischargeRateMW = discharging && ma < 0 ? power : null,
                ChargeRateMW = charging && ma > 0 ? power : null,
                VoltageMV = mv
            };
            // Only one unit is ever added here, which is why the count is fixed.
            d.ParseDetails = "system_profiler output: 1 battery" + (d.HealthPercentOverride != null ? ", health from Maximum Capacity" : string.Empty) + ".";
        }

        // ------------------------------------------------------------------ values

        private static Dictionary<string, string> KeyValues(string block) {
            Dictionary<string, string> v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The lazy key runs to the first colon followed by whitespace, so "  energy-full:
            // 50.2 Wh" gives "energy-full" = "50.2 Wh". Bare lines such as "battery" do not match.
            // Keys compare case-insensitively and the first value wins.
            foreach (Match m in Regex.Matches(block, @"^\s*([A-Za-z][\w -]*?):\s+(.+?)\s*$", RegexOptions.Multiline)) {
                if (!v.ContainsKey(m.Groups[1].Value)) v[m.Groups[1].Value] = m.Groups[2].Value;
            }
            return v;
        }

        private static string Get(Dictionary<string, string> v, string key) {
            string value;
            // Surrounding quotes are stripped before Clean, so "'BAT0'" gives BAT0 and an empty
            // value gives null.
            return v.TryGetValue(key, out value) ? Clean(value.Trim('\'', '"')) : null;
        }

        private static bool? Yes(Dictionary<string, string> v, string key) {
            string value = Get(v, key);
            if (value == null) return null;
            // Null means the key is absent. Any value other than yes or true, such as "no", is
            // false.
            return value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static string Clean(string s) {
            if (s == null) return null;
            s = s.Trim();
            return s.Length == 0 ? null : s;
        }

        // The first number in the text: "57,000 mWh" gives 57000, "-1050" gives -1050, "N/A" none.
        private static long? ToLong(string s) {
            if (s == null) return null;
            // Commas are removed first, so "57,000" gives 57000. Only the integer run is taken, so
            // "12.9" gives 12. A number too large for long fails TryParse and yields null.
            Match m = Regex.Match(s.Replace(",", string.Empty), @"-?\d+");
            long n;
            return m.Success && long.TryParse(m.Value, NumberStyles.AllowLeadingSign, Fmt.Inv, out n) ? n : (long?)null;
        }

        private static double? ToDouble(string s) {
            if (s == null) return null;
            // Some locales print a decimal comma: "44,18 Wh".
            Match m = Regex.Match(s.IndexOf('.') < 0 ? s.Replace(',', '.') : s, @"-?\d+(\.\d+)?");
            // "1.5 V" gives 1.5 and "44,18 Wh" gives 44.18. Text without digits yields null.
            double n;
            return m.Success && double.TryParse(m.Value, NumberStyles.Float, Fmt.Inv, out n) ? n : (double?)null;
        }

        private static double? Round(string s) {
            double? n = ToDouble(s);
            return n != null ? Math.Round(n.Value) : (double?)null;
        }

        // Wh, W and V in, mWh, mW and mV out.
        private static long? Milli(string s) {
            double? n = ToDouble(s);
            // The product is rounded to the nearest whole number: "11.1 V" gives 11100 mV, and
            // "-12.5 W" gives -12500.
            return n != null ? (long)Math.Round(n.Value * 1000) : (long?)null;
        }

        private static DateTime? ToDate(string s) {
            DateTime t;
            // Blank or unparseable text gives null. Callers then keep their earlier value or fall
            // back, as with LocalScanTime and ScanTime.
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Local times have no zone; a time in UTC ("Z") is shown in this computer's time.
            return DateTime.TryParse(s.Trim(), Fmt.Inv, DateTimeStyles.AllowWhiteSpaces, out t) ? t : (DateTime?)null;
        }

        private static string Snippet(string text) {
            // Only the first line is shown, trimmed so a trailing carriage return disappears, cut
            // to 60 characters with an ellipsis and quoted.
            string first = text.Split('\n')[0].Trim();
            return "\"" + (first.Length > 60 ? first.Substring(0, 60) + "…" : first) + "\"";
        }
    }
}
