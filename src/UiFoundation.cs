/*
 * Custom WinForms controls and the shared palette they draw with. Ui holds the colours, the screen
 * DPI (read once and used by every DPI-scaled layout here), graphics quality settings, a
 * rounded-rectangle path builder and button and grid styling. The nav button, card panel and pill
 * button build their outlines from Ui.RoundedRect; the card panel, pill button and picture box
 * apply Ui.PrepareGraphics before drawing. ShellTaskList stretches ShellTaskRow, ActivityRow and
 * Label children to its width. Each task row then picks a one-line or stacked layout from that
 * width. Each activity row measures its wrapped text to set its own height.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SmartUpdater;

// Fixed-size glyph navigation that does not depend on optional emoji fonts.
internal sealed class ShellNavButton : Button
{
    private readonly string glyph;
    private bool selected;

    public bool Selected
    {
        get => selected;
        set
        {
            // Invalidating makes the highlight fill and the bold label repaint at once.
            selected = value;
            Invalidate();
        }
    }

    public ShellNavButton(string icon)
    {
        glyph = icon;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        // With UserPaint and AllPaintingInWmPaint set, OnPaint draws the whole button and the
        // separate background erase is skipped.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Clearing to the parent's colour makes the corners outside the rounded highlight match
        // the surroundings.
        e.Graphics.Clear(Parent!.BackColor);
        // Hover is read from the cursor position at paint time rather than kept as state.
        // OnMouseEnter and OnMouseLeave invalidate so this read is refreshed.
        bool hot = ClientRectangle.Contains(PointToClient(Cursor.Position));
        if (selected || hot)
        {
            // The selected fill is a shade darker than the hover fill. The right and bottom edges
            // stop one pixel short so the shape fits inside the client area.
            using var path = Ui.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 5);
            using Brush brush = new SolidBrush(selected ? Color.FromArgb(224, 236, 229) : Color.FromArgb(234, 241, 237));
            e.Graphics.FillPath(brush, path);
        }
        var color = Enabled ? Color.FromArgb(27, 65, 49) : SystemColors.GrayText;
        using (var iconFont = new Font("Segoe MDL2 Assets", 14F))
        {
            // The icon sits in a fixed 28-pixel column from x=12, and the label starts at x=50
            // with a 6-pixel right margin. These offsets are not DPI-scaled.
            TextRenderer.DrawText(e.Graphics, glyph, iconFont, new Rectangle(12, 0, 28, Height), color, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }
        using (var labelFont = new Font("Segoe UI", 9.5F, selected ? FontStyle.Bold : FontStyle.Regular))
        {
            TextRenderer.DrawText(e.Graphics, Text, labelFont, new Rectangle(50, 0, Width - 56, Height), color, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
        }
        if (Focused && ShowFocusCues)
        {
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -3, -3));
        }
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Invalidate(); }
}

// Keeps rows full-width without a permanent right scrollbar gutter.
internal sealed class ShellTaskList : FlowLayoutPanel
{
    /// <summary>
    /// A re-entrancy guard: setting child widths and calling base.OnLayout raise more layout
    /// events, and those return at once while a pass is running.
    /// </summary>
    private bool arranging;

    public ShellTaskList()
    {
        DoubleBuffered = true;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoScroll = true;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        if (arranging) return;
        arranging = true;
        try
        {
            // Child widths depend on ClientSize, which changes when base layout shows or hides the
            // vertical scrollbar. If the width measured before a pass differs afterwards, the pass
            // reruns with the new width. After four unsettled passes the last widths are kept.
            for (int pass = 0; pass < 4; pass++)
            {
                int width = Math.Max(1, ClientSize.Width - Padding.Horizontal);
                foreach (Control child in Controls)
                {
                    // Only these three types are stretched; any other child keeps its own width.
                    if (child is ShellTaskRow or ActivityRow or Label)
                        child.Width = Math.Max(1, width - child.Margin.Horizontal);
                }
                base.OnLayout(levent);
                if (width == Math.Max(1, ClientSize.Width - Padding.Horizontal)) return;
            }
        }
        finally { arranging = false; }
    }
}

internal sealed class ShellTaskRow : Panel
{
    private readonly Label icon, title, detail;
    internal readonly ToggleSwitch Switch;
    internal readonly Label Status;

    public ShellTaskRow(string name, string description, string glyph, bool selected)
    {
        DoubleBuffered = true;
        BackColor = Color.White;
        Height = 52;
        icon = new Label { Text = glyph, Font = new Font("Segoe MDL2 Assets", 15F), ForeColor = Color.FromArgb(28, 85, 62), TextAlign = ContentAlignment.MiddleLeft };
        title = new Label { Text = name, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = Color.FromArgb(18, 29, 38), TextAlign = ContentAlignment.MiddleLeft };
        detail = new Label { Text = description, ForeColor = Color.FromArgb(100, 110, 120), Font = new Font("Segoe UI", 9), TextAlign = ContentAlignment.MiddleLeft };
        Status = new Label { Text = "", ForeColor = Color.FromArgb(100, 110, 120), Font = new Font("Segoe UI", 8.5F), TextAlign = ContentAlignment.MiddleRight };
        Switch = new ToggleSwitch { Checked = selected, AccessibleName = name, AccessibleDescription = description, AutoSize = false };
        Controls.AddRange([icon, title, detail, Status, Switch]);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Setting Height in the constructor raises layout before the child fields are assigned, so
        // this guard returns early then.
        if (Switch is null || Status is null || icon is null || title is null || detail is null) return;
        // Layout numbers are 96-DPI pixels, and S rounds them to the nearest pixel. At 144 DPI,
        // S(680) = 1020.
        float scale = Ui.ScreenDpi / 96F;
        int S(int value) => (int)Math.Round(value * scale);
        // Below 680 logical pixels the title stacks above the detail in a 68-pixel row. Otherwise
        // both share one 48-pixel line, replacing the 52 set in the constructor.
        bool stacked = Width < S(680);
        Height = S(stacked ? 68 : 48);
        icon.SetBounds(0, 0, S(32), Height);
        // The switch is centred vertically and ends 2 logical pixels from the right edge. Status
        // spans Width-142 to Width-52, leaving a 10-pixel gap before the switch at Width-42.
        Switch.SetBounds(Width - S(42), (Height - S(26)) / 2, S(40), S(26));
        Status.SetBounds(Width - S(142), 0, S(90), Height);
        if (stacked)
        {
            // In stacked mode both text lines stop 185 pixels short of the right edge, clearing
            // status and switch, with a minimum width of 80.
            title.SetBounds(S(36), S(8), Math.Max(S(80), Width - S(185)), S(23));
            detail.SetBounds(S(36), S(30), Math.Max(S(80), Width - S(185)), S(32));
        }
        else
        {
            title.SetBounds(S(36), 0, S(158), Height);
            // The detail runs from x=198 to Width-152, ending just before the status column at
            // Width-142. Its width never drops below 100.
            detail.SetBounds(S(198), 0, Math.Max(S(100), Width - S(350)), Height);
        }
        // Child labels are relative rectangles. Their rounded heights can be a pixel
        // deeper than the panel after DPI conversion, causing a blank line and a tiny
        // horizontal scrollbar at some Windows scale/window combinations.
        foreach (Control child in Controls)
            if (child.Bottom >= Height) child.Height = Math.Max(1, Height - 1 - child.Top);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Color.FromArgb(230, 235, 232));
        // A separator line along the bottom pixel row.
        e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
    }
}

internal sealed class ActivityEntry
{
    public DateTime At { get; set; }
    public string Title { get; set; }
    public string Detail { get; set; }
    public bool Warning { get; set; }
}

internal sealed class ActivityRow : Control
{
    private readonly ActivityEntry entry;
    /// <summary>
    /// UpdateTextLayout computes these rectangles and OnPaint only draws into them, so painting
    /// does no measuring.
    /// </summary>
    internal Rectangle DateBounds { get; private set; }
    internal Rectangle TitleBounds { get; private set; }
    internal Rectangle DetailBounds { get; private set; }
    public ActivityRow(ActivityEntry value)
    {
        entry = value;
        DoubleBuffered = true;
        UpdateTextLayout();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Re-measuring on resize makes the text rewrap to the new width and the row height follow
        // it.
        UpdateTextLayout();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        // Re-measuring also runs after a DPI change, though the scale itself still comes from the
        // fixed Ui.ScreenDpi.
        UpdateTextLayout();
    }

    // Whole pixels and a row height that follows the wrapped text keep long titles
    // and details from being clipped.
    private void UpdateTextLayout()
    {
        // This S rounds up, unlike the nearest or truncating helpers elsewhere. At 120 DPI, S(26)
        // = ceil(32.5) = 33.
        int S(int value) => (int)Math.Ceiling(value * Ui.ScreenDpi / 96F);
        // This guard covers size events raised before the constructor has stored the entry.
        if (entry is null) return;
        int left = S(26);
        // The text column starts right of the timeline marker and keeps a 4-pixel right margin,
        // with a minimum width of 1.
        int width = Math.Max(1, ClientSize.Width - left - S(4));
        using var dateFont = new Font("Segoe UI", 8.5F);
        using var textFont = new Font("Segoe UI", 9F);
        // The date height comes from a fixed sample in the display format, so every row reserves
        // the same date height whatever its date.
        int dateH = TextRenderer.MeasureText("00 MMM, 00:00", dateFont, new Size(width, int.MaxValue), TextFormatFlags.NoPadding).Height;
        // A null title or detail measures as empty. Each is word-wrapped at the column width in
        // the same font OnPaint uses, so measured and drawn heights agree.
        int titleH = TextRenderer.MeasureText(entry.Title ?? "", textFont, new Size(width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
        int detailH = TextRenderer.MeasureText(entry.Detail ?? "", dateFont, new Size(width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
        DateBounds = new Rectangle(left, 0, width, dateH);
        TitleBounds = new Rectangle(left, DateBounds.Bottom + S(4), width, titleH);
        DetailBounds = new Rectangle(left, TitleBounds.Bottom + S(7), width, detailH);
        int required = DetailBounds.Bottom + S(18);
        // Setting Height raises OnSizeChanged, which re-enters here. The width is unchanged, so
        // required matches and the recursion ends.
        if (Height != required) Height = required;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        float scale = Ui.ScreenDpi / 96F;
        // This S truncates. The axis runs from y=12 to the bottom, and the 10-pixel marker at
        // (1,5) is centred on the axis at x=6.
        int S(int value) => (int)(value * scale);
        using var axis = new Pen(Color.FromArgb(199, 221, 207));
        e.Graphics.DrawLine(axis, S(6), S(12), S(6), Height);
        using Brush marker = new SolidBrush(entry.Warning ? Color.FromArgb(239, 176, 34) : Color.FromArgb(67, 150, 83));
        e.Graphics.FillEllipse(marker, S(1), S(5), S(10), S(10));
        using var dateFont = new Font("Segoe UI", 8.5F);
        using var textFont = new Font("Segoe UI", 9F);
        TextRenderer.DrawText(e.Graphics, entry.At.ToString("dd MMM, HH:mm"), dateFont, DateBounds, Color.FromArgb(100, 110, 120), TextFormatFlags.NoPadding);
        TextRenderer.DrawText(e.Graphics, entry.Title, textFont, TitleBounds, Color.FromArgb(18, 29, 38), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(e.Graphics, entry.Detail, dateFont, DetailBounds, Color.FromArgb(100, 110, 120), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
    }
}

/// <summary>
/// The shared palette and drawing helpers: the dashboard's green and ink, and the warm card colours
/// of the Lorletor Care windows.
/// </summary>
internal static class Ui
{
    public static readonly Color Ink = Color.FromArgb(18, 29, 38);
    public static readonly Color MutedInk = Color.FromArgb(100, 110, 120);
    public static readonly Color Panel = Color.FromArgb(255, 252, 244);
    public static readonly Color PanelAlt = Color.FromArgb(250, 244, 231);
    public static readonly Color Surface = Color.FromArgb(246, 241, 229);
    public static readonly Color Border = Color.FromArgb(218, 226, 221);
    public static readonly Color Accent = Color.FromArgb(46, 125, 84);
    public static readonly Color AccentDark = Color.FromArgb(28, 85, 62);
    public static readonly Color Glow = Color.FromArgb(163, 222, 120);
    public static readonly Color HeaderGlassBase = Color.FromArgb(236, 245, 238);
    public static readonly Color ButtonGo = Color.FromArgb(36, 103, 68);
    public static readonly Color ButtonCream = Color.FromArgb(226, 203, 146);
    public static readonly Color ButtonHoney = Color.FromArgb(218, 164, 62);
    public static readonly Color ButtonLeaf = Color.FromArgb(67, 150, 83);
    public static readonly Color ButtonCocoa = Color.FromArgb(118, 82, 54);
    public static readonly Color Brown = Color.FromArgb(150, 101, 61);

    /// <summary>
    /// Mono's WinForms has no Control.DeviceDpi; the screen's DPI, read once, stands in for it.
    /// </summary>
    public static readonly int ScreenDpi = ReadScreenDpi();

    /// <summary>
    /// DPI is read from a screen Graphics obtained with a zero window handle, then rounded. Any
    /// exception falls back to 96, giving a scale of 1.
    /// </summary>
    private static int ReadScreenDpi()
    {
        try
        {
            using Graphics graphics = Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(graphics.DpiX);
        }
        catch
        {
            return 96;
        }
    }

    public static void PrepareGraphics(Graphics graphics)
    {
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
    }

    /// <summary>
    /// A rectangle with quarter-circle corners; the radius is capped at half the shorter side.
    /// </summary>
    public static System.Drawing.Drawing2D.GraphicsPath RoundedRect(Rectangle bounds, int radius)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        // For a 100x20 rectangle, radius 8 gives diameter 16. Radius 15 is capped to 20, so the
        // ends become fully round. A zero radius or empty bounds yields a plain rectangle.
        int diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        if (diameter <= 0)
        {
            path.AddRectangle(bounds);
            return path;
        }

        // Arcs go clockwise from the top-left corner. The path links consecutive arcs with
        // straight edges, and CloseFigure joins the last arc back to the first.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    public static void StyleGrid(DataGridView grid)
    {
        grid.EnableHeadersVisualStyles = false;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        // The header and row heights are fixed pixels, not DPI-scaled.
        grid.ColumnHeadersHeight = 36;
        grid.RowTemplate.Height = 34;
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        grid.DefaultCellStyle.Font = new Font("Segoe UI", 9F);
        grid.DefaultCellStyle.ForeColor = Ink;
        grid.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
    }

    /// <summary>Secondary action in the warm palette, such as "Safe Default".</summary>
    public static void StyleWarmButton(Button button) => StyleButton(button, ButtonCream, Ink);

    /// <summary>Neutral action, such as Cancel or Close.</summary>
    public static void StyleSecondaryButton(Button button) => StyleButton(button, Color.White, AccentDark);

    /// <summary>The window's main action, such as "Start Care".</summary>
    public static void StylePrimaryButton(Button button) => StyleButton(button, ButtonGo, Color.White);

    private static void StyleButton(Button button, Color back, Color fore)
    {
        button.FlatStyle = FlatStyle.Flat;
        // White buttons get the Border colour so their outline shows against white. Coloured
        // buttons get a border in their own fill colour.
        button.FlatAppearance.BorderColor = back == Color.White ? Border : back;
        button.BackColor = back;
        button.ForeColor = fore;
        // Without this, visual styles would override the BackColor just set.
        button.UseVisualStyleBackColor = false;
        button.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
    }
}

/// <summary>
/// The read-only log text box of the dashboard and the work windows.
/// </summary>
internal sealed class LorletorLogBox : TextBox
{
}

/// <summary>
/// A PictureBox that scales its image with high-quality filtering, so the portrait stays sharp.
/// </summary>
internal sealed class SharpPictureBox : PictureBox
{
    protected override void OnPaint(PaintEventArgs pe)
    {
        // Quality settings are applied before the base class draws the image, so scaling uses
        // bicubic interpolation.
        Ui.PrepareGraphics(pe.Graphics);
        base.OnPaint(pe);
    }
}

/// <summary>
/// The dark green header band of the work windows; its labels draw white over it.
/// </summary>
internal sealed class HeroPanel : Panel
{
    public HeroPanel()
    {
        DoubleBuffered = true;
        BackColor = Ui.AccentDark;
        // The gradient depends on the whole size, so a resize repaints everything, not just the
        // newly exposed strip.
        ResizeRedraw = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Zero-sized bounds are skipped because a gradient brush needs a non-empty rectangle.
        if (Width <= 0 || Height <= 0) return;
        using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, Ui.AccentDark, Ui.Accent, System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal);
        e.Graphics.FillRectangle(brush, ClientRectangle);
    }
}

/// <summary>
/// A panel framed by a one-pixel rounded border in BorderColor.
/// </summary>
internal sealed class CardPanel : Panel
{
    private Color borderColor = Ui.Border;

    public CardPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    public Color BorderColor
    {
        get => borderColor;
        set
        {
            borderColor = value;
            Invalidate();
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Ui.PrepareGraphics(e.Graphics);
        // Corners outside the rounded path take the parent's colour, or Surface when the panel has
        // no parent.
        e.Graphics.Clear(Parent?.BackColor ?? Ui.Surface);
        // Width-1 and Height-1 keep the one-pixel pen inside the client area.
        using var path = Ui.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 8);
        using var brush = new SolidBrush(BackColor);
        using var pen = new Pen(borderColor);
        e.Graphics.FillPath(brush, path);
        e.Graphics.DrawPath(pen, path);
    }
}

/// <summary>
/// A flat button drawn as a rounded pill in its BackColor; a disabled button turns grey.
/// </summary>
internal sealed class LorletorButton : Button
{
    public LorletorButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Ui.PrepareGraphics(e.Graphics);
        e.Graphics.Clear(Parent?.BackColor ?? Ui.Surface);
        // A disabled button ignores its own colours and draws a grey fill and grey text.
        Color fill = Enabled ? BackColor : Color.FromArgb(214, 210, 200);
        Color text = Enabled ? ForeColor : Color.FromArgb(130, 126, 118);
        // When enabled, the outline uses FlatAppearance.BorderColor if one is set, otherwise the
        // fill colour. When disabled, it always uses the fill colour, so the outline blends in.
        using (var path = Ui.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 8))
        using (var brush = new SolidBrush(fill))
        using (var pen = new Pen(Enabled ? FlatAppearance.BorderColor.IsEmpty ? fill : FlatAppearance.BorderColor : fill))
        {
            e.Graphics.FillPath(brush, path);
            e.Graphics.DrawPath(pen, path);
        }
        // Text that does not fit is cut with an ellipsis rather than wrapped.
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        if (Focused && ShowFocusCues)
        {
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -4, -4));
        }
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // The fill and text colours depend on Enabled, so the button must repaint when Enabled
        // changes.
        Invalidate();
        base.OnEnabledChanged(e);
    }
}
