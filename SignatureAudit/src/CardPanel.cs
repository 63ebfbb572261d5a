/*
 * Paints a one-pixel border over the Panel's normal drawing and repaints when the colour or the
 * size changes.
 */
namespace SignatureAudit;

/// <summary>
/// A panel with a 1 px border in BorderColor.
/// </summary>
public class CardPanel : Panel
{
    private Color _borderColor = AppTheme.Border;

    public Color BorderColor
    {
        get => _borderColor;
        set
        {
            _borderColor = value;
            Invalidate();
        }
    }

    public CardPanel()
    {
        DoubleBuffered = true;
        // Without this, a resize repaints only the newly exposed strip and leaves the old border
        // lines inside the panel.
        ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(BorderColor);
        // The width and height are one less because DrawRectangle's 1 px pen also covers the far
        // edge. Width - 1 keeps the right and bottom lines inside the client area.
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
