/*
 * Holds eight on/off cleanup-task flags, saves and loads them as key=value text files, and lets
 * the user edit them in a dialog of toggle switches. CareOptionsForm clones the options it is
 * given, builds one card row per flag, and keeps its Start button enabled only while at least one
 * toggle is on. On Start it copies the toggles back into Options and closes with OK.
 * CareOptionsStore.Write creates a new timestamped file and returns its path. Read and
 * ReadRequired parse such a file over a Default or an all-false base. ToggleSwitch is a CheckBox
 * that paints its own rounded track and knob.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SmartUpdater
{
    /// <summary>
    /// A mutable bag of eight public bool fields. A plain new instance has every flag false. Adding
    /// a flag means updating Default, Clone, HasAnySelected, SummaryText, CareOptionsStore.Write,
    /// ReadExisting, and the form's rows, ApplyOptions and ReadOptions, because each lists the
    /// fields by hand.
    /// </summary>
    internal sealed class CareOptions
    {
        public bool CreateRestorePoint;
        public bool CleanUserTemp;
        public bool CleanWindowsTemp;
        public bool CleanBrowserCache;
        public bool CleanBrowserCookies;
        public bool CleanWindowsReports;
        public bool RunAdwareCheck;
        public bool EmptyRecycleBin;

        /// <summary>
        /// Turns on restore point, user temp, Windows temp, browser cache and reports. It leaves
        /// cookies, adware review and Recycle Bin off. The form's Safe Default button applies
        /// exactly this set, and Read uses it as the fallback base.
        /// </summary>
        public static CareOptions Default()
        {
            return new CareOptions
            {
                CreateRestorePoint = true,
                CleanUserTemp = true,
                CleanWindowsTemp = true,
                CleanBrowserCache = true,
                CleanBrowserCookies = false,
                CleanWindowsReports = true,
                RunAdwareCheck = false,
                EmptyRecycleBin = false
            };
        }

        /// <summary>
        /// Copies field by field, so the form and ReadExisting can change their copy without
        /// touching the caller's instance.
        /// </summary>
        public CareOptions Clone()
        {
            return new CareOptions
            {
                CreateRestorePoint = CreateRestorePoint,
                CleanUserTemp = CleanUserTemp,
                CleanWindowsTemp = CleanWindowsTemp,
                CleanBrowserCache = CleanBrowserCache,
                CleanBrowserCookies = CleanBrowserCookies,
                CleanWindowsReports = CleanWindowsReports,
                RunAdwareCheck = RunAdwareCheck,
                EmptyRecycleBin = EmptyRecycleBin
            };
        }

        /// <summary>
        /// Every flag is false because bool fields default to false. ReadRequired uses this as its
        /// base, so keys missing from the file stay off.
        /// </summary>
        public static CareOptions None()
        {
            return new CareOptions();
        }

        /// <summary>
        /// The form uses this to decide whether the Start button is enabled and whether Start may
        /// proceed.
        /// </summary>
        public bool HasAnySelected()
        {
            return CreateRestorePoint ||
                   CleanUserTemp ||
                   CleanWindowsTemp ||
                   CleanBrowserCache ||
                   CleanBrowserCookies ||
                   CleanWindowsReports ||
                   RunAdwareCheck ||
                   EmptyRecycleBin;
        }

        /// <summary>
        /// Builds labels in fixed field order, not the order they were set. For example, Default()
        /// gives "restore point, user temp, Windows temp, browser cache, reports and dumps".
        /// </summary>
        public string SummaryText()
        {
            List<string> parts = new List<string>();

            if (CreateRestorePoint)
            {
                parts.Add("restore point");
            }

            if (CleanUserTemp)
            {
                parts.Add("user temp");
            }

            if (CleanWindowsTemp)
            {
                parts.Add("Windows temp");
            }

            if (CleanBrowserCache)
            {
                parts.Add("browser cache");
            }

            if (CleanBrowserCookies)
            {
                parts.Add("browser cookies");
            }

            if (CleanWindowsReports)
            {
                parts.Add("reports and dumps");
            }

            if (RunAdwareCheck)
            {
                parts.Add("adware review");
            }

            if (EmptyRecycleBin)
            {
                parts.Add("Recycle Bin");
            }

            // With nothing selected, returns the word "none" rather than an empty string.
            if (parts.Count == 0)
            {
                return "none";
            }

            return string.Join(", ", parts.ToArray());
        }
    }

    /// <summary>
    /// Persists CareOptions as plain text lines of the form Name=True or Name=False, one line per
    /// flag, and parses them back.
    /// </summary>
    internal static class CareOptionsStore
    {
        /// <summary>
        /// A null argument is written as the Default set, so the returned file always has all eight
        /// lines.
        /// </summary>
        public static string Write(CareOptions options)
        {
            if (options == null)
            {
                options = CareOptions.Default();
            }

            // Creates the data directory if needed; an existing directory is left as is.
            Directory.CreateDirectory(Paths.DataDirectory);

            // The timestamp goes down to milliseconds, so each call normally gets its own file.
            // Nothing here deletes earlier files.
            string path = Path.Combine(Paths.DataDirectory, "care-options-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
            List<string> lines = new List<string>();
            // bool.ToString yields "True" or "False". ParseBool compares case-insensitively, so
            // these read back correctly.
            lines.Add("CreateRestorePoint=" + options.CreateRestorePoint.ToString());
            lines.Add("CleanUserTemp=" + options.CleanUserTemp.ToString());
            lines.Add("CleanWindowsTemp=" + options.CleanWindowsTemp.ToString());
            lines.Add("CleanBrowserCache=" + options.CleanBrowserCache.ToString());
            lines.Add("CleanBrowserCookies=" + options.CleanBrowserCookies.ToString());
            lines.Add("CleanWindowsReports=" + options.CleanWindowsReports.ToString());
            lines.Add("RunAdwareCheck=" + options.RunAdwareCheck.ToString());
            lines.Add("EmptyRecycleBin=" + options.EmptyRecycleBin.ToString());
            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// This is the lenient loader. A null, empty or missing path yields Default. Keys absent
        /// from the file keep their Default values, so a file holding only
        /// "CreateRestorePoint=false" gives Default minus the restore point.
        /// </summary>
        public static CareOptions Read(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return CareOptions.Default();
            }

            return ReadExisting(path, CareOptions.Default());
        }

        /// <summary>
        /// This is the strict loader. A null, empty or missing path throws FileNotFoundException.
        /// Keys absent from the file stay false, so the same one-line "CreateRestorePoint=false"
        /// file gives all flags off.
        /// </summary>
        public static CareOptions ReadRequired(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new FileNotFoundException("The Lorletor Care options file path is empty.");
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The Lorletor Care options file could not be found.", path);
            }

            return ReadExisting(path, CareOptions.None());
        }

        /// <summary>
        /// Applies the file's lines on top of a copy of baseOptions, so the caller's instance is
        /// never changed. Lines are applied in order, so a key repeated later in the file wins.
        /// Unknown keys are ignored.
        /// </summary>
        private static CareOptions ReadExisting(string path, CareOptions baseOptions)
        {
            CareOptions options = baseOptions == null ? CareOptions.None() : baseOptions.Clone();
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);

            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Blank lines and lines starting with # are treated as comments and skipped.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                int split = line.IndexOf('=');
                // Skips a line with no '=' (IndexOf gives -1) and a line whose key would be empty
                // (the '=' is first, giving 0).
                if (split <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, split).Trim();
                // The value is everything after the first '='. So "CleanUserTemp=yes=1" passes
                // "yes=1", which parses as false.
                bool value = ParseBool(line.Substring(split + 1));

                // Key names match regardless of case, so "cleanusertemp=1" sets CleanUserTemp.
                if (key.Equals("CreateRestorePoint", StringComparison.OrdinalIgnoreCase))
                {
                    options.CreateRestorePoint = value;
                }
                else if (key.Equals("CleanUserTemp", StringComparison.OrdinalIgnoreCase))
                {
                    options.CleanUserTemp = value;
                }
                else if (key.Equals("CleanWindowsTemp", StringComparison.OrdinalIgnoreCase))
                {
                    options.CleanWindowsTemp = value;
                }
                else if (key.Equals("CleanBrowserCache", StringComparison.OrdinalIgnoreCase))
                {
                    options.CleanBrowserCache = value;
                }
                else if (key.Equals("CleanBrowserCookies", StringComparison.OrdinalIgnoreCase))
                {
                    options.CleanBrowserCookies = value;
                }
                else if (key.Equals("CleanWindowsReports", StringComparison.OrdinalIgnoreCase))
                {
                    options.CleanWindowsReports = value;
                }
                else if (key.Equals("RunAdwareCheck", StringComparison.OrdinalIgnoreCase))
                {
                    options.RunAdwareCheck = value;
                }
                else if (key.Equals("EmptyRecycleBin", StringComparison.OrdinalIgnoreCase))
                {
                    options.EmptyRecycleBin = value;
                }
            }

            return options;
        }

        /// <summary>
        /// Returns true only for "true", "1" or "yes" in any case, ignoring surrounding whitespace.
        /// Anything else gives false, including empty, "on" or "2". So an unrecognised value
        /// switches the flag off instead of keeping the base value.
        /// </summary>
        private static bool ParseBool(string value)
        {
            return value != null && (value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) ||
                                     value.Trim().Equals("1", StringComparison.OrdinalIgnoreCase) ||
                                     value.Trim().Equals("yes", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A CheckBox that draws itself as a pill-shaped switch. Checked moves the knob right and uses
    /// the green track.
    /// </summary>
    internal sealed class ToggleSwitch : CheckBox
    {
        public ToggleSwitch()
        {
            // UserPaint hands all drawing to OnPaint. Double buffering with AllPaintingInWmPaint
            // avoids flicker. ResizeRedraw repaints when the size changes, because the geometry
            // below is derived from Width and Height.
            SetStyle(ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.UserPaint, true);
            Size = new System.Drawing.Size(58, 30);
            Cursor = Cursors.Hand;
            // The text is cleared because OnPaint never draws text; the surrounding row supplies
            // the labels.
            Text = "";
        }

        /// <summary>
        /// Invalidate is called on each state change; without it the knob would stay in its old
        /// position until something else repainted the control.
        /// </summary>
        protected override void OnCheckedChanged(EventArgs e)
        {
            Invalidate();
            base.OnCheckedChanged(e);
        }

        /// <summary>
        /// Repaints so the disabled grey fill appears or disappears when Enabled changes.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Ui.PrepareGraphics(e.Graphics);
            // Clears to the parent's back color so the corners outside the rounded track blend
            // into the card. Ui.Panel is used when there is no parent yet.
            e.Graphics.Clear(Parent == null ? Ui.Panel : Parent.BackColor);

            // Insets the track from the client area. At the default 58x30 size the track is x=2,
            // y=4, 53 wide and 21 high, drawn with a corner radius of 10.
            Rectangle track = new Rectangle(2, 4, Width - 5, Height - 9);
            System.Drawing.Color onColor = System.Drawing.Color.FromArgb(36, 103, 68);
            System.Drawing.Color offColor = System.Drawing.Color.FromArgb(186, 193, 197);
            System.Drawing.Color fill = Checked ? onColor : offColor;
            // The disabled color overrides both the on and off colors.
            if (!Enabled)
            {
                fill = System.Drawing.Color.FromArgb(201, 207, 204);
            }

            using (System.Drawing.Drawing2D.GraphicsPath path = Ui.RoundedRect(track, track.Height / 2))
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(fill))
            using (System.Drawing.Pen pen = new System.Drawing.Pen(fill))
            {
                e.Graphics.FillPath(brush, path);
                e.Graphics.DrawPath(pen, path);
            }

            // The knob is the track height minus 6, with a 3-pixel margin. At 58x30 the knob is 15
            // square at y=7. Its x is 5 when unchecked and 55-15-3=37 when checked.
            int knobSize = track.Height - 6;
            int knobX = Checked ? track.Right - knobSize - 3 : track.Left + 3;
            Rectangle knob = new Rectangle(knobX, track.Top + 3, knobSize, knobSize);

            // The corner radius is half the knob size, so the knob is drawn as a near-circle.
            using (System.Drawing.Drawing2D.GraphicsPath path = Ui.RoundedRect(knob, knobSize / 2))
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
            using (System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.White))
            {
                e.Graphics.FillPath(brush, path);
                e.Graphics.DrawPath(pen, path);
            }

            // The focus rectangle is drawn only when the control has focus and Windows says focus
            // cues should show, typically after keyboard navigation.
            if (Focused && ShowFocusCues)
            {
                ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -1, -1));
            }
        }
    }

    /// <summary>
    /// A modal picker for CareOptions. The caller passes the starting options, shows the dialog,
    /// and reads Options when the result is OK.
    /// </summary>
    internal sealed class CareOptionsForm : Form
    {
        private readonly ToggleSwitch restoreToggle;
        private readonly ToggleSwitch userTempToggle;
        private readonly ToggleSwitch windowsTempToggle;
        private readonly ToggleSwitch browserCacheToggle;
        private readonly ToggleSwitch browserCookiesToggle;
        private readonly ToggleSwitch reportsToggle;
        private readonly ToggleSwitch adwareToggle;
        private readonly ToggleSwitch recycleBinToggle;
        private readonly Button startButton;
        private readonly Button recommendedButton;

        /// <summary>
        /// Starts as a copy of the initial options and is replaced only in StartButtonClick. After
        /// Cancel it still holds the starting copy.
        /// </summary>
        public CareOptions Options { get; private set; }

        public CareOptionsForm(CareOptions initialOptions)
        {
            // The clone keeps toggle edits from changing the object the caller passed in. A null
            // argument starts from Default.
            Options = initialOptions == null ? CareOptions.Default() : initialOptions.Clone();

            Text = "Lorletor's PC Care Suite - Choose Lorletor Care";
            Icon = AppIcons.Get();
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new System.Drawing.Size(930, 830);
            Size = new System.Drawing.Size(980, 880);
            Font = new System.Drawing.Font("Segoe UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Ui.Surface;

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.RowCount = 3;
            root.ColumnCount = 1;
            // The root has three rows: a fixed 118px banner, a body taking the remaining height,
            // and a fixed 74px action bar.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 118));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
            root.BackColor = Ui.Surface;
            Controls.Add(root);

            HeroPanel hero = new HeroPanel();
            hero.Dock = DockStyle.Fill;
            hero.Padding = new System.Windows.Forms.Padding(24, 18, 24, 16);
            root.Controls.Add(hero, 0, 0);

            PictureBox logo = new SharpPictureBox();
            logo.Image = BrandImage.Get();
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.BackColor = System.Drawing.Color.Transparent;
            logo.Location = new System.Drawing.Point(24, 22);
            logo.Size = new System.Drawing.Size(76, 76);
            hero.Controls.Add(logo);

            Label title = new Label();
            title.Text = "Choose Lorletor Care tasks";
            title.Font = new System.Drawing.Font("Segoe UI Semibold", 19F, System.Drawing.FontStyle.Bold);
            title.ForeColor = System.Drawing.Color.White;
            title.AutoSize = true;
            title.Location = new System.Drawing.Point(116, 24);
            title.BackColor = System.Drawing.Color.Transparent;
            hero.Controls.Add(title);

            Label subtitle = new Label();
            subtitle.Text = "Pick exactly what Lorletor is allowed to clean this time.";
            subtitle.AutoSize = false;
            subtitle.Location = new System.Drawing.Point(119, 66);
            subtitle.Size = new System.Drawing.Size(610, 26);
            subtitle.ForeColor = System.Drawing.Color.FromArgb(235, 246, 206);
            subtitle.BackColor = System.Drawing.Color.Transparent;
            subtitle.Font = new System.Drawing.Font("Segoe UI", 10F);
            hero.Controls.Add(subtitle);

            TableLayoutPanel body = new TableLayoutPanel();
            body.Dock = DockStyle.Fill;
            body.Margin = new System.Windows.Forms.Padding(22, 14, 22, 8);
            body.ColumnCount = 1;
            body.RowCount = 8;
            body.BackColor = Ui.Surface;
            // Eight rows at 12.5 percent each add up to 100 percent. The count must match the
            // AddOptionRow calls below, whose row arguments run 0 through 7.
            for (int i = 0; i < 8; i++)
            {
                body.RowStyles.Add(new RowStyle(SizeType.Percent, 12.5F));
            }
            root.Controls.Add(body, 0, 1);

            // Each toggle starts from the matching Options field. CheckedChanged handlers are not
            // attached yet, so setting the initial state here does not call UpdateStartButton
            // before startButton exists.
            restoreToggle = AddOptionRow(body, 0, "Create restore point", "Ask Windows for a rollback point before cleanup starts.", Ui.ButtonGo, Options.CreateRestorePoint);
            userTempToggle = AddOptionRow(body, 1, "User temp files", "Delete old files from your temporary folders only.", Ui.ButtonCream, Options.CleanUserTemp);
            windowsTempToggle = AddOptionRow(body, 2, "Windows temp files", "Clean old files from the Windows Temp folder.", Ui.ButtonHoney, Options.CleanWindowsTemp);
            browserCacheToggle = AddOptionRow(body, 3, "Browser cache", "Remove cached browser files. Passwords and bookmarks stay untouched.", Ui.ButtonLeaf, Options.CleanBrowserCache);
            browserCookiesToggle = AddOptionRow(body, 4, "Browser cookies and site sessions", "Optional. This can sign you out of websites.", Ui.Brown, Options.CleanBrowserCookies);
            reportsToggle = AddOptionRow(body, 5, "Error reports and crash dumps", "Remove old Windows problem reports and app crash dumps.", Ui.ButtonLeaf, Options.CleanWindowsReports);
            adwareToggle = AddOptionRow(body, 6, "Adware and spyware review", "Report startup, browser policy, extension, and leftover adware signals. Nothing is deleted.", System.Drawing.Color.FromArgb(61, 146, 151), Options.RunAdwareCheck);
            recycleBinToggle = AddOptionRow(body, 7, "Recycle Bin", "Optional. Permanently empty items already in the Recycle Bin.", Ui.ButtonCocoa, Options.EmptyRecycleBin);

            CardPanel note = new CardPanel();
            note.Dock = DockStyle.Fill;
            note.Margin = new System.Windows.Forms.Padding(22, 0, 22, 14);
            note.Padding = new System.Windows.Forms.Padding(14, 10, 14, 10);
            note.BackColor = Ui.Panel;
            root.Controls.Add(note, 0, 2);

            TableLayoutPanel actions = new TableLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.ColumnCount = 4;
            actions.RowCount = 1;
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 178));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152));
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            actions.BackColor = Ui.Panel;
            note.Controls.Add(actions);

            recommendedButton = new LorletorButton();
            recommendedButton.Text = "Safe Default";
            recommendedButton.Dock = DockStyle.Fill;
            recommendedButton.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
            // ApplyOptions raises CheckedChanged only for toggles whose state actually changes.
            // The explicit UpdateStartButton call keeps the button right even when the toggles
            // already matched Default.
            recommendedButton.Click += delegate
            {
                ApplyOptions(CareOptions.Default());
                UpdateStartButton();
            };
            Ui.StyleWarmButton(recommendedButton);
            actions.Controls.Add(recommendedButton, 0, 0);

            Label noteLabel = new Label();
            noteLabel.Text = "Cookies and Recycle Bin are off unless you choose them.";
            noteLabel.Dock = DockStyle.Fill;
            noteLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            noteLabel.ForeColor = Ui.MutedInk;
            noteLabel.Font = new System.Drawing.Font("Segoe UI", 9F);
            actions.Controls.Add(noteLabel, 1, 0);

            Button cancel = new LorletorButton();
            cancel.Text = "Cancel";
            cancel.Dock = DockStyle.Fill;
            cancel.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
            // Cancel leaves Options untouched, so it still equals the copy made at construction.
            cancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Ui.StyleSecondaryButton(cancel);
            actions.Controls.Add(cancel, 2, 0);

            startButton = new LorletorButton();
            startButton.Text = "Start Care";
            startButton.Dock = DockStyle.Fill;
            startButton.Margin = new System.Windows.Forms.Padding(0);
            startButton.Click += StartButtonClick;
            Ui.StylePrimaryButton(startButton);
            actions.Controls.Add(startButton, 3, 0);

            // Handlers are attached only after all eight toggles and startButton are assigned,
            // because UpdateStartButton reads all of them.
            WireToggle(restoreToggle);
            WireToggle(userTempToggle);
            WireToggle(windowsTempToggle);
            WireToggle(browserCacheToggle);
            WireToggle(browserCookiesToggle);
            WireToggle(reportsToggle);
            WireToggle(adwareToggle);
            WireToggle(recycleBinToggle);
            // Sets the initial enabled state. If every flag in the starting options is off, Start
            // begins disabled.
            UpdateStartButton();
        }

        /// <summary>
        /// Builds one card with three columns: an 18px accent bar, flexible text in the middle, and
        /// a 72px toggle area. The text column has a 26px title row above a description row that
        /// fills the rest. It returns the toggle so the form can read and set it.
        /// </summary>
        private ToggleSwitch AddOptionRow(TableLayoutPanel parent, int row, string title, string description, System.Drawing.Color accent, bool isChecked)
        {
            CardPanel card = new CardPanel();
            card.Dock = DockStyle.Fill;
            card.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            card.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
            // Even rows use Ui.Panel and odd rows use Ui.PanelAlt, giving alternating stripes.
            card.BackColor = row % 2 == 0 ? Ui.Panel : Ui.PanelAlt;
            card.BorderColor = System.Drawing.Color.FromArgb(224, 213, 188);
            parent.Controls.Add(card, 0, row);

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.Margin = System.Windows.Forms.Padding.Empty;
            layout.Padding = System.Windows.Forms.Padding.Empty;
            // The inner controls copy the card's back color so the row looks like one surface.
            layout.BackColor = card.BackColor;
            layout.ColumnCount = 3;
            layout.RowCount = 2;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 18));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            card.Controls.Add(layout);

            Panel accentBar = new Panel();
            accentBar.BackColor = accent;
            accentBar.Dock = DockStyle.Fill;
            accentBar.Margin = new System.Windows.Forms.Padding(0, 4, 10, 4);
            layout.Controls.Add(accentBar, 0, 0);
            layout.SetRowSpan(accentBar, 2);

            Label titleLabel = new Label();
            titleLabel.Text = title;
            titleLabel.Dock = DockStyle.Fill;
            titleLabel.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            titleLabel.AutoEllipsis = true;
            titleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            titleLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 10F, System.Drawing.FontStyle.Bold);
            titleLabel.ForeColor = Ui.Ink;
            titleLabel.BackColor = card.BackColor;
            layout.Controls.Add(titleLabel, 1, 0);

            Label descLabel = new Label();
            descLabel.Text = description;
            descLabel.Dock = DockStyle.Fill;
            descLabel.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            descLabel.AutoEllipsis = true;
            descLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            descLabel.Font = new System.Drawing.Font("Segoe UI", 8.75F);
            descLabel.ForeColor = Ui.MutedInk;
            descLabel.BackColor = card.BackColor;
            layout.Controls.Add(descLabel, 1, 1);

            Panel toggleHost = new Panel();
            toggleHost.Dock = DockStyle.Fill;
            toggleHost.Margin = System.Windows.Forms.Padding.Empty;
            toggleHost.BackColor = card.BackColor;
            layout.Controls.Add(toggleHost, 2, 0);
            layout.SetRowSpan(toggleHost, 2);

            ToggleSwitch toggle = new ToggleSwitch();
            toggle.Checked = isChecked;
            toggleHost.Controls.Add(toggle);
            // Re-centres the toggle vertically and right-aligns it each time the host is resized.
            // For a 72x80 host and a 58x30 toggle it lands at (14, 25). Math.Max keeps the
            // position at 0 or more when the host is smaller than the toggle.
            toggleHost.Resize += delegate
            {
                toggle.Location = new System.Drawing.Point(Math.Max(0, toggleHost.Width - toggle.Width), Math.Max(0, (toggleHost.Height - toggle.Height) / 2));
            };

            // Clicking anywhere on the row flips the toggle, not just on the switch itself. Each
            // flip raises CheckedChanged like a direct click would.
            card.Click += delegate { toggle.Checked = !toggle.Checked; };
            layout.Click += delegate { toggle.Checked = !toggle.Checked; };
            titleLabel.Click += delegate { toggle.Checked = !toggle.Checked; };
            descLabel.Click += delegate { toggle.Checked = !toggle.Checked; };
            accentBar.Click += delegate { toggle.Checked = !toggle.Checked; };
            toggleHost.Click += delegate { toggle.Checked = !toggle.Checked; };

            return toggle;
        }

        private void WireToggle(ToggleSwitch toggle)
        {
            // Each change re-evaluates whether any task is selected, which keeps the Start button
            // in step with the toggles.
            toggle.CheckedChanged += delegate { UpdateStartButton(); };
        }

        /// <summary>
        /// Only sets the toggles and does not touch Options. Each toggle that changes raises
        /// CheckedChanged, which calls UpdateStartButton.
        /// </summary>
        private void ApplyOptions(CareOptions options)
        {
            restoreToggle.Checked = options.CreateRestorePoint;
            userTempToggle.Checked = options.CleanUserTemp;
            windowsTempToggle.Checked = options.CleanWindowsTemp;
            browserCacheToggle.Checked = options.CleanBrowserCache;
            browserCookiesToggle.Checked = options.CleanBrowserCookies;
            reportsToggle.Checked = options.CleanWindowsReports;
            adwareToggle.Checked = options.RunAdwareCheck;
            recycleBinToggle.Checked = options.EmptyRecycleBin;
        }

        /// <summary>
        /// Builds a new instance from the toggles' current state. Each call returns a separate
        /// snapshot.
        /// </summary>
        private CareOptions ReadOptions()
        {
            return new CareOptions
            {
                CreateRestorePoint = restoreToggle.Checked,
                CleanUserTemp = userTempToggle.Checked,
                CleanWindowsTemp = windowsTempToggle.Checked,
                CleanBrowserCache = browserCacheToggle.Checked,
                CleanBrowserCookies = browserCookiesToggle.Checked,
                CleanWindowsReports = reportsToggle.Checked,
                RunAdwareCheck = adwareToggle.Checked,
                EmptyRecycleBin = recycleBinToggle.Checked
            };
        }

        private void UpdateStartButton()
        {
            startButton.Enabled = ReadOptions().HasAnySelected();
        }

        /// <summary>
        /// Options is replaced before the check, so if nothing is selected it keeps the all-off
        /// snapshot while the dialog stays open. The button is normally disabled in that state
        /// anyway.
        /// </summary>
        private void StartButtonClick(object sender, EventArgs e)
        {
            Options = ReadOptions();
            if (!Options.HasAnySelected())
            {
                MessageBox.Show(this, "Choose at least one Lorletor Care task before starting.", AppBrand.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Setting DialogResult to OK signals the caller that Options holds the user's choice.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
