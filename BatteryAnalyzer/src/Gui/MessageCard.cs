/*
 * Shows a centred status message inside a card: an icon, a heading, an optional subheading and
 * body, a row of action buttons, an optional command box with a copy button, and a collapsible
 * details panel. Callers fill a MessageSpec and pass it to Show, which swaps in its action
 * buttons, resets the copy and details state, and starts or stops the spinner before laying out
 * and repainting. One routine, Arrange, both measures the height and places the child controls, so
 * the two cannot drift apart. PaintContent walks the same vertical offsets to draw the text and
 * the boxes Arrange last recorded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BatteryAnalyzer.Gui {
    /// <summary>
    /// Content for one MessageCard.Show call; any text left null or empty makes the card skip that
    /// section.
    /// </summary>
    sealed class MessageSpec {
        public MessageSpec() {
            // Created here and never reassigned from outside, so Actions is never null and Show
            // can enumerate it without a check.
            Actions = new List<FlatButton>();
        }

        public MessageIcon Icon { get; set; }
        public string Heading { get; set; }
        public string Subheading { get; set; }
        public string Body { get; set; }
        public string CommandLabel { get; set; }
        public string Command { get; set; }
        public string DetailsLabel { get; set; }
        public string Details { get; set; }
        public int? Percent { get; set; }
        /// <summary>
        /// Buttons listed here are taken over by the card, which removes and disposes them on the
        /// next Show.
        /// </summary>
        public List<FlatButton> Actions { get; private set; }
    }

    /// <summary>
    /// Draws the shape for the icon kind, and the subheading colour also follows it.
    /// </summary>
    sealed class MessageCard : CardBase {
        readonly List<FlatButton> actions = new List<FlatButton>();
        readonly FlatButton copyButton;
        readonly FlatButton detailsButton;
        readonly Timer spinTimer;
        readonly Timer copiedTimer;
        /// <summary>
        /// Starts as an empty spec so layout and paint work before the first Show.
        /// </summary>
        MessageSpec spec = new MessageSpec();
        bool expanded;
        float spin;
        /// <summary>
        /// Last rectangles recorded by Arrange with apply set, read back by PaintContent; they stay
        /// zero-sized until the first layout.
        /// </summary>
        Rectangle commandBox, detailsBox;

        /// <summary>
        /// Raised when expanding or collapsing the details changes the card's height, so the owner
        /// can measure it again.
        /// </summary>
        public event EventHandler LayoutChangeRequested;

        public MessageCard(Theme t) : base(t) {
            copyButton = new FlatButton(t, "Copy command", ButtonKind.Secondary, "\uE8C8");
            copyButton.Compact = true;
            copyButton.Click += delegate { CopyCommand(); };
            AddButton(copyButton);

            detailsButton = new FlatButton(t, "Details", ButtonKind.Link, "\uE70D");
            detailsButton.Compact = true;
            // Toggles the details panel, swaps the chevron glyph, and lays out again because the
            // card's height changes.
            detailsButton.Click += delegate {
                expanded = !expanded;
                detailsButton.Glyph = expanded ? "\uE70E" : "\uE70D";
                LayoutChildren();
                Invalidate();
                EventHandler h = LayoutChangeRequested;
                if (h != null) h(this, EventArgs.Empty);
            };
            AddButton(detailsButton);

            spinTimer = new Timer();
            spinTimer.Interval = 50;
            // Turns 18 degrees every 50 ms, which is 20 ticks or one full turn per second.
            spinTimer.Tick += delegate { spin = (spin + 18f) % 360f; Invalidate(); };

            copiedTimer = new Timer();
            copiedTimer.Interval = 2000;
            // Puts the label back two seconds after a copy, and lays out again because the label
            // width changes.
            copiedTimer.Tick += delegate { copiedTimer.Stop(); copyButton.SetText("Copy command"); LayoutChildren(); };
        }

        public void Show(MessageSpec s) {
            // A null spec falls back to an empty one, which hides every optional section.
            spec = s ?? new MessageSpec();
            expanded = false;
            detailsButton.Glyph = "\uE70D";
            detailsButton.SetText(string.IsNullOrEmpty(spec.DetailsLabel) ? "Details" : spec.DetailsLabel);
            copyButton.SetText("Copy command");
            copiedTimer.Stop();
            foreach (FlatButton b in actions) {
                Controls.Remove(b);
                // Once a handle exists, disposal is queued with BeginInvoke so it runs after the
                // current call returns, which can still be inside one of these buttons' own Click
                // handlers.
                if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate { b.Dispose(); });
                else b.Dispose();
            }
            actions.Clear();
            foreach (FlatButton a in spec.Actions) {
                AddButton(a);
                actions.Add(a);
            }
            // The copy and details buttons are only visible when there is a command or details
            // text to act on.
            copyButton.Visible = !string.IsNullOrEmpty(spec.Command);
            detailsButton.Visible = !string.IsNullOrEmpty(spec.Details);
            if (spec.Icon == MessageIcon.Busy) spinTimer.Start(); else spinTimer.Stop();
            LayoutChildren();
            Invalidate();
        }

        /// <summary>
        /// Clipboard.SetText throws ExternalException when the clipboard cannot be opened and
        /// ThreadStateException off an STA thread; either way the label reports failure instead of
        /// the exception escaping.
        /// </summary>
        void CopyCommand() {
            if (string.IsNullOrEmpty(spec.Command)) return;
            try {
                Clipboard.SetText(spec.Command);
                copyButton.SetText("Copied");
            } catch (System.Runtime.InteropServices.ExternalException) {
                copyButton.SetText("Copy failed");
            } catch (System.Threading.ThreadStateException) {
                copyButton.SetText("Copy failed");
            }
            LayoutChildren();
            // Stop then Start restarts the two-second countdown, so repeated clicks keep the new
            // label up for two full seconds.
            copiedTimer.Stop();
            copiedTimer.Start();
        }

        /// <summary>
        /// Text column width is the card width less 40 on each side, but never below 120. If T.S
        /// returned its argument, width 600 gives 520 and width 150 gives 120.
        /// </summary>
        int Inner(int width) { return Math.Max(T.S(120), width - T.S(40) * 2); }

        /// <summary>
        /// Runs the whole vertical layout; with apply false it only returns the height, with apply
        /// true it also moves buttons and records commandBox and detailsBox. The starting y sits
        /// below the icon: 34 top margin, 64 icon, 18 gap.
        /// </summary>
        int Arrange(int width, bool apply) {
            int inner = Inner(width);
            int left = (width - inner) / 2;
            int y = T.S(34) + T.S(64) + T.S(18);
            y += Ui.WrappedHeight(spec.Heading, T.AppTitle, inner) + T.S(4);
            if (!string.IsNullOrEmpty(spec.Subheading)) y += Ui.WrappedHeight(spec.Subheading, T.BodyBold, inner) + T.S(4);
            if (!string.IsNullOrEmpty(spec.Body)) y += T.S(6) + Ui.WrappedHeight(spec.Body, T.Body, inner);
            y += T.S(20);

            // Wraps the buttons greedily into centred rows. With inner 300, gap 10 and three
            // 120-wide buttons, the first two take 250, and 250+10+120 exceeds 300, so the third
            // starts a new row. The first button of a row is always placed, even if it is wider
            // than inner.
            if (actions.Count > 0) {
                int gap = T.S(10);
                List<List<FlatButton>> rows = new List<List<FlatButton>>();
                List<FlatButton> row = new List<FlatButton>();
                int rowWidth = 0;
                foreach (FlatButton b in actions) {
                    if (row.Count > 0 && rowWidth + gap + b.Width > inner) {
                        rows.Add(row);
                        row = new List<FlatButton>();
                        rowWidth = 0;
                    }
                    rowWidth += (row.Count > 0 ? gap : 0) + b.Width;
                    row.Add(b);
                }
                rows.Add(row);
                foreach (List<FlatButton> r in rows) {
                    int total = r.Sum(b => b.Width) + gap * (r.Count - 1);
                    int x = (width - total) / 2;
                    foreach (FlatButton b in r) {
                        if (apply) b.Location = new Point(x, y);
                        x += b.Width + gap;
                    }
                    // Row height is taken from the row's first button.
                    y += r[0].Height + gap;
                }
                y += T.S(12);
            }

            if (!string.IsNullOrEmpty(spec.Command)) {
                // The 8 added after the label matches the offset PaintContent uses to draw the
                // label above commandBox.
                if (!string.IsNullOrEmpty(spec.CommandLabel)) y += Ui.WrappedHeight(spec.CommandLabel, T.Small, inner) + T.S(8);
                int boxHeight = T.S(46);
                int textWidth = Ui.Measure(spec.Command, T.Mono).Width;
                // The box is sized to the command text plus the copy button and 40 of padding,
                // capped at inner width; longer commands are fitted at paint time.
                int boxWidth = Math.Min(inner, textWidth + copyButton.Width + T.S(40));
                Rectangle box = new Rectangle((width - boxWidth) / 2, y, boxWidth, boxHeight);
                if (apply) {
                    commandBox = box;
                    copyButton.BackColor = Palette.GreySoft;
                    copyButton.Location = new Point(box.Right - copyButton.Width - T.S(8), box.Top + (boxHeight - copyButton.Height) / 2);
                }
                y += boxHeight + T.S(14);
            }

            if (!string.IsNullOrEmpty(spec.Details)) {
                if (apply) detailsButton.Location = new Point((width - detailsButton.Width) / 2, y);
                y += detailsButton.Height + T.S(6);
                if (expanded) {
                    // Measured at inner minus 28 to match the 14 of horizontal padding on each
                    // side that PaintContent uses inside detailsBox.
                    int h = Ui.WrappedHeight(spec.Details, T.Small, inner - T.S(28)) + T.S(24);
                    if (apply) detailsBox = new Rectangle(left, y, inner, h);
                    y += h + T.S(8);
                }
            }
            return y + T.S(22);
        }

        public override int MeasureHeight(int width) { return Arrange(width, false); }

        /// <summary>
        /// Skipped while the width is still zero, because Inner would otherwise clamp to its
        /// minimum and record rectangles for a card that has no size yet.
        /// </summary>
        protected override void LayoutChildren() {
            if (Width > 0) Arrange(Width, true);
        }

        protected override void PaintContent(Graphics g) {
            int inner = Inner(Width);
            int left = (Width - inner) / 2;
            float iconSize = T.F(64);
            RectangleF icon = new RectangleF((Width - iconSize) / 2f, T.F(34), iconSize, iconSize);
            DrawIcon(g, icon);

            // Must repeat Arrange's offsets exactly, or the text would overlap the buttons Arrange
            // placed.
            int y = T.S(34) + T.S(64) + T.S(18);
            TextFormatFlags centered = TextFormatFlags.HorizontalCenter | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
            int h = Ui.WrappedHeight(spec.Heading, T.AppTitle, inner);
            Ui.Text(g, spec.Heading, T.AppTitle, Palette.Text, new Rectangle(left, y, inner, h + T.S(2)), centered);
            y += h + T.S(4);
            if (!string.IsNullOrEmpty(spec.Subheading)) {
                h = Ui.WrappedHeight(spec.Subheading, T.BodyBold, inner);
                // FileProblem uses amber, Ups uses dark green, and every other icon kind uses
                // indigo.
                Color c = spec.Icon == MessageIcon.FileProblem ? Palette.Amber : spec.Icon == MessageIcon.Ups ? Palette.GreenDark : Palette.Indigo;
                Ui.Text(g, spec.Subheading, T.BodyBold, c, new Rectangle(left, y, inner, h + T.S(2)), centered);
                y += h + T.S(4);
            }
            if (!string.IsNullOrEmpty(spec.Body)) {
                y += T.S(6);
                h = Ui.WrappedHeight(spec.Body, T.Body, inner);
                Ui.Text(g, spec.Body, T.Body, Palette.Muted, new Rectangle(left, y, inner, h + T.S(2)), centered);
            }

            // commandBox.Width > 0 stops the box from being drawn before Arrange has run with
            // apply set.
            if (!string.IsNullOrEmpty(spec.Command) && commandBox.Width > 0) {
                if (!string.IsNullOrEmpty(spec.CommandLabel)) {
                    int lh = Ui.WrappedHeight(spec.CommandLabel, T.Small, inner);
                    Ui.Text(g, spec.CommandLabel, T.Small, Palette.Muted, new Rectangle(left, commandBox.Top - lh - T.S(8), inner, lh + T.S(2)), centered);
                }
                Ui.Fill(g, Palette.GreySoft, commandBox, T.F(10));
                Ui.Stroke(g, Palette.Border, 1, new RectangleF(commandBox.X + 0.5f, commandBox.Y + 0.5f, commandBox.Width - 1, commandBox.Height - 1), T.F(10));
                // Leaves room for the text between its 16 left inset and the copy button, with 8
                // to spare.
                int available = copyButton.Left - commandBox.Left - T.S(24);
                Size commandSize = Ui.Measure(spec.Command, T.Mono);
                Ui.TextFit(g, spec.Command, T.Mono, Palette.Text, commandBox.Left + T.S(16), commandBox.Top + (commandBox.Height - commandSize.Height) / 2, available);
            }

            if (expanded && !string.IsNullOrEmpty(spec.Details) && detailsBox.Width > 0) {
                Ui.Fill(g, Palette.GreySoft, detailsBox, T.F(10));
                Ui.Wrapped(g, spec.Details, T.Small, Palette.Muted, new Rectangle(detailsBox.Left + T.S(14), detailsBox.Top + T.S(12), detailsBox.Width - T.S(28), detailsBox.Height - T.S(16)));
            }
        }

        void DrawIcon(Graphics g, RectangleF icon) {
            float side = icon.Width;
            switch (spec.Icon) {
                case MessageIcon.Busy:
                    Ui.Spinner(g, new RectangleF(icon.X + side * 0.15f, icon.Y + side * 0.15f, side * 0.7f, side * 0.7f), spin, Palette.Indigo, T.F(4));
                    break;
                case MessageIcon.Desktop: {
                    Ui.Fill(g, Palette.IndigoSoft, icon, side / 2f);
                    RectangleF box = new RectangleF(icon.X + side * 0.24f, icon.Y + side * 0.26f, side * 0.52f, side * 0.34f);
                    using (Pen p = new Pen(Palette.Indigo, T.F(2.4))) {
                        p.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                        using (var path = Ui.Rounded(box, T.F(3))) g.DrawPath(p, path);
                        float mid = icon.X + side / 2f;
                        g.DrawLine(p, mid, box.Bottom, mid, box.Bottom + side * 0.10f);
                        g.DrawLine(p, mid - side * 0.12f, box.Bottom + side * 0.12f, mid + side * 0.12f, box.Bottom + side * 0.12f);
                    }
                    // Six points forming a bolt, centred on the screen shape, with u set to 60
                    // percent of its height.
                    float cx = icon.X + side / 2f, cy = box.Y + box.Height / 2f, u = box.Height * 0.6f;
                    PointF[] bolt = new PointF[] {
                        new PointF(cx + u * 0.12f, cy - u / 2f), new PointF(cx - u * 0.26f, cy + u * 0.06f),
                        new PointF(cx, cy + u * 0.06f), new PointF(cx - u * 0.12f, cy + u / 2f),
                        new PointF(cx + u * 0.26f, cy - u * 0.06f), new PointF(cx, cy - u * 0.06f)
                    };
                    using (SolidBrush b = new SolidBrush(Palette.Green)) g.FillPolygon(b, bolt);
                    break;
                }
                case MessageIcon.Ups: {
                    Ui.Fill(g, Palette.GreenSoft, icon, side / 2f);
                    float w = side * 0.56f, h = side * 0.30f;
                    // Clamped to 0..100 before scaling, so 130 draws a full battery and -5 an
                    // empty one; without a percent the level shows as 0.6.
                    float fraction = spec.Percent != null ? Math.Max(0, Math.Min(100, spec.Percent.Value)) / 100f : 0.6f;
                    Ui.Battery(g, new RectangleF(icon.X + (side - w) / 2f, icon.Y + (side - h) / 2f, w, h), fraction, Palette.Green, Palette.GreenDark, T.F(2), true);
                    break;
                }
                case MessageIcon.FileProblem: {
                    Ui.Fill(g, Palette.AmberSoft, icon, side / 2f);
                    RectangleF doc = new RectangleF(icon.X + side * 0.32f, icon.Y + side * 0.22f, side * 0.36f, side * 0.46f);
                    using (Pen p = new Pen(Palette.Amber, T.F(2.2))) {
                        p.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                        using (var path = Ui.Rounded(doc, T.F(3))) g.DrawPath(p, path);
                        g.DrawLine(p, doc.Left + side * 0.07f, doc.Top + side * 0.12f, doc.Right - side * 0.07f, doc.Top + side * 0.12f);
                        g.DrawLine(p, doc.Left + side * 0.07f, doc.Top + side * 0.21f, doc.Right - side * 0.11f, doc.Top + side * 0.21f);
                    }
                    // A badge centred on the page's bottom-right corner holds a white stroke and
                    // dot.
                    float mark = side * 0.13f, mx = doc.Right, my = doc.Bottom;
                    Ui.Dot(g, Palette.Amber, mx, my, mark);
                    using (Pen p = new Pen(Color.White, T.F(2))) {
                        p.StartCap = p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        g.DrawLine(p, mx, my - mark * 0.5f, mx, my + mark * 0.1f);
                    }
                    Ui.Dot(g, Color.White, mx, my + mark * 0.48f, T.F(1.3));
                    break;
                }
                default: {
                    Ui.Fill(g, Palette.IndigoSoft, icon, side / 2f);
                    float w = side * 0.56f, h = side * 0.30f;
                    Ui.Battery(g, new RectangleF(icon.X + (side - w) / 2f, icon.Y + (side - h) / 2f, w, h), 0.6f, Palette.Indigo, Palette.Indigo, T.F(2), false);
                    break;
                }
            }
        }

        /// <summary>
        /// The timers are owned only by this card, so they are disposed here alongside the base
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                spinTimer.Dispose();
                copiedTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
