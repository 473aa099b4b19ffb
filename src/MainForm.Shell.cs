/*
 * Builds and runs the dashboard window as three columns: navigation, a center work area, and a
 * recent-activity column, holding the option cards, metrics and page switching. Each ShowPage call
 * outside a running operation tears down and rebuilds the center content. It reparents one shared
 * grid, scan button and log box rather than recreating them. RefreshSummary rewrites titles,
 * metrics and per-task status text from the shared scan state. Outside test mode, option cards
 * persist to preferences.json and activity to activity.json. BeginCare and AttachProgressView swap
 * the center for an embedded progress form guarded by a named mutex; when it closes, navigation
 * returns and a rescan starts.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
namespace SmartUpdater;

sealed partial class MainForm
{
    /// <summary>
    /// The public constructor scans on open and behaves for real; the internal one lets the test
    /// and preview entry points switch both off.
    /// </summary>
    public MainForm() : this(true, false) { }
    /// <summary>
    /// Rows currently shown in the grid: fetched items whose category card is ticked and whose
    /// version is not ignored. allFetchedItems keeps every fetched item so filters can be
    /// reapplied.
    /// </summary>
    readonly List<UpdateItem> currentItems = [];
    /// <summary>
    /// Keyed by page name; ShowPage marks the matching button selected, and AttachProgressView
    /// disables every button while an operation runs.
    /// </summary>
    readonly Dictionary<string, ShellNavButton> navigationButtons = [];
    /// <summary>
    /// Every option card by its preference key. These keys are what preferences.json stores, and
    /// walking this map drives loading, saving, resetting and disposal.
    /// </summary>
    readonly Dictionary<string, DashboardActionCard> options = [];
    /// <summary>
    /// Newest entry first, capped at 100 by both AddActivity and LoadActivity.
    /// </summary>
    readonly List<ActivityEntry> activity = [];
    /// <summary>
    /// Maps each card shown on the current page to its row's status label so RefreshSummary can
    /// fill it. It is cleared whenever the page content is rebuilt.
    /// </summary>
    readonly Dictionary<DashboardActionCard, Label> taskStatuses = [];
    /// <summary>
    /// Chooses the heading text and icon in RefreshSummary; only ShowPage sets it.
    /// </summary>
    string currentPage = "Overview";

    internal MainForm(bool scanOnOpen, bool testing)
    {
        testMode = testing; autoScan = scanOnOpen;
        Text = AppBrand.Name; Icon = AppIcons.Get();
        AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.5F); BackColor = Color.White; ForeColor = ShellInk;
        StartPosition = FormStartPosition.CenterScreen; MinimumSize = new Size(1080, 620); ClientSize = new Size(1520, 680);
        portraitImage = LoadPortrait(); ignoreStore = new IgnoreStore();
        actionToolTip = new ToolTip { InitialDelay = 450, ReshowDelay = 100, AutoPopDelay = 12000, ShowAlways = true };
        // One log file per dashboard session, named from the local start time to the second;
        // AppendLog appends to it outside test mode.
        sessionLog = Path.Combine(Paths.LogDirectory, "dashboard-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        // Cards must exist before LoadPreferences runs, because loading only walks the options
        // map. The third argument is the default kept when no saved value exists.
        appsCard = Option("apps", "App updates", true); windowsCard = Option("windows", "Windows updates", true); driversCard = Option("drivers", "Driver updates", true);
        userTempCard = Option("userTemp", "Temporary files", true); windowsTempCard = Option("windowsTemp", "Windows temporary files", true); browserCacheCard = Option("cache", "Browser cache", true);
        cookiesCard = Option("cookies", "Browser cookies", false); reportsCard = Option("reports", "Crash reports", true); recycleBinCard = Option("recycle", "Recycle Bin", false);
        adwareCard = Option("security", "Security review", true); repairCard = Option("repair", "Windows repair", false); autoRepairCard = Option("autoRepair", "Repair failed updates", false);
        restorePointCard = Option("restore", "Restore point", true);
        // Runs before any CheckedChanged handlers are attached below, so applying saved values
        // neither saves them back nor refilters the grid.
        LoadPreferences();
        updateContextMenu = new ContextMenuStrip();
        ignoreVersionMenuItem = new ToolStripMenuItem("Ignore this version", null, IgnoreVersionMenuItemClick);
        clearIgnoredVersionsMenuItem = new ToolStripMenuItem("Show ignored versions again", null, ClearIgnoredVersionsMenuItemClick);
        updateContextMenu.Items.AddRange(new ToolStripItem[] { ignoreVersionMenuItem, new ToolStripSeparator(), clearIgnoredVersionsMenuItem });
        // Three columns: navigation, the center work area, and the activity column, which ShowPage
        // collapses to zero on the Updates page.
        shell = CreateLayout(3, 1);
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220F));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 258F));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        Controls.Add(shell);

        var navigation = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(245, 248, 247), Margin = Padding.Empty };
        shell.Controls.Add(navigation, 0, 0);
        var brand = CreateLayout(2, 1); brand.Dock = DockStyle.Top; brand.Height = 94;
        brand.Padding = new Padding(16, 18, 6, 12);
        brand.BackColor = navigation.BackColor; brand.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52F)); brand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); brand.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        brand.Controls.Add(new SharpPictureBox { Image = portraitImage, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 7, 0) }, 0, 0);
        brand.Controls.Add(new Label { Text = "Lorletor's\nPC Care Suite", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = ShellGreen, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty }, 1, 0);
        var navList = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10, 0, 10, 10), BackColor = navigation.BackColor };
        // Each page name is both the button text and the string ShowPage and RefreshSummary
        // compare against, so a rename has to match in all three places.
        foreach ((string page, string glyph) in new[] { ("Overview", "\uE80F"), ("Updates", "\uE895"), ("Cleanup", "\uE74D"), ("Security", "\uEA18"), ("History", "\uE81C"), ("Settings", "\uE713") })
        {
            var button = new ShellNavButton(glyph) { Text = page, Size = new Size(200, 42), Margin = new Padding(0, 0, 0, 3), AccessibleName = page };
            button.Click += (_, _) => ShowPage(page);
            navigationButtons.Add(page, button); navList.Controls.Add(button);
        }
        // WinForms docks the last-added control first, so brand takes the top edge and navList
        // sits beneath it.
        navigation.Controls.Add(navList); navigation.Controls.Add(brand);
        var footer = new Label { Text = "PC CARE SUITE  /  PRO", Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(20, 0, 0, 0), Font = new Font("Segoe UI", 8F), ForeColor = ShellMuted };
        navigation.Controls.Add(footer);

        var center = CreateLayout(1, 4);
        center.Padding = new Padding(24, 22, 24, 20);
        center.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Four fixed/auto rows only. No legacy PC Care section remains behind
        // the custom dashboard page.
        center.RowStyles.Add(new RowStyle(SizeType.Absolute, 108F)); center.RowStyles.Add(new RowStyle(SizeType.Absolute, 80F)); center.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); progressRowStyle = new RowStyle(SizeType.Absolute, 0F); center.RowStyles.Add(progressRowStyle);
        // The fourth center row starts at zero height. SetBusy raises progressRowStyle to 42
        // during a scan, so the progress bar appears without rebuilding the layout.
        shell.Controls.Add(center, 1, 0);
        var heading = CreateLayout(3, 1); heading.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54F)); heading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); heading.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 166F)); heading.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        center.Controls.Add(heading, 0, 0);
        // Microsoft Security-adjacent visual warning, achieved with a Segoe symbol in brand amber/yellow.
        warningIcon = new Label { Dock = DockStyle.Top, Height = 58, Margin = new Padding(0, 3, 8, 0), Text = "\uE7BA", Font = new Font("Segoe MDL2 Assets", 31F), ForeColor = Color.FromArgb(239, 176, 34), TextAlign = ContentAlignment.TopCenter };
        heading.Controls.Add(warningIcon, 0, 0);
        var headings = CreateLayout(1, 2); headings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        headings.RowStyles.Add(new RowStyle(SizeType.Percent,62F)); headings.RowStyles.Add(new RowStyle(SizeType.Percent,38F));
        headings.Padding=new Padding(0,0,12,12);
        heading.Controls.Add(headings,1,0);
        pageTitle = new Label { Text = "Let's check your PC", Font = new Font("Segoe UI", 21F, FontStyle.Bold), Dock = DockStyle.Fill, Margin = Padding.Empty, TextAlign = ContentAlignment.MiddleLeft };
        headings.Controls.Add(pageTitle, 0, 0);
        statusLabel = new Label { Text = "Keep your PC secure, up to date, and running smoothly.", Dock = DockStyle.Fill, Margin = Padding.Empty, ForeColor = ShellMuted, AutoEllipsis = true }; headings.Controls.Add(statusLabel, 0, 1);
        // Grows the title row to the wrapped height of the title at the current width, then grows
        // the heading row to leave 52 pixels for the subtitle and padding. A title measuring 37
        // pixels gives max(44, 45) = 45, and the heading keeps its 108 minimum. A two-line title
        // measuring 76 gives 84 and a heading row of 136.
        Action fitHeading = () => { int available=Math.Max(80,headings.ClientSize.Width-headings.Padding.Horizontal); int exact=TextRenderer.MeasureText(pageTitle.Text,pageTitle.Font,new Size(available,int.MaxValue),TextFormatFlags.WordBreak|TextFormatFlags.NoPadding).Height; int rowHeight=Math.Max(44,exact+8); headings.RowStyles[0].SizeType=SizeType.Absolute; headings.RowStyles[0].Height=rowHeight; center.RowStyles[0].Height=Math.Max(108,rowHeight+52); };
        headings.SizeChanged += (_,_)=>fitHeading(); pageTitle.TextChanged += (_,_)=>fitHeading();
        var rightActions = CreateLayout(1, 2); rightActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); rightActions.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F)); rightActions.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        heading.Controls.Add(rightActions, 2, 0);
        allInOneButton = ShellButton("Start PC Care", true); allInOneButton.Click += AllInOneButtonClick; allInOneButton.Margin = new Padding(0, 0, 0, 5); rightActions.Controls.Add(allInOneButton, 0, 0);
        // The custom Lorletor dashboard is the only functional PC Care surface.
        // A second hidden legacy form/listbox is intentionally not created.
        scanButton = ShellButton("Check for updates", false);
        // scanButton is not placed in any container here. ShowPage docks it into the Updates
        // header, and DetachSharedControls takes it out before each rebuild.
        scanButton.Click += (_, _) => StartScan();
        actionToolTip.SetToolTip(allInOneButton, "Run only the updates and care tasks you selected. Windows will request administrator permission if needed.");
        actionToolTip.SetToolTip(scanButton, "Check available updates without installing anything.");
        var metrics = CreateLayout(3, 1); metrics.Padding = new Padding(0, 6, 0, 18);
        // The three metric columns get 31%, 31% and 38% of the width.
        for (int column = 0; column < 3; column++) metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, column == 2 ? 38F : 31F));
        metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); center.Controls.Add(metrics, 0, 1);
        // AddMetric returns the bold value label, which is kept so RefreshSummary can rewrite its
        // text.
        updateMetric = AddMetric(metrics, 0, "\uE895", "Not checked", "app and Windows updates");
        spaceMetric = AddMetric(metrics, 1, "\uEDA2", "Not measured", "user temp / estimated");
        securityMetric = AddMetric(metrics, 2, "\uEA18", "Security review", "report-only check");
        pageContent = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Color.White };
        center.Controls.Add(pageContent, 0, 2);
        progressHost = new Panel { Dock = DockStyle.Fill, Visible = false, Margin = Padding.Empty, Padding = new Padding(0, 12, 0, 0) };
        // Both the host and the bar stay hidden until SetBusy shows them for a scan.
        progress = new LorletorProgressBar { Dock = DockStyle.Top, Height = 5, Visible = false }; scanStatus = new Label { Dock=DockStyle.Bottom,Height=22,ForeColor=ShellMuted,AutoEllipsis=true,Font=new Font("Segoe UI",8.5F)};
        progressHost.Controls.Add(progress); progressHost.Controls.Add(scanStatus); center.Controls.Add(progressHost, 0, 3);
        // Real DGV widgets are created once and reparented into the Fetch
        // Updates page only while that page is visible. Selection and columns
        // are never cloned or recreated on resize or navigation.
        grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White, BorderStyle = BorderStyle.None };
        ConfigureGrid(); Ui.StyleGrid(grid);
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(246, 248, 247); grid.ColumnHeadersDefaultCellStyle.ForeColor = ShellMuted;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(230, 241, 235); grid.DefaultCellStyle.SelectionForeColor = ShellInk; grid.GridColor = Color.FromArgb(234, 238, 236);
        // CellValueChanged copies each checkbox into its UpdateItem. The dirty-state handler
        // commits each click at once so that copy happens on the click itself.
        grid.CellValueChanged += GridCellValueChanged;
        grid.CurrentCellDirtyStateChanged += GridCurrentCellDirtyStateChanged;
        grid.CellMouseDown += GridCellMouseDown;
        grid.MouseDown += GridMouseDown;
        grid.Paint += GridPaintEmptyState;
        // Every grid resize recomputes column widths, so the Name column absorbs the change.
        grid.SizeChanged += (_, _) => FitGridColumnsToContent();
        // The log box is created once and given a parent only on the History page; AppendLog
        // writes to it even while it is detached.
        logBox = new LorletorLogBox { Dock = DockStyle.Fill, BackColor = Color.White, ForeColor = ShellInk, Font = new Font("Consolas", 9F), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
        activityPanel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(22, 26, 20, 20), BackColor = Color.White };
        // Paints a thin vertical divider on the left edge of the activity column, inset 20 pixels
        // top and bottom.
        activityPanel.Paint += (sender, e) =>
        {
            using var line = new Pen(Color.FromArgb(230, 235, 232));
            e.Graphics.DrawLine(line, 0, 20, 0, activityPanel.Height - 20);
        };
        shell.Controls.Add(activityPanel, 2, 0);
        var timelineHeader = CreateLayout(2, 1); timelineHeader.Dock = DockStyle.Top; timelineHeader.Height = 34; timelineHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); timelineHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,70F)); timelineHeader.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
        timelineHeader.Controls.Add(new Label { Text = "Recent activity", Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);
        var viewHistory=ShellButton("View all", false);viewHistory.FlatAppearance.BorderSize=0;viewHistory.Font=new Font("Segoe UI",8F);viewHistory.Click+=(_,_)=>ShowPage("History");timelineHeader.Controls.Add(viewHistory,1,0);
        // The header is added after the timeline so it takes the top edge and the timeline fills
        // what remains.
        timeline = new ShellTaskList { Dock = DockStyle.Fill }; activityPanel.Controls.Add(timeline); activityPanel.Controls.Add(timelineHeader);
        // In test mode LoadActivity returns at once, so the timeline starts with its empty-state
        // label.
        LoadActivity(); RenderTimeline();
        // Creates selfUpdater and its timer. This has to happen before anything shows the Settings
        // page, which reads selfUpdater.
        InitializeSelfUpdates();
        // Keep grouped checkboxes independent and deterministic. Unticking
        // Apps/Windows/Driver immediately removes its updates from the visible
        // table; ticking it reveals the fetched updates for that category.
        appsCard.CheckedChanged += DashboardFilterChanged;
        windowsCard.CheckedChanged += DashboardFilterChanged;
        driversCard.CheckedChanged += DashboardFilterChanged;
        // Every card, including the three category cards, also saves preferences and refreshes the
        // Start button and summary. loadingPreferences lets ResetPreferences change many cards and
        // save only once.
        foreach (var option in options.Values)
        {
            option.CheckedChanged += (_, _) =>
            {
                if (!loadingPreferences)
                {
                    SavePreferences();
                    UpdateActionButtons();
                    RefreshSummary();
                }
            };
        }

        // The first ShowPage gives the center its content. UpdateActionButtons then sets Start
        // from the loaded preferences while the grid is still empty.
        ShowPage("Overview");
        UpdateActionButtons();
        FormClosing += ShellClosing;
        // Controls still parented under the form are disposed with it. The shared grid, scan
        // button and log box may be detached by the current page, so each is disposed here only
        // when it has no parent. The mutex is released if care still held it.
        FormClosed += (_, _) =>
        {
            selfUpdateTimer.Stop();
            selfUpdateTimer.Dispose();
            selfUpdater.Dispose();
            ReleaseOperationMutex();
            actionToolTip.Dispose();
            updateContextMenu.Dispose();
            foreach (DashboardActionCard card in options.Values)
            {
                card.Dispose();
            }
            if (grid.Parent is null)
            {
                grid.Dispose();
            }
            if (scanButton.Parent is null)
            {
                scanButton.Dispose();
            }
            if (logBox.Parent is null)
            {
                logBox.Dispose();
            }
            portraitImage.Dispose();
        };
        // Once the window is visible, a plan stored by ResumeCare starts directly and skips both
        // the scan and the self-update check. Otherwise the startup scan and temp measurement run
        // when autoScan is set.
        Shown += async (_, _) =>
        {
            if (resumeItems is not null) BeginCare(resumeItems, resumeCare, resumeRepair);
            else if (autoScan) { StartScan(); MeasureTemporaryFiles(); }
            if (!testMode && resumeItems is null) await selfUpdater.CheckAsync(false);
        };
    }
    /// <summary>
    /// Returns an empty table with no margin, padding or styles; callers add one ColumnStyle and
    /// one RowStyle per column and row themselves.
    /// </summary>
    internal static TableLayoutPanel CreateLayout(int columns, int rows) => new() { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Color.White };
    /// <summary>
    /// Primary buttons are filled green with white text; secondary ones are white with green text
    /// and a grey border. Callers change Dock and Size when the button should not fill its cell.
    /// </summary>
    internal static Button ShellButton(string text, bool primary) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        FlatStyle = FlatStyle.Flat,
        BackColor = primary ? ShellGreen : Color.White,
        ForeColor = primary ? Color.White : ShellGreen,
        Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        UseVisualStyleBackColor = false,
        Cursor = Cursors.Hand,
        Margin = new Padding(0, 0, 0, 0),
        MinimumSize = new Size(0, 28),
        FlatAppearance =
        {
            BorderColor = primary ? ShellGreen : Color.FromArgb(207, 217, 213),
            MouseOverBackColor = primary ? Color.FromArgb(37, 103, 76) : Color.FromArgb(239, 246, 242)
        }
    };
    /// <summary>
    /// Registers the card in options under key. Dictionary.Add throws on a duplicate, so each key
    /// can be used once.
    /// </summary>
    DashboardActionCard Option(string key, string title, bool selected) { var card = CreateDashboardOption(title, "", ShellGreen, selected); options.Add(key, card); return card; }
    /// <summary>
    /// Finds an embedded resource whose name ends with the portrait file name, ignoring case, and
    /// copies it into a new Bitmap. The copy no longer needs the stream that the using block
    /// closes. If no resource is found, it copies BrandImage.Get() instead. The caller owns and
    /// disposes the result.
    /// </summary>
    static Image LoadPortrait()
    {
        string? resourceName = typeof(MainForm).Assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("lorletor-portrait.png", StringComparison.OrdinalIgnoreCase));
        if (resourceName is not null)
        {
            using Stream? stream = typeof(MainForm).Assembly.GetManifestResourceStream(resourceName);
            using var original = Image.FromStream(stream!);
            return new Bitmap(original);
        }
        return new Bitmap(BrandImage.Get());
    }
    /// <summary>
    /// Builds a two-by-two cell: the glyph spans both rows on the left, with the value above the
    /// detail on the right. Metrics after the first get 12 pixels of left padding and a painted
    /// divider. Returns the value label.
    /// </summary>
    static Label AddMetric(TableLayoutPanel parent, int column, string glyph, string value, string detail)
    {
        var metric = CreateLayout(2, 2); metric.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44F)); metric.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        metric.RowStyles.Add(new RowStyle(SizeType.Percent,52F));metric.RowStyles.Add(new RowStyle(SizeType.Percent,48F));
        metric.Padding=new Padding(column==0?0:12,0,4,0);
        var icon = new Label { Text = glyph, Font = new Font("Segoe MDL2 Assets", 21F), ForeColor = ShellGreen, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
        metric.Controls.Add(icon, 0, 0); metric.SetRowSpan(icon, 2);
        var title = new Label { Text = value, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = ShellGreen, Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft, Margin = Padding.Empty, AutoEllipsis = true };
        metric.Controls.Add(title, 1, 0); metric.Controls.Add(new Label { Text = detail, Font = new Font("Segoe UI", 8.5F), ForeColor = ShellMuted, Dock = DockStyle.Fill, Margin = Padding.Empty, AutoEllipsis = true }, 1, 1);
        if (column > 0)
        {
            metric.Paint += (sender, e) =>
            {
                using var pen = new Pen(Color.FromArgb(225, 231, 227));
                e.Graphics.DrawLine(pen, 0, 8, 0, metric.Height - 8);
            };
        }
        parent.Controls.Add(metric, column, 0); return title;
    }
    /// <summary>
    /// Ignored while a care operation is embedded, so navigation cannot replace the progress view.
    /// Shared controls are detached before the old page is cleared and disposed, since disposing a
    /// container disposes its children and these three are reused.
    /// </summary>
    private void ShowPage(string page)
    {
        if (activeProgress is not null) return;
        pageContent.SuspendLayout(); DetachSharedControls();
        pageContent.Controls.Clear();
        foreach (var row in pageRows) row.Dispose();
        // taskStatuses is cleared together with the old rows, so RefreshSummary does not write
        // into disposed labels.
        pageRows.Clear(); taskStatuses.Clear();currentPage=page;
        foreach(var item in navigationButtons) item.Value.Selected=item.Key==page;
        // Updates occupies the full middle+right work area. Showing an empty
        // companion activity column there created a confusing extra divider.
        activityPanel.Visible=page!="Updates";
        // Scaled by Ui.ScreenDpi/96 because the width is set after auto-scaling: at 144 DPI, 258
        // becomes 387.
        shell.ColumnStyles[2].Width=page=="Updates"?0F:258F*Ui.ScreenDpi/96F;
        // Updates layout: a 44-pixel header with the scan button docked right and a 160-pixel
        // caption on the left, and the grid below. Columns are refitted now that the grid has a
        // parent and a size.
        if (page == "Updates")
        {
            var grouped=CreateLayout(1,2);var actions=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty}; grouped.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F)); grouped.RowStyles.Add(new RowStyle(SizeType.Absolute,44F)); grouped.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
            scanButton.Dock=DockStyle.Right;scanButton.Width=160*Ui.ScreenDpi/96;scanButton.Margin=new Padding(0,0,0,8);actions.Controls.Add(scanButton);actions.Controls.Add(new Label{Text="Available updates",Dock=DockStyle.Left,Width=160,Font=new Font("Segoe UI",10F,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft});grouped.Controls.Add(actions,0,0);grouped.Controls.Add(grid,0,1);pageContent.Controls.Add(grouped);pageRows.Add(grouped);FitGridColumnsToContent();
        }
        else if (page == "History")
        {
            var logGroup = CreateLayout(1, 2);
            logGroup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            logGroup.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            logGroup.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var openLogs = ShellButton("Open reports folder", false);
            // Creates the log folder if it is missing and opens it through the shell; any failure
            // shows in the subtitle instead of being thrown.
            openLogs.Click += (_, _) => { try { Directory.CreateDirectory(Paths.LogDirectory); Process.Start(new ProcessStartInfo(Paths.LogDirectory) { UseShellExecute = true }); } catch (Exception ex) { statusLabel.Text = ex.Message; } };
            logGroup.Controls.Add(openLogs, 0, 0);
            logGroup.Controls.Add(logBox, 0, 1);
            pageContent.Controls.Add(logGroup);
            pageRows.Add(logGroup);
        }
        else
        {
            // Tasks and Settings are vertical groups. Each row has the same
            // sibling and owner, while Settings wraps/scrolls rather than
            // inventing a horizontal scroll path or clipping the final item.
            var list = new ShellTaskList { Dock = DockStyle.Fill, Margin = Padding.Empty };
            list.SuspendLayout();
            // Cards per page: Overview shows apps, Windows, user temp, security review and
            // cookies. Cleanup shows the six cleaning cards, and Security shows security review
            // and restore point. Settings shows all thirteen. The order of the if blocks sets the
            // row order.
            pageContent.Controls.Add(list);pageRows.Add(list);bool overview=page=="Overview",settings=page=="Settings";
            if(overview||settings){AddTask(list,appsCard,"\uED35","Update your installed applications");AddTask(list,windowsCard,"\uE770","Install the latest Windows updates");}
            if(overview||settings||page=="Cleanup"){AddTask(list,userTempCard,"\uE74D","Remove old temporary files and free up space");if(!overview){AddTask(list,windowsTempCard,"\uE7F4","Windows temp files older than one day");AddTask(list,browserCacheCard,"\uE774","Cached files; passwords and bookmarks stay");AddTask(list,reportsCard,"\uE9D9","Error reports and crash dumps older than 7 days");AddTask(list,recycleBinCard,"\uE74D","Permanently empty items already in the bin");}}
            if(overview||settings||page=="Security"){AddTask(list,adwareCard,"\uEA18","Review potential issues; no automatic removal");}
            if(overview||settings||page=="Cleanup"){AddTask(list,cookiesCard,"\uE72E","Clear browser cookies (signs you out of sites)");}
            if(settings){AddTask(list,driversCard,"\uE950","Drivers supplied by Windows Update");AddTask(list,repairCard,"\uE90F","Run DISM and SFC before installing updates");AddTask(list,autoRepairCard,"\uE90F","If Windows updates fail, repair and retry once");}
            if(settings||page=="Security"){AddTask(list,restorePointCard,"\uE777","Request a Windows restore point before care");}
            // Both extra buttons are disabled during a scan. Restore safe defaults rebuilds
            // Settings so the rows show the reset values.
            if(page=="Settings"){
                AddSelfUpdateSettings(list);
                var reset=ShellButton("Restore safe defaults",false);reset.Size=new Size(200,34);reset.Dock=DockStyle.None;reset.Margin=new Padding(32,20,0,0);reset.Enabled=!scanBusy;reset.Click+=(_,_)=>{ResetPreferences();ShowPage("Settings");};list.Controls.Add(reset);
                var clearIgnored=ShellButton("Show ignored updates again",false);clearIgnored.Size=new Size(230,34);clearIgnored.Dock=DockStyle.None;clearIgnored.Margin=new Padding(32,10,0,0);clearIgnored.Enabled=!scanBusy;clearIgnored.Click+=ClearIgnoredVersionsMenuItemClick;list.Controls.Add(clearIgnored);
            }
            list.ResumeLayout(true);
        }
        // RefreshSummary runs after the rows exist, so every entry in taskStatuses gets its text.
        RefreshSummary();pageContent.ResumeLayout(true);
    }
    /// <summary>
    /// A row mirrors one card: it starts from the card's Checked value and pushes switch changes
    /// back into the card, which fires the card's save and refresh handlers. Rows are created
    /// disabled during a scan, so navigating cannot unlock them.
    /// </summary>
    private void AddTask(FlowLayoutPanel list,DashboardActionCard option,string glyph,string description)
    {
        var row=new ShellTaskRow(option.Title,description,glyph,option.Checked){Enabled=!scanBusy,Margin=Padding.Empty};
        row.Switch.CheckedChanged+=(_,_)=>option.Checked=row.Switch.Checked;
        actionToolTip.SetToolTip(row.Switch,description);taskStatuses[option]=row.Status;list.Controls.Add(row);
    }
    /// <summary>
    /// Rewrites the metrics, the heading and each visible row status from shared scan and
    /// measurement state; it returns early if called before the metrics exist.
    /// </summary>
    private void RefreshSummary()
    {
        if(updateMetric is null)return;
        // Count pending updates, never ignored versions.
        int updates=allFetchedItems.Count(i=>!ignoreStore.IsIgnored(i.IgnoreKey));
        updateMetric.Text=scanBusy?"Checking...":(scanComplete?updates+" updates":"Not checked");
        // A null tempBytes means not measured, and a partial estimate gets a ">= " prefix. The
        // security metric always reads the same text.
        spaceMetric.Text=tempBytes is long bytes?(tempEstimatePartial?">= ":"")+FormatBytes(bytes):"Not measured";securityMetric.Text="Security review ready";
        // While care runs, the heading belongs to the progress view and is left alone.
        if(activeProgress is null)
        {
            // On Overview the title reads Checking during a scan and shows the prompt before the
            // first scan. It reads attention when any non-ignored update or a scan warning exists,
            // and current otherwise. Other pages just show their name.
            pageTitle.Text=currentPage!="Overview"?currentPage:(scanBusy?"Checking your PC":(!scanComplete?"Let's check your PC":(updates>0||scanHadWarnings?"Your PC needs attention":"Your updates are current")));
            // The Overview icon turns green only after a completed scan with zero pending updates
            // and no warnings; the next line gives every other page its own glyph in green.
            warningIcon.Text=currentPage=="Overview"&&scanComplete&&updates==0&&!scanHadWarnings?"\uE73E":"\uE7BA";warningIcon.ForeColor=currentPage=="Overview"&&scanComplete&&updates==0&&!scanHadWarnings?ShellGreen:Color.FromArgb(239,176,34);
            if(currentPage!="Overview"){warningIcon.Text=currentPage=="Updates"?"\uE895":currentPage=="Cleanup"?"\uE74D":currentPage=="Security"?"\uEA18":currentPage=="History"?"\uE81C":"\uE713";warningIcon.ForeColor=ShellGreen;}
            statusLabel.Text=currentPage=="Overview"?"Keep your PC secure, up to date, and running smoothly.":currentPage=="Updates"?(scanHadWarnings?"Some sources could not be checked. See History.":"Choose updates to include in PC Care."):currentPage=="Security"?"Report-only checks. This does not replace your antivirus.":currentPage=="Cleanup"?"Only enabled tasks will run. Cookies are optional.":currentPage=="History"?"Activity and diagnostic details from this session.":"Your preferences are saved on this PC.";
        }
        foreach(var item in taskStatuses)
        {
            // Category rows count fetched, non-ignored items whose Kind is exactly App, Driver or
            // Windows. The user-temp row shows the measured size, and the remaining rows show
            // Included or Off.
            if(item.Key==appsCard||item.Key==windowsCard||item.Key==driversCard){string kind=item.Key==appsCard?"App":item.Key==driversCard?"Driver":"Windows";item.Value.Text=scanBusy?"Checking":(!scanComplete?"Not checked":allFetchedItems.Count(i=>i.Kind==kind&&!ignoreStore.IsIgnored(i.IgnoreKey))+" pending");}
            else if(item.Key==userTempCard)item.Value.Text=tempBytes is long measured?FormatBytes(measured):"Not measured";
            else item.Value.Text=item.Key.Checked?"Included":"Off";
        }
    }
    /// <summary>
    /// Skipped in test mode, so tests always see the built-in defaults. Keys missing from the file
    /// keep their defaults, and a missing or unreadable file leaves every default in place, because
    /// read and parse errors are discarded.
    /// </summary>
    private void LoadPreferences(){if(testMode)return;try{string file=Path.Combine(Paths.DataDirectory,"preferences.json");if(!File.Exists(file))return;var saved=JsonSerializer.Deserialize<Dictionary<string,bool>>(File.ReadAllText(file));loadingPreferences=true;foreach(var item in options)if(saved is not null&&saved.TryGetValue(item.Key,out bool isChecked))item.Value.Checked=isChecked;}catch(Exception){}finally{loadingPreferences=false;}}
    /// <summary>
    /// Stores every card as a key-to-checked map through AtomicJson.Write; a failed write is
    /// logged, not thrown.
    /// </summary>
    private void SavePreferences(){if(testMode)return;try{AtomicJson.Write(Path.Combine(Paths.DataDirectory,"preferences.json"),options.ToDictionary(item=>item.Key,item=>item.Value.Checked));}catch(Exception ex){AppendLog("Preferences could not be saved: "+ex.Message);}}
    /// <summary>
    /// Ticks every card except cookies, recycle, repair and autoRepair, which matches the
    /// constructor defaults. loadingPreferences suppresses the per-card saves so the file is
    /// written once, then the grid filters and buttons are reapplied.
    /// </summary>
    private void ResetPreferences(){loadingPreferences=true;foreach(var item in options)item.Value.Checked=item.Key is not "cookies" and not "recycle" and not "repair" and not "autoRepair";loadingPreferences=false;SavePreferences();ReapplyDashboardFilters();}
    /// <summary>
    /// Reads at most 100 entries; a missing file, a null result or bad JSON leaves the list empty.
    /// </summary>
    private void LoadActivity(){if(testMode)return;try{string file=Path.Combine(Paths.DataDirectory,"activity.json");if(File.Exists(file))activity.AddRange((JsonSerializer.Deserialize<List<ActivityEntry>>(File.ReadAllText(file))??[]).Take(100));}catch(Exception){}}
    /// <summary>
    /// Inserts at the front, trims to 100 entries, saves outside test mode and redraws the
    /// timeline.
    /// </summary>
    private void AddActivity(string title,string detail,bool warning=false){activity.Insert(0,new ActivityEntry{At=DateTime.Now,Title=title,Detail=detail,Warning=warning});if(activity.Count>100)activity.RemoveRange(100,activity.Count-100);if(!testMode){try{AtomicJson.Write(Path.Combine(Paths.DataDirectory,"activity.json"),activity);}catch(Exception ex){AppendLog("History could not be saved: "+ex.Message);}}RenderTimeline();}
    /// <summary>
    /// Shows up to the eight newest entries, or a placeholder when there are none. Widths follow
    /// the panel's client width minus a few pixels, never below 120, so rows do not need horizontal
    /// scrolling.
    /// </summary>
    private void RenderTimeline()
    {
        if(timeline is null)return;timeline.SuspendLayout();
        try
        {
            // Disposing a control removes it from its parent, so the collection is copied to an
            // array before the loop changes it.
            foreach(Control child in timeline.Controls.Cast<Control>().ToArray())child.Dispose();
            if(activity.Count==0)timeline.Controls.Add(new Label{Text="No activity yet",ForeColor=ShellMuted,Size=new Size(Math.Max(120,timeline.ClientSize.Width-8),48),Padding=new Padding(8,12,0,0),Margin=Padding.Empty});
            else foreach(var item in activity.Take(8))timeline.Controls.Add(new ActivityRow(item){Width=Math.Max(120,timeline.ClientSize.Width-4),Margin=Padding.Empty});
        }
        finally{timeline.ResumeLayout(true);}
    }
    private void MeasureTemporaryFiles()
    {
        // Measures on a pool thread with an eight-second TimeSpan argument, then sets the result
        // and refreshes on the UI thread. If the window is already gone, InvokeSafe drops the
        // result.
        ThreadPool.QueueUserWorkItem(_=>{var estimate=TempEstimate.Measure(Path.GetTempPath(),TimeSpan.FromSeconds(8));InvokeSafe(()=>{tempBytes=estimate.Bytes;tempEstimatePartial=estimate.Partial;RefreshSummary();});});
    }
    /// <summary>
    /// Uses binary units: 1,610,612,736 bytes gives "1.5 GB", 5,242,880 gives "5.0 MB", and 5,000
    /// gives "5 KB".
    /// </summary>
    private static string FormatBytes(long bytes){if(bytes>=1073741824)return(bytes/1073741824.0).ToString("0.0")+" GB";if(bytes>=1048576)return(bytes/1048576.0).ToString("0.0")+" MB";return(bytes/1024.0).ToString("0")+" KB";}
    /// <summary>
    /// Only stores the plan, which the Shown handler starts, so this has to be called before the
    /// window is shown. The auto-repair choice goes straight onto its card, where BeginCare reads
    /// it.
    /// </summary>
    internal void ResumeCare(List<UpdateItem> items,CareOptions care,bool repair,bool autoRepair){resumeItems=items;resumeCare=care;resumeRepair=repair;autoRepairCard.Checked=autoRepair;}
    private void BeginCare(List<UpdateItem> items,CareOptions care,bool repair)
    {
        // Does nothing while care or a scan is active, or in test mode.
        if(activeProgress is not null||scanBusy||testMode)return;
        // Abandoning the mutex is not an error: the operation may have been
        // cancelled after the workers exited but before this cleanup path.
        operationMutex = new Mutex(false, "Local\\IxlaNo.Maintenance");
        // WaitOne(0) tests the mutex without blocking. The Local prefix scopes the name to this
        // login session, so a second window in the session finds it held and refuses to start.
        try{ownsOperationMutex=operationMutex.WaitOne(0);}catch(AbandonedMutexException){ownsOperationMutex=true;}
        if(!ownsOperationMutex)
        {
            statusLabel.Text="Another maintenance session is still running.";
            operationMutex.Dispose();operationMutex=null;return;
        }
        AttachProgressView(new ProgressForm(items,false,autoRepairCard.Checked,care,repair,true));
        // The start is recorded in history only after the progress view is attached.
        AddActivity("PC Care started", items.Count + " selected updates; " + care.SummaryText());
    }
    /// <summary>
    /// Embeds the operation form as a child control; a Form must have TopLevel set to false before
    /// it can be added to pageContent. Navigation and Start stay off until that form closes.
    /// </summary>
    private void AttachProgressView(ProgressForm operation)
    {
        DetachSharedControls();
        pageContent.Controls.Clear();
        foreach(var row in pageRows)row.Dispose();
        pageRows.Clear();taskStatuses.Clear();
        activeProgress=operation;
        activeProgress.TopLevel=false;activeProgress.FormBorderStyle=FormBorderStyle.None;
        activeProgress.MinimumSize=Size.Empty;activeProgress.Dock=DockStyle.Fill;
        activeProgress.LogReceived+=AppendLog;
        // Cancellation takes priority over success for the title and subtitle. The history entry
        // is marked as a warning whenever success is false.
        activeProgress.OperationCompleted+=(string message,bool success)=>{string title=activeProgress.WasCanceled?"PC Care canceled":(success?"PC Care completed":"PC Care needs attention");AddActivity(title,message,!success);pageTitle.Text=title;statusLabel.Text=activeProgress.WasCanceled?"Stopped. Review the log before starting again.":(success?"Your selected tasks have finished.":"Finished with issues. Review the results below.");warningIcon.Text=success?"\uE73E":activeProgress.WasCanceled?"\uE711":"\uE7BA";warningIcon.ForeColor=success?ShellGreen:Color.FromArgb(177,116,10);};
        // activeProgress is cleared before ShowPage runs, because ShowPage returns early while it
        // is set. The form is then disposed and the mutex released, and outside test mode a rescan
        // and re-measurement start.
        activeProgress.FormClosed+=(_,_)=>{var closed=activeProgress;activeProgress=null;pageContent.Controls.Remove(closed);closed.Dispose();ReleaseOperationMutex();foreach(var navigationButton in navigationButtons.Values)navigationButton.Enabled=true;allInOneButton.Visible=true;ShowPage("Overview");if(!testMode){StartScan();MeasureTemporaryFiles();}};
        allInOneButton.Enabled=false;allInOneButton.Visible=false;foreach(var navigationButton in navigationButtons.Values)navigationButton.Enabled=false;pageTitle.Text="Taking care of your PC";statusLabel.Text="Your selected tasks are running in this window.";
        // Restores the activity column's normal width, since the Updates page may have collapsed
        // it to zero.
        activityPanel.Visible=true;shell.ColumnStyles[2].Width=258F*Ui.ScreenDpi/96F;
        pageContent.Controls.Add(activeProgress);activeProgress.Show();
    }
    /// <summary>
    /// Removes the three reused controls from whichever page holds them, so clearing or disposing
    /// that page leaves them alive.
    /// </summary>
    private void DetachSharedControls()
    {
        if(grid.Parent is not null) grid.Parent.Controls.Remove(grid);
        if(scanButton.Parent is not null) scanButton.Parent.Controls.Remove(scanButton);
        if(logBox.Parent is not null) logBox.Parent.Controls.Remove(logBox);
    }

    /// <summary>
    /// Closing during an unfinished operation is refused and becomes a cancel request; the user has
    /// to close again once the task stops. Pending self-updates are applied only when the user
    /// closes the window, outside test mode, and not while care is being handed to an elevated
    /// copy.
    /// </summary>
    private void ShellClosing(object sender, FormClosingEventArgs e)
    {
        if(activeProgress is not null && !activeProgress.IsFinished)
        {
            activeProgress.CancelFromShell();e.Cancel=true;statusLabel.Text="Stopping safely. Close the app once the current task finishes.";return;
        }
        if(!testMode && !handingOffCare && e.CloseReason==CloseReason.UserClosing)selfUpdater.ApplyOnExit();
    }
    /// <summary>
    /// Releases the mutex only if this window acquired it, then disposes it. Clearing the field
    /// makes any later call return at once.
    /// </summary>
    private void ReleaseOperationMutex()
    {
        if(operationMutex is null)return;
        if(ownsOperationMutex)operationMutex.ReleaseMutex();
        ownsOperationMutex=false;operationMutex.Dispose();operationMutex=null;
    }

    /// <summary>
    /// Opens a test-mode window that does not scan and, once shown, embeds an empty progress form
    /// in its failure preview. Returns 0 after the window closes.
    /// </summary>
    internal static int RunResultPreview()
    {
        using var shell = new MainForm(false, true);
        shell.Text += " - UI preview (no maintenance)";
        shell.Shown += (_, _) =>
        {
            var results = new ProgressForm(new List<UpdateItem>(), false, false, CareOptions.None(), false, false);
            shell.AttachProgressView(results);
            results.ShowFailurePreview();
        };
        Application.Run(shell);
        return 0;
    }
}
