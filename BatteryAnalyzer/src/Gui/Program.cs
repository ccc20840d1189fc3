using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace BatteryAnalyzer.Gui
{
    // The window's start. It reads the same options as the console program and uses --demo,
    // --report, --offline and --api-base.
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Numbers and dates read the same on every machine, as in the console program.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // Visual styles come first, so even the error box below is drawn with them.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Options options;
            string error;
            if (!Options.TryParse(args, out options, out error))
            {
                const string hint = "The window takes --demo, --report <file>, --offline and --api-base <url>.";
                Console.Error.WriteLine("Error: " + error);
                Console.Error.WriteLine(hint);
                MessageBox.Show(error + "\n\n" + hint, BatteryAnalyzer.Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The console program's exit code for bad arguments.
                Environment.ExitCode = ExitCodes.BadArguments;
                return;
            }
            Application.Run(new MainForm(options));
        }
    }
}
