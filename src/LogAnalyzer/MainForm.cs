/*
 * Builds the whole main window of the log analyzer inside the constructor: a borderless form whose
 * six-row table holds, from top to bottom, the metric tiles, the paste box, the action bar, a
 * section title, a row of page buttons and the report pages, plus a footer with a clock, the
 * chart-period selector and a geolocation progress bar. Saved interface settings are read first,
 * because the language flag, theme and chart period are all seeded from them before any control
 * exists. Each report table gets its own grid with a custom scrollbar. Event handlers, a 250 ms
 * timer and the window's Shown event keep each custom scrollbar in step with its grid, list or
 * text box. Selection handlers skip refreshing while switchingLanguage is set, and every persisted
 * choice is written back through SaveUiSettings. Startup ends by loading history, the geolocation
 * cache and excluded addresses, applying language and theme, saving settings, and arming a
 * 10-second retry timer for rate-limited geolocation.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.IO.Compression;
using MaxMind.Db;
using MaxMind.GeoIP2;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.Http.Json;

namespace MivoRa;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Per-user data folder under local application data. The geolocation database and update-check
    /// paths below are built inside this same directory.
    /// </summary>
    readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ixraTro", "LogAnalyzerNative");
    /// <summary>
    /// all holds every imported entry and hashes holds one string per entry for ordinal comparison.
    /// Both are filled by code not shown here, which presumably uses the set to detect repeated
    /// imports.
    /// </summary>
    readonly List<Entry> all = [];
    readonly HashSet<string> hashes = new(StringComparer.Ordinal);

    /// <summary>
    /// Paste box capped at ten million characters. The Ctrl+V handler below checks against
    /// MaxLength, so changing this value also changes the limit reported in its message.
    /// </summary>
    readonly TextBox paste = new() { Multiline = true, MaxLength = 10_000_000, ScrollBars = ScrollBars.None, WordWrap = true, Dock = DockStyle.Fill, Font = new("Consolas", 10), BackColor = Color.FromArgb(22, 32, 48), ForeColor = Color.White, AcceptsTab = true };
    readonly ModernCombo period = new() { Width = 160 };
    /// <summary>
    /// PopupMinimumWidth is wider than the closed box so the long traffic filter captions can be
    /// read in the drop-down.
    /// </summary>
    readonly ModernCombo traffic = new() { Width = 275, PopupMinimumWidth = 465 };
    readonly ModernCombo language = new() { Width = 90 };
    readonly ModernCombo theme = new() { Width = 145 };
    readonly Label trafficState = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, AutoSize = false, AutoEllipsis = true, Font = new("Segoe UI", 12, FontStyle.Bold) };
    /// <summary>
    /// Five title labels, created once with identical styling so that only their text changes
    /// later.
    /// </summary>
    readonly Label[] statTitles = Enumerable.Range(0, 5).Select<int, Label>(_ => new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, AutoSize = false, AutoEllipsis = true, Font = new("Segoe UI", 10) }).ToArray();
    readonly Label trafficTitle = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, AutoSize = false, Font = new("Segoe UI", 10) };
    readonly Label footerClock = new() { Dock = DockStyle.Left, Width = 300, TextAlign = ContentAlignment.MiddleLeft, Font = new("Segoe UI", 9F) };
    readonly ModernCombo chartPeriod = new() { Width = 165, Height = 32 };
    readonly ThemedDatePicker chartDate = new() { Width = 145, Height = 32, Visible = false, Margin = Padding.Empty };
    readonly Label chartPeriodLabel = new() { AutoSize = false, Width = 205, Height = 32, TextAlign = ContentAlignment.MiddleCenter, Padding = Padding.Empty, Margin = Padding.Empty, Font = new("Segoe UI", 9F) };
    /// <summary>
    /// Right-docked strip in the footer, laid out left to right without wrapping: the caption, the
    /// period combo, then the date picker.
    /// </summary>
    readonly FlowLayoutPanel chartPeriodBox = new()
    {
        Dock = DockStyle.Right,
        AutoSize = false,
        Width = 370,
        Height = 32,
        Margin = Padding.Empty,
        Padding = Padding.Empty,
        WrapContents = false,
        FlowDirection = FlowDirection.LeftToRight
    };
    readonly Panel footer = new() { Dock = DockStyle.Bottom, Height = 42, Padding = new(24, 5, 24, 5) };

    /// <summary>
    /// Five value labels that match the five title labels above one for one.
    /// </summary>
    readonly Label[] statValues = Enumerable.Range(0, 5)
            .Select(_ => new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, AutoSize = false, Font = new("Segoe UI", 16, FontStyle.Bold), ForeColor = Color.White })
            .ToArray();
    readonly Label pasteHint = new()
    {
        AutoSize = false,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new("Segoe UI", 23, FontStyle.Regular),
        // Placeholder must be unmistakably different from the actual log text.
        ForeColor = Color.FromArgb(65, 85, 110),
        BackColor = Color.Transparent,
        Cursor = Cursors.IBeam
    };
    /// <summary>
    /// Big heading placed in row 3 of the root table; AutoEllipsis trims long localized titles
    /// instead of clipping them.
    /// </summary>
    readonly Label sectionTitle = new() { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, AutoEllipsis = true, Font = new Font("Bahnschrift SemiCondensed", 19F, FontStyle.Bold) };
    readonly ModernScrollBar locationScroll = new();
    readonly ModernScrollBar detailScroll = new();
    readonly List<Button> windowButtons = new();
    /// <summary>
    /// Button in the action bar that starts the clear-all-logs confirmation. It is positioned by
    /// hand inside its own host panel, not by docking.
    /// </summary>
    readonly GradientClearButton clearLogsButton = new GradientClearButton
            {
                Height = 30,
                Width = 160,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold)
            };
    readonly List<Button> actionButtons = [];
    readonly List<Button> navButtons = [];
    bool polish = true;
    readonly Label summary = new() { AutoSize = true, Font = new("Segoe UI", 11, FontStyle.Bold), ForeColor = Color.White }, info = new() { AutoSize = true, ForeColor = Color.LightGray };
    readonly FlatPages tabs = new() { Dock = DockStyle.Fill };
    readonly ChartPanel chart = new() { Dock = DockStyle.Fill };
    readonly Dictionary<string, DataGridView> grids = [];
    /// <summary>
    /// Per-bot name and count lists, keyed by string, read when a row in the bots grid is
    /// double-clicked.
    /// </summary>
    readonly Dictionary<string, List<(string Name, int Count)>> botBreakdown = [];
    /// <summary>
    /// Months currently expanded in the days grid; ToggleMonth is wired to double-clicks on that
    /// grid.
    /// </summary>
    readonly HashSet<string> expandedMonths = new(StringComparer.Ordinal);

    readonly ProgressBar geoUpdateBar = new() { Dock = DockStyle.Fill, Style = ProgressBarStyle.Continuous, Maximum = 100 };
    readonly Label geoUpdateText = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent, ForeColor = Color.White, Font = new("Segoe UI", 9.0f, FontStyle.Bold) };
    readonly Panel geoUpdatePanel = new() { Dock = DockStyle.Fill, Visible = false, Height = 24 };

    /// <summary>
    /// Local geolocation database file that UpdateOfflineGeoAsync is started against once the
    /// window is shown.
    /// </summary>
    readonly string geoOfflinePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ixraTro", "LogAnalyzerNative", "dbip-city-lite.mmdb");
    readonly string geoUpdateCheckPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ixraTro", "LogAnalyzerNative", "geo-update-check.txt");
    /// <summary>
    /// Case-insensitive cache of looked-up locations. The retry timer treats any public address not
    /// yet in this cache as still needing a lookup.
    /// </summary>
    readonly Dictionary<string, GeoLocation> geoCache = new(StringComparer.OrdinalIgnoreCase);
    readonly Button geoButton = new GradientGeoButton();
    readonly Button geoRetryButton = new GradientGeoButton();
    /// <summary>
    /// Earliest UTC time at which the retry timer may run another lookup. MinValue means no wait is
    /// pending.
    /// </summary>
    DateTime geoRetryAfterUtc = DateTime.MinValue;
    /// <summary>
    /// Fires every 10 seconds. It only does work after a rate-limited lookup, and only once
    /// geoRetryAfterUtc has passed.
    /// </summary>
    readonly System.Windows.Forms.Timer geoRetryTimer = new() { Interval = 10000 };
    readonly HashSet<string> excludedIps = new(StringComparer.OrdinalIgnoreCase);
    readonly ListBox excludedList = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false };
    readonly TextBox excludeInput = new() { Width = 300, Height = 35, BorderStyle = BorderStyle.FixedSingle };
    readonly Button addExclude = new(), removeExclude = new();
    readonly WorldMapPanel worldMap = new() { Dock = DockStyle.Fill };
    readonly WheelRoutedListBox locationList = new WheelRoutedListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed };
    readonly WheelRoutedTextBox locationDetail = new WheelRoutedTextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical, Font = new("Segoe UI", 9.0f), WordWrap = false };
    /// <summary>
    /// One group per location name, with its request count, bot count and member addresses. It
    /// backs the owner-drawn location list.
    /// </summary>
    readonly List<(string Name, int Requests, int Bots, List<string> Ips)> geoGroups = [];
    readonly Panel geoSidebar = new() { Dock = DockStyle.Fill };
    readonly Panel excludePage = new() { Dock = DockStyle.Fill };
    readonly Label geoInfo = new();
    /// <summary>
    /// Addresses already submitted for lookup, compared case-insensitively like the cache.
    /// </summary>
    readonly HashSet<string> geoAttempted = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Fires every 550 ms while a lookup runs and flips the geolocation button between two theme
    /// colours.
    /// </summary>
    readonly System.Windows.Forms.Timer geoPulse = new() { Interval = 550 };
    /// <summary>
    /// Entries that pass the current period and traffic filters; it starts empty and is reassigned
    /// as a new list rather than changed in place.
    /// </summary>
    List<Entry> visible = [];
    readonly Color bg = Color.FromArgb(11, 18, 32), surface = Color.FromArgb(22, 34, 53), accent = Color.FromArgb(96, 165, 250);
    readonly Panel pasteFrame;
    GradientWorkspace root;
    FlowLayoutPanel actions;
    Label periodLabel, trafficLabel, languageLabel, themeLabel;
    TableLayoutPanel stats;
    FlowLayoutPanel nav;
    Panel contentFrame;
    readonly ModernScrollBar pasteScroll = new();
    readonly List<ModernScrollBar> gridScrolls = [];
    /// <summary>
    /// Periodic safety net that re-syncs every custom scrollbar four times a second, covering
    /// scroll changes that raise no event.
    /// </summary>
    readonly System.Windows.Forms.Timer scrollTimer = new() { Interval = 250 };
    readonly System.Windows.Forms.Timer clockTimer = new() { Interval = 1000 };
    readonly GradientTile[] metricTiles = new GradientTile[6];
    List<(string Day, int Requests, int Views)> chartDays = [];
    /// <summary>
    /// Theme index, language flag and chart-period index read once at construction. Several combos
    /// take their first SelectedIndex from this tuple before their change handlers are attached.
    /// </summary>
    readonly (int Theme, bool Polish, int ChartPeriod) initialUiSettings;

    /// <summary>
    /// Builds and wires every control, then loads saved data. The order matters: settings are read
    /// before any combo is filled, and each initial selection is made before its handler is
    /// attached. ApplyLanguage, ApplyTheme and UpdateChartDateVisibility are therefore called
    /// explicitly for the starting state.
    /// </summary>
    public MainForm()
    {
        // Must run before the combos are filled, because chartPeriod, language and theme index
        // into this tuple. A saved index past their item counts would make the SelectedIndex
        // assignments throw.
        initialUiSettings = ReadUiSettings();
        Text = "WWW Log Analyzer";
        // Explicitly decode the app icon so the executable's icon is honored under Wine.
        using (var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("ixraTro.LogAnalyzer.AppIcon.ico"))
        {
            if (iconStream is not null) Icon = new Icon(iconStream);
        }
        // With no system frame, TitleBar supplies the caption, dragging and window buttons, and is
        // added to Controls first.
        FormBorderStyle = FormBorderStyle.None;
        MinimumSize = new(1720, 780);
        Size = new(1820, 970);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = bg;
        ForeColor = Color.White;
        Font = new("Segoe UI", 10);
        polish = initialUiSettings.Polish;

        // The title bar is added before root; root is then sent to the back of the z-order, so the
        // title bar and footer stay above it.
        Controls.Add(TitleBar());

        // Root table with one column. Its 64-pixel top padding leaves space under the title bar,
        // and its rows follow the RowStyles added next.
        root = new GradientWorkspace
        {
            Dock = DockStyle.Fill,
            RowCount = 6,
            ColumnCount = 1,
            Padding = new(22, 64, 22, 18),
            BackColor = bg
        };
        // Row heights in order: 122 for the metric tiles, 196 for the paste frame, 58 for the
        // action bar, 62 for the section title and 48 for the page buttons. The last row takes all
        // remaining height for the report pages.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 122));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 196));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);
        root.SendToBack();

        footer.Controls.Add(footerClock);
        footer.Controls.Add(chartPeriodBox);
        // Keep geolocation progress outside the chart selector.
        var updateHost = new Panel { Dock = DockStyle.Fill, Padding = new(16, 7, 16, 7) };
        geoUpdatePanel.Controls.Add(geoUpdateBar);
        geoUpdatePanel.Controls.Add(geoUpdateText);
        // The label is brought in front of the progress bar so the percentage text overlays the
        // bar instead of being hidden by it.
        geoUpdateText.BringToFront();
        updateHost.Controls.Add(geoUpdatePanel);
        footer.Controls.Add(updateHost);
        chartPeriodBox.Controls.Add(chartPeriodLabel);
        chartPeriodBox.Controls.Add(chartPeriod);
        chartPeriodBox.Controls.Add(chartDate);
        chartPeriod.Margin = Padding.Empty;
        // Chart period indices are 0 for all time through 5 for a single day; the saved
        // ChartPeriod must stay within this range.
        chartPeriod.Items.AddRange(["All time", "Six months", "Last 3 months", "Last month", "Last week", "Day"]);
        chartPeriod.SelectedIndex = initialUiSettings.ChartPeriod;
        // The date picker refreshes the report directly. During a language switch the refresh is
        // skipped so rebuilding captions does not redraw repeatedly.
        chartDate.ValueChanged += (_, _) => { if (!switchingLanguage) RefreshReport(); };
        chartPeriod.SelectedIndexChanged += (_, _) =>
        {
            if (switchingLanguage) return;
            // Visibility is updated before RefreshReport so the report reads the current picker
            // state. The choice is then persisted at once.
            UpdateChartDateVisibility();
            RefreshReport();
            SaveUiSettings();
        };
        // SelectedIndex was set before the handler above was attached, so no event fired for the
        // restored value; the visibility update is run once by hand.
        UpdateChartDateVisibility();
        // The clock format follows the language flag at every tick, so switching language changes
        // it within a second without any extra wiring. Example: dd.MM.yyyy gives 05.03.2025 where
        // yyyy-MM-dd gives 2025-03-05.
        clockTimer.Tick += (_, _) => footerClock.Text = DateTime.Now.ToString(polish ? "dd.MM.yyyy  HH:mm:ss" : "yyyy-MM-dd  HH:mm:ss", CultureInfo.InvariantCulture);
        clockTimer.Start();
        // The first value is written immediately so the footer is not blank for the first second
        // before the timer ticks.
        footerClock.Text = DateTime.Now.ToString(polish ? "dd.MM.yyyy  HH:mm:ss" : "yyyy-MM-dd  HH:mm:ss", CultureInfo.InvariantCulture);
        Controls.Add(footer);
        footer.BringToFront();

        paste.BorderStyle = BorderStyle.None;
        paste.BackColor = surface;
        paste.ForeColor = Color.FromArgb(218, 230, 245);
        paste.Font = new("Consolas", 10);

        pasteFrame = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = surface,
            Padding = new(12),
            Margin = new(0, 0, 0, 8)
        };
        pasteFrame.Controls.Add(paste);

        // The hint label is a child of the text box itself, so it covers the typing area. It is
        // hidden as soon as TextLength is non-zero and shown again when the box is emptied.
        paste.Controls.Add(pasteHint);
        pasteHint.Click += (_, _) => paste.Focus();
        paste.TextChanged += (_, _) => pasteHint.Visible = paste.TextLength == 0;
        paste.KeyDown += (_, e) =>
        {
            // Only Ctrl+V with text on the clipboard is inspected. Other paste routes, such as the
            // context menu or Shift+Insert, are not checked here.
            if (e.Control && e.KeyCode == Keys.V && Clipboard.ContainsText())
            {
                // A multi-line SPLIT log paste can exceed one TextBox field. Stop only the
                // oversized paste deliberately; ordinary-sized pastes retain native behaviour.
                var textToPaste = Clipboard.GetText();
                // New length is the current length minus the selected text being replaced plus the
                // clipboard text. The long cast keeps the sum from overflowing int. Example:
                // 9,000,000 current, 1,000,000 selected and 2,000,000 pasted gives 10,000,000 and
                // is allowed; 2,000,001 pasted is blocked.
                if ((long)paste.TextLength - paste.SelectionLength + textToPaste.Length > paste.MaxLength)
                {
                    // SuppressKeyPress stops the native paste entirely; no partial, truncated
                    // paste is made.
                    e.SuppressKeyPress = true;
                    MessageBox.Show(T("Wklejane logi przekraczają limit pola (10 mln znaków). Wczytaj je z pliku .log lub .txt.",
                        "Pasted logs exceed the input limit (10 million characters). Import them from a .log or .txt file."));
                }
            }
        };
        pasteHint.Text = "Tu wklej logi TXT (Ctrl+V)";
        pasteScroll.Dock = DockStyle.Right;
        pasteScroll.Width = 16;
        pasteFrame.Controls.Add(pasteScroll);
        pasteScroll.BringToFront();
        pasteScroll.ValueChanged += (_, _) =>
        {
            // Without a native handle the window messages cannot be sent, so early value changes
            // are ignored.
            if (!paste.IsHandleCreated) return;
            var current = SendMessage(paste.Handle, EM_GETFIRSTVISIBLELINE, 0, 0);
            SendMessage(paste.Handle, EM_LINESCROLL, 0, pasteScroll.Value - current);
        };
        paste.TextChanged += (_, _) => SyncPasteScroll();
        // Deferred through QueueUiAfterHandle so the sync reads the box's position after the wheel
        // has scrolled it, not before.
        paste.MouseWheel += (_, _) => QueueUiAfterHandle(SyncPasteScroll);
        paste.Resize += (_, _) => SyncPasteScroll();
        root.Controls.Add(pasteFrame, 0, 1);

        actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            AutoScroll = false,
            BackColor = Color.Transparent,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new(0, 3, 0, 0)
        };
        // Re-runs the manual action bar layout whenever the bar's size changes.
        actions.Resize += (_, _) => LayoutActionBar();
        // Each button is added to actionButtons and then immediately placed in the flow panel
        // using the list's last element.
        actionButtons.Add(Btn("＋  Add pasted logs", (_, _) => Import(paste.Text))); actions.Controls.Add(actionButtons[^1]);
        actionButtons.Add(Btn("↥  Open .log/.txt file", (_, _) => OpenFiles())); actions.Controls.Add(actionButtons[^1]);
        // Clearing the input only empties the paste box; imported entries in all are untouched.
        actionButtons.Add(Btn("Clear input", (_, _) => paste.Clear())); actions.Controls.Add(actionButtons[^1]);
        periodLabel = new Label
        {
            Text = "Period",
            AutoSize = true,
            Padding = new(12, 11, 6, 0),
            ForeColor = Color.FromArgb(172, 190, 212)
        };
        actions.Controls.Add(periodLabel);
        // Each caption starts with AutoSize true and padding, then is switched to a fixed 32-pixel
        // centred label so it lines up with the 32-pixel combos. The same pattern repeats for all
        // four captions.
        periodLabel.AutoSize = false;
        periodLabel.TextAlign = ContentAlignment.MiddleCenter;
        periodLabel.Padding = Padding.Empty;
        periodLabel.Margin = new(3, 2, 3, 2);
        periodLabel.Height = 32;
        period.Items.AddRange(["Today", "Last 7 days", "Last 30 days", "All time"]);
        // Index 3 is all time. It is set before the period handler is attached further down, so it
        // triggers no refresh here.
        period.SelectedIndex = 3; actions.Controls.Add(period);

        trafficLabel = new Label
        {
            Text = "Traffic",
            AutoSize = true,
            Padding = new(12, 11, 6, 0),
            ForeColor = Color.FromArgb(172, 190, 212)
        };
        actions.Controls.Add(trafficLabel);
        trafficLabel.AutoSize = false;
        trafficLabel.TextAlign = ContentAlignment.MiddleCenter;
        trafficLabel.Padding = Padding.Empty;
        trafficLabel.Margin = new(3, 2, 3, 2);
        trafficLabel.Height = 32;
        // Six traffic filters in fixed order, with index 0 meaning all traffic. Any code that
        // reads the filter by SelectedIndex depends on this order.
        traffic.Items.AddRange(["All traffic", "All traffic (excluded IPs removed)", "Exclude bots / scanners", "Bots / scanners only", "Exclude bots / scanners and excluded IPs", "Bots / scanners only (excluded IPs removed)"]);
        traffic.SelectedIndex = 0; actions.Controls.Add(traffic);

        languageLabel = new Label
        {
            Text = "Language",
            AutoSize = true,
            Padding = new(12, 11, 6, 0),
            ForeColor = Color.FromArgb(172, 190, 212)
        };
        actions.Controls.Add(languageLabel);
        languageLabel.AutoSize = false;
        languageLabel.TextAlign = ContentAlignment.MiddleCenter;
        languageLabel.Padding = Padding.Empty;
        languageLabel.Margin = new(3, 2, 3, 2);
        languageLabel.Height = 32;
        language.Items.AddRange(["PL", "EN"]);
        // Index 0 is PL and 1 is EN, matching the polish flag. The handler that reacts to changes
        // is attached later, so ApplyLanguage is called explicitly at the end.
        language.SelectedIndex = initialUiSettings.Polish ? 0 : 1;
        actions.Controls.Add(language);

        themeLabel = new Label
        {
            Text = "Motyw",
            AutoSize = true,
            Padding = new(12, 11, 6, 0),
            ForeColor = Color.FromArgb(172, 190, 212)
        };
        actions.Controls.Add(themeLabel);
        themeLabel.AutoSize = false;
        themeLabel.TextAlign = ContentAlignment.MiddleCenter;
        themeLabel.Padding = Padding.Empty;
        themeLabel.Margin = new(3, 2, 3, 2);
        themeLabel.Height = 32;
        theme.Items.AddRange(["Default", "Purple", "Green", "Grey", "Chameleon", "RGB"]);
        // The saved theme index must fit the six entries. ApplyTheme runs explicitly later because
        // this assignment fires no handler yet.
        theme.SelectedIndex = initialUiSettings.Theme; actions.Controls.Add(theme);

        var actionBar = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Color.Transparent
        };
        clearLogsButton.FlatAppearance.BorderSize = 0;
        clearLogsButton.Margin = Padding.Empty;
        clearLogsButton.Click += (_, _) => ConfirmClearAllLogs();
        var clearHost = new Panel
        {
            Dock = DockStyle.Right,
            Width = 174,
            Padding = Padding.Empty,
            BackColor = Color.Transparent
        };
        clearLogsButton.Dock = DockStyle.None;
        clearLogsButton.Size = new(160, 32);
        // Keeps the 160-pixel button 13 pixels from the host's right edge and roughly centred
        // vertically. Example: width 174 gives x = 174 − 160 − 13 = 1; height 58 gives y = (58 −
        // 32) / 2 − 1 = 12. Max keeps y from going negative in a short host.
        clearHost.Resize += (_, _) => clearLogsButton.SetBounds(
            clearHost.Width - clearLogsButton.Width - 13,
            Math.Max(0, (clearHost.Height - clearLogsButton.Height) / 2 - 1),
            clearLogsButton.Width,
            clearLogsButton.Height);
        clearHost.Controls.Add(clearLogsButton);
        // Forces a layout pass right away rather than waiting for the first resize.
        clearHost.PerformLayout();
        // actions fills the bar and clearHost docks right, so the left-to-right controls shrink to
        // make room for the clear button.
        actionBar.Controls.Add(actions);
        actionBar.Controls.Add(clearHost);
        root.Controls.Add(actionBar, 0, 2);
        LayoutActionBar();

        // Six equal columns of about 16.7 percent each. Row 0 (78 percent) holds the tiles and row
        // 1 (22 percent) holds the info line spanning all six columns.
        stats = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 6, BackColor = Color.Transparent, Margin = new(0, 0, 0, 6), Padding = Padding.Empty };
        stats.RowStyles.Add(new RowStyle(SizeType.Percent, 78));
        stats.RowStyles.Add(new RowStyle(SizeType.Percent, 22));
        for (var i = 0; i < 6; i++)
        {
            stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100 / 6F));
            var stat = new GradientTile
            {
                Dock = DockStyle.Fill,
                Margin = new(2, 2, 6, 2),
                Padding = new(3)
            };
            // Tiles are kept in metricTiles by column so later code can reach a tile by index 0 to
            // 5.
            metricTiles[i] = stat;
            stats.Controls.Add(stat, i, 0);
        }
        info.Dock = DockStyle.Fill; info.AutoSize = false; info.TextAlign = ContentAlignment.MiddleLeft; info.ForeColor = Color.FromArgb(145, 164, 191);
        stats.Controls.Add(info, 0, 1); stats.SetColumnSpan(info, 6);
        root.Controls.Add(stats, 0, 0);
        sectionTitle.ForeColor = ThemePalette.Accent; root.Controls.Add(sectionTitle, 0, 3);
        tabs.BackColor = surface;
        // Page 0 is the chart. The loop below appends the table pages in array order, so the Geo
        // IP page ends up at index 8 and Excluded IPs at index 9.
        tabs.TabPages.Add(new Panel { Tag = "Chart", Controls = { chart }, BackColor = surface, Padding = new(0) });

        // Every name gets a grid and a scrollbar, including Geo IP and Excluded IPs. Those two
        // pages show custom panels instead of the grid's frame, but their grids are still stored
        // in grids.
        foreach (var table in new[] { "Days", "Downloads", "Pages", "Sources", "HTTP codes", "Bots & scanners", "Log", "Geo IP", "Excluded IPs" })
        {
            var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false, BackgroundColor = surface, ForeColor = Color.White, BorderStyle = BorderStyle.None, CellBorderStyle = DataGridViewCellBorderStyle.None, GridColor = Color.FromArgb(43, 59, 80), EnableHeadersVisualStyles = false, ColumnHeadersHeight = 44, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, RowTemplate = { Height = 36 }, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
            grid.AdvancedColumnHeadersBorderStyle.All = DataGridViewAdvancedCellBorderStyle.None;
            grid.AdvancedRowHeadersBorderStyle.All = DataGridViewAdvancedCellBorderStyle.None;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.DefaultCellStyle.BackColor = surface; grid.DefaultCellStyle.ForeColor = Color.FromArgb(220, 231, 245); grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(36, 77, 119); grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(27, 41, 61);
            grid.AlternatingRowsDefaultCellStyle.ForeColor = Color.FromArgb(220, 231, 245);
            grid.ColumnHeadersDefaultCellStyle.BackColor = ThemePalette.Header; grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = ThemePalette.Header; grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.FromArgb(185, 208, 237);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(185, 208, 237); grid.ColumnHeadersDefaultCellStyle.Font = new("Segoe UI", 10, FontStyle.Bold);
            // Native scrollbars are turned off; the ModernScrollBar docked at the right edge takes
            // their place.
            grid.ScrollBars = ScrollBars.None;
            var gridFrame = new Panel { Dock = DockStyle.Fill, BackColor = surface };
            var scroller = new ModernScrollBar { Dock = DockStyle.Right, Width = 16 };
            gridFrame.Controls.Add(grid); gridFrame.Controls.Add(scroller); scroller.BringToFront();
            // gridScrolls is filled in the same loop, and in the same order, as the grids
            // dictionary. The timer later pairs them by position.
            gridScrolls.Add(scroller);
            // Every grid can be taller than the main window in small window sizes or reports.
            grid.Scroll += (_, e) => { if (e.ScrollOrientation == ScrollOrientation.VerticalScroll) SyncGridScroll(grid, scroller); };
            // Double-clicks on the header row report RowIndex −1 and are ignored. Only the days
            // grid expands months and only the bots grid expands details.
            if (table == "Days") grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) ToggleMonth(e.RowIndex); };
            if (table == "Bots & scanners") grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) ToggleBotDetails(e.RowIndex); };
            // Moves the grid to the scrollbar's row, with negative values clamped to 0. It then
            // re-syncs so the scrollbar reflects where the grid actually landed.
            scroller.ValueChanged += (_, _) => { grid.FirstDisplayedScrollingRowIndex = Math.Max(0, scroller.Value); SyncGridScroll(grid, scroller); };
            // BeginInvoke defers the sync until after the grid has handled the wheel, so the
            // updated first displayed row is read.
            grid.MouseWheel += (_, e) => BeginInvoke(() => SyncGridScroll(grid, scroller));
            grid.Resize += (_, _) => SyncGridScroll(grid, scroller);
            // Binding, added rows and removed rows all change the row count, so the scrollbar
            // range is recalculated after each.
            grid.DataBindingComplete += (_, _) => SyncGridScroll(grid, scroller);
            grid.RowsAdded += (_, _) => SyncGridScroll(grid, scroller);
            grid.RowsRemoved += (_, _) => SyncGridScroll(grid, scroller);
            grids[table] = grid;
            if (table == "Geo IP")
            {
                // Geo IP page: a 54-pixel top strip with the lookup button, the recheck button and
                // a status label, above a two-column body with the world map at 55 percent and the
                // location sidebar at 45 percent.
                var geoPage = new Panel { Tag = table, BackColor = surface };
                var geoTop = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = surface, Padding = new(4, 8, 4, 6) };
                geoButton.Text = "Sprawdź lokalizacje IP";
                geoButton.SetBounds(4, 8, 210, 36);
                geoButton.FlatStyle = FlatStyle.Flat;
                geoButton.FlatAppearance.BorderSize = 0;
                // The theme colours are applied here at construction; a lookup in progress shows
                // the stronger colour.
                geoButton.BackColor = geoBusy ? ThemePalette.Strong : ThemePalette.Button;
                geoRetryButton.BackColor = ThemePalette.Button;
                addExclude.BackColor = removeExclude.BackColor = ThemePalette.Button;
                addExclude.ForeColor = removeExclude.ForeColor = Color.White;
                addExclude.FlatStyle = removeExclude.FlatStyle = FlatStyle.Flat;
                addExclude.FlatAppearance.BorderSize = removeExclude.FlatAppearance.BorderSize = 0;
                excludePage.BackColor = geoSidebar.BackColor = ThemePalette.Surface;
                excludeInput.BackColor = ThemePalette.Field;
                excludeInput.ForeColor = Color.White;
                excludedList.BackColor = locationList.BackColor = ThemePalette.Surface;
                excludedList.ForeColor = locationList.ForeColor = Color.White;
                locationDetail.BackColor = ThemePalette.Header;
                locationDetail.ForeColor = Color.White;
                worldMap.BackColor = ThemePalette.Surface;
                worldMap.Invalidate();
                locationList.Invalidate();
                geoButton.ForeColor = Color.White;
                geoButton.Cursor = Cursors.Hand;
                new ToolTip().SetToolTip(geoButton, "Online geolocation: public IP addresses are sent to ipwho.is over HTTPS.");
                // The same button starts a lookup or, while one is running, requests cancellation
                // of it. A click while busy never starts a second lookup.
                geoButton.Click += async (_, _) =>
                {
                    if (geoBusy)
                    {
                        geoCancellation?.Cancel();
                        return;
                    }
                    await LookupGeoAsync(false);
                };
                // Each tick swaps between accent and strong colours, so one full pulse takes two
                // ticks, or 1.1 seconds.
                geoPulse.Tick += (_, _) =>
                {
                    pulseOn = !pulseOn;
                    geoButton.BackColor = pulseOn ? ThemePalette.Accent : ThemePalette.Strong;
                };
                geoInfo.AutoSize = true;
                geoInfo.ForeColor = Color.FromArgb(172, 190, 212);
                geoRetryButton.SetBounds(220, 8, 280, 36);
                // The button is 280 pixels wide, wider than the 210-pixel lookup button beside it,
                // to fit the longer localized caption; geoInfo starts at x 510, just past it.
                geoRetryButton.Text = T("Sprawdź ponownie lokalizacje IP", "Recheck all IP locations");
                geoRetryButton.FlatStyle = FlatStyle.Flat;
                geoRetryButton.FlatAppearance.BorderSize = 0;
                geoRetryButton.BackColor = ThemePalette.Button;
                geoRetryButton.ForeColor = Color.White;
                geoRetryButton.Cursor = Cursors.Hand;
                geoRetryButton.Click += async (_, _) => await RecheckGeoAsync();
                geoInfo.Location = new(510, 17);
                geoTop.Controls.Add(geoButton); geoTop.Controls.Add(geoRetryButton); geoTop.Controls.Add(geoInfo);
                var geoBody = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ThemePalette.Surface };
                geoBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
                geoBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
                // The sidebar is split about two-thirds for the location list and one-third for
                // the detail text.
                var sidebarLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 2, Padding = new(6, 0, 0, 18) };
                sidebarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66.7F)); sidebarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3F));
                // Native scrollbars are dropped in favour of detailScroll, which drives the box
                // through the same window messages used for the paste box.
                locationDetail.ScrollBars = ScrollBars.None;
                // Keep the scrollbar separate from the ListBox so redraw of selected/hover rows cannot paint over it.
                var listHost = new Panel { Dock = DockStyle.Fill, Padding = new(0, 0, 0, 8) };
                // Rows are at least 19 pixels and otherwise 3 pixels taller than the font.
                // Example: font height 16 gives 19, and 20 gives 23.
                locationList.ItemHeight = Math.Max(19, locationList.Font.Height + 3);
                locationScroll.Dock = DockStyle.Right;
                locationScroll.Width = 16;
                listHost.Controls.Add(locationList);
                listHost.Controls.Add(locationScroll);
                locationScroll.BringToFront();
                var detailHost = new Panel { Dock = DockStyle.Fill };
                detailScroll.Dock = DockStyle.Right;
                detailScroll.Width = 16;
                detailHost.Controls.Add(locationDetail);
                detailHost.Controls.Add(detailScroll);
                detailScroll.BringToFront();
                sidebarLayout.Controls.Add(listHost, 0, 0);
                sidebarLayout.Controls.Add(detailHost, 1, 0);
                locationScroll.ValueChanged += (_, _) =>
                {
                    // With an empty list there is no valid TopIndex, so nothing is done. Otherwise
                    // the value is capped at the last item.
                    if (locationList.Items.Count <= 0) return;
                    locationList.TopIndex = Math.Min(locationScroll.Value, locationList.Items.Count - 1);
                    locationList.Invalidate();
                };
                // Same relative line-scroll technique as the paste box: the scroll distance is the
                // target line minus the current first visible line.
                detailScroll.ValueChanged += (_, _) =>
                {
                    if (!locationDetail.IsHandleCreated) return;
                    var current = SendMessage(locationDetail.Handle, EM_GETFIRSTVISIBLELINE, 0, 0);
                    SendMessage(locationDetail.Handle, EM_LINESCROLL, 0, detailScroll.Value - current);
                };
                // Route wheel events from either pane to its dedicated scrollbar/viewport while keeping the detail pane static by default.
                locationList.WheelRequested += delta => locationScroll.ScrollByWheel(delta);
                locationDetail.WheelRequested += delta => detailScroll.ScrollByWheel(delta);
                locationScroll.MouseWheel += (_, e) => locationScroll.ScrollByWheel(e.Delta);
                detailScroll.MouseWheel += (_, e) => detailScroll.ScrollByWheel(e.Delta);
                listHost.MouseWheel += (_, e) => locationScroll.ScrollByWheel(e.Delta);
                detailHost.MouseWheel += (_, e) => detailScroll.ScrollByWheel(e.Delta);
                // Selection is handled twice: one handler queues a scrollbar resync after the
                // selection moves, and the handler added further down fills the detail pane.
                locationList.SelectedIndexChanged += (_, _) => QueueUiAfterHandle(SyncLocationScrolls);
                locationList.Resize += (_, _) => SyncLocationScrolls();
                locationDetail.Resize += (_, _) => SyncLocationScrolls();
                geoSidebar.Controls.Add(sidebarLayout);
                geoBody.Controls.Add(worldMap, 0, 0); geoBody.Controls.Add(geoSidebar, 1, 0);
                locationList.SelectedIndexChanged += (_, _) => ShowGeoDetails();
                locationList.DrawItem += DrawLocationItem;
                // Clicking a point on the map selects the matching address, driving the same list
                // and detail flow as a manual selection.
                worldMap.PointSelected += ip => SelectGeoIp(ip);
                geoPage.Controls.Add(geoBody);
                // geoTop is added after geoBody, which puts the top-docked strip in front in the
                // z-order.
                geoPage.Controls.Add(geoTop);
                tabs.TabPages.Add(geoPage);
            }
            else if (table == "Excluded IPs")
            {
                excludePage.Tag = table;
                var excludeControls = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 60, Padding = new(8), WrapContents = false };
                addExclude.AutoSize = true; // Localized Add/Dodaj fits fully on Linux/Wine.
                addExclude.Height = 38;
                removeExclude.AutoSize = true; // Always show the full Remove/Usuń label.
                removeExclude.Height = 38;
                excludeControls.Controls.Add(excludeInput);
                excludeControls.Controls.Add(addExclude);
                excludeControls.Controls.Add(removeExclude);
                excludePage.Controls.Add(excludedList);
                excludePage.Controls.Add(excludeControls);
                addExclude.Click += (_, _) => AddExcludedIp();
                removeExclude.Click += (_, _) => RemoveExcludedIp();
                // Enter adds the typed address the same way as the Add button, and the key press
                // is suppressed so the text box does not also process it.
                excludeInput.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { AddExcludedIp(); e.SuppressKeyPress = true; } };
                tabs.TabPages.Add(excludePage);
            }
            else tabs.TabPages.Add(new Panel { Tag = table, Controls = { gridFrame }, BackColor = surface, Padding = new(0) });
        }

        nav = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = false, BackColor = Color.Transparent, Padding = new(0, 3, 0, 3) };
        // One button is created per page, captioned from the page Tag, so button order and page
        // order always match.
        for (var ni = 0; ni < tabs.TabPages.Count; ni++)
        {
            // Copies the loop variable so each Click handler captures its own page index rather
            // than the final value of ni.
            var index = ni;
            var navButton = new Button
            {
                Text = tabs.TabPages[index].Tag?.ToString() ?? "",
                AutoSize = true,
                MinimumSize = new(112, 37),
                Height = 37,
                FlatStyle = FlatStyle.Flat,
                BackColor = surface,
                ForeColor = Color.FromArgb(164, 183, 207),
                Font = new("Segoe UI", 10, FontStyle.Regular),
                Margin = new(0, 0, 7, 0),
                Cursor = Cursors.Hand,
                UseMnemonic = false
            };
            navButton.FlatAppearance.BorderSize = 0;
            navButton.Click += (_, _) => tabs.SelectedIndex = index;
            navButtons.Add(navButton);
            nav.Controls.Add(navButton);
        }
        tabs.SelectedIndexChanged += (_, _) =>
        {
            SetNavigation();
            // Index 8 is the Geo IP page, from the order described above. Opening it asks for a
            // lookup of addresses that still need one.
            if (tabs.SelectedIndex == 8) RequestGeoLookup();
        };
        // Persist choices as soon as they change, independently of app restart/update cycle.
        language.SelectedIndexChanged += (_, _) => { polish = language.SelectedIndex == 0; ApplyLanguage(); SaveUiSettings(); };
        theme.SelectedIndexChanged += (_, _) => { ApplyTheme(); SaveUiSettings(); };
        root.Controls.Add(nav, 0, 4);
        contentFrame = new Panel { Dock = DockStyle.Fill, BackColor = accent, Padding = new(0, 2, 0, 0), Margin = new(0) };
        contentFrame.Controls.Add(tabs);
        root.Controls.Add(contentFrame, 0, 5);
        SetNavigation();

        // These handlers are attached only after period and traffic were given their starting
        // indices, so construction does not trigger a report.
        period.SelectedIndexChanged += (_, _) => { if (!switchingLanguage) RefreshReport(); };
        traffic.SelectedIndexChanged += (_, _) => { if (!switchingLanguage) RefreshReport(); };
        // Saved data is loaded before ApplyLanguage and ApplyTheme so the first report and
        // captions are built with it available.
        LoadHistory();
        LoadGeoCache();
        LoadExcludedIps();
        ApplyLanguage();
        ApplyTheme();
        // Persist the initially selected language/theme even when the user only
        // closes the app after a session/update restart without interacting with them.
        SaveUiSettings();
        // Mirror pasted-log scrolling into the same-height ModernScrollBar used by analysis grids/lists.
        scrollTimer.Tick += (_, _) =>
        {
            SyncPasteScroll();
            // Zip pairs grids and scrollbars by position, which depends on grids.Values
            // enumerating in the same order the loop filled gridScrolls.
            foreach (var pair in grids.Values.Zip(gridScrolls)) SyncGridScroll(pair.First, pair.Second);
            SyncLocationScrolls();
        };
        Shown += (_, _) =>
        {
            SyncPasteScroll();
            SyncLocationScrolls();
            // The offline database update is started without awaiting it, so showing the window is
            // not held up. Any result is handled inside that method.
            _ = UpdateOfflineGeoAsync();
        };
        scrollTimer.Start();
        geoRetryTimer.Tick += (_, _) =>
        {
            // Nothing happens while the form is closing, while a lookup runs, or when the last
            // lookup was not rate limited.
            if (IsDisposed || Disposing || geoBusy || !geoRateLimited) return;
            if (DateTime.UtcNow < geoRetryAfterUtc) return;
            // The automatic retry is only for the initial background enrichment. Already processed and cached
            // addresses stay untouched; a later navigation/analysis pass will lazily look up any remaining addresses.
            if (!PublicGeoIps().Any(ip => !geoCache.ContainsKey(ip))) { geoRateLimited = false; geoRetryTimer.Stop(); UpdateGeoStatus(); return; }
            // The flag is cleared and the timer stopped before requesting the lookup. A new
            // rate-limit response therefore has to set them again for another retry.
            geoRateLimited = false;
            geoRetryTimer.Stop();
            RequestGeoLookup();
        };
        // Disposes the retry timer once the window closes so its ticks stop referencing a closed
        // form.
        FormClosed += (_, _) => geoRetryTimer.Dispose();
        geoRetryTimer.Start();
    }
}
