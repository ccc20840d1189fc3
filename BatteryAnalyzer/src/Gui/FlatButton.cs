using System;
using System.Drawing;
using System.Windows.Forms;

namespace BatteryAnalyzer.Gui
{
    internal enum ButtonKind { Primary, Secondary, Link }

    // A flat pill button that sizes itself to its glyph and text. The glyph is a Segoe MDL2
    // Assets code point; where that font is missing (Mono, older Windows) it is left out rather
    // than drawn as boxes.
    internal sealed class FlatButton : Control
    {
        private const string GlyphFamily = "Segoe MDL2 Assets";
        private static bool? glyphFontInstalled;

        private readonly ButtonKind kind;
        private Theme theme;
        private Font glyphFont;
        private string glyph;
        private bool compact;
        private bool hover;
        private bool pressed;

        public FlatButton(Theme theme, string text, ButtonKind kind, string glyph)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            // A second click within the double-click time comes as DoubleClick; a button clicks on every click.
            DoubleClick += delegate { OnClick(EventArgs.Empty); };
            this.theme = theme;
            this.kind = kind;
            this.glyph = glyph;
            Text = text;
            Cursor = Cursors.Hand;
            Fit();
        }

        // Smaller font, height and padding, for buttons inside a row or a box.
        public bool Compact
        {
            get { return compact; }
            set { compact = value; Fit(); }
        }

        public string Glyph
        {
            get { return glyph; }
            set { glyph = value; Fit(); }
        }

        public void SetText(string text)
        {
            Text = text;
            Fit();
        }

        public void SetTheme(Theme t)
        {
            theme = t;
            Fit();
        }

        private static bool GlyphsAvailable
        {
            get
            {
                if (glyphFontInstalled == null) glyphFontInstalled = Theme.Installed(GlyphFamily);
                return glyphFontInstalled.Value;
            }
        }

        private bool ShowGlyph { get { return !string.IsNullOrEmpty(glyph) && GlyphsAvailable; } }
        private Font TextFont { get { return compact ? theme.SmallBold : theme.BodyBold; } }
        private int PadX { get { return theme.S(kind == ButtonKind.Link ? 8 : (compact ? 12 : 18)); } }
        private int GlyphGap { get { return theme.S(compact ? 6 : 8); } }

        // Recomputes the glyph font and the size; called whenever text, glyph, compactness or
        // theme change, since each changes the width.
        private void Fit()
        {
            if (glyphFont != null) glyphFont.Dispose();
            glyphFont = ShowGlyph ? new Font(GlyphFamily, theme.F(compact ? 12 : 14), FontStyle.Regular, GraphicsUnit.Pixel) : null;
            int w = PadX * 2 + Ui.Measure(Text, TextFont).Width;
            if (glyphFont != null) w += Ui.Measure(glyph, glyphFont).Width + (string.IsNullOrEmpty(Text) ? 0 : GlyphGap);
            Size = new Size(w, theme.S(compact ? 30 : 38));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            RectangleF box = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            float radius = kind == ButtonKind.Link ? theme.F(8) : box.Height / 2f;

            Color fore;
            switch (kind)
            {
                case ButtonKind.Primary:
                    Color back = !Enabled ? Palette.Track : (pressed || hover ? Palette.GreenDark : Palette.Green);
                    Ui.Fill(g, back, box, radius);
                    fore = Enabled ? Color.White : Palette.Faint;
                    break;
                case ButtonKind.Secondary:
                    Ui.Fill(g, Enabled && (hover || pressed) ? Palette.IndigoSoft : Palette.Card, box, radius);
                    Ui.Stroke(g, Enabled && hover ? Palette.Indigo : Palette.Border, 1f, box, radius);
                    fore = Enabled ? Palette.Indigo : Palette.Faint;
                    break;
                default:
                    if (Enabled && (hover || pressed)) Ui.Fill(g, Palette.IndigoSoft, box, radius);
                    fore = Enabled ? Palette.Indigo : Palette.Faint;
                    break;
            }
            if (Focused && ShowFocusCues)
                Ui.Stroke(g, Palette.Indigo, theme.F(2), new RectangleF(1.5f, 1.5f, Width - 3f, Height - 3f), radius);

            Size textSize = Ui.Measure(Text, TextFont);
            int x = PadX;
            if (glyphFont != null)
            {
                Size gs = Ui.Measure(glyph, glyphFont);
                Ui.TextAt(g, glyph, glyphFont, fore, x, (Height - gs.Height) / 2);
                x += gs.Width + GlyphGap;
            }
            Ui.TextAt(g, Text, TextFont, fore, x, (Height - textSize.Height) / 2);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        // Enter and Space click a focused button, as with a standard button.
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) OnClick(EventArgs.Empty);
            base.OnKeyUp(e);
        }

        // Cards paint text beside their buttons (the command beside Copy, the link beside Find),
        // so a button that moves or resizes repaints its parent, not only the uncovered strip.
        protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); if (Parent != null) Parent.Invalidate(); }
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); if (Parent != null) Parent.Invalidate(); }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing && glyphFont != null)
            {
                glyphFont.Dispose();
                glyphFont = null;
            }
            base.Dispose(disposing);
        }
    }
}
