/*
 * Runs the command-line battery analyzer. Main fixes the culture, parses the options, switches the
 * console to UTF-8 for text output and decides on color. It then prints help or the version, hands
 * off to the watch monitor, or calls Run. Run loads battery data from demo data, a report file or
 * the live system, stops with a message when no battery data is present, analyzes the data, does
 * the online lookup unless it is turned off, and renders JSON, an HTML file or console text.
 * ReportException pairs a ReportProblem with one plain sentence and a stable JSON error code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BatteryAnalyzer
{
    /// <summary>
    /// LanmeLio Laptop Battery Analyzer - command-line edition.
    ///
    /// Reads a battery report produced by <c>powercfg /batteryreport /xml</c>
    /// and prints a health report: capacity, wear, cycles, estimated runtime,
    /// trend over time, replacement advice and an optional online
    /// replacement-battery lookup at <c>https://lanmelio.com</c>.
    /// </summary>
    internal static class Program
    {
        public const string ProductName = "LanmeLio Battery Analyzer";
        public const string Version = "1.0";
        public const string Website = "https://lanmelio.com";
        /// <summary>
        /// Built only from constants, so Banner is itself a compile-time constant. The version
        /// option prints it on its own, and the help text uses it as its header.
        /// </summary>
        public const string Banner = ProductName + " " + Version + " — " + Website;
        /// <summary>
        /// A fixed executable name used in every usage hint and example. It does not follow the
        /// file name the program was actually started under.
        /// </summary>
        public const string CliExe = "BatteryAnalyzerCli.exe";

        /// <summary>
        /// The return value is the process exit code, taken from ExitCodes. Any exception that
        /// escapes loading, analysis or rendering becomes a one-line "Unexpected error" on stderr
        /// and maps to OutputError. The finally block runs on every path, including the early
        /// returns for help and version.
        /// </summary>
        private static int Main(string[] args)
        {
            // Stays null unless UseUtf8Output really changed the encoding, so the finally block
            // restores only what was changed.
            Encoding outputEncoding = null;
            try
            {
                // Output is always English (dot decimals, 24-hour clock), no matter what
                // the Windows culture says. Numbers and dates use the invariant culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

                Options parsed;
                string parseError;
                // Parsing comes after the culture switch, so any culture-sensitive conversion
                // inside TryParse sees the invariant culture. On failure, no encoding change or
                // ConsoleOut exists yet, and the message goes straight to stderr.
                if (!Options.TryParse(args, out parsed, out parseError))
                {
                    WriteError(parseError);
                    Console.Error.WriteLine("Run \"" + CliExe + " --help\" to see all options.");
                    return ExitCodes.BadArguments;
                }

                // JSON output keeps the console's current encoding; only human-readable output is
                // switched to UTF-8.
                var wantUtf8 = !parsed.Json;
                if (wantUtf8)
                {
                    outputEncoding = UseUtf8Output();
                }

                // Color only when the console is interactive and the user has not disabled it.
                bool colors = !parsed.NoColor
                    && !parsed.Json
                    && !Console.IsOutputRedirected
                    && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR"));
                // All later console text goes through this one writer, so the color decision above
                // also applies to help, the version line and the watch monitor.
                var o = new ConsoleOut(colors);

                // Help is checked first, then version, then watch, and all three return before any
                // battery data is loaded. WatchMonitor receives only the interval and the writer,
                // so options such as --report, --demo or --json never reach it.
                if (parsed.Help) { PrintHelp(o); return ExitCodes.Ok; }
                if (parsed.Version) { o.Line(Banner); return ExitCodes.Ok; }
                if (parsed.Watch) { return WatchMonitor.Run(parsed.WatchSeconds, o); }

                return Run(parsed, o);
            }
            catch (Exception ex)
            {
                // Only ex.Message is printed, with no stack trace. Run catches ReportException
                // only around the file parser, so an exception from live collection or demo data
                // ends up here as OutputError.
                WriteError("Unexpected error: " + ex.Message);
                return ExitCodes.OutputError;
            }
            finally
            {
                RestoreOutputEncoding(outputEncoding);
            }
        }

        /// <summary>The analysis is always English, but output can carry non-ASCII
        /// characters (product names, product model strings): UTF-8 keeps them intact,
        /// unlike the legacy console code page.</summary>
        private static Encoding UseUtf8Output()
        {
            try
            {
                var previous = Console.OutputEncoding;
                // Code page 65001 is UTF-8. Returning null means nothing was changed, so nothing
                // has to be restored later.
                if (previous.CodePage == 65001) return null;
                // UTF8Encoding(false) asks for no byte order mark. Each failure below returns
                // null, which leaves the console as it was and makes restoring a no-op.
                Console.OutputEncoding = new UTF8Encoding(false);
                return previous;
            }
            catch (IOException) { return null; }
            catch (ArgumentException) { return null; }
            catch (System.Security.SecurityException) { return null; }
        }

        private static void RestoreOutputEncoding(Encoding previous)
        {
            // A null here means UseUtf8Output changed nothing or failed, so there is nothing to
            // undo.
            if (previous == null) return;
            try
            {
                // Flushing first makes text still buffered in Console.Out go out as UTF-8 before
                // the encoding is switched back.
                Console.Out.Flush();
                Console.OutputEncoding = previous;
            }
            catch (IOException) { /* releasing the console is best effort */ }
            catch (ArgumentException) { /* ignored */ }
            catch (System.Security.SecurityException) { /* ignored */ }
        }

        /// <summary>
        /// The steps run in a fixed order: load, check for battery data, analyze, online lookup,
        /// output. Each early return has its own exit code: ReportUnreadable when the parser throws
        /// ReportException, NoData when no battery entries were loaded, and OutputError when the
        /// HTML file cannot be written.
        /// </summary>
        private static int Run(Options options, ConsoleOut o)
        {
            // 1. load
            BatteryData data;
            // --demo takes precedence over --report. With neither option, the live system is
            // queried.
            if (options.Demo)
            {
                data = DemoData.Load();
            }
            else if (options.ReportPath != null)
            {
                try
                {
                    data = ReportParser.ParseFile(options.ReportPath);
                }
                catch (ReportException rx)
                {
                    // In JSON mode the error is a JSON object on stdout, and the technical message
                    // is included only with --verbose. Otherwise the friendly reason and hints go
                    // to stderr.
                    if (options.Json)
                    {
                        Console.Out.WriteLine(JsonReport.Error(
                            "report_unreadable",
                            "This file isn't a battery report we can read. " + rx.FriendlyReason,
                            rx.Code,
                            options.Verbose ? rx.Message : null));
                    }
                    else
                    {
                        PrintReportProblem(rx.FriendlyReason, rx.Message, options.Verbose);
                    }
                    return ExitCodes.ReportUnreadable;
                }
            }
            else
            {
                data = LiveCollector.Collect();
            }

            // Mode "live" separates a machine without a battery, which may have a UPS, from a
            // report file that lacks battery entries. The two cases print different messages, but
            // both return NoData.
            if (!data.HasBatteryData)
            {
                if (data.Mode == "live")
                {
                    if (options.Json)
                    {
                        // When a UPS is found, its details go in as the extra JSON argument. The
                        // plain no_battery error passes no code or details.
                        Console.Out.WriteLine(data.Ups != null
                            ? JsonReport.Error("ups_detected",
                                  "UPS detected: " + data.Ups.Name + ". This PC has no laptop battery to analyze.",
                                  null, null, JsonReport.UpsJson(data.Ups))
                            : JsonReport.Error("no_battery",
                                  "No battery in this PC: this computer runs on mains power."));
                    }
                    else if (data.Ups != null)
                    {
                        PrintUps(o, data.Ups, data.Notes, options.Verbose);
                    }
                    else
                    {
                        PrintNoBattery(o, data.Notes, options.Verbose);
                    }
                }
                else
                {
                    // Reuses the sentence a ReportException with NoBatteryData would give, so this
                    // case reads the same as one raised while parsing.
                    var reason = ReportException.Friendly(ReportProblem.NoBatteryData);
                    if (options.Json)
                    {
                        Console.Out.WriteLine(JsonReport.Error(
                            "no_battery_data",
                            reason,
                            "no_battery_data",
                            options.Verbose ? "No battery entries in " + data.SourcePath : null));
                    }
                    else
                    {
                        PrintReportProblem(reason, "No battery entries in " + data.SourcePath, options.Verbose);
                    }
                }
                return ExitCodes.NoData;
            }

            // 2. analyze
            var result = Analyzer.Analyze(data, DateTime.Now);

            // 3. online lookup
            if (options.Offline)
            {
                // The lookup is skipped, but the status and message are still set, so the result
                // records that the lookup was turned off instead of leaving them empty.
                result.OnlineStatus = "offline";
                result.OnlineMessage = "disabled with --offline";
            }
            else
            {
                // OnlineStatus is read back from the result after this call. Only "unavailable" is
                // reported here, and only in JSON mode, where the note goes to stderr.
                OnlineLookup.Run(result, options.ApiBaseUri);
                if (result.OnlineStatus == "unavailable" && options.Json)
                {
                    // keep JSON mode clean but tell the operator on stderr
                    WriteDim(Console.Error, "Online lookup unavailable (" + result.OnlineMessage + ")");
                }
            }

            // 4. output
            if (options.Json)
            {
                // stdout receives the JSON document and nothing else. The HTML confirmation goes
                // to stderr, so a piped battery.json stays valid JSON.
                Console.Out.WriteLine(JsonReport.Build(result));
                if (options.HtmlPath != null)
                {
                    string saved;
                    // If the HTML write fails, the JSON has already been printed, yet the exit
                    // code is still OutputError.
                    if (!TryWriteHtml(result, options.HtmlPath, out saved)) return ExitCodes.OutputError;
                    Console.Error.WriteLine("HTML report saved: " + saved);
                }
                return ExitCodes.Ok;
            }

            if (options.HtmlPath != null)
            {
                ConsoleRenderer.Banner(o);
                ConsoleRenderer.Summary(result, o);
                string saved;
                if (!TryWriteHtml(result, options.HtmlPath, out saved)) return ExitCodes.OutputError;
                o.Write("HTML report saved: ");
                o.Line(saved, ConsoleColor.Green);
                return ExitCodes.Ok;
            }

            // The full console report; --verbose is passed on so the renderer can add its
            // technical details.
            ConsoleRenderer.Render(result, o, options.Verbose);
            return ExitCodes.Ok;
        }

        /// <summary>Writes the HTML report, turning I/O problems into a friendly error.</summary>
        private static bool TryWriteHtml(AnalysisResult result, string path, out string saved)
        {
            // saved stays null on every failure path.
            saved = null;
            // Only the five exception types below become a message and a false result. Any other
            // exception propagates to Main's "Unexpected error" handler.
            try
            {
                // The return value of Write, not the requested path, is what callers print as the
                // saved location.
                saved = HtmlReportWriter.Write(result, path);
                return true;
            }
            catch (IOException iox)
            {
                WriteError("Cannot write the HTML report: " + iox.Message);
            }
            catch (UnauthorizedAccessException uax)
            {
                WriteError("Cannot write the HTML report: " + uax.Message);
            }
            catch (ArgumentException axe)
            {
                // Argument and NotSupported exceptions are reported as a problem with the path
                // rather than a failed write.
                WriteError("Invalid HTML output path: " + axe.Message);
            }
            catch (NotSupportedException nse)
            {
                WriteError("Invalid HTML output path: " + nse.Message);
            }
            catch (System.Security.SecurityException sex)
            {
                WriteError("Cannot write the HTML report: " + sex.Message);
            }
            return false;
        }

        /// <summary>
        /// Same layout as PrintUps: banner, a cyan headline, an explanation, next steps, and then
        /// the optional list of checks.
        /// </summary>
        internal static void PrintNoBattery(ConsoleOut o, IList<string> notes, bool verbose)
        {
            ConsoleRenderer.Banner(o);
            o.Line();
            o.Line("No battery in this PC.", ConsoleColor.Cyan);
            o.Line("This computer runs on mains power. Desktop PCs have no battery, so there is nothing to analyze here.");
            PrintNextSteps(o);
            PrintChecks(o, notes, verbose);
        }

        private static void PrintUps(ConsoleOut o, UpsInfo ups, IList<string> notes, bool verbose)
        {
            ConsoleRenderer.Banner(o);
            o.Line();
            o.Line("UPS detected: " + ups.Name, ConsoleColor.Cyan);
            var facts = new List<string>();
            // Each UPS fact is optional, and missing values are left out. If none is known, the
            // facts line is skipped; with only OnMains true it reads "  on mains power.".
            if (ups.ChargePercent != null) facts.Add(Fmt.F("charge {0}%", ups.ChargePercent.Value));
            if (ups.OnMains != null) facts.Add(ups.OnMains.Value ? "on mains power" : "running on battery");
            if (ups.RunTimeMinutes != null) facts.Add("about " + Fmt.Duration(ups.RunTimeMinutes.Value) + " of backup");
            if (facts.Count > 0) o.Line("  " + string.Join(", ", facts.ToArray()) + ".");
            o.Line("This PC is powered through an uninterruptible power supply (UPS). The analyzer is made for laptop");
            o.Line("batteries, so there is no health report for a UPS.");
            PrintNextSteps(o);
            PrintChecks(o, notes, verbose);
        }

        private static void PrintNextSteps(ConsoleOut o)
        {
            o.Line();
            o.Line("What you can do:");
            o.Line("  " + CliExe + " --report battery-report.xml   analyze a report made on a laptop");
            o.Line("  " + CliExe + " --demo                        see a sample analysis");
            o.Line("  " + Website + "/?utm_source=analyzer             find a battery for your laptop");
            o.Line();
            o.Line("Create the report on the laptop with:  powercfg /batteryreport /xml /output battery-report.xml", ConsoleColor.DarkGray);
        }

        private static void PrintChecks(ConsoleOut o, IList<string> notes, bool verbose)
        {
            // With null or empty notes nothing is printed, not even the hint about --verbose.
            if (notes == null || notes.Count == 0) return;
            // Without --verbose only a one-line hint is shown; the notes themselves need
            // --verbose.
            if (!verbose)
            {
                o.Line("(Run with --verbose to see what was checked.)", ConsoleColor.DarkGray);
                return;
            }
            o.Line();
            o.Line("What was checked:", ConsoleColor.DarkGray);
            foreach (var note in notes) o.Line("  - " + note, ConsoleColor.DarkGray);
        }

        /// <summary>
        /// All of this goes to stderr, so stdout stays empty. The --verbose hint also appears in
        /// verbose mode when details is null or empty.
        /// </summary>
        private static void PrintReportProblem(string reason, string details, bool verbose)
        {
            WriteError("This file isn't a battery report we can read.");
            Console.Error.WriteLine(reason);
            Console.Error.WriteLine();
            Console.Error.WriteLine("Create a battery report on the laptop with:");
            Console.Error.WriteLine("  powercfg /batteryreport /xml /output battery-report.xml");
            Console.Error.WriteLine("Or try the demo:  " + CliExe + " --demo");
            if (verbose && !string.IsNullOrEmpty(details))
            {
                Console.Error.WriteLine();
                Console.Error.WriteLine("Details: " + details);
            }
            else
            {
                Console.Error.WriteLine("(Run with --verbose for technical details.)");
            }
        }

        private static void PrintHelp(ConsoleOut o)
        {
            o.Line(Banner, ConsoleColor.Cyan);
            o.Line("Laptop battery health analyzer: capacity, wear, cycles, runtime, trend and replacement advice.");
            o.Line();
            o.Line("Usage:", ConsoleColor.Cyan);
            o.Line("  " + CliExe + " [--report <file>] [--json] [--html <out.html>] [--watch [seconds]]");
            o.Line("                         [--demo] [--offline] [--api-base <url>] [--no-color] [--verbose] [--help]");
            o.Line();
            o.Line("Options:", ConsoleColor.Cyan);
            o.Line("  (no options)        Analyze this PC's battery (WMI + powercfg battery report).");
            o.Line("  --report <file>     Analyze a saved report instead: powercfg XML or HTML (powercfg /batteryreport),");
            o.Line("                      Linux \"upower -i\" output or macOS \"system_profiler SPPowerDataType\" output.");
            o.Line("  --json              Print machine-readable JSON to stdout.");
            o.Line("  --html <out.html>   Save a self-contained HTML report and print its path.");
            o.Line("  --watch [seconds]   Live monitor of charge, state, power draw and time remaining");
            o.Line("                      (default every 5 s) until Ctrl+C. Live mode only.");
            o.Line("  --demo              Analyze built-in demo data (same as samples\\battery-report-sample.xml).");
            o.Line("  --offline           Do not contact lanmelio.com for replacement suggestions.");
            o.Line("  --api-base <url>    Lookup API base URL (default " + Website + ").");
            o.Line("  --no-color          Disable colors (also off automatically when output is redirected).");
            o.Line("  --verbose           Show technical details (what was checked, parser errors).");
            o.Line("  --version           Print the version.");
            o.Line("  --help, -h, /?      Show this help.");
            o.Line();
            o.Line("Examples:", ConsoleColor.Cyan);
            o.Line("  " + CliExe);
            o.Line("  " + CliExe + " --report battery-report.xml");
            o.Line("  " + CliExe + " --report battery-report.html --html report.html");
            o.Line("  " + CliExe + " --json > battery.json");
            o.Line("  " + CliExe + " --watch 10");
            o.Line("  " + CliExe + " --demo --offline");
            o.Line();
            o.Line("Create a report on any Windows laptop:", ConsoleColor.Cyan);
            o.Line("  powercfg /batteryreport /xml /output battery-report.xml");
            o.Line();
            o.Line("Health status:", ConsoleColor.Cyan);
            // These thresholds are fixed text here and are not read from the analysis code.
            o.Line("  Excellent >= 90%   Good >= 80%   Worn >= 65%   Replace soon < 65%");
            o.Line();
            // The numbers in this list are typed in by hand and are not taken from ExitCodes.
            o.Line("Exit codes:", ConsoleColor.Cyan);
            o.Line("  0  OK");
            o.Line("  1  No battery or no battery data found");
            o.Line("  2  Invalid command-line arguments");
            o.Line("  3  Report file could not be read or recognized");
            o.Line("  4  Output file could not be written / unexpected error");
        }

        internal static void WriteError(string message)
        {
            bool colors = !Console.IsErrorRedirected && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR"));
            if (colors)
            {
                var prev = Console.ForegroundColor;
                // Console.ForegroundColor is console-wide state, so the previous color is put back
                // right after the single line.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine(message);
                Console.ForegroundColor = prev;
            }
            else
            {
                Console.Error.WriteLine(message);
            }
        }

        /// <summary>
        /// Uses the same color rule as WriteError, which fits the Console.Error writer passed in by
        /// Run. The color is changed on the console itself, not on the writer.
        /// </summary>
        private static void WriteDim(TextWriter writer, string message)
        {
            bool colors = !Console.IsErrorRedirected && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR"));
            if (colors)
            {
                var prev = Console.ForegroundColor;
                Console.ForegroundColor = ConsoleColor.DarkGray;
                writer.WriteLine(message);
                Console.ForegroundColor = prev;
            }
            else
            {
                writer.WriteLine(message);
            }
        }
    }

    /// <summary>
    /// Why a report file could not be analyzed.
    /// </summary>
    internal sealed class ReportException : Exception
    {
        /// <summary>
        /// Same wording as the first line of PrintReportProblem and the JSON error message, without
        /// the final period.
        /// </summary>
        public const string Headline = "This file isn't a battery report we can read";
        /// <summary>
        /// Same command shown in the help text and in the report-problem hints.
        /// </summary>
        public const string CreateCommand = "powercfg /batteryreport /xml /output battery-report.xml";

        /// <summary>
        /// details becomes Exception.Message, which Run shows only with --verbose; the user-facing
        /// sentence comes from Problem instead.
        /// </summary>
        public ReportException(ReportProblem problem, string details) : base(details)
        {
            Problem = problem;
        }

        public ReportException(ReportProblem problem, string details, Exception inner) : base(details, inner)
        {
            Problem = problem;
        }

        /// <summary>
        /// Set only by the constructors and fixed for the exception's lifetime.
        /// </summary>
        public ReportProblem Problem { get; private set; }

        /// <summary>One plain English sentence, no exception type names or codes.</summary>
        public string FriendlyReason { get { return Friendly(Problem); } }

        /// <summary>Stable lower_case code for the JSON "error" field.</summary>
        public string Code
        {
            get
            {
                // The codes do not always match the enum names: NotBatteryReport gives
                // "not_a_battery_report" and Unrecognized gives "unrecognized_format". Any value
                // without a case falls to "unreadable".
                switch (Problem)
                {
                    case ReportProblem.NotFound:
                        return "not_found";
                    case ReportProblem.Folder:
                        return "folder";
                    case ReportProblem.AccessDenied:
                        return "access_denied";
                    case ReportProblem.Empty:
                        return "empty";
                    case ReportProblem.TooLarge:
                        return "too_large";
                    case ReportProblem.Binary:
                        return "binary";
                    case ReportProblem.Damaged:
                        return "damaged";
                    case ReportProblem.NotBatteryReport:
                        return "not_a_battery_report";
                    case ReportProblem.Unrecognized:
                        return "unrecognized_format";
                    case ReportProblem.NoBatteryData:
                        return "no_battery_data";
                    default:
                        return "unreadable";
                }
            }
        }

        /// <summary>
        /// Static so that Run can get the NoBatteryData sentence without throwing. As in Code, any
        /// value without a case falls to a generic sentence.
        /// </summary>
        public static string Friendly(ReportProblem problem)
        {
            switch (problem)
            {
                case ReportProblem.NotFound:
                    return "The file could not be found. It may have been moved or deleted.";
                case ReportProblem.Folder:
                    return "A folder was chosen instead of a report file.";
                case ReportProblem.AccessDenied:
                    return "Windows did not allow the file to be opened.";
                case ReportProblem.Empty:
                    return "The file is empty.";
                case ReportProblem.TooLarge:
                    return "The file is far too large to be a battery report.";
                case ReportProblem.Binary:
                    return "The file is not a text report (it looks like a program, picture or archive).";
                case ReportProblem.Damaged:
                    return "The file looks damaged or incomplete.";
                case ReportProblem.NotBatteryReport:
                    return "The file is not a battery report.";
                case ReportProblem.Unrecognized:
                    return "The file is not in a format the analyzer knows.";
                case ReportProblem.NoBatteryData:
                    return "The report contains no battery data. It was probably created on a desktop PC.";
                default:
                    return "The file could not be read.";
            }
        }
    }
}
