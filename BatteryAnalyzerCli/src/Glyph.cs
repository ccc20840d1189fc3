namespace BatteryAnalyzer {
    // Characters that are not on a keyboard, kept in one place rather than
    // scattered as literals.
    internal static class Glyph {
        public const char Block = '█';
        public const char Shade = '░';
        public const char HLine = '─';
        public const char VLine = '│';
        public const char Corner = '└';
        public const char AxisTick = '┤';
        public const char Dot = '·';
        public const string Arrow = "→";
        public const string EmDash = "—";
        public const string Middot = "·";

        // Partial blocks in eighths: index 0 is empty, index 8 a full block.
        public static readonly char[] Eighths = { ' ', '▁', '▂', '▃', '▄', '▅', '▆', '▇', '█' };
    }
}
