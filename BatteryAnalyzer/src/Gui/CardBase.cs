/*
 * Draws the shared frame of a dashboard card and leaves the inside to subclasses. OnPaint clears
 * to the page colour, fills the rounded surface, paints an optional accent stripe, strokes the
 * border, draws the title row and then calls PaintContent. Subclasses report their height through
 * MeasureHeight and place their drawing inside ContentRect. SetTheme swaps the scaling theme,
 * passes it to child FlatButtons and lays out the children again before repainting.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BatteryAnalyzer.Gui
{
    // Shared look and layout behaviour for every dashboard card: an elevated surface with a hairline border,
    // an optional accent stripe clipped to the round corners, a title row, and a content region.
    internal abstract class CardBase : Control
    {
        private Theme theme;

        protected CardBase(Theme theme)
        {
            // Double buffering, with all painting done in the paint message, avoids flicker;
            // ResizeRedraw repaints the whole card on every size change because the layout depends
            // on Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            this.theme = theme;
            TabStop = false;
            BackColor = Palette.Page;
            Surface = Palette.Card;
            Edge = Palette.Border;
            Accent = Color.Empty;
        }

        protected Theme T { get { return theme; } }

        public string Title { get; set; }
        public string TitleNote { get; set; }
        public Color Surface { get; set; }
        public Color Edge { get; set; }
        // Empty means no accent stripe.
        public Color Accent { get; set; }

        public abstract int MeasureHeight(int width);
        protected abstract void PaintContent(Graphics g);

        protected int Pad { get { return T.S(18); } }
        /// <summary>
        /// Without a title the title row collapses to zero, so ContentRect begins right below the
        /// top padding.
        /// </summary>
        protected int TitleHeight { get { return string.IsNullOrEmpty(Title) ? 0 : T.S(32); } }

        protected Rectangle ContentRect
        {
            // Both sizes are clamped at zero, so a card smaller than twice the padding plus the
            // title row gets an empty rectangle rather than a negative size.
            get { return new Rectangle(Pad, Pad + TitleHeight, Math.Max(0, Width - Pad * 2), Math.Max(0, Height - Pad * 2 - TitleHeight)); }
        }

        public void SetTheme(Theme t)
        {
            theme = t;
            foreach (Control c in Controls)
            {
                // Only FlatButton children receive the new theme; any other child control keeps
                // its own.
                FlatButton b = c as FlatButton;
                if (b != null) b.SetTheme(t);
            }
            LayoutChildren();
            Invalidate();
        }

        protected virtual void LayoutChildren() { }

        // Children follow the card's size as soon as it changes.
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutChildren();
        }

        protected void AddButton(FlatButton b)
        {
            b.BackColor = Surface;
            Controls.Add(b);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);

            // The rectangle is inset by half a pixel so the one-pixel border stroke lands on whole
            // pixels and is not cut off at the right and bottom edges.
            RectangleF card = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            float radius = T.F(12);
            Ui.Fill(g, Surface, card, radius);

            if (Accent != Color.Empty)
            {
                using (GraphicsPath clip = Ui.Rounded(card, radius))
                {
                    // Saving and restoring the graphics state confines the rounded clip to the
                    // stripe, so the border, title and content painted afterwards are not clipped.
                    GraphicsState state = g.Save();
                    g.SetClip(clip);
                    using (SolidBrush brush = new SolidBrush(Accent))
                        g.FillRectangle(brush, 0, 0, T.F(5), Height);
                    g.Restore(state);
                }
            }

            Ui.Stroke(g, Edge, 1f, card, radius);

            if (!string.IsNullOrEmpty(Title))
            {
                Ui.TextAt(g, Title, T.CardTitle, Palette.Text, Pad, Pad - T.S(2));
                if (!string.IsNullOrEmpty(TitleNote))
                {
                    Size noteSize = Ui.Measure(TitleNote, T.Small);
                    Size titleSize = Ui.Measure(Title, T.CardTitle);
                    // The note is right-aligned, but it is pushed to the right of the title plus a
                    // 12-unit gap when the two would collide; TextFit then gets whatever width
                    // remains.
                    int noteX = Math.Max(Pad + titleSize.Width + T.S(12), Width - Pad - noteSize.Width);
                    Ui.TextFit(g, TitleNote, T.Small, Palette.Muted, noteX, Pad, Width - Pad - noteX);
                }
            }

            PaintContent(g);
        }
    }

}
