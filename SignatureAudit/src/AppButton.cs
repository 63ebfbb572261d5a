/*
 * Draws a flat, rounded button entirely in OnPaint, with colours taken from AppTheme according to
 * Kind and the current state. The mouse handlers keep hover and press flags and invalidate the
 * control, so each state change causes a full repaint. Changing Kind reapplies the theme colours
 * and the corner radius. Painting first covers the client area with the colour of the nearest
 * non-transparent ancestor, then fills and strokes a rounded path, then draws the focus rectangle
 * and the text. Navigation kinds split their text into an icon column and a label column when the
 * text has both parts; any other text goes through TextRenderer with flags mapped from TextAlign.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace SignatureAudit;

[ToolboxItem(true)]
[DesignerCategory("Code")]
public class AppButton : Button
{
    /// <summary>
    /// The hover and press flags are set only by the mouse handlers and are read only by OnPaint,
    /// which uses them to darken or tint the background.
    /// </summary>
    private bool _hovered;
    private bool _pressed;
    /// <summary>
    /// This starts at the DefaultValue, but ApplyThemeColors overwrites it in the constructor and
    /// whenever Kind changes to a different value.
    /// </summary>
    private int _borderRadius = AppTheme.ButtonRadius;
    private AppButtonKind _kind = AppButtonKind.Secondary;

    [Category("Appearance")]
    [DefaultValue(AppButtonKind.Secondary)]
    public AppButtonKind Kind
    {
        get => _kind;
        set
        {
            // Assigning the same Kind returns here, so ApplyThemeColors does not run and a
            // BorderRadius set by hand afterwards is kept.
            if (_kind == value)
            {
                return;
            }

            _kind = value;
            ApplyThemeColors();
            Invalidate();
        }
    }

    [Category("Appearance")]
    [DefaultValue(AppTheme.ButtonRadius)]
    public int BorderRadius
    {
        get => _borderRadius;
        set
        {
            // Negative values are clamped to 0, which CreateRoundedPath draws as a plain
            // rectangle.
            _borderRadius = Math.Max(0, value);
            Invalidate();
        }
    }

    public AppButton()
    {
        // UserPaint together with the empty OnPaintBackground hands all drawing to OnPaint. Double
        // buffering keeps the full repaint on every hover or press change from flickering.
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.SupportsTransparentBackColor,
            true);

        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
        TabStop = true;
        Font = AppTheme.ButtonFont;
        // Called last so that the colours and radius match the initial Secondary kind.
        ApplyThemeColors();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hovered = true;
        base.OnMouseEnter(e);
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hovered = false;
        // Leaving the control also clears the pressed flag, so dragging off while the button is
        // held does not keep the darker pressed look.
        _pressed = false;
        base.OnMouseLeave(e);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs mevent)
    {
        // Only the left button sets the pressed look, while OnMouseUp clears it for any button.
        if (mevent.Button == MouseButtons.Left)
        {
            _pressed = true;
        }

        base.OnMouseDown(mevent);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs mevent)
    {
        _pressed = false;
        base.OnMouseUp(mevent);
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    /// <summary>
    /// Left empty because OnPaint fills the whole client area itself, starting with the parent
    /// colour that shows behind the rounded corners.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        e.Graphics.CompositingQuality = CompositingQuality.HighQuality;

        // The area outside the rounded path keeps this parent colour, which makes the corners look
        // transparent.
        using (var backgroundBrush = new SolidBrush(GetEffectiveParentBackColor()))
        {
            e.Graphics.FillRectangle(backgroundBrush, ClientRectangle);
        }

        // The half-pixel offset and the one-pixel-smaller size put a 1px pen on pixel centres, so
        // the border is not clipped at the right and bottom edges.
        var rect = new RectangleF(
            0.5f,
            0.5f,
            Math.Max(0, Width - 1),
            Math.Max(0, Height - 1));

        // The radius is capped at half the shorter side. With BorderRadius 12 and Height 20, the
        // rect height is 19 and the radius becomes 9.5, which gives a pill shape.
        var radius = Math.Min(BorderRadius, Math.Min(rect.Width, rect.Height) / 2f);

        using var path = CreateRoundedPath(rect, radius);

        var colors = AppTheme.GetButtonColors(Kind);
        var theme = AppTheme.Current;

        var backColor = Enabled
            ? colors.BackColor
            : AppButtonDisabledBackColor(theme);

        var foreColor = Enabled
            ? colors.ForeColor
            : theme.MutedTextColor;

        var borderColor = Enabled
            ? colors.BorderColor
            : theme.SecondaryBorderColor;

        // Pressed takes precedence over hover, and both effects apply only while the control is
        // Enabled.
        if (_pressed && Enabled)
        {
            backColor = Blend(backColor, Color.Black, 0.08f);
        }
        else if (_hovered && Enabled)
        {
            // On hover, Primary and Success darken toward black, while every other kind tints
            // toward the accent colour.
            var overlayColor = Kind == AppButtonKind.Primary
                || Kind == AppButtonKind.Success
                ? Color.Black
                : AppTheme.Accent;

            backColor = Blend(backColor, overlayColor, 0.06f);
        }

        using var brush = new SolidBrush(backColor);
        e.Graphics.FillPath(brush, path);

        using var pen = new Pen(borderColor, 1f);
        e.Graphics.DrawPath(pen, path);

        // The focus rectangle sits 4px inside the edge and is drawn only when the control has
        // focus and focus cues are shown.
        if (Focused && ShowFocusCues)
        {
            var focusRectangle = Rectangle.Inflate(ClientRectangle, -4, -4);
            ControlPaint.DrawFocusRectangle(e.Graphics, focusRectangle);
        }

        // When the navigation text cannot be split, drawing falls through to the ordinary
        // single-string call below.
        if ((Kind == AppButtonKind.Navigation || Kind == AppButtonKind.NavigationActive)
            && TrySplitNavigationText(Text, out var iconText, out var labelText))
        {
            DrawNavigationText(e.Graphics, iconText, labelText, foreColor);
            return;
        }

        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            ClientRectangle,
            foreColor,
            GetTextFormatFlags(TextAlign));
    }

    /// <summary>
    /// Použije stabilní dvousloupcové vykreslení pro navigační tlačítka.
    /// </summary>
    private void DrawNavigationText(
        Graphics graphics,
        string iconText,
        string labelText,
        Color foreColor)
    {
        // The columns are fixed: the icon is centred between x 16 and 44, and the label starts at
        // x 52 with an 8px right margin. At Width 200 the label spans 52 to 192.
        var iconBounds = new Rectangle(16, 0, 28, Height);
        var labelBounds = new Rectangle(52, 0, Math.Max(0, Width - 60), Height);

        TextRenderer.DrawText(
            graphics,
            iconText,
            Font,
            iconBounds,
            foreColor,
            TextFormatFlags.NoPadding
            | TextFormatFlags.VerticalCenter
            | TextFormatFlags.HorizontalCenter);

        TextRenderer.DrawText(
            graphics,
            labelText,
            Font,
            labelBounds,
            foreColor,
            TextFormatFlags.NoPadding
            | TextFormatFlags.VerticalCenter
            | TextFormatFlags.Left
            | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// The first text element of the trimmed text becomes the icon, so a symbol made of several
    /// code units stays intact, and the trimmed rest becomes the label. It returns false when
    /// either part is blank, for example a single element with no label. For "A Label" it yields
    /// "A" and "Label".
    /// </summary>
    private static bool TrySplitNavigationText(
        string text,
        out string iconText,
        out string labelText)
    {
        iconText = string.Empty;
        labelText = string.Empty;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmedText = text.Trim();
        var textEnumerator = StringInfo.GetTextElementEnumerator(trimmedText);

        if (!textEnumerator.MoveNext())
        {
            return false;
        }

        iconText = textEnumerator.GetTextElement();
        // Slicing by the element's length works because that element is a prefix of trimmedText.
        labelText = trimmedText[iconText.Length..].Trim();

        return !string.IsNullOrWhiteSpace(iconText)
            && !string.IsNullOrWhiteSpace(labelText);
    }

    public void ApplyThemeColors()
    {
        // The radius set here replaces any earlier BorderRadius value. Navigation kinds get the
        // navigation radius and all other kinds get the button radius.
        var colors = AppTheme.GetButtonColors(Kind);

        BackColor = colors.BackColor;
        ForeColor = colors.ForeColor;

        BorderRadius = Kind == AppButtonKind.Navigation
            || Kind == AppButtonKind.NavigationActive
                ? AppTheme.NavigationButtonRadius
                : AppTheme.ButtonRadius;
    }

    private static Color AppButtonDisabledBackColor(AppThemeDefinition theme)
    {
        // Explicitní paleta pro neaktivní tlačítko.
        // Nepoužívá pevné systémové barvy WinForms a tmavému režimu
        // proto nevrací jasně šedé nebo bílé pozadí.
        if (!theme.IsDark)
        {
            return Color.FromArgb(241, 245, 249);
        }

        return Color.FromArgb(22, 31, 45);
    }

    private Color GetEffectiveParentBackColor()
    {
        // Walks up the ancestors to the first non-transparent BackColor. If there is no parent, or
        // every ancestor is transparent, it falls back to SystemColors.Control.
        for (var control = Parent; control is not null; control = control.Parent)
        {
            if (control.BackColor != Color.Transparent)
            {
                return control.BackColor;
            }
        }

        return SystemColors.Control;
    }

    private static GraphicsPath CreateRoundedPath(RectangleF rect, float radius)
    {
        var path = new GraphicsPath();

        // A radius of zero, from BorderRadius 0 or a control with zero width or height, produces a
        // plain rectangle.
        if (radius <= 0)
        {
            path.AddRectangle(rect);
            path.CloseFigure();
            return path;
        }

        var diameter = radius * 2;

        // The arcs run clockwise from the top-left corner, each sweeping 90 degrees. GraphicsPath
        // joins consecutive arcs with straight edges, and CloseFigure adds the left edge.
        path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
        path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
        path.AddArc(
            rect.Right - diameter,
            rect.Bottom - diameter,
            diameter,
            diameter,
            0,
            90);
        path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();

        return path;
    }

    private static TextFormatFlags GetTextFormatFlags(ContentAlignment alignment)
    {
        // Horizontal and vertical placement come from two independent switches. BottomRight maps
        // to Right|Bottom, and MiddleCenter falls through to both defaults, giving
        // HorizontalCenter|VerticalCenter.
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;

        switch (alignment)
        {
            case ContentAlignment.TopLeft:
            case ContentAlignment.MiddleLeft:
            case ContentAlignment.BottomLeft:
                flags |= TextFormatFlags.Left;
                break;
            case ContentAlignment.TopRight:
            case ContentAlignment.MiddleRight:
            case ContentAlignment.BottomRight:
                flags |= TextFormatFlags.Right;
                break;
            default:
                flags |= TextFormatFlags.HorizontalCenter;
                break;
        }

        switch (alignment)
        {
            case ContentAlignment.TopLeft:
            case ContentAlignment.TopCenter:
            case ContentAlignment.TopRight:
                flags |= TextFormatFlags.Top;
                break;
            case ContentAlignment.BottomLeft:
            case ContentAlignment.BottomCenter:
            case ContentAlignment.BottomRight:
                flags |= TextFormatFlags.Bottom;
                break;
            default:
                flags |= TextFormatFlags.VerticalCenter;
                break;
        }

        return flags;
    }

    /// <summary>
    /// Mixes each channel linearly, keeps the base alpha and truncates through the int cast. For
    /// example, (241,245,249) blended 0.08 toward black gives (221,225,229).
    /// </summary>
    private static Color Blend(Color baseColor, Color overlay, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);

        return Color.FromArgb(
            baseColor.A,
            (int)(baseColor.R * (1 - amount) + overlay.R * amount),
            (int)(baseColor.G * (1 - amount) + overlay.G * amount),
            (int)(baseColor.B * (1 - amount) + overlay.B * amount));
    }
}
