/*
 * Manages the update grid and the flow from scan to start. StartScan runs UpdateScanner on a
 * background STA thread and passes its results to PopulateGrid on the UI thread. PopulateGrid
 * records every item in allFetchedItems but shows only those passing the category cards and the
 * ignore store. Checkbox edits flow back into each UpdateItem.Selected, so filters and rescans
 * keep the user's choices. SetBusy locks controls during a scan, UpdateActionButtons enables Start
 * when any update or care task is chosen, and AllInOneButtonClick runs care in place or relaunches
 * elevated with the plan in files.
 */
#nullable disable
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Security.Principal;
using Microsoft.Win32;

namespace SmartUpdater;

sealed partial class MainForm : Form
{
    static readonly Color ShellGreen = Color.FromArgb(28, 85, 62);
    static readonly Color ShellInk = Color.FromArgb(18, 29, 38);
    static readonly Color ShellMuted = Color.FromArgb(100, 110, 120);

    Panel pageContent;
    Label pageTitle;
    /// <summary>
    /// Containers built for the current page; ShowPage and AttachProgressView dispose them before
    /// building the next view.
    /// </summary>
    readonly List<Control> pageRows = [];
    /// <summary>
    /// Every item from the last scan, including those hidden by category or ignore; it is the
    /// source for refiltering and for the counts in RefreshSummary.
    /// </summary>
    readonly List<UpdateItem> allFetchedItems = [];

    readonly DataGridView grid;
    readonly Label statusLabel;
    readonly Button scanButton;
    readonly Button allInOneButton;
    readonly DashboardActionCard appsCard;
    readonly DashboardActionCard windowsCard;
    readonly DashboardActionCard driversCard;
    readonly DashboardActionCard userTempCard;
    readonly DashboardActionCard windowsTempCard;
    readonly DashboardActionCard browserCacheCard;
    readonly DashboardActionCard cookiesCard;
    readonly DashboardActionCard reportsCard;
    readonly DashboardActionCard recycleBinCard;
    readonly DashboardActionCard adwareCard;
    readonly DashboardActionCard repairCard;
    readonly DashboardActionCard restorePointCard;
    readonly ToolTip actionToolTip;
    readonly LorletorLogBox logBox;
    readonly LorletorProgressBar progress;
    readonly RowStyle progressRowStyle;
    readonly Panel progressHost;
    readonly IgnoreStore ignoreStore;
    readonly ContextMenuStrip updateContextMenu;
    readonly ToolStripMenuItem ignoreVersionMenuItem;
    readonly ToolStripMenuItem clearIgnoredVersionsMenuItem;
    readonly Image portraitImage;
    /// <summary>
    /// Item under the last right-click, or null for empty space or headers; the Ignore menu item
    /// reads it.
    /// </summary>
    UpdateItem contextMenuItem;
    /// <summary>
    /// Ignored items among those passing the category filter; reset on each rebuild and raised by
    /// each ignore action.
    /// </summary>
    int ignoredVersionsHidden;
    /// <summary>
    /// Set while code changes grid cells itself, so GridCellValueChanged ignores those changes and
    /// ReapplyDashboardFilters does not start a nested rebuild.
    /// </summary>
    bool loadingGrid;
    /// <summary>
    /// Set by the first scan so the compatibility report is logged once per window.
    /// </summary>
    bool compatibilityLogged;
    readonly bool testMode;
    readonly bool autoScan;
    readonly DashboardActionCard autoRepairCard;
    readonly string sessionLog;
    readonly TableLayoutPanel shell;
    readonly Panel activityPanel;
    readonly FlowLayoutPanel timeline;
    readonly Label updateMetric;
    readonly Label spaceMetric;
    readonly Label securityMetric;
    readonly Label scanStatus;
    readonly Label warningIcon;
    /// <summary>
    /// scanBusy spans the scan thread's lifetime. scanComplete stays false until a scan succeeds.
    /// scanHadWarnings is set by a failed scan or by warning-like log lines during one.
    /// </summary>
    bool scanBusy;
    bool scanComplete;
    bool scanHadWarnings;
    bool loadingPreferences;
    /// <summary>
    /// Null until MeasureTemporaryFiles reports back; RefreshSummary shows Not measured while it is
    /// null.
    /// </summary>
    long? tempBytes;
    bool tempEstimatePartial;
    /// <summary>
    /// Non-null while a care operation is embedded; it blocks navigation, scans and Start.
    /// </summary>
    ProgressForm activeProgress;
    Mutex operationMutex;
    /// <summary>
    /// True only when WaitOne acquired the mutex, and ReleaseMutex is called only then.
    /// </summary>
    bool ownsOperationMutex;
    /// <summary>
    /// Set by ResumeCare and consumed by the Shown handler.
    /// </summary>
    List<UpdateItem> resumeItems;
    CareOptions resumeCare;
    bool resumeRepair;
    SelfUpdater selfUpdater;
    Label selfUpdateStatus;
    System.Windows.Forms.Timer selfUpdateTimer;
    /// <summary>
    /// Set just before Close when an elevated copy takes over, so ShellClosing skips applying the
    /// self-update.
    /// </summary>
    bool handingOffCare;

    private DashboardActionCard CreateDashboardOption(string title, string description, Color accent, bool isChecked)
    {
        return new DashboardActionCard
        {
            Title = title,
            Description = description,
            AccentColor = accent,
            Checked = isChecked
        };
    }

    private void DashboardFilterChanged(object sender, EventArgs e)
    {
        ReapplyDashboardFilters();
    }

    private void DashboardModeChanged(object sender, EventArgs e)
    {
        UpdateDashboardStatusHint();
        UpdateActionButtons();
    }

    /// <summary>
    /// The checkbox column, named by SelectColumnName, is the only editable one. The six text
    /// columns are read-only, start at their minimum widths, and word-wrap.
    /// </summary>
    private void ConfigureGrid()
    {
        grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = SelectColumnName,
            HeaderText = "Update",
            Width = 66,
            MinimumWidth = 62,
            Resizable = DataGridViewTriState.False,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None
        });

        AddTextColumn("Kind", "Type", 80);
        AddTextColumn("Name", "Name", 420);
        AddTextColumn("Current", "Current", 96);
        AddTextColumn("Available", "Available", 104);
        AddTextColumn("Source", "Source", 110);
        AddTextColumn("Status", "Status", 104);

        foreach (DataGridViewColumn column in grid.Columns)
        {
            // Names may wrap; the window width always wins.
            if (column.Name != SelectColumnName)
            {
                column.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            }
        }
    }

    private void AddTextColumn(string name, string header, int minimumWidth, bool readOnly = true)
    {
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = header,
            MinimumWidth = minimumWidth,
            Width = minimumWidth,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            ReadOnly = readOnly
        });
    }

    /// <summary>
    /// Sizes the metadata columns to their content within fixed bounds, then shrinks them one pixel
    /// at a time, round-robin, until they fit with a 180-pixel Name column; Name gets the rest.
    /// Example: 850 available with preferred 104, 132, 142, 150, 142 gives overflow 66+670+180-850
    /// = 66. Thirteen passes remove 65, one more comes off Kind, ending at 90, 119, 129, 137, 129.
    /// Name then gets 850-670 = 180.
    /// </summary>
    private void FitGridColumnsToContent()
    {
        if (grid.Columns.Count == 0 || grid.ClientSize.Width <= 0)
        {
            return;
        }

        // Room for a vertical scrollbar is reserved whether or not one is showing, plus 8 pixels.
        int available = grid.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 8;
        if (available <= 0)
        {
            return;
        }

        grid.SuspendLayout();
        try
        {
            SetColumnWidth(SelectColumnName, 66);
            int kind = PreferredColumnWidth("Kind", 80, 104);
            int current = PreferredColumnWidth("Current", 96, 132);
            int availableColumn = PreferredColumnWidth("Available", 104, 142);
            int source = PreferredColumnWidth("Source", 110, 150);
            int status = PreferredColumnWidth("Status", 104, 142);

            // Small screens cannot always fit the ideal package metadata.
            // Reduce metadata down to a comfortable minimum first.
            int[] widths = { kind, current, availableColumn, source, status };
            int[] minimums = { 80, 96, 104, 110, 104 };
            int overflow = 66 + kind + current + availableColumn + source + status + 180 - available;
            // Ends when overflow reaches zero or no column can shrink further; the minimums plus
            // Select and a 180-pixel Name total 66+494+180 = 740 pixels.
            while (overflow > 0)
            {
                bool reduced = false;
                for (int index = 0; index < widths.Length && overflow > 0; index++)
                {
                    if (widths[index] > minimums[index])
                    {
                        widths[index]--;
                        overflow--;
                        reduced = true;
                    }
                }
                if (!reduced)
                {
                    break;
                }
            }

            kind = widths[0];
            current = widths[1];
            availableColumn = widths[2];
            source = widths[3];
            status = widths[4];

            SetColumnWidth("Kind", kind);
            SetColumnWidth("Current", current);
            SetColumnWidth("Available", availableColumn);
            SetColumnWidth("Source", source);
            SetColumnWidth("Status", status);

            // Name owns whatever remains, leaving Select/Update always visible.
            int nonName = 66 + kind + current + availableColumn + source + status;
            grid.Columns["Name"].MinimumWidth = 180;
            int nameWidth = Math.Max(180, available - nonName);
            SetColumnWidth("Name", nameWidth);
            grid.AutoResizeRows(DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders);
        }
        finally
        {
            grid.ResumeLayout();
        }
    }

    /// <summary>
    /// Returns the widest content, header included, plus 4 pixels, clamped between the given
    /// minimum and maximum. A missing column or a measuring exception yields the minimum.
    /// </summary>
    private int PreferredColumnWidth(string name, int minimumWidth, int maximumWidth)
    {
        DataGridViewColumn column = grid.Columns[name];
        if (column is null)
        {
            return minimumWidth;
        }

        int preferred = minimumWidth;
        try
        {
            preferred = column.GetPreferredWidth(DataGridViewAutoSizeColumnMode.AllCells, true) + 4;
        }
        catch
        {
        }

        return Math.Max(minimumWidth, Math.Min(maximumWidth, preferred));
    }

    /// <summary>
    /// Never goes below the column's MinimumWidth; unknown names are ignored.
    /// </summary>
    private void SetColumnWidth(string name, int width)
    {
        DataGridViewColumn column = grid.Columns[name];
        if (column is null) return;
        column.Width = Math.Max(column.MinimumWidth, width);
    }

    private void StartScan()
    {
        // Ignored during a scan, while care runs, or in test mode.
        if (scanBusy || activeProgress is not null || testMode) return;

        // Preserve the user's per-item choices while refreshing. Items removed
        // or ignored since the last scan are simply not matched again.
        var previousSelection = new Dictionary<string, bool>();
        // Keyed by IgnoreKey, with null mapped to the empty string, so all keyless items share one
        // entry and the last one's choice wins.
        foreach (UpdateItem previous in allFetchedItems)
        {
            previousSelection[previous.IgnoreKey ?? ""] = previous.Selected;
        }

        scanHadWarnings = false;
        SetBusy(true, "Lorletor is fetching apps, Windows updates, and drivers...");
        AppendLog("Lorletor started fetching update suggestions...");

        // The grid is emptied before the thread starts, so the empty-state painter shows the
        // checking message meanwhile.
        loadingGrid = true;
        grid.Rows.Clear();
        allFetchedItems.Clear();
        currentItems.Clear();
        ignoredVersionsHidden = 0;
        UpdateBadges();
        grid.Invalidate();
        loadingGrid = false;

        // A background STA thread, so closing the window does not wait for it. Results and errors
        // come back through InvokeSafe, and log lines through AppendLogSafe.
        var scanner = new Thread(() =>
        {
            try
            {
                if (!compatibilityLogged)
                {
                    compatibilityLogged = true;
                    CompatibilityReporter.Log(AppendLogSafe);
                }

                List<UpdateItem> items = UpdateScanner.ScanAll(AppendLogSafe);
                InvokeSafe(() =>
                {
                    scanComplete = true;
                    foreach (UpdateItem item in items)
                    {
                        // New keys default to selected, while a key seen before keeps its earlier
                        // choice. An update unticked in the last scan comes back unticked if its
                        // IgnoreKey is unchanged.
                        item.Selected = !previousSelection.TryGetValue(item.IgnoreKey ?? "", out bool wasSelected) || wasSelected;
                    }
                    PopulateGrid(items);
                    // The count covers visible rows only; hidden ignored versions are reported
                    // separately.
                    SetBusy(false, BuildFetchedStatus(currentItems.Count, ignoredVersionsHidden));
                    AddActivity(scanHadWarnings ? "Update check needs attention" : "Update check completed", items.Count + " updates found" + (scanHadWarnings ? "; see History for unavailable sources." : ". Nothing installed."), scanHadWarnings);
                });
            }
            catch (Exception ex)
            {
                // A thrown scan marks updates as not checked, sets the warning flag and records a
                // warning entry in history.
                InvokeSafe(() =>
                {
                    scanHadWarnings = true;
                    scanComplete = false;
                    SetBusy(false, "Fetch failed.");
                    AppendLog("Scan failed: " + ex.Message);
                    AddActivity("Update check failed", ex.Message, true);
                });
            }
        })
        { IsBackground = true };
        scanner.SetApartmentState(ApartmentState.STA);
        scanner.Start();
    }

    private const string SelectColumnName = "Update";

    /// <summary>
    /// Replaces allFetchedItems with items, so a caller refiltering must pass a copy, as
    /// ReapplyDashboardFilters does; the list itself would be emptied before the loop reads it.
    /// Rows are added with loadingGrid set so CellValueChanged ignores them, and each row's Tag
    /// holds its UpdateItem.
    /// </summary>
    private void PopulateGrid(List<UpdateItem> items)
    {
        loadingGrid = true;
        grid.Rows.Clear();
        allFetchedItems.Clear();
        currentItems.Clear();
        ignoredVersionsHidden = 0;

        // Populate a full baseline first, then apply every selected category
        // filter at once. This is deterministic for all-off, single-category,
        // two-category, and all-on combinations.
        for (int index = 0; index < items.Count; index++)
        {
            UpdateItem item = items[index];
            allFetchedItems.Add(item);
            // Items hidden by category stay in allFetchedItems, which is how ticking the card
            // again brings them back.
            if (!ShouldShowDashboardItem(item))
            {
                continue;
            }
            // Only items that pass the category filter are counted as hidden ignored versions.
            if (ignoreStore.IsIgnored(item.IgnoreKey))
            {
                ignoredVersionsHidden++;
                continue;
            }

            currentItems.Add(item);
            int row = grid.Rows.Add(item.Selected, item.Kind, item.Name, item.CurrentVersion, item.AvailableVersion, item.Source, item.Selected ? "Ready" : "Not selected");
            grid.Rows[row].Tag = item;
            grid.Rows[row].Cells["Name"].ToolTipText = item.Name;
            StyleUpdateRow(grid.Rows[row], item);
        }

        loadingGrid = false;
        UpdateBadges();
        UpdateActionButtons();
        FitGridColumnsToContent();
        grid.Invalidate();

        if (ignoredVersionsHidden > 0)
        {
            AppendLog("Hidden " + ignoredVersionsHidden + " ignored version(s). Right-click the list and choose 'Show ignored versions again' to reset.");
        }
    }

    private void ReapplyDashboardFilters()
    {
        // No grid rebuild happens during another rebuild or before any scan result exists, but
        // buttons and summary are still refreshed.
        if (loadingGrid || allFetchedItems.Count == 0)
        {
            UpdateDashboardStatusHint();
            return;
        }

        PopulateGrid(new List<UpdateItem>(allFetchedItems));
        UpdateDashboardStatusHint();
    }

    private bool ShouldShowDashboardItem(UpdateItem item)
    {
        // Any Kind other than App or Driver is treated as Windows, and a missing card counts as
        // ticked.
        if (item is null)
        {
            return false;
        }

        if (item.Kind == "App") return appsCard is null || appsCard.Checked;
        if (item.Kind == "Driver") return driversCard is null || driversCard.Checked;
        return windowsCard is null || windowsCard.Checked;
    }

    private void UpdateDashboardStatusHint()
    {
        UpdateActionButtons();
        RefreshSummary();
    }

    private static string BuildFetchedStatus(int visibleCount, int hiddenCount)
    {
        // For example, BuildFetchedStatus(5, 2) gives "5 update(s) fetched. 2 ignored version(s)
        // hidden."
        string text = visibleCount + " update(s) fetched.";
        if (hiddenCount > 0)
        {
            text += " " + hiddenCount + " ignored version(s) hidden.";
        }
        return text;
    }

    private void UpdateBadges()
    {
        // Kind filtering is already applied by PopulateGrid.
        RefreshSummary();
    }

    /// <summary>
    /// Unselected rows are drawn grey on a pale background so excluded updates stand out.
    /// </summary>
    private static void StyleUpdateRow(DataGridViewRow row, UpdateItem item)
    {
        row.DefaultCellStyle.ForeColor = item.Selected ? Ui.Ink : Color.FromArgb(110, 118, 124);
        row.DefaultCellStyle.BackColor = item.Selected ? Color.White : Color.FromArgb(247, 249, 248);
    }

    private void GridPaintEmptyState(object sender, PaintEventArgs e)
    {
        // Paints only when there are no rows, covering the area under the headers with a centred
        // title and hint.
        if (grid.Rows.Count > 0)
        {
            return;
        }

        var bounds = new Rectangle(0, grid.ColumnHeadersHeight, grid.Width, Math.Max(1, grid.Height - grid.ColumnHeadersHeight));
        using (Brush fill = new SolidBrush(Color.White))
        {
            e.Graphics.FillRectangle(fill, bounds);
        }

        string title = scanBusy ? "Checking for updates..." : !scanComplete ? "Updates have not been checked" : "No updates in this selection";
        string detail = scanBusy ? "Waiting for the update sources." : "Use Check for updates to scan again.";
        // Puts the text block at mid-height but at least 16 pixels down; a 400-pixel body places
        // it 165 pixels below the headers.
        int y = bounds.Top + Math.Max(16, (bounds.Height - 70) / 2);
        using (Font titleFont = new Font("Segoe UI", 14F, FontStyle.Bold))
        {
            TextRenderer.DrawText(e.Graphics, title, titleFont, new Rectangle(16, y, Math.Max(1, bounds.Width - 32), 38), Ui.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        TextRenderer.DrawText(e.Graphics, detail, Font, new Rectangle(16, y + 40, Math.Max(1, bounds.Width - 32), 28), Ui.MutedInk, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// A checkbox cell normally commits only when it loses focus; committing on the dirty-state
    /// change makes CellValueChanged fire on each click.
    /// </summary>
    private void GridCurrentCellDirtyStateChanged(object sender, EventArgs e)
    {
        if (grid.IsCurrentCellDirty)
        {
            grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
    }

    /// <summary>
    /// A right-click on a row selects and focuses it so the menu acts on the visible row. Header
    /// clicks have row index -1, which leaves contextMenuItem null so only the clear-ignored item
    /// can be enabled.
    /// </summary>
    private void GridCellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right)
        {
            return;
        }

        contextMenuItem = null;
        if (e.RowIndex >= 0 && e.RowIndex < grid.Rows.Count)
        {
            DataGridViewRow row = grid.Rows[e.RowIndex];
            grid.ClearSelection();
            row.Selected = true;
            int focusColumn = e.ColumnIndex >= 0 ? e.ColumnIndex : FirstVisibleColumnIndex();
            if (focusColumn >= 0)
            {
                grid.CurrentCell = row.Cells[focusColumn];
            }
            contextMenuItem = row.Tag as UpdateItem;
        }

        ShowUpdateContextMenu();
    }

    private void GridMouseDown(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right)
        {
            return;
        }

        // Covers right-clicks in empty space.
        if (grid.HitTest(e.X, e.Y).Type == DataGridViewHitTestType.None)
        {
            contextMenuItem = null;
            ShowUpdateContextMenu();
        }
    }

    private int FirstVisibleColumnIndex()
    {
        for (int index = 0; index < grid.Columns.Count; index++)
        {
            if (grid.Columns[index].Visible)
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Both items are disabled while the progress bar is visible, that is during a scan; when
    /// neither is usable the menu is not shown.
    /// </summary>
    private void ShowUpdateContextMenu()
    {
        ignoreVersionMenuItem.Enabled = contextMenuItem is not null && !progress.Visible;
        clearIgnoredVersionsMenuItem.Enabled = ignoreStore.Count > 0 && !progress.Visible;

        if (!ignoreVersionMenuItem.Enabled && !clearIgnoredVersionsMenuItem.Enabled)
        {
            return;
        }

        updateContextMenu.Show(grid, grid.PointToClient(Cursor.Position));
    }

    /// <summary>
    /// Needs a non-empty IgnoreKey. The item leaves the grid but stays in allFetchedItems, where
    /// ignore checks keep it out of counts and later rebuilds.
    /// </summary>
    private void IgnoreVersionMenuItemClick(object sender, EventArgs e)
    {
        UpdateItem item = contextMenuItem;
        if (item is null || progress.Visible)
        {
            return;
        }

        if (string.IsNullOrEmpty(item.IgnoreKey))
        {
            MessageBox.Show(this, "Lorletor cannot ignore this item because it does not have a stable version key.", AppBrand.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ignoreStore.Add(item.IgnoreKey);
        RemoveIgnoredItemFromGrid(item);
        AppendLog("Ignored this version: " + item.Name + ". It will appear again when a newer version is available.");
        statusLabel.Text = "Ignored this version of " + item.Name + ".";
    }

    private void ClearIgnoredVersionsMenuItemClick(object sender, EventArgs e)
    {
        // Clearing triggers a full rescan instead of a local rebuild.
        if (progress.Visible || ignoreStore.Count == 0)
        {
            return;
        }

        ignoreStore.Clear();
        ignoredVersionsHidden = 0;
        AppendLog("Ignored versions cleared. Fetching updates again...");
        StartScan();
    }

    private void RemoveIgnoredItemFromGrid(UpdateItem item)
    {
        // Matches rows by reference through the Tag and walks backwards so removals do not shift
        // rows not yet visited.
        loadingGrid = true;
        try
        {
            for (int index = grid.Rows.Count - 1; index >= 0; index--)
            {
                if (ReferenceEquals(grid.Rows[index].Tag, item))
                {
                    grid.Rows.RemoveAt(index);
                }
            }

            currentItems.Remove(item);
            ignoredVersionsHidden++;
        }
        finally
        {
            loadingGrid = false;
        }

        UpdateBadges();
        UpdateActionButtons();
        FitGridColumnsToContent();
        grid.Invalidate();
    }

    private void GridCellValueChanged(object sender, DataGridViewCellEventArgs e)
    {
        // Copies the checkbox into UpdateItem.Selected for any edited cell of a tagged row, then
        // restyles the row. Status is updated only when the checkbox column changed, and
        // loadingGrid blocks the nested event raised by writing it.
        if (loadingGrid || e.RowIndex < 0)
        {
            return;
        }

        DataGridViewRow row = grid.Rows[e.RowIndex];
        UpdateItem item = row.Tag as UpdateItem;
        if (item is null)
        {
            return;
        }

        string column = grid.Columns[e.ColumnIndex].Name;
        bool isSelected = ToBool(row.Cells[SelectColumnName].Value);

        // Avoid feedback loops while rows/cells are repainted with plain English status.
        loadingGrid = true;
        if (column == SelectColumnName)
        {
            row.Cells["Status"].Value = isSelected ? "Ready" : "Not selected";
        }
        item.Selected = isSelected;
        StyleUpdateRow(row, item);
        loadingGrid = false;
        UpdateActionButtons();
    }

    private static bool ToBool(object value)
    {
        // Null or unconvertible values count as unticked.
        if (value is null)
        {
            return false;
        }

        try
        {
            return Convert.ToBoolean(value);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Counts ticked rows from the grid cells. Start needs at least one task, no scan and no
    /// running care.
    /// </summary>
    private void UpdateActionButtons()
    {
        int selectedUpdates = 0;
        for (int index = 0; index < grid.Rows.Count; index++)
        {
            if (ToBool(grid.Rows[index].Cells[SelectColumnName].Value))
            {
                selectedUpdates++;
            }
        }

        int totalTasks = CountDashboardTasks(selectedUpdates);
        allInOneButton.Enabled = totalTasks > 0 && !scanBusy && activeProgress is null;
        allInOneButton.Text = "Start PC Care";
    }

    /// <summary>
    /// All chosen care options count as one task together, and repair as another; three ticked
    /// updates plus any cleanup plus repair make 5.
    /// </summary>
    private int CountDashboardTasks(int selectedUpdates)
    {
        int tasks = selectedUpdates;
        if (BuildDashboardCareOptions().HasAnySelected()) tasks++;
        if (repairCard is not null && repairCard.Checked) tasks++;
        return tasks;
    }

    private CareOptions BuildDashboardCareOptions()
    {
        // Maps the cards onto CareOptions.Default(). A missing restore point card leaves the
        // restore point on, while any other missing card leaves its task off.
        CareOptions care = CareOptions.Default();
        care.CleanUserTemp = userTempCard is not null && userTempCard.Checked;
        care.CleanWindowsTemp = windowsTempCard is not null && windowsTempCard.Checked;
        care.CleanBrowserCache = browserCacheCard is not null && browserCacheCard.Checked;
        care.CleanBrowserCookies = cookiesCard is not null && cookiesCard.Checked;
        care.CleanWindowsReports = reportsCard is not null && reportsCard.Checked;
        care.EmptyRecycleBin = recycleBinCard is not null && recycleBinCard.Checked;
        care.CreateRestorePoint = restorePointCard is null || restorePointCard.Checked;
        care.RunAdwareCheck = adwareCard is not null && adwareCard.Checked;
        return care;
    }

    private void AllInOneButtonClick(object sender, EventArgs e)
    {
        if (scanBusy || activeProgress is not null || testMode)
        {
            return;
        }

        // Commits a pending checkbox edit before the selection is read.
        grid.EndEdit();
        List<UpdateItem> updateItems = GetSelectedUpdates();
        CareOptions care = BuildDashboardCareOptions();

        bool runRepair = repairCard.Checked;
        if (updateItems.Count == 0 && !care.HasAnySelected() && !runRepair)
        {
            statusLabel.Text = "Choose at least one task first.";
            return;
        }

        // Without administrator rights the plan goes into two data files, and the same executable
        // is relaunched with the runas verb and those paths. handingOffCare is set before Close so
        // ShellClosing skips the self-update. On failure both files are deleted and the reason
        // shown; code 1223 is reported as a declined prompt.
        if (!Security.IsAdministrator())
        {
            string selectionFile = null;
            string careFile = null;
            try
            {
                selectionFile = UpdateSelection.Write(updateItems);
                careFile = CareOptionsStore.Write(care);
                var startInfo = new ProcessStartInfo
                {
                    FileName = Environment.ProcessPath,
                    Arguments = "--one-click --selection " + ArgumentQuoter.Quote(selectionFile) +
                        " --care-options " + ArgumentQuoter.Quote(careFile) +
                        (runRepair ? " --repair-first" : "") +
                        (autoRepairCard.Checked ? " --auto-repair" : ""),
                    UseShellExecute = true,
                    Verb = "runas"
                };
                using var started = Process.Start(startInfo) ?? throw new InvalidOperationException("Windows did not start PC Care.");
                handingOffCare = true;
                Close();
            }
            catch (Exception ex)
            {
                if (selectionFile is not null) Paths.TryDeleteDataFile(selectionFile, "selection-");
                if (careFile is not null) Paths.TryDeleteDataFile(careFile, "care-options-");
                statusLabel.Text = ex is Win32Exception win32 && win32.NativeErrorCode == 1223
                    ? "Administrator request canceled. Nothing was started."
                    : "Could not start PC Care: " + ex.Message;
                AppendLog(statusLabel.Text);
            }
            return;
        }

        // Already elevated, so care runs in this window.
        BeginCare(updateItems, care, runRepair);
    }

    /// <summary>
    /// Returns ticked rows in grid order, so only visible, non-ignored updates can be included.
    /// </summary>
    private List<UpdateItem> GetSelectedUpdates()
    {
        var selected = new List<UpdateItem>();
        for (int index = 0; index < grid.Rows.Count; index++)
        {
            if (ToBool(grid.Rows[index].Cells[SelectColumnName].Value) && grid.Rows[index].Tag is UpdateItem item)
            {
                selected.Add(item);
            }
        }
        return selected;
    }

    private void SetBusy(bool busy, string status)
    {
        // Switches the scan busy state everywhere at once: the progress row grows to 42 pixels and
        // the bar runs. Buttons, cards, the grid and the current page's task rows are disabled.
        // When busy ends, UpdateActionButtons recomputes Start, which the lines below enable
        // unconditionally.
        scanBusy = busy;
        statusLabel.Text = status;
        scanStatus.Text = status;
        progressRowStyle.Height = busy ? 42 : 0;
        progressHost.Visible = busy;
        progress.Visible = busy;
        progress.Running = busy;
        progressHost.Parent?.PerformLayout();
        scanButton.Enabled = !busy;
        allInOneButton.Enabled = !busy;
        SetDashboardEnabled(!busy);
        grid.Enabled = !busy;
        // Only FlowLayoutPanel children of the page are touched, which covers the task lists but
        // not the Updates or History tables.
        foreach (object child in pageContent.Controls)
        {
            if (child is FlowLayoutPanel panel)
            {
                foreach (Control item in panel.Controls) item.Enabled = !busy;
            }
        }
        if (!busy) UpdateActionButtons();
        grid.Invalidate();
        RefreshSummary();
    }

    private void SetDashboardEnabled(bool enabled)
    {
        if (appsCard is not null) appsCard.Enabled = enabled;
        if (windowsCard is not null) windowsCard.Enabled = enabled;
        if (driversCard is not null) driversCard.Enabled = enabled;
        if (userTempCard is not null) userTempCard.Enabled = enabled;
        if (windowsTempCard is not null) windowsTempCard.Enabled = enabled;
        if (browserCacheCard is not null) browserCacheCard.Enabled = enabled;
        if (cookiesCard is not null) cookiesCard.Enabled = enabled;
        if (reportsCard is not null) reportsCard.Enabled = enabled;
        if (recycleBinCard is not null) recycleBinCard.Enabled = enabled;
        if (adwareCard is not null) adwareCard.Enabled = enabled;
        if (repairCard is not null) repairCard.Enabled = enabled;
        if (restorePointCard is not null) restorePointCard.Enabled = enabled;
    }

    /// <summary>
    /// For worker threads: posts the message to the UI thread. Any exception from BeginInvoke is
    /// discarded, so a message posted while the window is closing is lost.
    /// </summary>
    private void AppendLogSafe(string message)
    {
        if (IsDisposed) return;
        try
        {
            BeginInvoke((System.Windows.Forms.MethodInvoker)(() => AppendLog(message)));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Drops the callback when the window is disposed or has no handle yet, so the results of a
    /// late scan or measurement are discarded.
    /// </summary>
    private void InvokeSafe(System.Windows.Forms.MethodInvoker callback)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(callback);
        }
        catch
        {
        }
    }

    /// <summary>
    /// UI thread only: appends a timestamped line to the log box, flags scan warnings, and outside
    /// test mode appends to the session file while ignoring I/O and access errors.
    /// </summary>
    private void AppendLog(string message)
    {
        if (IsDisposed)
        {
            return;
        }

        logBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + Environment.NewLine);

        string lower = message.ToLowerInvariant();
        if (scanBusy)
        {
            // During a scan, any line containing one of these phrases marks it as having warnings,
            // which changes the Overview title and the history entry.
            if (lower.Contains("failed") || lower.Contains("unavailable") || lower.Contains("was not found") || lower.Contains("could not") || lower.Contains("error:"))
                scanHadWarnings = true;
        }

        if (!testMode)
        {
            try
            {
                File.AppendAllText(sessionLog, "[" + DateTime.Now.ToString("s") + "] " + message + Environment.NewLine);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
