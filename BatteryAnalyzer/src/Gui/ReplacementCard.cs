/*
 * Lists replacement battery suggestions from an online lookup held in an AnalysisResult, with an
 * Open button per row, an optional link for the user's laptop, and a button to see all results on
 * the site. The string OnlineStatus selects the display: "pending" shows a spinner, "ok" shows the
 * rows, and other values show a one-line explanation. SetData rebuilds the row buttons and labels,
 * then lays out and repaints. MeasureHeight, LayoutChildren and PaintContent all take their sizes
 * from RowCount, LaptopRowHeight and BodyHeight, so their figures stay in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BatteryAnalyzer.Gui {
    // Suggestions from lanmelio.com.
    sealed class ReplacementCard : CardBase {
        /// <summary>
        /// At most this many suggestions get a row; the rest are counted in the "+N more" note.
        /// </summary>
        const int MaxRows = 5;
        readonly List<FlatButton> rowButtons = new List<FlatButton>();
        readonly FlatButton allButton;
        readonly FlatButton laptopButton;
        readonly Timer spinTimer;
        AnalysisResult result;
        float spin;
        bool hasLaptop;

        public ReplacementCard(Theme t) : base(t) {
            Title = "Replacement batteries";
            TitleNote = "from lanmelio.com";

            allButton = new FlatButton(t, "See all on lanmelio.com", ButtonKind.Secondary, "\uE774");
            allButton.Click += delegate {
                if (result != null) Links.Open(FindForm(), AllUrl);
            };
            AddButton(allButton);

            laptopButton = new FlatButton(t, "Your laptop", ButtonKind.Link, "\uE7F8");
            laptopButton.Visible = false;
            laptopButton.Click += delegate {
                OnlineResult online = Online;
                if (online != null && online.Laptop != null) Links.Open(FindForm(), online.Laptop.Url ?? AllUrl);
            };
            AddButton(laptopButton);

            spinTimer = new Timer();
            spinTimer.Interval = 50;
            spinTimer.Tick += delegate {
                spin = (spin + 18f) % 360f;
                // Repaints only a 60-high strip under the title, where PaintContent draws the
                // spinner.
                Invalidate(new Rectangle(0, TitleHeight, Width, T.S(60)));
            };
        }

        /// <summary>
        /// No result yet counts as "pending".
        /// </summary>
        string Status { get { return result != null ? result.OnlineStatus : "pending"; } }
        /// <summary>
        /// Non-null only when the status is "ok", so code that gets a non-null Online also has a
        /// non-null result.
        /// </summary>
        OnlineResult Online { get { return result != null && result.OnlineStatus == "ok" ? result.Online : null; } }
        /// <summary>
        /// Prefers the part page, then the search page, then the result's own replacement URL. It
        /// reads result without a null check, so callers check result or Online first.
        /// </summary>
        string AllUrl {
            get {
                OnlineResult online = Online;
                if (online != null && online.Part != null && online.Part.Url != null) return online.Part.Url;
                if (online != null && online.SearchUrl != null) return online.SearchUrl;
                return result.ReplacementUrl;
            }
        }
        /// <summary>
        /// With 8 suggested batteries this gives 5; with no usable online data it gives 0.
        /// </summary>
        int RowCount { get { return Online == null ? 0 : Math.Min(MaxRows, Online.Batteries.Count); } }

        public void SetData(AnalysisResult r) {
            result = r;
            // Old row buttons are removed and disposed before one Open button is built per shown
            // row.
            foreach (FlatButton b in rowButtons) {
                Controls.Remove(b);
                b.Dispose();
            }
            rowButtons.Clear();
            for (int i = 0; i < RowCount; i++) {
                OnlineBattery battery = Online.Batteries[i];
                FlatButton open = new FlatButton(T, "Open", ButtonKind.Secondary, "\uE8A7");
                open.Compact = true;
                open.Enabled = battery.Url != null;
                // Copied into a per-iteration local so each Click handler opens its own row's
                // link.
                string url = battery.Url;
                open.Click += delegate { Links.Open(FindForm(), url); };
                AddButton(open);
                rowButtons.Add(open);
            }

            OnlineLaptop laptop = Online != null ? Online.Laptop : null;
            hasLaptop = laptop != null;
            laptopButton.Visible = hasLaptop;
            if (hasLaptop) {
                string label = "Your laptop: " + laptop.Name;
                // The count picks the singular "battery" for 1 and "batteries" otherwise.
                if (laptop.BatteryCount != null) label += Fmt.F(" — see all {0} compatible {1}", laptop.BatteryCount.Value, laptop.BatteryCount.Value == 1 ? "battery" : "batteries");
                laptopButton.SetText(label);
                laptopButton.Enabled = laptop.Url != null;
            }

            string state = Status;
            if (state == "pending") spinTimer.Start(); else spinTimer.Stop();
            if (state == "ok" && Online != null && Online.Part != null && Online.Part.Url != null && Online.Part.BatteryCount != null) {
                allButton.SetText(Fmt.F("See all {0} on lanmelio.com", Online.Part.BatteryCount.Value));
            } else if (state == "ok" && Online != null) {
                allButton.SetText("See all on lanmelio.com");
            } else if (state == "skipped") {
                allButton.SetText("Open lanmelio.com");
            } else {
                allButton.SetText(result != null && result.BatteryName != null ? "Search lanmelio.com for " + Shorten(result.BatteryName) : "Open lanmelio.com");
            }
            // Hidden while pending, matching MeasureHeight, which leaves out its height in that
            // state.
            allButton.Visible = state != "pending";
            LayoutChildren();
            Invalidate();
        }

        /// <summary>
        /// Names longer than 28 characters keep their first 27 plus an ellipsis, so the result is
        /// 28 characters.
        /// </summary>
        static string Shorten(string s) { return s.Length > 28 ? s.Substring(0, 27) + "…" : s; }

        int RowHeight { get { return T.S(60); } }
        int LaptopRowHeight { get { return hasLaptop ? T.S(46) : 0; } }
        /// <summary>
        /// With the laptop row and 3 rows this is 46 + 3*60; with no rows it keeps 40 for the
        /// message line, before T.S scaling.
        /// </summary>
        int BodyHeight {
            get {
                int rows = RowCount;
                if (rows > 0) return LaptopRowHeight + rows * RowHeight;
                return LaptopRowHeight + T.S(40);
            }
        }

        public override int MeasureHeight(int width) {
            int h = Pad * 2 + TitleHeight + BodyHeight;
            if (Status != "pending") h += T.S(14) + allButton.Height;
            return h;
        }

        protected override void LayoutChildren() {
            int y = Pad + TitleHeight;
            // Centred in the laptop row, then nudged 6 left and 4 up.
            laptopButton.Location = new Point(Pad - T.S(6), y + (LaptopRowHeight - laptopButton.Height) / 2 - T.S(4));
            y += LaptopRowHeight;
            for (int i = 0; i < rowButtons.Count; i++) {
                FlatButton b = rowButtons[i];
                // Right-aligned and centred vertically in each row.
                b.Location = new Point(Width - Pad - b.Width, y + i * RowHeight + (RowHeight - b.Height) / 2);
            }
            // Placed 14 below the body, the same gap MeasureHeight adds.
            allButton.Location = new Point(Pad, Pad + TitleHeight + BodyHeight + T.S(14));
        }

        protected override void PaintContent(Graphics g) {
            Rectangle inner = ContentRect;
            string state = Status;
            if (state == "pending") {
                float size = T.F(18);
                Ui.Spinner(g, new RectangleF(inner.Left + T.F(1), inner.Top + T.F(8), size, size), spin, Palette.Indigo, T.F(2.5));
                Ui.TextAt(g, "Loading suggestions from lanmelio.com…", T.Body, Palette.Muted, inner.Left + T.S(30), inner.Top + T.S(8));
                return;
            }
            // Once the status is no longer pending, result is non-null, so the message branches
            // can read it directly.
            if (RowCount == 0) {
                string message;
                if (state == "offline") message = "Online lookup is turned off (--offline).";
                else if (state == "skipped") message = "There is no battery part number to look up.";
                else if (state == "ok") message = "No matching batteries were found for " + (result.Online != null && result.Online.Query != null ? result.Online.Query : result.BatteryName) + ".";
                else message = "Online lookup unavailable" + (string.IsNullOrEmpty(result.OnlineMessage) ? "." : " (" + result.OnlineMessage + ").");
                Ui.TextFit(g, message, T.Body, Palette.Muted, inner.Left, inner.Top + LaptopRowHeight + T.S(8), inner.Width);
                return;
            }
            int y = inner.Top + LaptopRowHeight;
            if (hasLaptop) {
                using (Pen p = new Pen(Palette.Track, 1)) g.DrawLine(p, inner.Left, y - T.S(4), inner.Right, y - T.S(4));
            }
            // Text stops 16 before the button column; the first button's width serves for every
            // row because all are built with the same label.
            int maxTextRight = Width - Pad - (rowButtons.Count > 0 ? rowButtons[0].Width : 0) - T.S(16);
            for (int i = 0; i < RowCount; i++) {
                OnlineBattery b = Online.Batteries[i];
                if (i > 0) using (Pen p = new Pen(Palette.Track, 1)) g.DrawLine(p, inner.Left, y, inner.Right, y);
                int x = inner.Left;
                int top = y + T.S(10);
                // Falls back to the title, then to the word "battery".
                string pn = b.PartNumber ?? b.Title ?? "battery";
                Size pnSize = Ui.Measure(pn, T.BodyBold);
                Ui.TextFit(g, pn, T.BodyBold, Palette.Text, x, top, Math.Max(0, maxTextRight - x));
                x += Math.Min(pnSize.Width, Math.Max(0, maxTextRight - x)) + T.S(10);
                // The kind chip is drawn only while at least 80 remain before maxTextRight;
                // "original", matched case-insensitively, is shown in green and any other kind in
                // indigo.
                if (b.Kind != null && x < maxTextRight - T.S(80)) {
                    bool orig = string.Equals(b.Kind, "original", StringComparison.OrdinalIgnoreCase);
                    x += Ui.Chip(g, T, b.Kind, orig ? Palette.GreenDark : Palette.Indigo, orig ? Palette.GreenSoft : Palette.IndigoSoft, x, top - T.S(1)) + T.S(10);
                }
                List<string> stats = new List<string>();
                if (b.VoltageV != null) stats.Add(Fmt.F("{0:0.##} V", b.VoltageV.Value));
                if (b.CapacityWh != null) stats.Add(Fmt.F("{0:0.#} Wh", b.CapacityWh.Value));
                if (b.ModelCount != null) stats.Add(Fmt.F("{0} {1}", b.ModelCount.Value, b.ModelCount.Value == 1 ? "model" : "models"));
                if (stats.Count > 0 && x < maxTextRight) Ui.TextFit(g, string.Join("  ·  ", stats), T.Body, Palette.Muted, x, top, maxTextRight - x);

                string sub = b.Title ?? string.Empty;
                // Adds up to two fitted models, joining with a dash after a title or starting with
                // "Fits" when there is none.
                if (b.TopModels.Count > 0) sub = sub + (sub.Length > 0 ? "  —  fits " : "Fits ") + string.Join(", ", b.TopModels.Take(2));
                Ui.TextFit(g, sub, T.Small, Palette.Faint, inner.Left, top + T.S(23), Math.Max(0, maxTextRight - inner.Left));
                y += RowHeight;
            }
            int partCount = Online.Part != null && Online.Part.BatteryCount != null ? Online.Part.BatteryCount.Value : 0;
            // Takes the larger of the returned list and the part's reported total: 5 rows shown, 7
            // returned and 12 reported give "+7 more on the site".
            int more = Math.Max(Online.Batteries.Count, partCount);
            if (more > RowCount) {
                string note = Fmt.F("+{0} more on the site", more - RowCount);
                Size noteSize = Ui.Measure(note, T.Small);
                Ui.TextAt(g, note, T.Small, Palette.Muted, allButton.Right + T.S(14), allButton.Top + (allButton.Height - noteSize.Height) / 2);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) spinTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
