/*
 * Draws the app's top strip as a custom-painted control that owns six FlatButtons and places them
 * itself. The constructor creates the buttons, adds them as children and calls ApplyTheme, which
 * rebuilds the scaled icon, sets the height and lays the buttons out. SetTheme passes the theme to
 * every button and then runs the same path. LayoutButtons packs the buttons from the right edge,
 * and ButtonsLeft then tells OnPaint how much width is left for the title and subtitle. The
 * liveVisible flag is read by both, so a hidden Live button leaves no gap.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BatteryAnalyzer.Gui
{
    // The strip at the top: app icon, title and the data source at the left, the actions at the
    // right.
    internal sealed class HeaderBar : Control
    {
        private const string Title = BatteryAnalyzer.Program.ProductName;

        private readonly FlatButton[] buttons;
        private Theme theme;
        private Bitmap icon;
        private string subtitle;
        // Kept apart from LiveButton.Visible, which reads false while the header itself is hidden.
        private bool liveVisible = true;

        public HeaderBar(Theme theme)
        {
            // OnPaint draws every pixel of the strip, so Windows' background erase is skipped, the
            // drawing is double-buffered, and any resize repaints the whole control.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            // The strip itself never takes the input focus.
            SetStyle(ControlStyles.Selectable, false);
            this.theme = theme;
            BackColor = Palette.Card;

            LiveButton = new FlatButton(theme, "Live", ButtonKind.Secondary, "\uE7F8");
            RefreshButton = new FlatButton(theme, "Refresh", ButtonKind.Secondary, "\uE72C");
            OpenButton = new FlatButton(theme, "Open report", ButtonKind.Primary, "\uE8E5");
            DemoButton = new FlatButton(theme, "Demo", ButtonKind.Secondary, "\uE768");
            MoreButton = new FlatButton(theme, "More", ButtonKind.Secondary, "\uE712");
            SiteButton = new FlatButton(theme, "lanmelio.com", ButtonKind.Link, "\uE774");
            // Left to right as they appear.
            buttons = new[] { LiveButton, RefreshButton, OpenButton, DemoButton, MoreButton, SiteButton };
            foreach (FlatButton b in buttons)
            {
                b.Compact = true;
                // This relies on BackColor having been set above, so it must stay after that
                // assignment.
                b.BackColor = BackColor;
                Controls.Add(b);
            }
            // This runs last because it needs both the theme field and the finished buttons array.
            ApplyTheme();
        }

        public FlatButton LiveButton { get; private set; }
        public FlatButton RefreshButton { get; private set; }
        public FlatButton OpenButton { get; private set; }
        public FlatButton DemoButton { get; private set; }
        public FlatButton MoreButton { get; private set; }
        public FlatButton SiteButton { get; private set; }

        // The data source line under the title.
        public string Subtitle
        {
            get { return subtitle; }
            set { subtitle = value; Invalidate(); }
        }

        /// <summary>
        /// The flag is stored before the layout runs, because LayoutButtons and ButtonsLeft read
        /// the flag and not LiveButton.Visible.
        /// </summary>
        public void SetLiveVisible(bool visible)
        {
            liveVisible = visible;
            LiveButton.Visible = visible;
            LayoutButtons();
            Invalidate();
        }

        public void SetTheme(Theme t)
        {
            theme = t;
            foreach (FlatButton b in buttons) b.SetTheme(t);
            ApplyTheme();
        }

        private void ApplyTheme()
        {
            // Every theme change creates a new bitmap, so the old one is disposed here before it
            // is replaced.
            if (icon != null) icon.Dispose();
            icon = Ui.AppIconBitmap(theme.S(36));
            // When the height changes, OnResize also lays the buttons out; the explicit call below
            // covers a theme change that keeps the same height.
            Height = theme.S(68);
            LayoutButtons();
            Invalidate();
        }

        private int Gutter { get { return theme.S(22); } }

        // Buttons are placed from the right edge leftwards, skipping hidden ones.
        private void LayoutButtons()
        {
            // The cursor starts one gutter in from the right. With a gutter of 22 and a gap of 8,
            // an 800-wide strip puts a 90-wide last button at x 688, and the next button ends at
            // 680.
            int x = Width - Gutter;
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                FlatButton b = buttons[i];
                // A hidden Live button gets neither a location nor a gap, so the visible buttons
                // close up.
                if (b == LiveButton && !liveVisible) continue;
                x -= b.Width;
                b.Location = new Point(x, (Height - b.Height) / 2);
                x -= theme.S(8);
            }
        }

        private int ButtonsLeft
        {
            get
            {
                // This reads the positions LayoutButtons left behind. With no visible button it
                // falls back to the right gutter.
                int left = Width - Gutter;
                foreach (FlatButton b in buttons)
                    if (b != LiveButton || liveVisible) left = Math.Min(left, b.Left);
                return left;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutButtons();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            // The icon is always set by the constructor's ApplyTheme, and it is centred
            // vertically.
            int iconTop = (Height - icon.Height) / 2;
            g.DrawImage(icon, Gutter, iconTop, icon.Width, icon.Height);

            // Title and subtitle share the room up to the first button and are cut to fit it.
            int x = Gutter + icon.Width + theme.S(12);
            int room = ButtonsLeft - theme.S(16) - x;
            Size titleSize = Ui.Measure(Title, theme.CardTitle);
            Size subSize = Ui.Measure("A", theme.Small);
            // Title and subtitle form one block with a one-unit gap, centred vertically. The
            // subtitle's line height is measured from a single letter, so it stays the same
            // whatever the subtitle says.
            int top = (Height - titleSize.Height - subSize.Height - theme.S(1)) / 2;
            Ui.TextFit(g, Title, theme.CardTitle, Palette.Text, x, top, room);
            Ui.TextFit(g, subtitle, theme.Small, Palette.Muted, x, top + titleSize.Height + theme.S(1), room);

            // The border sits on the last pixel row, Height - 1, because row Height lies outside
            // the control.
            using (Pen line = new Pen(Palette.Border, 1f))
                g.DrawLine(line, 0, Height - 1, Width, Height - 1);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && icon != null)
            {
                icon.Dispose();
                icon = null;
            }
            base.Dispose(disposing);
        }
    }
}
