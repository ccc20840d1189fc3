using System;
using System.Globalization;

namespace BatteryAnalyzer {
    // The command line, as PrintHelp documents it. The window reads the same options.
    internal sealed class Options {
        public const int DefaultWatchSeconds = 5;

        public Options() {
            WatchSeconds = DefaultWatchSeconds;
            ApiBaseUri = new Uri(Program.Website);
        }

        public bool Help { get; private set; }
        public bool Version { get; private set; }
        public bool Watch { get; private set; }
        public int WatchSeconds { get; private set; }
        public bool Demo { get; private set; }
        public string ReportPath { get; private set; }
        public bool Json { get; private set; }
        public string HtmlPath { get; private set; }
        public bool Offline { get; private set; }
        public Uri ApiBaseUri { get; private set; }
        public bool NoColor { get; private set; }
        public bool Verbose { get; private set; }

        public static bool TryParse(string[] args, out Options options, out string error) {
            options = new Options();
            error = null;
            for (int i = 0; i < args.Length; i++) {
                string arg = args[i];
                switch (arg) {
                    case "--help":
                    case "-h":
                    case "/?":
                        options.Help = true;
                        break;
                    case "--version": options.Version = true; break;
                    case "--demo": options.Demo = true; break;
                    case "--json": options.Json = true; break;
                    case "--offline": options.Offline = true; break;
                    case "--no-color": options.NoColor = true; break;
                    case "--verbose": options.Verbose = true; break;
                    case "--report":
                        if (!TakeValue(args, ref i, out arg)) { error = "--report needs a file: --report <file>"; return false; }
                        options.ReportPath = arg;
                        break;
                    case "--html":
                        if (!TakeValue(args, ref i, out arg)) { error = "--html needs an output file: --html <out.html>"; return false; }
                        options.HtmlPath = arg;
                        break;
                    case "--api-base":
                        Uri uri;
                        if (!TakeValue(args, ref i, out arg)) { error = "--api-base needs a URL: --api-base <url>"; return false; }
                        if (!Uri.TryCreate(arg, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) {
                            error = "--api-base needs an absolute http or https URL, not \"" + arg + "\".";
                            return false;
                        }
                        options.ApiBaseUri = uri;
                        break;
                    case "--watch":
                        options.Watch = true;
                        // The number of seconds is optional: a following option starts with "-".
                        if (i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal)) {
                            int seconds;
                            string value = args[++i];
                            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out seconds) || seconds < 1 || seconds > 3600) {
                                error = "--watch takes a number of seconds from 1 to 3600, not \"" + value + "\".";
                                return false;
                            }
                            options.WatchSeconds = seconds;
                        }
                        break;
                    default:
                        error = "Unknown option: " + arg;
                        return false;
                }
            }
            return true;
        }

        private static bool TakeValue(string[] args, ref int i, out string value) {
            value = null;
            if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal)) return false;
            value = args[++i];
            return true;
        }
    }
}
