/*
 * An indeterminate progress bar: while Running, a timer slides a faded glowing band with a gloss
 * highlight across a rounded green track, pass after pass; when stopped, the band fills the track
 * at rest. Both paint passes fill with the parent's colour first so the corners blend in.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartUpdater;

internal sealed class LorletorProgressBar : Control
{
    private readonly System.Windows.Forms.Timer timer;
    /// <summary>
    /// Animation phase from 0 to 99, read as the percentage of the band's travel already covered.
    /// </summary>
    private int tick;
    private bool running;

    public bool Running
    {
        get => running;
        set
        {
            running = value;
            if (running)
            {
                timer.Start();
            }
            else
            {
                timer.Stop();
                tick = 0;
            }

            Invalidate();
        }
    }

    public LorletorProgressBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Ui.HeaderGlassBase;
        timer = new System.Windows.Forms.Timer { Interval = 45 };
        timer.Tick += (_, _) =>
        {
            // At 3 per 45 ms tick a pass takes about 34 ticks; the modulo makes later passes start
            // at phase 2, then 1, before the cycle repeats.
            tick = (tick + 3) % 100;
            Invalidate();
        };
        Height = 20;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            timer.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
        using (var brush = new SolidBrush(GetCanvasColor()))
        {
            pevent.Graphics.FillRectangle(brush, ClientRectangle);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Ui.PrepareGraphics(e.Graphics);
        using (var brush = new SolidBrush(GetCanvasColor()))
        {
            e.Graphics.FillRectangle(brush, ClientRectangle);
        }

        var rect = new Rectangle(2, 4, Width - 5, Height - 9);
        using (var path = Ui.RoundedRect(rect, 7))
        using (var track = new LinearGradientBrush(rect, Color.FromArgb(236, 255, 219), Color.FromArgb(204, 237, 165), LinearGradientMode.Vertical))
        using (var border = new Pen(Color.FromArgb(162, 205, 132)))
        {
            e.Graphics.FillPath(track, path);
            e.Graphics.DrawPath(border, path);
        }

        // The band is half the control wide, but never under 72 pixels.
        var barWidth = Math.Max(72, Width / 2);
        var travel = Width + barWidth;
        // The band goes from fully off the left edge at tick 0 to just past the right edge near
        // 100; for a 300-pixel control the band is 150 wide, travel 450, and tick 50 puts it at x
        // 75.
        var x = running ? tick * travel / 100 - barWidth : rect.Left;
        var barRect = running
            ? new Rectangle(x, rect.Top + 1, barWidth, rect.Height - 2)
            : new Rectangle(rect.Left + 1, rect.Top + 1, rect.Width - 2, rect.Height - 2);

        using (var path = Ui.RoundedRect(rect, 5))
        {
            // Clipping to a slightly tighter rounded path keeps the band, gloss and shine inside
            // the track's corners; the clip is reset afterwards so later drawing is not cut.
            e.Graphics.SetClip(path);
            using (var bar = new LinearGradientBrush(barRect, Ui.AccentDark, Ui.Glow, LinearGradientMode.Horizontal))
            {
                // The blend overrides the brush's two end colours: transparent at both ends so the
                // band fades in and out, brightest at 70% of its width.
                var colors = new ColorBlend
                {
                    Positions = new[] { 0f, 0.45f, 0.70f, 1f },
                    Colors = new[]
                    {
                        Color.FromArgb(0, Ui.AccentDark),
                        Color.FromArgb(145, Ui.Accent),
                        Color.FromArgb(210, Ui.Glow),
                        Color.FromArgb(0, Ui.AccentDark)
                    }
                };
                bar.InterpolationColors = colors;
                e.Graphics.FillRectangle(bar, barRect);
            }

            var glossWidth = Math.Max(22, Width / 8);
            // The gloss stays centred on the band, so when stopped it rests over the track's left
            // part.
            var glossLeft = x + barWidth / 2 - glossWidth / 2;
            var glossRect = new Rectangle(glossLeft, rect.Top + 1, glossWidth, rect.Height - 2);
            using (var gloss = new LinearGradientBrush(glossRect, Color.FromArgb(0, Color.White), Color.FromArgb(185, Color.White), LinearGradientMode.Horizontal))
            {
                var colors = new ColorBlend
                {
                    Positions = new[] { 0f, 0.5f, 1f },
                    Colors = new[]
                    {
                        Color.FromArgb(0, Color.White),
                        Color.FromArgb(130, Color.White),
                        Color.FromArgb(0, Color.White)
                    }
                };
                gloss.InterpolationColors = colors;
                e.Graphics.FillRectangle(gloss, glossRect);
            }

            using (var shine = new Pen(Color.FromArgb(85, Color.White), 1f))
            {
                e.Graphics.DrawLine(shine, rect.Left + 5, rect.Top + 2, rect.Right - 5, rect.Top + 2);
            }

            e.Graphics.ResetClip();
        }
    }

    private Color GetCanvasColor()
    {
        return Parent?.BackColor ?? Ui.Surface;
    }
}
