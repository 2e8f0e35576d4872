using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RustDeskConfChg;

/// <summary>
/// Vector logo for the window header, used when no logo.png lies beside the executable: a blue
/// disc with two white arrows pointing in opposite directions, scaled to the control's size.
/// </summary>
public sealed class LogoControl : Control
{
    private static readonly Color LogoColor = Color.FromArgb(0, 120, 215);

    public LogoControl()
    {
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.UserPaint,
            true);
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        base.OnPaint(eventArgs);

        var graphics = eventArgs.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        float size = Math.Min(ClientSize.Width, ClientSize.Height) - 1;

        if (size <= 0)
            return;

        using (var brush = new SolidBrush(LogoColor))
            graphics.FillEllipse(brush, 0, 0, size, size);

        // Upper arrow points right, lower arrow points left: switching between two servers.
        DrawArrow(graphics, size, size * 0.38f, pointsRight: true);
        DrawArrow(graphics, size, size * 0.62f, pointsRight: false);
    }

    private static void DrawArrow(Graphics graphics, float size, float y, bool pointsRight)
    {
        var left = size * 0.24f;
        var right = size * 0.76f;
        var head = size * 0.12f;
        var tip = pointsRight ? right : left;
        var back = pointsRight ? tip - head : tip + head;

        using var pen = new Pen(Color.White, size * 0.07f);
        graphics.DrawLine(pen, left, y, right, y);

        using var brush = new SolidBrush(Color.White);
        graphics.FillPolygon(brush,
        [
            new PointF(tip, y),
            new PointF(back, y - head),
            new PointF(back, y + head)
        ]);
    }
}
