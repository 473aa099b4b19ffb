using System.Text;

namespace SmartUpdater;

/// <summary>
/// The frame shared by the progress, repair and Lorletor Care windows: the header, what is being
/// done, the overall progress, the log and the Cancel and Close buttons. One worker thread runs
/// the work; every change to the window is posted to the UI thread.
/// </summary>
internal abstract class WorkForm : Form
{
    protected readonly HeroPanel Hero;
    protected readonly Label StageLabel;
    protected readonly Label DetailLabel;
    protected readonly ProgressBar PercentBar;
    protected readonly LorletorProgressBar BusyBar;
    protected readonly LorletorLogBox LogBox;
    protected readonly FlowLayoutPanel Actions;
    protected readonly Button StopButton;
    protected readonly Button CloseButton;
    protected readonly TableLayoutPanel Root;
    private OperationCancel? cancel;
    private string? logFile;
    private readonly Queue<(DateTime At, string Message)> pendingLines = new Queue<(DateTime At, string Message)>();

    /// <summary>True while the worker thread runs.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>True once the work has ended and its outcome is shown.</summary>
    public bool IsFinished { get; private set; }

    public bool WasCanceled { get; protected set; }

    protected WorkForm(string title, string subtitle)
    {
        Text = "Lorletor's PC Care Suite - " + title;
        Icon = AppIcons.Get();
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(760, 560);
        Size = new Size(900, 660);
        Font = new Font("Segoe UI", 9F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Ui.Surface;

        Root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Ui.Surface, Margin = Padding.Empty };
        Root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        Root.RowStyles.Add(new RowStyle(SizeType.Absolute, 124));
        Root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        Controls.Add(Root);

        Hero = new HeroPanel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        Root.Controls.Add(Hero, 0, 0);
        Hero.Controls.Add(new SharpPictureBox { Image = BrandImage.Get(), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Location = new Point(24, 18), Size = new Size(68, 68) });
        Hero.Controls.Add(new Label { Text = title, AutoSize = true, Location = new Point(108, 20), ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold) });
        Hero.Controls.Add(new Label { Text = subtitle, AutoSize = false, AutoEllipsis = true, Location = new Point(111, 62), Size = new Size(640, 24), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right, ForeColor = Color.FromArgb(235, 246, 206), BackColor = Color.Transparent, Font = new Font("Segoe UI", 10F) });

        var status = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(22, 14, 22, 8), Padding = new Padding(16, 10, 16, 10), BackColor = Ui.Panel };
        Root.Controls.Add(status, 0, 1);
        var statusLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Ui.Panel, Margin = Padding.Empty };
        statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        statusLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        statusLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        statusLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        status.Controls.Add(statusLayout);
        StageLabel = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ui.Ink, Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold), Margin = Padding.Empty, Text = "Ready." };
        statusLayout.Controls.Add(StageLabel, 0, 0);
        DetailLabel = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Ui.MutedInk, Margin = Padding.Empty };
        statusLayout.Controls.Add(DetailLabel, 0, 1);
        var bars = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Ui.Panel };
        statusLayout.Controls.Add(bars, 0, 2);
        PercentBar = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, Visible = false };
        BusyBar = new LorletorProgressBar { Dock = DockStyle.Fill, Visible = false };
        bars.Controls.Add(PercentBar);
        bars.Controls.Add(BusyBar);

        var logCard = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(22, 0, 22, 0), Padding = new Padding(10), BackColor = Color.White };
        Root.Controls.Add(logCard, 0, 2);
        LogBox = new LorletorLogBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = Ui.Ink, Font = new Font("Consolas", 9F) };
        logCard.Controls.Add(LogBox);

        Actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(22, 10, 22, 10), BackColor = Ui.Surface };
        Root.Controls.Add(Actions, 0, 3);
        CloseButton = AddAction("Close", Ui.StylePrimaryButton);
        CloseButton.Visible = false;
        CloseButton.Click += (_, _) => Close();
        StopButton = AddAction("Cancel", Ui.StyleSecondaryButton);
        StopButton.Visible = false;
        StopButton.Click += (_, _) => RequestCancel();

        // Closing while the work runs asks it to stop instead; the window stays until it has.
        FormClosing += (_, e) =>
        {
            if (IsRunning)
            {
                RequestCancel();
                e.Cancel = true;
            }
        };
    }

    protected Button AddAction(string text, Action<Button> style)
    {
        var button = new LorletorButton { Text = text, Size = new Size(160, 36), Margin = new Padding(12, 0, 0, 0) };
        style(button);
        Actions.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Every log line is also written to this file in the log folder, so a run leaves its record.
    /// </summary>
    protected void KeepLogIn(string namePrefix)
    {
        logFile = Path.Combine(Paths.LogDirectory, namePrefix + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log");
    }

    /// <summary>
    /// Runs the work on one worker thread (STA, for the Windows Update objects). The work gets the
    /// cancel state the Cancel button sets; it reports back through Log, ShowStage and
    /// ShowProgress, and ends by posting ShowOutcome.
    /// </summary>
    protected void StartWork(Action<OperationCancel> work)
    {
        if (IsRunning) return;
        cancel = new OperationCancel();
        OperationCancel current = cancel;
        IsRunning = true;
        IsFinished = false;
        WasCanceled = false;
        StopButton.Visible = true;
        StopButton.Enabled = true;
        CloseButton.Visible = false;
        ShowProgress(new InstallProgressInfo(0, 0, "Starting...", -1, null));
        var worker = new Thread(() => work(current)) { IsBackground = true, Name = "Lorletor work" };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    /// <summary>
    /// Asks the running work to stop at its next check; it ends as canceled, not failed.
    /// </summary>
    public void RequestCancel()
    {
        if (!IsRunning || cancel is null || cancel.IsCancellationRequested) return;
        cancel.Request();
        StopButton.Visible = false;
        Log("Cancel requested. Stopping after the current step...");
    }

    /// <summary>
    /// Queues the action to the UI thread, from any thread; it is dropped once the window is gone.
    /// </summary>
    protected void PostToUi(Action action)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            // A line can still arrive from a process the work stopped after the window closed.
            BeginInvoke((Action)(() => { if (!IsDisposed) action(); }));
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// May be called from any thread. The line is written to the log file at once and queued for
    /// the window, so the lines keep their order whichever thread wrote them.
    /// </summary>
    protected void Log(string message)
    {
        lock (pendingLines)
        {
            DateTime at = DateTime.Now;
            pendingLines.Enqueue((at, message));
            if (logFile is not null)
            {
                try { File.AppendAllText(logFile, "[" + at.ToString("s") + "] " + message + Environment.NewLine, Encoding.UTF8); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        PostToUi(FlushLog);
    }

    /// <summary>
    /// Shows the queued log lines in order. Runs on the UI thread.
    /// </summary>
    protected void FlushLog()
    {
        while (true)
        {
            (DateTime At, string Message) line;
            lock (pendingLines)
            {
                if (pendingLines.Count == 0) return;
                line = pendingLines.Dequeue();
            }
            LogBox.AppendText("[" + line.At.ToString("HH:mm:ss") + "] " + line.Message + Environment.NewLine);
            OnLogLine(line.Message);
        }
    }

    protected virtual void OnLogLine(string message)
    {
    }

    protected void ShowStage(string text)
    {
        PostToUi(() => { if (!IsFinished) StageLabel.Text = text; });
    }

    /// <summary>
    /// A known percentage fills the bar; -1 shows the moving bar instead.
    /// </summary>
    protected void ShowProgress(InstallProgressInfo info)
    {
        PostToUi(() =>
        {
            // A report that arrives after the outcome is shown changes nothing.
            if (IsFinished) return;
            if (info.CurrentAction.Length > 0) StageLabel.Text = info.CurrentAction;
            DetailLabel.Text = info.TotalItems > 0 ? info.CompletedItems + " of " + info.TotalItems + " done" : "";
            bool known = info.PercentComplete >= 0;
            if (known) PercentBar.Value = Math.Min(100, info.PercentComplete);
            PercentBar.Visible = known;
            BusyBar.Visible = !known;
            BusyBar.Running = !known;
        });
    }

    /// <summary>
    /// Shows the outcome in place of the progress and turns Cancel into Close. Runs on the UI
    /// thread.
    /// </summary>
    protected void ShowOutcome(string outcome, string details)
    {
        FlushLog();
        IsRunning = false;
        IsFinished = true;
        BusyBar.Running = false;
        BusyBar.Visible = false;
        PercentBar.Visible = false;
        StageLabel.Text = outcome;
        DetailLabel.Text = details;
        // The card grows to show every line of the details, up to half the window.
        int detailHeight = TextRenderer.MeasureText(details, DetailLabel.Font, new Size(Math.Max(1, DetailLabel.Width), int.MaxValue), TextFormatFlags.WordBreak).Height;
        Root.RowStyles[1].Height = Math.Max(124, Math.Min(detailHeight + 100, Root.Height / 2));
        StopButton.Visible = false;
        CloseButton.Visible = true;
        Log(outcome + (details.Length > 0 ? " " + details.Replace(Environment.NewLine, " ") : ""));
    }
}
