using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// The live tests change PATH and the stand-ins' variables of this process, which the programs the
// other tests start would inherit: so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatteryAnalyzer.Tests {
    // Runs a built program as its users do (under Mono off Windows) and keeps what it printed.
    internal sealed class Cli {
        public int ExitCode;
        public string Out;
        public string Err;

        public static string RepoRoot {
            get {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static Cli Run(string args, string environment = null) {
            using (Process p = Start(args, environment)) {
                var err = p.StandardError.ReadToEndAsync();
                Cli c = new Cli { Out = p.StandardOutput.ReadToEnd() };
                p.WaitForExit();
                c.Err = err.Result;
                c.ExitCode = p.ExitCode;
                return c;
            }
        }

        // Starts the program with its output redirected, for a test that reads it while it runs.
        public static Process Start(string args, string environment = null) {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BatteryAnalyzerCli.exe");
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            ProcessStartInfo psi = new ProcessStartInfo(windows ? exe : "mono", windows ? args : "\"" + exe + "\" " + args) {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetTempPath()
            };
            if (environment != null) {
                foreach (string pair in environment.Split(';')) {
                    int eq = pair.IndexOf('=');
                    psi.EnvironmentVariables[pair.Substring(0, eq)] = pair.Substring(eq + 1);
                }
            }
            return Process.Start(psi);
        }

        // A report file with the given text in a fresh temporary folder.
        public static string TempFile(string name, string text) {
            string dir = Path.Combine(Path.GetTempPath(), "ba-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }
    }
}
