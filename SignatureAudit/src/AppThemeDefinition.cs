/*
 * Holds one theme's colours as init-only properties, so a theme is fixed once its object
 * initializer has run. The colours are grouped by surface: window, sidebar, card, input, text, and
 * the primary, secondary and danger buttons. ButtonColors packs the three colours one owner-drawn
 * button needs into a small value type.
 */
namespace SignatureAudit;

/// <summary>
/// One colour theme from AppTheme.Themes.
/// </summary>
public sealed class AppThemeDefinition
{
    /// <summary>
    /// Id and Name default to empty rather than null, so a theme built without them can still be
    /// compared and displayed without null checks.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool IsDark { get; init; }
    public Color WindowBackColor { get; init; }
    public Color SidebarBackColor { get; init; }
    public Color SidebarButtonBackColor { get; init; }
    public Color SidebarSelectedBackColor { get; init; }
    public Color SidebarSelectedTextColor { get; init; }
    public Color CardBackColor { get; init; }
    public Color CardBorderColor { get; init; }
    public Color InputBackColor { get; init; }
    public Color InputBorderColor { get; init; }
    public Color TextColor { get; init; }
    public Color MutedTextColor { get; init; }
    /// <summary>
    /// Primary and danger each have a normal and a hover colour; the secondary set has back, border
    /// and text colours instead.
    /// </summary>
    public Color PrimaryColor { get; init; }
    public Color PrimaryHoverColor { get; init; }
    public Color PrimaryTextColor { get; init; }
    public Color SecondaryBackColor { get; init; }
    public Color SecondaryBorderColor { get; init; }
    public Color SecondaryTextColor { get; init; }
    public Color DangerColor { get; init; }
    public Color DangerHoverColor { get; init; }
}

/// <summary>
/// Background, text and border colour of an owner-drawn button.
/// </summary>
public readonly record struct ButtonColors(Color BackColor, Color ForeColor, Color BorderColor);
