/*
 * Runs the console program through Cli, which yields its exit code, standard output and standard
 * error, and checks what a user sees. Exit code 0 means success, 2 bad arguments, 3 a missing or
 * damaged report, and 1 no battery. The tests also cover the text sections, the JSON documents,
 * the HTML report and watch mode. Watch mode reads battery data from the file named in
 * STUB_WMI_FILE, which one test rewrites while the program runs and another watches on a tmux
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace BatteryAnalyzer.Tests {
    // The console program's jobs, run as a user runs them.
    public class CliTests {
        [Fact]
        public void HelpAndVersion() {
            // All three help spellings must print the same usage text and exit 0.
            foreach (string flag in new[] { "--help", "-h", "/?" }) {
                Cli c = Cli.Run(flag);
                Assert.Equal(0, c.ExitCode);
                Assert.Contains("--report <file>", c.Out);
                Assert.Contains("Exit codes:", c.Out);
            }
            Assert.Equal(Program.Banner, Cli.Run("--version").Out.Trim());
        }

        [Fact]
        public void BadArgumentsExitTwoWithTheHint() {
            // An unknown flag, a non-numeric interval, a report option without a path and a
            // malformed API base each fail with the same hint on standard error.
            foreach (string args in new[] { "--bogus", "--watch abc", "--report", "--api-base notaurl" }) {
                Cli c = Cli.Run(args);
                Assert.Equal(2, c.ExitCode);
                Assert.Contains("--help\" to see all options", c.Err);
            }
        }

        [Fact]
        public void DemoPrintsEverySection() {
            // --offline skips the online lookup, and its section says so.
            Cli c = Cli.Run("--demo --offline");
            Assert.Equal(0, c.ExitCode);
            foreach (string part in new[] { "── Battery", "── Health", "── Live status", "── Runtime estimates", "── Capacity history",
                "── Recommendation", "── Replacement batteries", "01AV431", "77.5%", "WORN", "(simulated values for the demo)",
                "Time to empty         3 h 26 min", " 80%", "Health reaches 65%    ~", "Online lookup disabled (--offline)." }) {
                Assert.Contains(part, c.Out);
            }
        }

        [Fact]
        public void ReportOfEachFormat() {
            string html = Cli.TempFile("battery-report.html", ReportParserTests.Html);
            Cli c = Cli.Run("--offline --verbose --report \"" + html + "\"");
            Assert.Equal(0, c.ExitCode);
            Assert.Contains("(powercfg battery report, HTML)", c.Out);
            Assert.Contains("REPLACE SOON", c.Out);
            Assert.Contains("Parser details: powercfg HTML", c.Out);
        }

        [Fact]
        public void ReportProblemsExitThreeAndDesktopReportsExitOne() {
            string folder = Path.GetDirectoryName(Cli.TempFile("x.txt", "x"));
            Cli missing = Cli.Run("--report \"" + Path.Combine(folder, "none.xml") + "\"");
            Assert.Equal(3, missing.ExitCode);
            Assert.Contains("could not be found", missing.Err);
            // Truncated XML counts as damaged, and --verbose appends the XML error to the message.
            Cli damaged = Cli.Run("--verbose --report \"" + Cli.TempFile("r.xml", "<BatteryReport><Batteries><Battery><Id>X") + "\"");
            Assert.Equal(3, damaged.ExitCode);
            Assert.Contains("damaged or incomplete", damaged.Err);
            Assert.Contains("Details: XML error", damaged.Err);
            // A well-formed report whose battery list is empty means no battery, exit 1, not an
            // unreadable file.
            Cli desktop = Cli.Run("--report \"" + Cli.TempFile("r.xml", "<BatteryReport><Batteries/></BatteryReport>") + "\"");
            Assert.Equal(1, desktop.ExitCode);
            Assert.Contains("no battery data", desktop.Err);
        }

        [Fact]
        public void JsonDocumentsOfAnAnalysisAndOfAnError() {
            string page = Path.Combine(Path.GetDirectoryName(Cli.TempFile("x.txt", "x")), "out.html");
            // With --json, standard output must hold only the JSON document, so the HTML save
            // notice goes to standard error. The plain run in HtmlReportIsSavedAndSummarized
            // prints that notice on standard output.
            Cli c = Cli.Run("--demo --offline --json --html \"" + page + "\"");
            Assert.Equal(0, c.ExitCode);
            var doc = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(c.Out);
            Assert.Equal(77.5m, doc["health_percent"]);
            Assert.Equal("Worn", doc["status"]);
            // 206 minutes is the JSON form of the demo's "3 h 26 min" time to empty.
            Assert.Equal(206, ((Dictionary<string, object>)doc["live"])["time_to_empty_minutes"]);
            Assert.Equal("offline", ((Dictionary<string, object>)doc["online"])["status"]);
            Assert.Contains("HTML report saved: " + page, c.Err);

            // Run without --verbose, the error document carries no details key.
            Cli error = Cli.Run("--json --report /no/such/report.xml");
            Assert.Equal(3, error.ExitCode);
            var err = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(error.Out);
            Assert.Equal("report_unreadable", err["result"]);
            Assert.Equal("not_found", err["error"]);
            Assert.False(err.ContainsKey("details"));
        }

        [Fact]
        public void WatchFollowsTheChargeAndStopsOnADesktop() {
            // The test works on a copy of the laptop example so it can rewrite the file mid-run
            // without touching the repository's file.
            string wmi = Cli.TempFile("laptop.txt", File.ReadAllText(Path.Combine(Cli.RepoRoot, "stubs", "wmi", "laptop.txt")));
            using (Process watch = Cli.Start("--watch 1", "STUB_WMI_FILE=" + wmi)) {
                try {
                    // Redirected, the monitor appends one line per refresh.
                    Assert.Contains("charge 67%", LineWith(watch, "  charge "));
                    // The new charge must appear at a later refresh of the one-second interval,
                    // within LineWith's 20 s.
                    File.WriteAllText(wmi, File.ReadAllText(wmi).Replace("EstimatedChargeRemaining = 67", "EstimatedChargeRemaining = 41"));
                    Assert.NotNull(LineWith(watch, "charge 41%"));
                } finally {
                    // The monitor runs until stopped, so it is killed even when an assertion
                    // fails.
                    watch.Kill();
                }
            }
            // In a terminal of 10 rows whose prompt sits at the bottom, the block is still redrawn
            // in place and not repeated down the screen.
            Tmux("new-session -d -s watch -x 80 -y 10 \"seq 20; STUB_WMI_FILE='" + wmi + "' mono '"
                + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BatteryAnalyzerCli.exe") + "' --watch 1; sleep 60\"");
            try {
                // This waits up to 200 × 100 ms for the first block, then 2.5 s for more
                // one-second refreshes. It then counts "Updated" in the whole scrollback, which
                // seq 20 has filled so the prompt sits on the bottom row.
                for (int i = 0; i < 200 && !Tmux("capture-pane -p -t watch").Contains("Updated"); i++) Thread.Sleep(100);
                Thread.Sleep(2500);
                Assert.Single(Regex.Matches(Tmux("capture-pane -p -S - -t watch"), "Updated"));
            } finally {
                // Killed in finally so a failed run leaves no session on the tests' server.
                Tmux("kill-session -t watch");
            }
            // With the desktop example, --watch without an interval exits 1 at once and prints its
            // message on standard output.
            Cli desktop = Cli.Run("--watch", "STUB_WMI_FILE=" + Path.Combine(Cli.RepoRoot, "stubs", "wmi", "desktop.txt"));
            Assert.Equal(1, desktop.ExitCode);
            Assert.Contains("No battery in this PC", desktop.Out);
        }

        // What tmux, on a server of the tests' own, printed for the command.
        private static string Tmux(string args) {
            // "-L ba-tests" gives tmux a server socket of its own, apart from any of the user's
            // sessions. All output is read before WaitForExit so a full pipe cannot stall the
            // child.
            using (Process p = Process.Start(new ProcessStartInfo("tmux", "-L ba-tests " + args) { UseShellExecute = false, RedirectStandardOutput = true })) {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        // The next line of the running program's output that holds the text, or null after 20 s.
        private static string LineWith(Process p, string text) {
            // ReadLine blocks, so the 20 s limit is checked only between lines. A null line means
            // the output stream has closed and is returned as is.
            for (DateTime until = DateTime.Now.AddSeconds(20); DateTime.Now < until; ) {
                string line = p.StandardOutput.ReadLine();
                if (line == null || line.Contains(text)) return line;
            }
            return null;
        }

        [Fact]
        public void HtmlReportIsSavedAndSummarized() {
            // The path includes a "sub" folder the test never makes, so saving must create it.
            string page = Path.Combine(Path.GetDirectoryName(Cli.TempFile("x.txt", "x")), "sub", "report.html");
            Cli c = Cli.Run("--demo --offline --html \"" + page + "\"");
            Assert.Equal(0, c.ExitCode);
            // Without --json, the one-line summary and the save notice both go to standard output.
            Assert.Contains("Battery 01AV431: health 77.5% (Worn), 412 cycles", c.Out);
            Assert.Contains("HTML report saved: " + page, c.Out);
            string html = File.ReadAllText(page);
            foreach (string part in new[] { "<h2>Capacity history</h2>", "<h2>Runtime estimates</h2>", "Battery health 77.5%", "Online lookup was disabled" }) {
                Assert.Contains(part, html);
            }
        }
    }
}
