/*
 * Runs the analyzer's main window: a header bar above a scrolling page that shows either a grid of
 * dashboard cards or a single message card. Loading runs on the thread pool and hands a
 * LoadOutcome back to the UI thread through Post. There, OnLoaded picks the dashboard or a message
 * view. Each load bumps loadSeq, so results from an older load, lookup or live sample are dropped
 * when they arrive. After a live load, a five-second timer refreshes the live card, and an online
 * lookup fills the replacement card later. ArrangePage places every card for the scroll host, and
 * DPI changes rebuild the shared Theme and hand it to every control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;

namespace BatteryAnalyzer.Gui
{
    internal sealed class MainForm : Form
    {
        private const string SiteUrl = BatteryAnalyzer.Program.Website + "/?utm_source=analyzer";

        /// <summary>
        /// WM_DPICHANGED, handled in WndProc, and the SetWindowPos flags used there to keep z-order
        /// and activation unchanged while the window is moved to its new size.
        /// </summary>
        private const int WmDpiChanged = 0x02E0;
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpNoActivate = 0x0010;

        private readonly Options options;
        /// <summary>
        /// Not readonly because ApplyDpi swaps in a new Theme on every DPI change; the form owns
        /// the current instance and disposes it in Dispose.
        /// </summary>
        private Theme theme;

        private readonly HeaderBar header;
        private readonly ScrollHost host;
        private readonly PageSurface page;

        private readonly NoticeCard notice;
        private readonly GaugeCard gauge;
        private readonly CapacityCard capacity;
        private readonly CyclesCard cycles;
        private readonly LiveCard live;
        private readonly IdentityCard identity;
        private readonly RuntimeCard runtime;
        private readonly HistoryCard history;
        private readonly RecommendationCard recommendation;
        private readonly ReplacementCard replacement;
        private readonly MessageCard message;
        /// <summary>
        /// The cards that take part in the dashboard view, in display order; the message card is
        /// kept out so SetView can toggle the two views separately.
        /// </summary>
        private readonly CardBase[] dashboardCards;

        private readonly ContextMenuStrip moreMenu;
        private readonly ToolStripMenuItem exportItem;
        private readonly ToolStripMenuItem dataItem;

        private readonly System.Windows.Forms.Timer liveTimer;
        private readonly System.Windows.Forms.ToolTip toolTip;
        private readonly IntPtr iconHandle;
        private readonly Icon appIcon;

        private enum SourceKind { Live, Demo, Report }
        private enum ViewKind { Loading, Dashboard, Message }

        /// <summary>
        /// Starts at Loading, so the first LoadSource call shows the busy message instead of
        /// keeping an empty dashboard on screen.
        /// </summary>
        private ViewKind view = ViewKind.Loading;
        private SourceKind kind = SourceKind.Live;
        private string reportPath;
        /// <summary>
        /// The analysis currently on the dashboard, or null when a message view is showing. Timer
        /// and lookup callbacks compare against it by reference to spot stale work.
        /// </summary>
        private AnalysisResult result;

        /// <summary>
        /// Incremented once per LoadSource call. Background callbacks remember the value they
        /// started with and do nothing if it has moved on.
        /// </summary>
        private int loadSeq;
        /// <summary>
        /// True while a live sample is being read, so timer ticks don't queue overlapping reads.
        /// </summary>
        private bool sampleBusy;
        private bool initialLoadStarted;
        /// <summary>
        /// The last subtitle given to a message view, used by SourceSubtitle when no result is
        /// loaded.
        /// </summary>
        private string messageSubtitle;

        public MainForm(Options options)
        {
            this.options = options;
            // A placeholder at 96 DPI; OnHandleCreated replaces it with one for the monitor's real
            // DPI.
            this.theme = new Theme(96);

            Text = BatteryAnalyzer.Program.ProductName;
            // WinForms autoscaling is off; sizes come from the Theme instead, which ApplyDpi
            // rebuilds when the DPI changes.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Palette.Page;
            Font = theme.Body;
            DoubleBuffered = true;

            // GetHicon creates an unmanaged icon handle, and Icon.FromHandle does not take
            // ownership of it, so Dispose has to destroy iconHandle itself.
            using (Bitmap bmp = Ui.AppIconBitmap(32)) { iconHandle = bmp.GetHicon(); }
            appIcon = Icon.FromHandle(iconHandle);
            Icon = appIcon;

            header = new HeaderBar(theme) { Dock = DockStyle.Top };

            host = new ScrollHost(theme) { Dock = DockStyle.Fill };
            page = new PageSurface();
            host.SetContent(page);
            // The scroll host calls ArrangePage with the page width to position the cards and
            // learn the page height.
            host.Arrange = ArrangePage;

            notice = new NoticeCard(theme);
            gauge = new GaugeCard(theme);
            capacity = new CapacityCard(theme);
            cycles = new CyclesCard(theme);
            live = new LiveCard(theme);
            identity = new IdentityCard(theme);
            runtime = new RuntimeCard(theme);
            history = new HistoryCard(theme);
            recommendation = new RecommendationCard(theme);
            replacement = new ReplacementCard(theme);
            message = new MessageCard(theme);
            // The message card can change its own height, for example when its details are shown
            // or hidden, so it asks the host to run ArrangePage again.
            message.LayoutChangeRequested += (s, e) => host.Relayout();

            dashboardCards = new CardBase[]
            {
                notice, gauge, capacity, cycles, live, identity, runtime, history, recommendation, replacement
            };
            foreach (CardBase c in dashboardCards)
            {
                // Dashboard cards start hidden; SetView makes them visible once a result is shown.
                c.Visible = false;
                page.Controls.Add(c);
            }
            page.Controls.Add(message);

            // The fill-docked host is added before the top-docked header so that WinForms docks
            // the header first, and the host takes only the space below it.
            Controls.Add(host);
            Controls.Add(header);

            moreMenu = new ContextMenuStrip();
            dataItem = new ToolStripMenuItem("About this data…", null, delegate { ShowDataInfo(); });
            // Export and data details need a loaded result, so ShowDashboard enables them and
            // ShowMessage disables them again.
            dataItem.Enabled = false;
            exportItem = new ToolStripMenuItem("Export HTML report…", null, delegate { ExportHtml(); });
            exportItem.ShortcutKeyDisplayString = "Ctrl+S";
            exportItem.Enabled = false;
            moreMenu.Items.Add(dataItem);
            moreMenu.Items.Add(exportItem);
            moreMenu.Items.Add(new ToolStripSeparator());
            moreMenu.Items.Add(new ToolStripMenuItem("About " + BatteryAnalyzer.Program.ProductName, null, delegate { ShowAbout(); }));

            // Header actions are deferred with BeginInvoke, so the load or dialog starts after the
            // click handler has returned. Refresh reloads whatever source and path are current.
            header.LiveButton.Click += delegate { Defer(delegate { LoadSource(SourceKind.Live, null); }); };
            header.RefreshButton.Click += delegate { Defer(delegate { LoadSource(kind, reportPath); }); };
            header.OpenButton.Click += delegate { Defer(OpenReport); };
            header.DemoButton.Click += delegate { Defer(delegate { LoadSource(SourceKind.Demo, null); }); };
            header.MoreButton.Click += delegate
            {
                // Opens the menu below the More button, aligned to its right edge, with a small
                // theme-sized gap.
                moreMenu.Show(header.MoreButton, new Point(header.MoreButton.Width, header.MoreButton.Height + theme.S(4)), ToolStripDropDownDirection.BelowLeft);
            };
            header.SiteButton.Click += delegate { Links.Open(this, SiteUrl); };
            // Hidden at start; ShowDashboard shows the Live button only when the data doesn't
            // already come from this PC.
            header.SetLiveVisible(false);

            toolTip = new System.Windows.Forms.ToolTip();
            toolTip.SetToolTip(header.LiveButton, "Analyze this PC's battery");
            toolTip.SetToolTip(header.RefreshButton, "Refresh (F5)");
            toolTip.SetToolTip(header.OpenButton, "Open a saved battery report (Ctrl+O)");
            toolTip.SetToolTip(header.DemoButton, "Show the built-in demo");
            toolTip.SetToolTip(header.MoreButton, "More: data details, export, about");
            toolTip.SetToolTip(header.SiteButton, "Open lanmelio.com, the laptop replacement-battery finder");

            liveTimer = new System.Windows.Forms.Timer();
            // Five seconds between live samples; the timer runs only while a live result is on the
            // dashboard.
            liveTimer.Interval = 5000;
            liveTimer.Tick += OnLiveTick;
        }

        /// <summary>
        /// The dashboard cards plus the message card, so a theme change reaches every card.
        /// </summary>
        private IEnumerable<CardBase> AllCards { get { return dashboardCards.Concat(new CardBase[] { message }); } }

        private void Defer(MethodInvoker action)
        {
            // BeginInvoke needs a live window handle, so without one the action is silently
            // dropped.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(action);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Forced so the theme is rebuilt even when the monitor reports the same DPI as the
            // placeholder theme.
            ApplyDpi(Native.GetDpi(this), true);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Sizes the window to the preferred size or the working area, whichever is smaller,
            // and centres it there. When the working area is shorter than the preferred height, h
            // equals its height and the window top sits at wa.Top.
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            int w = Math.Min(theme.S(1100), wa.Width);
            int h = Math.Min(theme.S(760), wa.Height);
            MinimumSize = new Size(Math.Min(theme.S(900), wa.Width), Math.Min(theme.S(640), wa.Height));
            Bounds = new Rectangle(wa.Left + (wa.Width - w) / 2, wa.Top + (wa.Height - h) / 2, w, h);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // OnShown can be raised again, so the guard makes sure only one initial load ever
            // starts.
            if (initialLoadStarted) return;
            initialLoadStarted = true;
            // Command-line choice in priority order: demo, then a report path, then this PC's live
            // data.
            if (options.Demo) LoadSource(SourceKind.Demo, null);
            else if (options.ReportPath != null) LoadSource(SourceKind.Report, options.ReportPath);
            else LoadSource(SourceKind.Live, null);
        }

        private void ApplyDpi(int dpi, bool force)
        {
            // Without force, a message that repeats the current DPI does nothing.
            if (!force && theme.Dpi == dpi) return;
            Theme previous = theme;
            theme = new Theme(dpi);
            Font = theme.Body;
            header.SetTheme(theme);
            foreach (CardBase card in AllCards) card.SetTheme(theme);
            moreMenu.Font = theme.Body;
            // Capped at the working area, as in OnLoad.
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            MinimumSize = new Size(Math.Min(theme.S(900), wa.Width), Math.Min(theme.S(640), wa.Height));
            host.SetTheme(theme);
            // The old theme is disposed only after the header, every card, the menu and the host
            // have the new one, so nothing is left holding a disposed theme.
            if (!object.ReferenceEquals(previous, theme)) previous.Dispose();
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == WmDpiChanged)
            {
                // The low word of wParam is the new DPI. lParam points to the suggested window
                // rectangle as four 32-bit ints: left, top, right and bottom.
                int dpi = (int)(m.WParam.ToInt64() & 0xFFFF);
                int left = Marshal.ReadInt32(m.LParam, 0);
                int top = Marshal.ReadInt32(m.LParam, 4);
                int right = Marshal.ReadInt32(m.LParam, 8);
                int bottom = Marshal.ReadInt32(m.LParam, 12);
                ApplyDpi(dpi, false);
                // Width and height come from the rectangle's edges. For example, left 100 and
                // right 1200 give a width of 1100.
                Native.SetWindowPos(Handle, IntPtr.Zero, left, top, right - left, bottom - top,
                    SwpNoZOrder | SwpNoActivate);
                // Handled here and not passed to base.WndProc, so this suggested rectangle is the
                // one applied.
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.F5:
                    // F5 reloads the current source directly; the header buttons go through Defer
                    // instead.
                    LoadSource(kind, reportPath);
                    return true;
                case Keys.Control | Keys.O:
                    OpenReport();
                    return true;
                case Keys.Control | Keys.S:
                    // ExportHtml does nothing unless a dashboard is showing, so Ctrl+S is harmless
                    // on message views.
                    ExportHtml();
                    return true;
                // Keys.Next and Keys.Prior are Page Down and Page Up, and they scroll by one host
                // page.
                case Keys.Next:
                    host.ScrollBy(host.PageSize);
                    return true;
                case Keys.Prior:
                    host.ScrollBy(-host.PageSize);
                    return true;
                case Keys.Down:
                    host.ScrollBy(theme.S(48));
                    return true;
                case Keys.Up:
                    host.ScrollBy(-theme.S(48));
                    return true;
                case Keys.Control | Keys.Home:
                    host.ScrollToTop();
                    return true;
                case Keys.Control | Keys.End:
                    host.ScrollToEnd();
                    return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped and released before the controls go away, so no Tick can run
            // against a disposed form.
            if (disposing) liveTimer.Dispose();
            base.Dispose(disposing);
            if (disposing)
            {
                toolTip.Dispose();
                moreMenu.Dispose();
                appIcon.Dispose();
                // The Icon is disposed before its unmanaged handle is destroyed, because it was
                // built from that handle.
                Native.DestroyIcon(iconHandle);
                theme.Dispose();
            }
        }

        // ---------------------------------------------------------- page layout

        private int ArrangePage(int width)
        {
            // Reads the theme once, so the whole pass uses one consistent set of sizes and fonts.
            Theme t = theme;
            int margin = t.S(22);
            int gap = t.S(16);
            // Content never gets narrower than a minimum width from the theme. On a very narrow
            // window the cards then run past the right edge, and the host is left to handle it.
            int contentWidth = Math.Max(t.S(280), width - margin * 2);
            int y = margin;
            page.FooterFont = t.Small;

            if (view == ViewKind.Dashboard)
            {
                // The notice card is placed only when it has something to say; otherwise the
                // metric row starts at the top margin.
                if (notice.HasContent)
                {
                    int h = notice.MeasureHeight(contentWidth);
                    notice.SetBounds(margin, y, contentWidth, h);
                    y += h + gap;
                }

                CardBase[] metrics = { gauge, capacity, cycles, live };
                // Four metric cards share one row when the content is wide enough, and otherwise
                // form a 2×2 grid. With a gap of 16 and four columns, a content width of 1000
                // gives colW = (1000 − 48) / 4 = 238.
                int cols = contentWidth >= t.S(860) ? 4 : 2;
                int colW = (contentWidth - gap * (cols - 1)) / cols;
                // Every metric card gets the height of the tallest one at that column width, so
                // each row lines up.
                int rowH = metrics.Max(c => c.MeasureHeight(colW));
                for (int i = 0; i < metrics.Length; i++)
                {
                    int col = i % cols;
                    int row = i / cols;
                    metrics[i].SetBounds(margin + col * (colW + gap), y + row * (rowH + gap), colW, rowH);
                }
                // Ceiling division of the four cards by the column count: one row for four
                // columns, two rows for two. The final + gap leaves space below the grid.
                int rows = (metrics.Length + cols - 1) / cols;
                y += rows * rowH + (rows - 1) * gap + gap;

                int idH = identity.MeasureHeight(contentWidth);
                identity.SetBounds(margin, y, contentWidth, idH);
                y += idH + gap;

                if (contentWidth >= t.S(940))
                {
                    // On wide pages, runtime takes 43% of the shared width and history takes the
                    // rest. With a content width of 1000 and a gap of 16: colA = (int)(984 × 0.43)
                    // = 423 and colB = 1000 − 16 − 423 = 561.
                    int colA = (int)((contentWidth - gap) * 0.43);
                    int colB = contentWidth - gap - colA;
                    // Both cards take the taller of their two measured heights, so the pair ends
                    // on the same line.
                    int pairH = Math.Max(runtime.MeasureHeight(colA), history.MeasureHeight(colB));
                    runtime.SetBounds(margin, y, colA, pairH);
                    history.SetBounds(margin + colA + gap, y, colB, pairH);
                    y += pairH + gap;
                }
                else
                {
                    int runH = runtime.MeasureHeight(contentWidth);
                    runtime.SetBounds(margin, y, contentWidth, runH);
                    y += runH + gap;
                    int histH = history.MeasureHeight(contentWidth);
                    history.SetBounds(margin, y, contentWidth, histH);
                    y += histH + gap;
                }

                int recH = recommendation.MeasureHeight(contentWidth);
                recommendation.SetBounds(margin, y, contentWidth, recH);
                y += recH + gap;

                int repH = replacement.MeasureHeight(contentWidth);
                replacement.SetBounds(margin, y, contentWidth, repH);
                y += repH + t.S(10);
                // The page draws its footer text at FooterTop, just below the last card, and the
                // extra space after it is included in the height returned.
                page.FooterTop = y;
                y += t.S(18);
            }
            else
            {
                // centered message — narrower than a card row
                int msgWidth = Math.Min(contentWidth, t.S(680));
                int msgH = message.MeasureHeight(msgWidth);
                int top = margin + t.S(20);
                // Centred on the full page width rather than the content width, so a narrow
                // message stays in the middle.
                message.SetBounds((width - msgWidth) / 2, top, msgWidth, msgH);
                y = top + msgH;
                page.FooterTop = y + t.S(16);
                y += t.S(34);
            }

            page.Invalidate();
            // The returned value is the total page height, with the bottom margin added, for the
            // host to scroll.
            return y + margin;
        }

        private void SetView(ViewKind v)
        {
            view = v;
            page.SuspendLayout();
            // Dashboard cards show only in the dashboard view, and the notice only when it has
            // content; the message card shows in the Loading and Message views.
            foreach (CardBase c in dashboardCards) c.Visible = (v == ViewKind.Dashboard && (c != notice || notice.HasContent));
            message.Visible = (v != ViewKind.Dashboard);
            // Layout is resumed without running WinForms layout, because card positions come from
            // ArrangePage, which host.Relayout triggers next.
            page.ResumeLayout(false);
            host.Relayout();
            // Each view switch starts at the top of the page.
            host.ScrollToTop();
        }

        // ----------------------------------------------------------- load logic

        private void Post(MethodInvoker action)
        {
            if (IsDisposed || !IsHandleCreated) return;
            // The handle can be destroyed between the check and the call; BeginInvoke then throws
            // InvalidOperationException, and the posted work is dropped.
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        private void LoadSource(SourceKind k, string path)
        {
            // Taking the next sequence number makes any load, lookup or sample still in flight
            // stale. For example, clicking Demo and then Live quickly gives seq 1 and seq 2, and
            // when the demo result arrives it is discarded because loadSeq is already 2.
            int seq = ++loadSeq;
            // Stopped for every load; OnLoaded restarts it only after a successful live load.
            liveTimer.Stop();
            // An existing dashboard stays on screen during a refresh, and only the header subtitle
            // shows progress. Any other view is replaced by the busy message.
            if (view != ViewKind.Dashboard) ShowLoading(k, path);
            header.Subtitle = LoadingText(k, path);
            ThreadPool.QueueUserWorkItem(delegate
            {
                LoadOutcome outcome = new LoadOutcome();
                // Runs on a pool thread, so every failure is caught and passed back inside the
                // outcome instead of being thrown off the UI thread.
                try
                {
                    BatteryData data = k == SourceKind.Demo ? DemoData.Load()
                                     : k == SourceKind.Report ? ReportParser.ParseFile(path)
                                     : LiveCollector.Collect();
                    outcome.Data = data;
                    // Result stays null when the data has no battery, and OnLoaded treats that as
                    // the no-battery or UPS case.
                    if (data.HasBatteryData) outcome.Result = Analyzer.Analyze(data, DateTime.Now);
                }
                catch (ReportException rex) { outcome.ReportError = rex; }
                catch (Exception ex) { outcome.Error = ex.GetType().Name + ": " + ex.Message; }
                // k, path and seq are carried to the UI thread with the outcome, so OnLoaded knows
                // which request it is finishing.
                Post(delegate { OnLoaded(seq, k, path, outcome); });
            });
        }

        private void OnLoaded(int seq, SourceKind k, string path, LoadOutcome o)
        {
            // Results from a superseded load are ignored and leave the current view untouched.
            if (seq != loadSeq || IsDisposed) return;
            // Checks run in a fixed order: a report parse failure, then any other error, then data
            // without a battery, and only then the dashboard.
            if (o.ReportError != null)
            {
                // The failed source is still recorded as current, so F5 or Refresh retries it;
                // result is cleared so the timer and export stay idle.
                SetEmptySource(k, path);
                ShowReportProblem(path, o.ReportError.FriendlyReason, o.ReportError.Message);
                return;
            }
            if (o.Error != null)
            {
                SetEmptySource(k, path);
                ShowError(o.Error);
                return;
            }
            if (o.Result == null)
            {
                SetEmptySource(k, path);
                if (k == SourceKind.Live)
                {
                    // A live read that found no battery shows the UPS message when a UPS was
                    // reported, and otherwise the desktop message.
                    if (o.Data.Ups != null) ShowUps(o.Data.Ups, o.Data.Notes);
                    else ShowNoBattery(o.Data.Notes);
                }
                else
                {
                    // A report that parsed but lists no battery is shown as a report problem; the
                    // details text names the source path from the parsed data.
                    ShowReportProblem(path, ReportException.Friendly(ReportProblem.NoBatteryData),
                        "The file was read, but it lists no battery: " + o.Data.SourcePath);
                }
                return;
            }

            kind = k;
            reportPath = path;
            result = o.Result;
            // The online status is set before the dashboard is drawn. It is offline with
            // --offline, skipped when there is no battery name to search, and otherwise pending
            // until the lookup returns.
            if (options.Offline)
            {
                result.OnlineStatus = "offline";
                result.OnlineMessage = "disabled with --offline";
            }
            else if (string.IsNullOrWhiteSpace(result.BatteryName))
            {
                result.OnlineStatus = "skipped";
                result.OnlineMessage = "no battery part number or name to look up";
            }
            else
            {
                result.OnlineStatus = "pending";
                result.OnlineMessage = null;
            }
            ShowDashboard();
            // The lookup starts only after the dashboard shows, and only in the pending case; it
            // uses the same seq so a newer load invalidates it.
            if (result.OnlineStatus == "pending") StartLookup(seq, result);
            if (k == SourceKind.Live) liveTimer.Start();
        }

        private void SetEmptySource(SourceKind k, string path)
        {
            kind = k;
            reportPath = path;
            result = null;
        }

        private void StartLookup(int seq, AnalysisResult r)
        {
            // The lookup's inputs are copied into locals on the UI thread, so the pool thread
            // doesn't read the result object while it runs.
            Uri api = options.ApiBaseUri;
            string pn = r.BatteryName, maker = r.Manufacturer, laptop = r.LaptopModel, laptopName = r.LaptopName;
            long? design = r.DesignMWh;
            ThreadPool.QueueUserWorkItem(delegate
            {
                OnlineOutcome outcome = OnlineLookup.Lookup(api, pn, maker, design, laptop, laptopName);
                Post(delegate
                {
                    // Applied only if no newer load has started and the same result is still
                    // shown; otherwise the outcome is dropped.
                    if (seq != loadSeq || !object.ReferenceEquals(result, r)) return;
                    OnlineLookup.Apply(r, outcome);
                    replacement.SetData(r);
                    // The lookup can change the replacement data, so the replacement card is
                    // rebuilt, the recommendation link refreshed and the page laid out again for
                    // any height change.
                    recommendation.RefreshLink();
                    host.Relayout();
                });
            });
        }

        private void OnLiveTick(object sender, EventArgs e)
        {
            // Samples are taken only while a live result is shown and no earlier sample is still
            // being read.
            if (kind != SourceKind.Live || result == null || sampleBusy) return;
            sampleBusy = true;
            int seq = loadSeq;
            AnalysisResult r = result;
            ThreadPool.QueueUserWorkItem(delegate
            {
                LiveSample sample;
                try { sample = LiveCollector.ReadSample(); }
                catch (Exception) { sample = null; }
                Post(delegate
                {
                    // Cleared before the staleness checks, so a dropped or failed sample never
                    // blocks later ticks.
                    sampleBusy = false;
                    if (seq != loadSeq || !object.ReferenceEquals(result, r) || sample == null) return;
                    if (sample.Found)
                    {
                        r.Live = Analyzer.AnalyzeLive(sample.State,
                            sample.FullMWh != null ? sample.FullMWh : r.FullMWh);
                        live.SetData(r.Live, "live", DateTime.Now);
                    }
                    else
                    {
                        // A sample that reports no battery marks the live card as missing, stamped
                        // with the current time; the rest of the dashboard stays as it was.
                        live.SetBatteryMissing(DateTime.Now);
                    }
                });
            });
        }

        // --------------------------------------------------------------- views

        private void ShowDashboard()
        {
            // Fills every dashboard card from the current result before SetView makes them
            // visible, so notice.HasContent is already up to date when SetView checks it.
            notice.SetData(result);
            gauge.SetData(result);
            capacity.SetData(result);
            cycles.SetData(result);
            live.SetData(result.Live, result.Data.Mode, result.GeneratedAt);
            identity.SetData(result);
            runtime.SetData(result);
            history.SetData(result);
            recommendation.SetData(result);
            replacement.SetData(result);
            page.Footer = BatteryAnalyzer.Program.Banner + "   ·   analyzed " + Fmt.DateTimeText(result.GeneratedAt);
            header.Subtitle = SourceSubtitle();
            // The header tooltip carries the same multi-line summary as the About this data
            // dialog.
            toolTip.SetToolTip(header, DataSummary());
            header.SetLiveVisible(kind != SourceKind.Live);
            exportItem.Enabled = true;
            dataItem.Enabled = true;
            SetView(ViewKind.Dashboard);
        }

        private void ShowMessage(MessageSpec spec, string subtitle, bool showLiveButton)
        {
            message.Show(spec);
            // The busy message has no footer; other messages show the program banner.
            page.Footer = spec.Icon == MessageIcon.Busy ? null
                : BatteryAnalyzer.Program.Banner;
            // A null subtitle leaves the header as LoadSource set it, which is how ShowLoading
            // keeps the loading text.
            if (subtitle != null)
            {
                messageSubtitle = subtitle;
                header.Subtitle = subtitle;
            }
            header.SetLiveVisible(showLiveButton);
            exportItem.Enabled = false;
            dataItem.Enabled = false;
            // The busy icon marks the Loading view, which LoadSource checks to decide whether to
            // show the busy message again.
            SetView(spec.Icon == MessageIcon.Busy ? ViewKind.Loading : ViewKind.Message);
        }

        private void ShowLoading(SourceKind k, string path)
        {
            ShowMessage(new MessageSpec
            {
                Icon = MessageIcon.Busy,
                Heading = k == SourceKind.Report ? "Opening the battery report…"
                        : k == SourceKind.Demo ? "Loading the demo…"
                        : "Analyzing this PC's battery…",
                Body = k == SourceKind.Report ? Path.GetFileName(path)
                     : k == SourceKind.Demo ? "Built-in sample report."
                     : "Reading Windows battery data and the battery report. This can take a few seconds."
            }, null, false);
        }

        private void ShowNoBattery(IList<string> notes)
        {
            MessageSpec spec = new MessageSpec
            {
                Icon = MessageIcon.Desktop,
                Heading = "No battery in this PC",
                Subheading = "This computer runs on mains power",
                Body = "Desktop PCs don't have a battery, so there is nothing to analyze here. To check a laptop's battery, create a battery report on the laptop and open it here, or explore the demo."
            };
            AddNextSteps(spec, "Analyze a laptop's report…");
            spec.DetailsLabel = "What was checked";
            // Any notes collected during the live read go into the card's expandable details; with
            // none, the details stay empty.
            spec.Details = notes != null && notes.Count > 0 ? string.Join("\n", notes) : null;
            ShowMessage(spec, "Live · this PC runs on mains power", false);
        }

        private void ShowUps(UpsInfo ups, IList<string> notes)
        {
            List<string> bits = new List<string>();
            // Only the UPS values that were reported go into the sentence. For example, a charge
            // of 80 and mains power gives "(charge 80%, on mains power)".
            if (ups.ChargePercent != null) bits.Add(Fmt.F("charge {0}%", ups.ChargePercent.Value));
            if (ups.OnMains != null) bits.Add(ups.OnMains.Value ? "on mains power" : "running on its battery");
            if (ups.RunTimeMinutes != null) bits.Add("about " + Fmt.Duration(ups.RunTimeMinutes.Value) + " of backup");
            MessageSpec spec = new MessageSpec
            {
                Icon = MessageIcon.Ups,
                Percent = ups.ChargePercent,
                Heading = "UPS detected",
                Subheading = ups.Name,
                Body = "This PC is powered through an uninterruptible power supply" + (bits.Count > 0 ? " (" + string.Join(", ", bits) + ")" : string.Empty) +
                       ". The analyzer is made for laptop batteries, so there is no health report for a UPS."
            };
            AddNextSteps(spec, "Analyze a laptop's report…");
            spec.DetailsLabel = "What was checked";
            spec.Details = notes != null && notes.Count > 0 ? string.Join("\n", notes) : null;
            // The subtitle adds the charge only when it is known, as in "Live · UPS detected ·
            // 80%".
            ShowMessage(spec, "Live · UPS detected" + (ups.ChargePercent != null ? Fmt.F(" · {0}%", ups.ChargePercent.Value) : string.Empty), false);
        }

        private void ShowReportProblem(string path, string reason, string details)
        {
            MessageSpec spec = new MessageSpec
            {
                Icon = MessageIcon.FileProblem,
                Heading = ReportException.Headline,
                Subheading = string.IsNullOrEmpty(path) ? null : Path.GetFileName(path),
                Body = reason + " To analyze a laptop's battery, create a fresh report on that laptop and open it here.",
                CommandLabel = "On the laptop, press Win+R, type cmd, and run:",
                Command = ReportException.CreateCommand
            };
            spec.Actions.Add(MessageButton("Open another file…", ButtonKind.Primary, "\uE8E5", delegate { OpenReport(); }));
            spec.Actions.Add(MessageButton("Show demo", ButtonKind.Secondary, "\uE768", delegate { LoadSource(SourceKind.Demo, null); }));
            // The details hold the exception message, while the body holds the friendlier reason.
            spec.Details = details;
            // When there is no path, the subtitle uses the word "file" in place of a file name.
            ShowMessage(spec, "Report · " + (string.IsNullOrEmpty(path) ? "file" : Path.GetFileName(path)) + " could not be analyzed", true);
        }

        private void ShowError(string details)
        {
            MessageSpec spec = new MessageSpec
            {
                Icon = MessageIcon.FileProblem,
                Heading = "Battery information could not be read",
                Body = "Windows did not answer the battery queries as expected. You can try again, analyze a report made on a laptop, or explore the demo."
            };
            spec.Actions.Add(MessageButton("Try again", ButtonKind.Primary, "\uE72C", delegate { LoadSource(SourceKind.Live, null); }));
            spec.Actions.Add(MessageButton("Open a report…", ButtonKind.Secondary, "\uE8E5", delegate { OpenReport(); }));
            spec.Actions.Add(MessageButton("Show demo", ButtonKind.Secondary, "\uE768", delegate { LoadSource(SourceKind.Demo, null); }));
            spec.Details = details;
            ShowMessage(spec, "Battery information could not be read", true);
        }

        /// <summary>
        /// Shared by the no-battery and UPS messages: a command to create a report on a laptop,
        /// followed by buttons to open a report, show the demo or visit the site.
        /// </summary>
        private void AddNextSteps(MessageSpec spec, string openText)
        {
            spec.CommandLabel = "On the laptop, press Win+R, type cmd, run this command, then copy the file to this PC:";
            spec.Command = ReportException.CreateCommand;
            spec.Actions.Add(MessageButton(openText, ButtonKind.Primary, "\uE8E5", delegate { OpenReport(); }));
            spec.Actions.Add(MessageButton("Show demo", ButtonKind.Secondary, "\uE768", delegate { LoadSource(SourceKind.Demo, null); }));
            spec.Actions.Add(MessageButton("Visit lanmelio.com", ButtonKind.Secondary, "\uE774", delegate { Links.Open(this, SiteUrl); }));
        }

        private FlatButton MessageButton(string text, ButtonKind buttonKind, string glyph, MethodInvoker action)
        {
            FlatButton b = new FlatButton(theme, text, buttonKind, glyph);
            // The action is posted through Defer, so it runs after the button's Click handler has
            // returned.
            b.Click += delegate { Defer(action); };
            return b;
        }

        private string LoadingText(SourceKind k, string path)
        {
            switch (k)
            {
                case SourceKind.Report: return "Opening " + Path.GetFileName(path) + "…";
                case SourceKind.Demo: return "Loading the demo…";
                default: return "Analyzing this PC…";
            }
        }

        private string SourceSubtitle()
        {
            // With no result, the subtitle of the last message view is reused, with a fixed text
            // if there was none.
            if (result == null) return messageSubtitle ?? "No battery data loaded";
            BatteryData data = result.Data;
            switch (kind)
            {
                case SourceKind.Demo: return "Demo · built-in sample report";
                case SourceKind.Report:
                    // Parts are added only when known. A report with a model and a creation time
                    // reads "Report · file.xml · model · date".
                    string s = "Report · " + Path.GetFileName(reportPath);
                    if (result.LaptopModel != null) s += " · " + result.LaptopModel;
                    if (data.ReportTime != null) s += " · " + Fmt.Date(data.ReportTime.Value);
                    return s;
                default:
                    string machine = result.LaptopModel != null ? result.LaptopModel : "this PC";
                    if (result.LaptopName != null) machine += " (" + result.LaptopName + ")";
                    return "Live · " + machine;
            }
        }

        private string DataSummary()
        {
            if (result == null) return BatteryAnalyzer.Program.Banner;
            BatteryData data = result.Data;
            List<string> lines = new List<string>();
            switch (kind)
            {
                case SourceKind.Demo: lines.Add("Source: built-in demo data (samples\\battery-report-sample.xml)"); break;
                case SourceKind.Report:
                    lines.Add("Source: " + data.SourcePath);
                    lines.Add("Format: " + Fmt.FormatName(data.Format));
                    break;
                // For live data, the summary lists the data sources joined with " + ", or "WMI"
                // when the list is empty.
                default: lines.Add("Source: this PC (" + (data.Sources.Count > 0 ? string.Join(" + ", data.Sources) : "WMI") + ")"); break;
            }
            if (result.LaptopModel != null) lines.Add("Laptop: " + result.LaptopModel + (result.LaptopName != null ? " (" + result.LaptopName + ")" : string.Empty));
            // The label depends on the source: a live read time versus a report's creation time.
            if (data.ReportTime != null) lines.Add((kind == SourceKind.Live ? "Read at: " : "Report created: ") + Fmt.DateTimeText(data.ReportTime.Value));
            lines.Add("Analyzed: " + Fmt.DateTimeText(result.GeneratedAt));
            // The history line appears only when there is at least one used or ignored entry.
            if (result.History.Count > 0 || result.IgnoredHistoryEntries > 0)
                lines.Add(Fmt.F("Capacity history: {0} entries used, {1} invalid ignored", result.History.Count, result.IgnoredHistoryEntries));
            if (!result.CycleCountReported) lines.Add("Cycle count: not reported by this battery");
            if (data.Recovered) lines.Add("Some parts of the report were damaged; results are based on the readable values.");
            foreach (string n in data.Notes) lines.Add("• " + n);
            return string.Join("\n", lines);
        }

        // ----------------------------------------------------------- file actions

        private static string DefaultOpenFolder()
        {
            try
            {
                // Prefers the Downloads folder under the user profile. If it is missing, or
                // building its path fails, Documents is used.
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (Directory.Exists(downloads)) return downloads;
            }
            catch (ArgumentException) { }
            catch (SecurityException) { }
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        private void OpenReport()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Open a battery report";
                dlg.Filter = "Battery reports (*.xml;*.html)|*.xml;*.html|All files|*.*";
                dlg.InitialDirectory = DefaultOpenFolder();
                dlg.RestoreDirectory = true;
                dlg.CheckFileExists = true;
                // Only a confirmed choice starts a load; cancelling leaves the current view as it
                // is.
                if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) LoadSource(SourceKind.Report, dlg.FileName);
            }
        }

        private void ExportHtml()
        {
            // Export needs a dashboard with a result; anywhere else it returns without showing a
            // dialog.
            if (result == null || view != ViewKind.Dashboard) return;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "Export HTML report";
                dlg.Filter = "HTML report (*.html)|*.html";
                dlg.InitialDirectory = DefaultOpenFolder();
                dlg.RestoreDirectory = true;
                // The suggested file name is built from the battery name, or "laptop" when it is
                // null. For example, "AB 12/3" becomes "battery-report-AB_12_3.html".
                dlg.FileName = "battery-report-" + SafeFileName(result.BatteryName ?? "laptop") + ".html";
                dlg.OverwritePrompt = true;
                if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
                // failure is set only by one of the caught exception types. The user then sees a
                // fixed warning, not the exception text.
                string failure = null;
                try
                {
                    string path = HtmlReportWriter.Write(result, dlg.FileName);
                    MessageBox.Show(this, "HTML report saved:\n\n" + path, BatteryAnalyzer.Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (IOException ex) { failure = ex.Message; }
                catch (UnauthorizedAccessException ex) { failure = ex.Message; }
                catch (ArgumentException ex) { failure = ex.Message; }
                catch (NotSupportedException ex) { failure = ex.Message; }
                catch (SecurityException ex) { failure = ex.Message; }
                if (failure != null)
                {
                    MessageBox.Show(this, "The HTML report could not be saved to this location. Please choose another folder.",
                        BatteryAnalyzer.Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void ShowDataInfo()
        {
            MessageBox.Show(this, DataSummary(), "About this data", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ShowAbout()
        {
            MessageBox.Show(this,
                BatteryAnalyzer.Program.Banner + "\n\n" +
                "Laptop battery health analyzer: capacity, wear, cycles, runtime, trend and replacement batteries from lanmelio.com.\n\n" +
                "Console version: " + BatteryAnalyzer.Program.CliExe + " (--json, --html, --watch).",
                "About", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static string SafeFileName(string s)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            // Each invalid file-name character and each whitespace character becomes an
            // underscore, so the output always has the same length as the input; an empty name
            // stays empty.
            return new string(s.Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Carries one background load back to the UI thread. Either ReportError or Error is set on
        /// failure; on success, Data is set and Result is set only when the data has a battery.
        /// </summary>
        private sealed class LoadOutcome
        {
            public BatteryData Data { get; set; }
            public AnalysisResult Result { get; set; }
            public ReportException ReportError { get; set; }
            public string Error { get; set; }
        }
    }
}
