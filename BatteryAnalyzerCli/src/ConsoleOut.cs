/*
 * Writes text to the console, applying a foreground color only when the instance was built with
 * color switched on. Every colored write puts back the previous foreground color afterward, so
 * callers never need to reset it.
 */
using System;

namespace BatteryAnalyzer {
    // Console output that is colored only when color is switched on.
    internal sealed class ConsoleOut {
        private readonly bool useColor;

        public ConsoleOut(bool useColor) {
            this.useColor = useColor;
        }

        public bool UseColor { get { return useColor; } }

        public void Write(string text) { Console.Write(text); }

        public void Write(string text, ConsoleColor color) {
            if (!useColor) { Console.Write(text); return; }
            ConsoleColor previous = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.Write(text);
            Console.ForegroundColor = previous;
        }

        public void Line() { Console.WriteLine(); }
        public void Line(string text) { Console.WriteLine(text); }
        /// <summary>
        /// The color ends before the line break, so the newline itself is written uncolored.
        /// </summary>
        public void Line(string text, ConsoleColor color) { Write(text, color); Console.WriteLine(); }
    }
}
