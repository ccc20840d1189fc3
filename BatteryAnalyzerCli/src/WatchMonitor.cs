/*
 * Runs a live battery monitor until Ctrl+C. Run reads one sample up front and exits with NoData
 * when no battery is reported. Otherwise it hooks Ctrl+C, which sets a volatile flag that
 * WaitForStop polls between refreshes. Each cycle turns a sample into coloured segments with
 * BuildLines, then either redraws them in place or appends CompactLine. Any console error while
 * positioning or drawing switches the rest of the run to appended lines. The finally block always
 * unhooks the handler and restores the cursor if it was hidden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace BatteryAnalyzer
{
    /// <summary>
    /// Live battery monitor for the console interface.
    ///
    /// At the given interval it re-reads the battery sensors and redraws a short
    /// block of lines in place: the update time, charge level with a progress bar,
    /// the battery state, the charge rate or power draw, the estimated time
    /// remaining and the voltage.
    ///
    /// Re-drawing the same lines means the output does not scroll. When the
    /// console output has been redirected the drawing switches to a single
    /// appended line per refresh, so the result stays a readable log.
    /// </summary>
    internal static class WatchMonitor
    {
        /// <summary>
        /// Labels are padded to this width so values line up in one column, both in Line and in the
        /// hand-built charge row.
        /// </summary>
        private const int KeyWidth = 18;
        /// <summary>
        /// Volatile because the Ctrl+C handler writes it on another thread while the wait loop
        /// reads it on the main thread.
        /// </summary>
        private static volatile bool stopRequested;

        public static int Run(int intervalSeconds, ConsoleOut o)
        {
            // The first sample is read before the handler is hooked or the banner printed, so a
            // missing battery ends the run at once.
            var first = LiveCollector.ReadSample();
            if (!first.Found)
            {
                Program.PrintNoBattery(o, first.Notes, verbose: false);
                return ExitCodes.NoData;
            }

            // The flag is static, so it is reset here to keep an earlier stop request from ending
            // this run immediately.
            stopRequested = false;
            Console.CancelKeyPress += OnCancelKeyPress;
            // Repainting is chosen once and can only go from true to false during the run.
            bool repaint = !Console.IsOutputRedirected;
            // Tracks whether visibility was changed, so the finally block only restores it in that
            // case.
            bool cursorHidden = false;
            int top = 0;

            try
            {
                ConsoleRenderer.Banner(o);
                o.Line(Fmt.F("Live battery monitor, refreshing every {0} s. Press Ctrl+C to stop.", intervalSeconds), ConsoleColor.DarkGray);
                o.Line();

                if (repaint)
                {
                    try
                    {
                        // The block's rows are written once and the row is captured above them, so
                        // every redraw starts at the same row just below the header. Near the
                        // bottom of the buffer those rows scroll it now, not at each redraw.
                        int rows = BuildLines(first).Count;
                        // BuildLines always returns six rows, with or without battery data, so the
                        // block height never changes between redraws.
                        for (int i = 0; i < rows; i++) o.Line();
                        // For example, if the cursor ends on row 30 after six blank rows, top is
                        // 24.
                        top = Console.CursorTop - rows;
                        Console.CursorVisible = false;
                        cursorHidden = true;
                    }
                    catch (IOException)
                    {
                        // The blank rows already written stay on screen; from here on each refresh
                        // is appended instead.
                        repaint = false;
                    }
                }

                LiveSample sample = first;
                while (true)
                {
                    List<List<Segment>> lines = BuildLines(sample);

                    if (repaint)
                    {
                        // SetCursorPosition throws ArgumentOutOfRangeException if top falls
                        // outside a resized buffer; either failure drops to the compact line below
                        // for this same sample, so no refresh is lost.
                        try { DrawInPlace(o, lines, top); }
                        catch (IOException) { repaint = false; }
                        catch (ArgumentOutOfRangeException) { repaint = false; }
                    }
                    if (!repaint)
                    {
                        o.Line(CompactLine(sample));
                    }

                    // A stop request breaks out before another sample is read.
                    if (WaitForStop(intervalSeconds)) break;
                    sample = LiveCollector.ReadSample();
                }
            }
            finally
            {
                // Unhooking means later Ctrl+C presses are no longer cancelled by this handler.
                Console.CancelKeyPress -= OnCancelKeyPress;
                if (cursorHidden)
                {
                    // A failure to show the cursor again is ignored so it cannot hide an exception
                    // already leaving the try block.
                    try { Console.CursorVisible = true; } catch (IOException) { }
                }
            }

            o.Line();
            o.Line("Monitor stopped.", ConsoleColor.DarkGray);
            return ExitCodes.Ok;
        }

        private static void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            e.Cancel = true; // stop the monitor instead of killing the process outright
            stopRequested = true;
        }

        /// <summary>Waits up to the refresh interval unless Ctrl+C arrives first.</summary>
        private static bool WaitForStop(int seconds)
        {
            // Polling in 100 ms steps notices Ctrl+C within about a tenth of a second; 5 seconds
            // gives 50 steps. With 0 or fewer seconds no step runs and the flag is returned at
            // once.
            for (int step = 0; step < seconds * 10; step++)
            {
                if (stopRequested) return true;
                Thread.Sleep(100);
            }
            // Checked again so a press during the last sleep still stops the loop.
            return stopRequested;
        }

        private static List<List<Segment>> BuildLines(LiveSample sample)
        {
            var lines = new List<List<Segment>>();
            lines.Add(Line("Updated", DateTime.Now.ToString("HH:mm:ss", Fmt.Inv)));

            // AnalyzeLive can still return null for a found sample; both cases produce the
            // fallback rows.
            LiveAnalysis live = sample.Found ? Analyzer.AnalyzeLive(sample.State, sample.FullMWh) : null;
            if (live == null)
            {
                lines.Add(Line("Battery", "not reported right now", ConsoleColor.Yellow));
                // Four empty rows keep the fallback block at the same six rows, so a redraw
                // overwrites every row of a previous full block.
                lines.Add(Line("", ""));
                lines.Add(Line("", ""));
                lines.Add(Line("", ""));
                lines.Add(Line("", ""));
                return lines;
            }

            var chargeLine = new List<Segment> { new Segment("  " + "Charge".PadRight(KeyWidth), null) };
            if (live.ChargePercent.HasValue)
            {
                // Clamped to 0–100 so the bar never needs more than 20 cells or a negative count.
                int pct = Math.Max(0, Math.Min(100, live.ChargePercent.Value));
                // 50% and above is green, 20–49% yellow, below 20% red.
                ConsoleColor barColor = pct >= 50 ? ConsoleColor.Green : (pct >= 20 ? ConsoleColor.Yellow : ConsoleColor.Red);
                // For example, 67% gives 13.4, rounded to 13 filled cells and 7 shaded ones.
                int filled = (int)Math.Round(pct / 100.0 * 20.0);
                chargeLine.Add(new Segment(new string(Glyph.Block, filled), barColor));
                chargeLine.Add(new Segment(new string(Glyph.Shade, 20 - filled), ConsoleColor.DarkGray));
                chargeLine.Add(new Segment(Fmt.F(" {0}%", pct), barColor));
            }
            else
            {
                chargeLine.Add(new Segment("n/a", null));
            }
            lines.Add(chargeLine);

            // A critical state is shown red even while charging.
            lines.Add(Line("State", live.State ?? "unknown", live.Critical ? ConsoleColor.Red
                : (live.IsCharging ? ConsoleColor.Green : (ConsoleColor?)null)));

            if (live.PowerWatts.HasValue)
            {
                lines.Add(Line(live.PowerDirection == "charge" ? "Charge rate" : "Power draw",
                    Fmt.Watts(live.PowerWatts.Value)));
            }
            else
            {
                lines.Add(Line("Power draw",
                    live.OnAc == true ? "n/a (on AC power)" : "n/a"));
            }

            // A time to empty takes precedence, then time to full, then the Windows estimate.
            if (live.TimeToEmptyMinutes.HasValue)
                lines.Add(Line("Time remaining", Fmt.Duration(live.TimeToEmptyMinutes.Value) + " to empty"));
            else if (live.TimeToFullMinutes.HasValue)
                lines.Add(Line("Time remaining", Fmt.Duration(live.TimeToFullMinutes.Value) + " to full (approx.)"));
            else if (live.WindowsEstimateMinutes.HasValue)
                lines.Add(Line("Time remaining", Fmt.Duration(live.WindowsEstimateMinutes.Value) + " (Windows estimate)"));
            else
                lines.Add(Line("Time remaining", "n/a"));

            lines.Add(Line("Voltage", live.VoltageV.HasValue ? Fmt.Volts(live.VoltageV.Value) : "n/a"));
            return lines;
        }

        private static List<Segment> Line(string key, string value, ConsoleColor? color = null)
        {
            return new List<Segment>
            {
                new Segment(key.Length > 0 ? "  " + key.PadRight(KeyWidth) : string.Empty, null),
                new Segment(value, color),
            };
        }

        /// <summary>Redraws a fixed block of lines in place, padding each to the console width.</summary>
        private static void DrawInPlace(ConsoleOut o, List<List<Segment>> lines, int top)
        {
            // Width is at least 20 and one column short of the buffer width.
            int width = Math.Max(20, Console.BufferWidth - 1);
            Console.SetCursorPosition(0, top);
            foreach (List<Segment> line in lines)
            {
                int drawn = 0;
                foreach (Segment part in line)
                {
                    if (part.Color.HasValue) o.Write(part.Text, part.Color.Value);
                    else o.Write(part.Text);
                    // Counts characters, not display width, to size the padding.
                    drawn += part.Text.Length;
                }
                // Trailing spaces erase leftovers from a longer value drawn earlier on the same
                // row; a row already at full width gets no padding.
                if (drawn < width) o.Write(new string(' ', width - drawn));
                o.Line();
            }
        }

        /// <summary>One compact log line, used when the output is redirected.</summary>
        private static string CompactLine(LiveSample sample)
        {
            // The full date is included because these lines accumulate as a log.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv);
            LiveAnalysis live = sample.Found ? Analyzer.AnalyzeLive(sample.State, sample.FullMWh) : null;
            if (live == null) return now + "  battery not reported";

            string estimate = live.TimeToEmptyMinutes.HasValue ? Fmt.Duration(live.TimeToEmptyMinutes.Value) + " to empty"
                : (live.TimeToFullMinutes.HasValue ? Fmt.Duration(live.TimeToFullMinutes.Value) + " to full" : "n/a");

            return Fmt.F("{0}  charge {1}  {2}  {3} {4}  remaining {5}",
                now,
                live.ChargePercent.HasValue ? live.ChargePercent.Value + "%" : "n/a",
                live.State,
                live.PowerDirection == "charge" ? "charge" : "draw",
                live.PowerWatts.HasValue ? Fmt.Watts(live.PowerWatts.Value) : "n/a",
                estimate);
        }

        /// <summary>
        /// Holds one piece of text and an optional colour; a null colour is written with the plain
        /// Write overload.
        /// </summary>
        private sealed class Segment
        {
            public Segment(string text, ConsoleColor? color) { Text = text; Color = color; }
            public string Text { get; private set; }
            public ConsoleColor? Color { get; private set; }
        }
    }
}
