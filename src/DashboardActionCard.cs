/*
 * A clickable card acting as an on/off toggle, painted entirely by its own code: a rounded card, a
 * coloured bar on the left, a switch at top right, and a title over a description. Each property
 * setter calls Invalidate so a change repaints at once; clicking flips Checked, whose setter
 * raises CheckedChanged.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartUpdater;

internal sealed class DashboardActionCard : Control
{
    private bool isChecked;
    private bool hovered;
    private string title = "";
    private string description = "";
    private Color accentColor = Ui.Accent;

    public event EventHandler? CheckedChanged;

    public string Title
    {
        get => title;
        set
        {
            title = value ?? "";
            Invalidate();
        }
    }

    public string Description
    {
        get => description;
        set
        {
            description = value ?? "";
            Invalidate();
        }
    }

    public Color AccentColor
    {
        get => accentColor;
        set
        {
            accentColor = value;
            Invalidate();
        }
    }

    public bool Checked
    {
        get => isChecked;
        set
        {
            // Assigning the current value returns early, so no repaint or event happens and
            // handlers that set Checked again cannot loop; assignment from code raises
            // CheckedChanged just as a click does.
            if (isChecked == value)
            {
                return;
            }

            isChecked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public DashboardActionCard()
    {
        // Double buffering and full painting in WM_PAINT avoid flicker; ResizeRedraw repaints on
        // each resize.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Cursor = Cursors.Hand;
        BackColor = Ui.Panel;
        MinimumSize = new Size(150, 68);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovered = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnClick(EventArgs e)
    {
        // Toggles only while enabled; the base Click event still fires either way.
        if (Enabled)
        {
            Checked = !Checked;
        }

        base.OnClick(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Ui.PrepareGraphics(e.Graphics);
        // Filling with the parent's colour first makes the area outside the rounded corners match
        // the surroundings.
        using (var backgroundBrush = new SolidBrush(Parent?.BackColor ?? Ui.Panel))
        {
            e.Graphics.FillRectangle(backgroundBrush, ClientRectangle);
        }

        // The card is inset by one pixel and shrunk by three, keeping the border stroke inside the
        // client area; at the 150×68 minimum size it spans x 1 to 148.
        var cardRect = new Rectangle(1, 1, Width - 3, Height - 3);

        using (var path = Ui.RoundedRect(cardRect, 8))
        using (var brush = new SolidBrush(hovered ? Color.FromArgb(243, 248, 245) : Color.White))
        using (var border = new Pen(Ui.Border, 1f))
        {
            e.Graphics.FillPath(brush, path);
            e.Graphics.DrawPath(border, path);
        }

        using (var accentPath = Ui.RoundedRect(new Rectangle(cardRect.Left + 11, cardRect.Top + 13, 9, cardRect.Height - 26), 5))
        using (var accentBrush = new SolidBrush(Enabled ? accentColor : Color.FromArgb(170, 165, 151)))
        {
            e.Graphics.FillPath(accentBrush, accentPath);
        }

        // The switch is 34×18, pinned 48 pixels in from the card's right edge; at minimum size it
        // runs from x 100 to 134.
        var switchRect = new Rectangle(cardRect.Right - 48, cardRect.Top + 16, 34, 18);
        var switchColor = Checked ? Ui.ButtonLeaf : Color.FromArgb(190, 178, 149);
        using (var switchPath = Ui.RoundedRect(switchRect, 8))
        using (var switchBrush = new SolidBrush(Enabled ? switchColor : Color.FromArgb(175, 170, 160)))
        {
            e.Graphics.FillPath(switchBrush, switchPath);
        }

        var knobSize = 14;
        // The 14-pixel knob sits 2 pixels from the right end when checked and from the left end
        // otherwise: x 118 or 102 at minimum size.
        var knobLeft = Checked ? switchRect.Right - knobSize - 2 : switchRect.Left + 2;
        using (var knobPath = Ui.RoundedRect(new Rectangle(knobLeft, switchRect.Top + 2, knobSize, knobSize), knobSize / 2))
        using (var knobBrush = new SolidBrush(Color.White))
        {
            e.Graphics.FillPath(knobBrush, knobPath);
        }

        var titleColor = Enabled ? Ui.Ink : Color.FromArgb(135, 128, 114);
        var descriptionColor = Enabled ? Ui.MutedInk : Color.FromArgb(150, 143, 130);
        // Title width leaves 88 pixels free so text ellipsizes before reaching the switch; the
        // description below may run wider, since it starts under the switch.
        var titleRect = new Rectangle(cardRect.Left + 30, cardRect.Top + 12, cardRect.Width - 88, 24);
        var descriptionRect = new Rectangle(cardRect.Left + 30, cardRect.Top + 38, cardRect.Width - 44, cardRect.Height - 44);
        using (var titleFont = new Font("Segoe UI Semibold", 10f, FontStyle.Bold))
        using (var descriptionFont = new Font("Segoe UI", 8.75f))
        {
            TextRenderer.DrawText(e.Graphics, title, titleFont, titleRect, titleColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(e.Graphics, description, descriptionFont, descriptionRect, descriptionColor, TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }
}
