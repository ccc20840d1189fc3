using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace BatteryAnalyzer
{
    // --watch: a live monitor that periodically re-reads the battery and refreshes charge, direction,
    // power and an estimated time remaining. Nothing here is recorded.
    internal static class WatchMonitor
    {
        /// <summary>
        /// Labels are padded to this width so every value starts in the same column, in the charge
        /// bar and in Line alike.
        /// </summary>
        private const int KeyWidth = 18;

        /// <summary>
        /// Volatile because the Ctrl+C handler runs on another thread than the polling loop that
        /// reads this flag.
        /// </summary>
        private static volatile bool stopRequested;

        // Stays running until Ctrl+C. Returns a process exit code so scripts can still detect that no battery exists.
        public static int Run(int intervalSeconds, ConsoleOut o)
        {
            // The first read decides the outcome: with no battery the monitor exits with code 1
            // before it hooks Ctrl+C or hides the cursor, so there is nothing to undo. Later
            // samples without a battery are shown as "not reported" and do not end the loop.
            LiveSample first = LiveCollector.ReadSample();
            if (!first.Found)
            {
                Program.PrintNoBattery(o, first.Notes, false);
                return 1;
            }

            // Reset for each run, so a stop left over from an earlier call cannot end the loop
            // after one frame.
            stopRequested = false;
            // Attached before the try so that the finally always detaches it, even if the banner
            // throws.
            Console.CancelKeyPress += OnCancelKeyPress;
            bool redraw = !Console.IsOutputRedirected;
            bool cursorHidden = false;
            int top = 0;

            try
            {
                ConsoleRenderer.Banner(o);
                o.Line(Fmt.F("Live battery monitor, refreshing every {0} s. Press Ctrl+C to stop.", intervalSeconds), ConsoleColor.DarkGray);
                o.Line();

                if (redraw)
                {
                    try
                    {
                        // Remembered after the banner so that every frame overwrites the same
                        // region below it.
                        top = Console.CursorTop;
                        Console.CursorVisible = false;
                        cursorHidden = true;
                    }
                    catch (IOException)
                    {
                        // If the cursor position cannot be read, the monitor appends lines instead
                        // of redrawing.
                        redraw = false;
                    }
                }

                LiveSample sample = first;
                while (true)
                {
                    List<List<Segment>> lines = BuildLines(sample);
                    if (redraw)
                    {
                        // A console that has shrunk or scrolled can make SetCursorPosition throw.
                        // The rest of the run then falls back to appended lines.
                        try { DrawInPlace(o, lines, top); }
                        catch (IOException) { redraw = false; }
                        catch (ArgumentOutOfRangeException) { redraw = false; }
                    }
                    // This is not an else, so a frame that failed to draw on this pass is still
                    // written as a compact line.
                    if (!redraw)
                        o.Line(CompactLine(sample));       // output is redirected: append instead of redrawing

                    // The wait comes after drawing, so the sample already read is shown at once.
                    if (WaitForStop(intervalSeconds)) break;
                    sample = LiveCollector.ReadSample();
                }
            }
            finally
            {
                Console.CancelKeyPress -= OnCancelKeyPress;
                if (cursorHidden)
                {
                    // The console may already be gone by now, so a failure to restore the cursor
                    // is ignored.
                    try { Console.CursorVisible = true; } catch (IOException) { }
                }
            }

            o.Line();
            o.Line("Monitor stopped.", ConsoleColor.DarkGray);
            return 0;
        }

        // The default handler would kill the process and skip the cleanup above, so stop the loop gracefully instead.
        private static void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            e.Cancel = true;
            stopRequested = true;
        }

        // Sleeps up to the interval in small steps so Ctrl+C is noticed quickly. Returns true when stopping.
        private static bool WaitForStop(int seconds)
        {
            // The sleep is split into 100 ms steps, so a 5 s interval makes 50 checks and Ctrl+C
            // takes effect within about 100 ms. An interval of zero or less skips the wait
            // entirely.
            for (int i = 0; i < seconds * 10; i++)
            {
                if (stopRequested) return true;
                Thread.Sleep(100);
            }
            // This catches a stop that arrived during the last sleep.
            return stopRequested;
        }

        /// <summary>
        /// Always returns six lines, with or without a battery. In-place redraw depends on that
        /// fixed height.
        /// </summary>
        private static List<List<Segment>> BuildLines(LiveSample sample)
        {
            List<List<Segment>> lines = new List<List<Segment>>();
            lines.Add(Line("Updated", DateTime.Now.ToString("HH:mm:ss", Fmt.Inv), null));

            // A null analysis is handled the same way as a missing battery.
            LiveAnalysis live = sample.Found ? Analyzer.AnalyzeLive(sample.State, sample.FullMWh) : null;
            if (live == null)
            {
                lines.Add(Line("Battery", "not reported right now", ConsoleColor.Yellow));
                // Keep the height constant so frames never overlap when the battery appears or shows drain.
                for (int i = 0; i < 4; i++) lines.Add(Line(string.Empty, string.Empty, null));
                return lines;
            }

            List<Segment> bar = new List<Segment>();
            bar.Add(new Segment("  " + "Charge".PadRight(KeyWidth), null));
            if (live.ChargePercent.HasValue)
            {
                // Clamped to 0..100 so that the filled and empty block counts are never negative.
                // Colours: 50 and up green, 20 to 49 yellow, below 20 red.
                int p = Math.Max(0, Math.Min(100, live.ChargePercent.Value));
                ConsoleColor tone = p >= 50 ? ConsoleColor.Green : p >= 20 ? ConsoleColor.Yellow : ConsoleColor.Red;
                // A 20-cell bar: 67% gives 13.4, so 13 filled cells and 7 empty ones.
                int filled = (int)Math.Round(p / 100.0 * 20);
                bar.Add(new Segment(new string('\u2588', filled), tone));
                bar.Add(new Segment(new string('\u2591', 20 - filled), ConsoleColor.DarkGray));
                bar.Add(new Segment(Fmt.F(" {0}%", p), tone));
            }
            else bar.Add(new Segment("n/a", null));
            lines.Add(bar);

            // Critical colouring takes precedence over charging colouring.
            lines.Add(Line("State", live.State ?? "unknown", live.Critical ? ConsoleColor.Red : (live.IsCharging ? ConsoleColor.Green : (ConsoleColor?)null)));
            if (live.PowerWatts.HasValue)
            {
                lines.Add(Line(live.PowerDirection == "charge" ? "Charge rate" : "Power draw", Fmt.Watts(live.PowerWatts.Value), null));
            }
            else
            {
                lines.Add(Line("Power draw", live.OnAc == true ? "n/a (on AC power)" : "n/a", null));
            }

            // Priority: time to empty, then time to full, then the Windows estimate.
            if (live.TimeToEmptyMinutes.HasValue)
                lines.Add(Line("Time remaining", Fmt.Duration(live.TimeToEmptyMinutes.Value) + " to empty", null));
            else if (live.TimeToFullMinutes.HasValue)
                lines.Add(Line("Time remaining", Fmt.Duration(live.TimeToFullMinutes.Value) + " to full (approx.)", null));
            else if (live.WindowsEstimateMinutes.HasValue)
                lines.Add(Line("Time remaining", Fmt.Duration(live.WindowsEstimateMinutes.Value) + " (Windows estimate)", null));
            else
                lines.Add(Line("Time remaining", "n/a", null));

            lines.Add(Line("Voltage", live.VoltageV.HasValue ? Fmt.Volts(live.VoltageV.Value) : "n/a", null));
            return lines;
        }

        // A labelled line: a dim fixed-width key, then the value coloured when a tone is given.
        private static List<Segment> Line(string key, string value, ConsoleColor? color)
        {
            // An empty key gives no gutter at all, which is how the blank filler lines are made.
            return new List<Segment>
            {
                new Segment(key.Length > 0 ? "  " + key.PadRight(KeyWidth) : string.Empty, null),
                new Segment(value, color)
            };
        }

        // Re-renders every line from the top-left of the region. Each line is padded to the full width so no stale
        // characters from a longer previous line survive.
        private static void DrawInPlace(ConsoleOut o, List<List<Segment>> lines, int top)
        {
            // One column short of the buffer, so a padded line never fills the last column and
            // wraps onto the next row before Line adds its own break. The width is never less than
            // 20.
            int width = Math.Max(20, Console.BufferWidth - 1);
            Console.SetCursorPosition(0, top);
            foreach (List<Segment> line in lines)
            {
                int used = 0;
                foreach (Segment part in line)
                {
                    if (part.Color.HasValue) o.Write(part.Text, part.Color.Value);
                    else o.Write(part.Text);
                    used += part.Text.Length;
                }
                if (used < width) o.Write(new string(' ', width - used));
                o.Line();
            }
        }

        // One self-contained sentence per refresh for redirected output.
        private static string CompactLine(LiveSample sample)
        {
            // Full date in the invariant culture, so appended lines read the same on any locale.
            string when = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv);
            LiveAnalysis live = sample.Found ? Analyzer.AnalyzeLive(sample.State, sample.FullMWh) : null;
            if (live == null)
                return when + "  battery not reported";

            string remaining = live.TimeToEmptyMinutes.HasValue
                ? Fmt.Duration(live.TimeToEmptyMinutes.Value) + " to empty"
                : (live.TimeToFullMinutes.HasValue ? Fmt.Duration(live.TimeToFullMinutes.Value) + " to full" : "n/a");
            // A null State adds nothing to the concatenation.
            return when + "  charge " + (live.ChargePercent.HasValue ? live.ChargePercent.Value + "%" : "n/a")
                + "  " + live.State
                + "  " + (live.PowerDirection == "charge" ? "charge" : "draw") + " "
                + (live.PowerWatts.HasValue ? Fmt.Watts(live.PowerWatts.Value) : "n/a")
                + "  remaining " + remaining;
        }

        // A coloured run of text, so one drawing routine serves both the label gutter and the value.
        private sealed class Segment
        {
            public Segment(string text, ConsoleColor? color) { Text = text; Color = color; }
            public string Text { get; private set; }
            public ConsoleColor? Color { get; private set; }
        }
    }
}
