/*
 * Defines the app's visual themes and applies them to Windows Forms control trees. It holds a
 * fixed list of color palettes, a static current-theme id, font factories and recursive routines
 * that restyle fonts and colors. Every color property, button helper and owner-draw handler reads
 * `Current` when it runs, so `SetCurrentTheme` must be called before `ApplyControlPalette`,
 * `ApplyTheme` or `ApplyVisuals` for controls to take the new colors. ListViews are switched to
 * owner drawing, and their paint handlers look the theme up on each paint, so they follow a theme
 * change once they are invalidated. Buttons are styled two ways: `StyleButton` sets standard
 * Button properties directly, while an `AppButton`'s `Kind` is paired with colors from
 * `GetButtonColors`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SignatureAudit;

/// <summary>
/// All members are static. `CurrentThemeId` is the only value that changes at runtime, so the whole
/// application shares one active theme.
/// </summary>
public static class AppTheme
{
    /// <summary>
    /// `CreateFont` uses this family when `IsFontInstalled` finds it, otherwise the fallback below.
    /// </summary>
    public const string PreferredFontFamily = "Segoe UI Variable";
    public const string FallbackFontFamily = "Segoe UI";
    public const int ButtonRadius = 10;
    public const int NavigationButtonRadius = 12;
    /// <summary>
    /// Also used as the side length, in pixels, of the checkbox drawn in owner-drawn ListView rows.
    /// </summary>
    public const int CardRadius = 14;
    /// <summary>
    /// Sizes are in points, because `CreateFont` passes `GraphicsUnit.Point`. `FontSizeDefault`
    /// also replaces a control font size that is not positive.
    /// </summary>
    public const float FontSizeDefault = 9.5f;
    public const float FontSizeSmall = 8.5f;
    public const float FontSizeMedium = 10.5f;
    public const float FontSizeTitle = 16f;
    public const float FontSizeButton = 9.5f;
    /// <summary>
    /// Must equal the Id of an entry in `Themes`, because `GetTheme` falls back with `First`, which
    /// throws when nothing matches.
    /// </summary>
    public const string DefaultThemeId = "light";
    /// <summary>
    /// Only `SetCurrentTheme` writes this, and it stores the Id of a listed theme, so the value
    /// always names an existing entry.
    /// </summary>
    public static string CurrentThemeId { get; private set; } = DefaultThemeId;

    /// <summary>
    /// Ids are matched case-insensitively by `GetTheme`, and the first match wins. `Name` is
    /// display text, and `IsDark` is exposed for callers.
    /// </summary>
    public static IReadOnlyList<AppThemeDefinition> Themes { get; } = new[]
    {
        new AppThemeDefinition
        {
            Id = "light",
            Name = "Světlý",
            IsDark = false,
            WindowBackColor = Color.FromArgb(247, 249, 252),
            SidebarBackColor = Color.FromArgb(255, 255, 255),
            SidebarButtonBackColor = Color.FromArgb(255, 255, 255),
            SidebarSelectedBackColor = Color.FromArgb(232, 241, 255),
            SidebarSelectedTextColor = Color.FromArgb(19, 105, 235),
            CardBackColor = Color.White,
            CardBorderColor = Color.FromArgb(223, 229, 239),
            InputBackColor = Color.White,
            InputBorderColor = Color.FromArgb(203, 213, 225),
            TextColor = Color.FromArgb(22, 33, 55),
            MutedTextColor = Color.FromArgb(91, 105, 129),
            PrimaryColor = Color.FromArgb(19, 105, 235),
            PrimaryHoverColor = Color.FromArgb(13, 86, 194),
            PrimaryTextColor = Color.White,
            SecondaryBackColor = Color.White,
            SecondaryBorderColor = Color.FromArgb(223, 229, 239),
            SecondaryTextColor = Color.FromArgb(22, 33, 55),
            DangerColor = Color.FromArgb(220, 38, 38),
            DangerHoverColor = Color.FromArgb(185, 28, 28)
        },
        new AppThemeDefinition
        {
            Id = "dark",
            Name = "Tmavý",
            IsDark = true,
            WindowBackColor = Color.FromArgb(18, 25, 39),
            SidebarBackColor = Color.FromArgb(10, 15, 25),
            SidebarButtonBackColor = Color.FromArgb(10, 15, 25),
            SidebarSelectedBackColor = Color.FromArgb(31, 48, 75),
            SidebarSelectedTextColor = Color.FromArgb(191, 219, 254),
            CardBackColor = Color.FromArgb(27, 39, 57),
            CardBorderColor = Color.FromArgb(57, 74, 99),
            InputBackColor = Color.FromArgb(14, 21, 34),
            InputBorderColor = Color.FromArgb(81, 97, 122),
            TextColor = Color.FromArgb(245, 248, 252),
            MutedTextColor = Color.FromArgb(194, 207, 225),
            PrimaryColor = Color.FromArgb(92, 166, 255),
            PrimaryHoverColor = Color.FromArgb(59, 130, 246),
            PrimaryTextColor = Color.FromArgb(5, 12, 22),
            SecondaryBackColor = Color.FromArgb(14, 21, 34),
            SecondaryBorderColor = Color.FromArgb(81, 97, 122),
            SecondaryTextColor = Color.FromArgb(245, 248, 252),
            DangerColor = Color.FromArgb(255, 121, 121),
            DangerHoverColor = Color.FromArgb(248, 85, 85)
        },
        new AppThemeDefinition
        {
            Id = "light-blue",
            Name = "Světlý modrý",
            IsDark = false,
            WindowBackColor = Color.FromArgb(245, 247, 251),
            SidebarBackColor = Color.FromArgb(238, 243, 250),
            SidebarButtonBackColor = Color.FromArgb(238, 243, 250),
            SidebarSelectedBackColor = Color.FromArgb(219, 234, 254),
            SidebarSelectedTextColor = Color.FromArgb(37, 99, 235),
            CardBackColor = Color.White,
            CardBorderColor = Color.FromArgb(218, 226, 238),
            InputBackColor = Color.White,
            InputBorderColor = Color.FromArgb(203, 213, 225),
            TextColor = Color.FromArgb(15, 23, 42),
            MutedTextColor = Color.FromArgb(100, 116, 139),
            PrimaryColor = Color.FromArgb(37, 99, 235),
            PrimaryHoverColor = Color.FromArgb(29, 78, 216),
            PrimaryTextColor = Color.White,
            SecondaryBackColor = Color.White,
            SecondaryBorderColor = Color.FromArgb(203, 213, 225),
            SecondaryTextColor = Color.FromArgb(30, 41, 59),
            DangerColor = Color.FromArgb(220, 38, 38),
            DangerHoverColor = Color.FromArgb(185, 28, 28)
        },
        new AppThemeDefinition
        {
            Id = "light-green",
            Name = "Světlý zelený",
            IsDark = false,
            WindowBackColor = Color.FromArgb(246, 248, 245),
            SidebarBackColor = Color.FromArgb(236, 243, 236),
            SidebarButtonBackColor = Color.FromArgb(236, 243, 236),
            SidebarSelectedBackColor = Color.FromArgb(220, 252, 231),
            SidebarSelectedTextColor = Color.FromArgb(22, 101, 52),
            CardBackColor = Color.White,
            CardBorderColor = Color.FromArgb(214, 226, 214),
            InputBackColor = Color.White,
            InputBorderColor = Color.FromArgb(197, 211, 197),
            TextColor = Color.FromArgb(20, 31, 24),
            MutedTextColor = Color.FromArgb(91, 111, 97),
            PrimaryColor = Color.FromArgb(22, 163, 74),
            PrimaryHoverColor = Color.FromArgb(21, 128, 61),
            PrimaryTextColor = Color.White,
            SecondaryBackColor = Color.White,
            SecondaryBorderColor = Color.FromArgb(197, 211, 197),
            SecondaryTextColor = Color.FromArgb(31, 45, 35),
            DangerColor = Color.FromArgb(220, 38, 38),
            DangerHoverColor = Color.FromArgb(185, 28, 28)
        },
        new AppThemeDefinition
        {
            Id = "light-sand",
            Name = "Světlý teplý",
            IsDark = false,
            WindowBackColor = Color.FromArgb(250, 247, 242),
            SidebarBackColor = Color.FromArgb(244, 238, 228),
            SidebarButtonBackColor = Color.FromArgb(244, 238, 228),
            SidebarSelectedBackColor = Color.FromArgb(254, 243, 199),
            SidebarSelectedTextColor = Color.FromArgb(180, 83, 9),
            CardBackColor = Color.FromArgb(255, 253, 249),
            CardBorderColor = Color.FromArgb(226, 218, 204),
            InputBackColor = Color.FromArgb(255, 253, 249),
            InputBorderColor = Color.FromArgb(214, 203, 187),
            TextColor = Color.FromArgb(41, 37, 36),
            MutedTextColor = Color.FromArgb(120, 113, 108),
            PrimaryColor = Color.FromArgb(217, 119, 6),
            PrimaryHoverColor = Color.FromArgb(180, 83, 9),
            PrimaryTextColor = Color.White,
            SecondaryBackColor = Color.FromArgb(255, 253, 249),
            SecondaryBorderColor = Color.FromArgb(214, 203, 187),
            SecondaryTextColor = Color.FromArgb(68, 64, 60),
            DangerColor = Color.FromArgb(220, 38, 38),
            DangerHoverColor = Color.FromArgb(185, 28, 28)
        }
    };

    /// <summary>
    /// Re-resolved on every access by a linear search, so every property below reflects the latest
    /// `SetCurrentTheme` without caching.
    /// </summary>
    public static AppThemeDefinition Current => GetTheme(CurrentThemeId);

    public static AppThemeDefinition GetTheme(string id)
    {
        // A null or unknown id fails every comparison and falls back to the default theme. For
        // example, "DARK" returns the dark entry and "blue" returns the light one.
        return Themes.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
               ?? Themes.First(x => x.Id == DefaultThemeId);
    }

    public static void SetCurrentTheme(string id)
    {
        // Stores the canonical Id rather than the argument: "Dark" is stored as "dark", and an
        // unknown id is stored as "light".
        CurrentThemeId = GetTheme(id).Id;
    }

    /// <summary>
    /// Each access builds a new Font object, which the caller then owns and should dispose.
    /// </summary>
    public static Font DefaultFont => CreateFont(FontSizeDefault);
    public static Font SmallFont => CreateFont(FontSizeSmall);
    public static Font MediumFont => CreateFont(FontSizeMedium);
    public static Font TitleFont => CreateFont(FontSizeTitle, FontStyle.Bold);
    public static Font ButtonFont => CreateFont(FontSizeButton);

    /// <summary>
    /// These aliases map short names onto theme slots. `AccentSoft` reuses the selected-sidebar
    /// background, and `SurfaceAlt` reuses the sidebar button background.
    /// </summary>
    public static Color Accent => Current.PrimaryColor;
    public static Color AccentSoft => Current.SidebarSelectedBackColor;
    public static Color Background => Current.WindowBackColor;
    public static Color Surface => Current.CardBackColor;
    public static Color SurfaceAlt => Current.SidebarButtonBackColor;
    public static Color Text => Current.TextColor;
    public static Color Muted => Current.MutedTextColor;
    public static Color Border => Current.CardBorderColor;
    public static Color Danger => Current.DangerColor;
    /// <summary>
    /// The success colors and `DangerSoft` are fixed values, so they stay the same in every theme,
    /// including the dark one.
    /// </summary>
    public static Color Success => Color.FromArgb(22, 163, 74);
    public static Color SuccessText => Color.FromArgb(22, 101, 52);
    public static Color SuccessSoft => Color.FromArgb(220, 252, 231);
    public static Color DangerSoft => Color.FromArgb(254, 226, 226);

    public static Font CreateFont(float size, FontStyle style = FontStyle.Regular)
    {
        // `IsFontInstalled` is consulted on each call, so every font creation enumerates the
        // installed font families.
        return new Font(
            IsFontInstalled(PreferredFontFamily) ? PreferredFontFamily : FallbackFontFamily,
            size,
            style,
            GraphicsUnit.Point);
    }

    /// <summary>
    /// Rebuilds every font in the tree with the theme family, keeping each control's point size and
    /// keeping emphasis as decided by `GetPreservedFontStyle`.
    /// </summary>
    public static void ApplyTypography(Control root)
    {
        ApplyTypographyRecursive(root);
    }

    /// <summary>
    /// Aplikuje barvy z AppTheme na všechny běžné Windows Forms controly.
    /// Opraví případy, kdy UserControl nebo panel mají natvrdo nastavenou světlou barvu.
    /// </summary>
    public static void ApplyControlPalette(Control root)
    {
        // The theme is resolved once and passed down, so the whole tree is painted from a single
        // palette.
        ApplyControlPaletteRecursive(root, Current);
    }

    /// <summary>
    /// Non-AppButton buttons get only the direct property styling. An AppButton also gets its
    /// `Kind` set, and any style outside the four named cases maps to Secondary.
    /// </summary>
    public static void StyleButton(Button button, AppButtonStyle style)
    {
        if (button is AppButton appButton)
        {
            appButton.Kind = style switch
            {
                AppButtonStyle.Primary => AppButtonKind.Primary,
                AppButtonStyle.Danger => AppButtonKind.Danger,
                AppButtonStyle.Navigation => AppButtonKind.Navigation,
                AppButtonStyle.NavigationSelected => AppButtonKind.NavigationActive,
                _ => AppButtonKind.Secondary
            };
        }

        // Captured once so that every property below comes from the same theme.
        var theme = Current;

        // WinForms applies `FlatAppearance` border settings only in Flat style, and `BackColor`
        // takes effect only once visual-style back color is turned off.
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.Cursor = Cursors.Hand;

        switch (style)
        {
            // The border matches the fill and has zero width, so the primary button renders as a
            // solid block.
            case AppButtonStyle.Primary:
                button.BackColor = theme.PrimaryColor;
                button.ForeColor = theme.PrimaryTextColor;
                button.FlatAppearance.BorderColor = theme.PrimaryColor;
                button.FlatAppearance.BorderSize = 0;
                break;

            // Danger is an outlined secondary-style button with danger-colored text, not a filled
            // red one.
            case AppButtonStyle.Danger:
                button.BackColor = theme.SecondaryBackColor;
                button.ForeColor = theme.DangerColor;
                button.FlatAppearance.BorderColor = theme.SecondaryBorderColor;
                button.FlatAppearance.BorderSize = 1;
                break;

            // The border color equals the sidebar button background, so navigation buttons show no
            // edge.
            case AppButtonStyle.Navigation:
                button.BackColor = theme.SidebarButtonBackColor;
                button.ForeColor = theme.TextColor;
                button.FlatAppearance.BorderColor = theme.SidebarButtonBackColor;
                button.FlatAppearance.BorderSize = 0;
                break;

            case AppButtonStyle.NavigationSelected:
                button.BackColor = theme.SidebarSelectedBackColor;
                button.ForeColor = theme.SidebarSelectedTextColor;
                button.FlatAppearance.BorderColor = theme.SidebarSelectedBackColor;
                button.FlatAppearance.BorderSize = 0;
                break;

            // Secondary and any other value get the outlined look. This matches the Secondary and
            // fallback entries in `GetButtonColors`.
            default:
                button.BackColor = theme.SecondaryBackColor;
                button.ForeColor = theme.SecondaryTextColor;
                button.FlatAppearance.BorderColor = theme.SecondaryBorderColor;
                button.FlatAppearance.BorderSize = 1;
                break;
        }
    }

    private static void ApplyTypographyRecursive(Control control)
    {
        // Size and style are read before children are visited and before this control's font is
        // replaced. A non-positive size falls back to 9.5 pt.
        var size = control.Font.SizeInPoints > 0 ? control.Font.SizeInPoints : FontSizeDefault;
        var style = GetPreservedFontStyle(control);

        // Recurses depth-first before the parent's font is replaced, so each child reads its own
        // original font, or the parent's original one it inherits.
        foreach (Control child in control.Controls)
            ApplyTypographyRecursive(child);

        // Font is an ambient property. Every node gets its own font explicitly, so the children done
        // above keep theirs instead of inheriting this one.
        control.Font = CreateFont(size, style);

        // DateTimePicker používá kromě obyčejného Font ještě CalendarFont.
        // Když se aplikuje jen Font, kalendář po kliknutí na ikonu kalendáře zůstane ve výchozím fontu.
        if (control is DateTimePicker dateTimePicker)
        {
            // `CalendarFont` is handled separately, but with the same rules: keep its own size and
            // emphasis when it has a usable font.
            var calendarFont = dateTimePicker.CalendarFont;
            // A null calendar font, or one with a non-positive size, takes the control's size
            // computed above.
            var calendarSize = calendarFont != null && calendarFont.SizeInPoints > 0
                ? calendarFont.SizeInPoints
                : size;
            // The calendar font's own family name and the picker's name decide its emphasis, so a
            // bold or semibold calendar font stays bold.
            var calendarStyle = calendarFont != null
                ? GetPreservedFontStyle(calendarFont, dateTimePicker.Name)
                : style;

            dateTimePicker.CalendarFont = CreateFont(calendarSize, calendarStyle);
        }
    }

    /// <summary>
    /// Convenience overload that reads the control's own font and name.
    /// </summary>
    private static FontStyle GetPreservedFontStyle(Control control)
    {
        return GetPreservedFontStyle(control.Font, control.Name);
    }

    /// <summary>
    /// Vybere fontový styl pro aplikaci.
    /// Starší jednoduchá verze ponechávala jen Bold, ale to rozbilo prvky,
    /// které byly vizuálně Semibold/Demibold nebo byly odlišené jen jménem fontu.
    /// Proto držíme silnější zvýraznění pro Bold/Semibold/Demibold, nadpisy,
    /// loga a hlavní metriky.
    /// </summary>
    private static FontStyle GetPreservedFontStyle(Font font, string controlName)
    {
        // Starts from the existing flags, so Italic, Underline and Strikeout survive, and Bold is
        // only ever added, never removed.
        var style = font.Style;

        // The family name is not kept in the new font. A regular "Segoe UI Semibold" label
        // therefore becomes Bold in the theme family, so it keeps its weight.
        if (ShouldKeepEmphasizedFont(font, controlName))
            style |= FontStyle.Bold;

        return style;
    }

    /// <summary>
    /// Určuje, jestli původní control/font patří mezi prvky, které nemají být
    /// při modernizaci převedeny na Regular.
    ///
    /// Důvod:
    /// - Font.Bold u původního controlu může být false, i když designer nastavil
    ///   Semibold/Demibold jako název fontu.
    /// - Nadpisy v levé liště typicky nemají v názvu proměnné slovo Title,
    ///   ale je v nich Semibold, takže se dřív zmenšily a zplošťly.
    /// - Metriky jako 0, 30, 99 / Celkem mají nést vizuální hierarchii.
    /// </summary>
    private static bool ShouldKeepEmphasizedFont(Font font, string controlName)
    {
        if (font.Bold)
            return true;

        var familyName = font.FontFamily.Name;

        // Plain substring checks on the family name, so any family containing these fragments
        // counts as emphasized.
        if (familyName.Contains("Semi", StringComparison.OrdinalIgnoreCase) ||
            familyName.Contains("Demi", StringComparison.OrdinalIgnoreCase) ||
            familyName.Contains("Bold", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Without a name, only the font checks above apply.
        if (string.IsNullOrWhiteSpace(controlName))
            return false;

        // `&&` binds tighter than `||`, so the last two checks form one term.
        // "lblMetricTotalValue" matches, while "lblMetricTotal" matches only if it contains
        // another listed word.
        return
            controlName.Contains("Title", StringComparison.OrdinalIgnoreCase) ||
            controlName.Contains("Header", StringComparison.OrdinalIgnoreCase) ||
            controlName.Contains("Logo", StringComparison.OrdinalIgnoreCase) ||
            controlName.Contains("StatusIcon", StringComparison.OrdinalIgnoreCase) ||
            controlName.StartsWith("lblMetric", StringComparison.OrdinalIgnoreCase) &&
            controlName.EndsWith("Value", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cases are tested in order and the first matching pattern wins. The named sidebar panel
    /// therefore has to precede the general Panel case.
    /// </summary>
    private static void ApplyControlPaletteRecursive(Control control, AppThemeDefinition theme)
    {
        switch (control)
        {
            // Sets the form-level colors. The child loop at the end still visits every control
            // inside.
            case Form:
                control.BackColor = theme.WindowBackColor;
                control.ForeColor = theme.TextColor;
                break;

            // Card panels get the card background plus their own `BorderColor`.
            case CardPanel cardPanel:
                cardPanel.BackColor = theme.CardBackColor;
                cardPanel.BorderColor = theme.CardBorderColor;
                cardPanel.ForeColor = theme.TextColor;
                break;

            // The name comparison is exact and case-sensitive, so only a panel named "sidebar"
            // gets sidebar colors.
            case Panel panel when panel.Name == "sidebar":
                panel.BackColor = theme.SidebarBackColor;
                panel.ForeColor = theme.TextColor;
                break;

            // Every other Panel lands here, including Panel-derived containers such as
            // FlowLayoutPanel and TableLayoutPanel. Any light color they had in the designer is
            // overwritten with the window background.
            case Panel:
                control.BackColor = theme.WindowBackColor;
                control.ForeColor = theme.TextColor;
                break;

            // A transparent back color lets each label show its parent's themed background. The
            // text color is chosen by name in `IsMutedLabel`.
            case Label label:
                label.BackColor = Color.Transparent;
                label.ForeColor = IsMutedLabel(label) ? theme.MutedTextColor : theme.TextColor;
                break;

            // A single-line border is set so the input stays visible against dark backgrounds.
            case TextBox textBox:
                textBox.BackColor = theme.InputBackColor;
                textBox.ForeColor = theme.TextColor;
                textBox.BorderStyle = BorderStyle.FixedSingle;
                break;

            case RichTextBox richTextBox:
                richTextBox.BackColor = theme.InputBackColor;
                richTextBox.ForeColor = theme.TextColor;
                richTextBox.BorderStyle = BorderStyle.FixedSingle;
                break;

            case NumericUpDown numericUpDown:
                numericUpDown.BackColor = theme.InputBackColor;
                numericUpDown.ForeColor = theme.TextColor;
                break;

            // Beyond the box itself, the drop-down calendar's surfaces get themed colors. Days
            // from adjacent months use the muted color.
            case DateTimePicker dateTimePicker:
                dateTimePicker.BackColor = theme.InputBackColor;
                dateTimePicker.ForeColor = theme.TextColor;
                dateTimePicker.CalendarMonthBackground = theme.InputBackColor;
                dateTimePicker.CalendarForeColor = theme.TextColor;
                dateTimePicker.CalendarTitleBackColor = theme.CardBackColor;
                dateTimePicker.CalendarTitleForeColor = theme.TextColor;
                dateTimePicker.CalendarTrailingForeColor = theme.MutedTextColor;
                break;

            // The flat style is set along with the colors so the combo box uses this back color.
            case ComboBox comboBox:
                comboBox.BackColor = theme.InputBackColor;
                comboBox.ForeColor = theme.TextColor;
                comboBox.FlatStyle = FlatStyle.Flat;
                break;

            // Grid lines are turned off, and drawing is handed to the themed owner-draw handlers.
            case ListView listView:
                listView.BackColor = theme.InputBackColor;
                listView.ForeColor = theme.TextColor;
                listView.BorderStyle = BorderStyle.FixedSingle;
                listView.GridLines = false;
                ApplyListViewTheme(listView, theme);
                break;

            case ListBox listBox:
                listBox.BackColor = theme.InputBackColor;
                listBox.ForeColor = theme.TextColor;
                listBox.BorderStyle = BorderStyle.FixedSingle;
                break;

            case ProgressBar progressBar:
                progressBar.BackColor = theme.InputBackColor;
                progressBar.ForeColor = theme.PrimaryColor;
                break;

            // Controls not listed here, including Button, keep their colors. Button colors come
            // from `StyleButton` or AppButton instead.
            case CheckBox checkBox:
                checkBox.BackColor = Color.Transparent;
                checkBox.ForeColor = theme.TextColor;
                break;
        }

        // Recursion continues below every control, matched or not, so controls nested in unlisted
        // containers are still themed.
        foreach (Control child in control.Controls)
            ApplyControlPaletteRecursive(child, theme);
    }

    /// <summary>
    /// Znovu aplikuje barvy aktuálního tématu a překreslí control včetně potomků.
    /// </summary>
    public static void ApplyTheme(Control root)
    {
        // `Invalidate(true)` repaints children too. Owner-drawn ListViews only pick up new colors
        // when they repaint, because their handlers read `Current`.
        ApplyControlPalette(root);
        root.Invalidate(true);
    }

    /// <summary>
    /// Themes any view drawn through these handlers. The item handler falls back to default drawing
    /// outside Details view.
    /// </summary>
    private static void ApplyListViewTheme(ListView listView, AppThemeDefinition theme)
    {
        // Hlavičku sloupců ListView nemá implicitní Color.ColumnHeader stabilní přes Windows themes.
        listView.OwnerDraw = true;
        // Each handler is removed before it is added, so applying a theme repeatedly leaves
        // exactly one subscription. Removing a handler that is not attached does nothing.
        listView.DrawColumnHeader -= DrawThemedListViewColumnHeader;
        listView.DrawColumnHeader += DrawThemedListViewColumnHeader;
        listView.DrawItem -= DrawThemedListViewItem;
        listView.DrawItem += DrawThemedListViewItem;
        listView.DrawSubItem -= DrawThemedListViewSubItem;
        listView.DrawSubItem += DrawThemedListViewSubItem;
    }

    /// <summary>
    /// Paints each header cell as a small card: a themed fill, a one-pixel border and left-aligned,
    /// vertically centered text.
    /// </summary>
    private static void DrawThemedListViewColumnHeader(object? sender, DrawListViewColumnHeaderEventArgs e)
    {
        var t = Current;
        using var bg = new SolidBrush(t.CardBackColor);
        using var border = new Pen(t.CardBorderColor);
        e.Graphics.FillRectangle(bg, e.Bounds);
        // Width and height are reduced by one because `DrawRectangle` draws its right and bottom
        // edges one pixel outside the given size. `Math.Max` keeps zero-width columns from going
        // negative.
        e.Graphics.DrawRectangle(border, new Rectangle(
            e.Bounds.X,
            e.Bounds.Y,
            Math.Max(0, e.Bounds.Width - 1),
            Math.Max(0, e.Bounds.Height - 1)));

        // Shrinks the cell by 8 px on both left and right, so a 100 px column leaves 84 px for
        // text.
        var textRect = Rectangle.Inflate(e.Bounds, -8, 0);
        var text = e.Header?.Text ?? string.Empty;
        // A new Font is created on each header paint and disposed once the text is drawn.
        using var font = DefaultFont ?? SystemFonts.MessageBoxFont ?? new Font(FallbackFontFamily, 9f);

        TextRenderer.DrawText(
            e.Graphics,
            text,
            font,
            textRect,
            t.TextColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// In Details view nothing is drawn here and `DrawDefault` stays false, so rows come entirely
    /// from the sub-item handler. Other views use system drawing.
    /// </summary>
    private static void DrawThemedListViewItem(object? sender, DrawListViewItemEventArgs e)
    {
        // Skutečné kreslení každé buňky dělá DrawThemedListViewSubItem.
        if (e.Item?.ListView is not { } listView || listView.View != View.Details)
            e.DrawDefault = true;
    }

    private static void DrawThemedListViewSubItem(object? sender, DrawListViewSubItemEventArgs e)
    {
        // The ListView comes from `sender` because the drawing below needs its focus state,
        // `CheckBoxes` flag and font.
        if (sender is not ListView listView)
            return;

        var item = e.Item;
        var subItem = e.SubItem;
        // Missing item data falls back to system drawing for that cell.
        if (item == null || subItem == null)
        {
            e.DrawDefault = true;
            return;
        }

        var t = Current;
        // The highlight shows only while the list has focus. A selected row in an unfocused list
        // is drawn like any other row.
        var selected = item.Selected && listView.Focused;
        var rowBackColor = selected ? t.SidebarSelectedBackColor : t.InputBackColor;
        var textColor = selected ? t.SidebarSelectedTextColor : t.TextColor;

        using var rowBrush = new SolidBrush(rowBackColor);
        e.Graphics.FillRectangle(rowBrush, e.Bounds);

        // 6 px of padding on each side of the cell text.
        var textRect = Rectangle.Inflate(e.Bounds, -6, 0);

        // Checkbox kreslíme ručně v prvním sloupci, protože OwnerDraw převezme i kreslení checkboxu ListView.
        if (e.ColumnIndex == 0 && listView.CheckBoxes)
        {
            var boxSize = CardRadius;
            // Centers the 14 px box vertically. In a 20 px row, (20 - 14) / 2 = 3, so the box
            // starts 3 px down. `Math.Max` pins it to the top for rows shorter than the box.
            var checkRect = new Rectangle(
                e.Bounds.X + 4,
                e.Bounds.Y + Math.Max(0, (e.Bounds.Height - boxSize) / 2),
                boxSize,
                boxSize);

            ControlPaint.DrawCheckBox(
                e.Graphics,
                checkRect,
                item.Checked ? ButtonState.Checked : ButtonState.Normal);

            // The text moves right by 20 px: 4 px offset plus the 14 px box plus a 2 px gap. The
            // width shrinks by the same amount, but never below zero.
            textRect.X += 20;
            textRect.Width = Math.Max(0, textRect.Width - 20);
        }

        // The item's own font takes precedence, so items given custom fonts keep them.
        var font = item.Font ?? listView.Font ?? SystemFonts.MessageBoxFont ?? new Font(FallbackFontFamily, 9f);
        TextRenderer.DrawText(
            e.Graphics,
            subItem.Text ?? string.Empty,
            font,
            textRect,
            textColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Aplikuje typografii i barvy aktuálního tématu.
    /// </summary>
    public static void ApplyVisuals(Control root)
    {
        // Walks the tree twice, first for fonts and then for colors. After only a theme change,
        // `ApplyTheme` is enough.
        ApplyTypography(root);
        ApplyControlPalette(root);
    }

    /// <summary>
    /// Only sets `Kind`. Any repaint that follows depends on AppButton itself.
    /// </summary>
    public static void ApplyButtonKind(AppButton button, AppButtonKind kind)
    {
        button.Kind = kind;
    }

    /// <summary>
    /// Buttons are compared by reference. If `activeButton` is not in the list, every listed button
    /// becomes plain Navigation, and `activeButton` itself is left unchanged.
    /// </summary>
    public static void SetNavigationActive(AppButton activeButton, params AppButton[] navigationButtons)
    {
        foreach (var btn in navigationButtons)
            btn.Kind = ReferenceEquals(btn, activeButton)
                ? AppButtonKind.NavigationActive
                : AppButtonKind.Navigation;
    }

    /// <summary>
    /// Gives AppButton kinds the same triples as `StyleButton`, in the order back color, text
    /// color, border color. Unknown kinds get the outlined Secondary colors.
    /// </summary>
    public static ButtonColors GetButtonColors(AppButtonKind kind)
    {
        var t = Current;

        // The Success and SuccessSoft kinds use the fixed success colors, while ErrorSoft pairs
        // the fixed soft red with the theme's danger text. AccentSoft yields exactly the
        // NavigationActive colors.
        return kind switch
        {
            AppButtonKind.Primary => new ButtonColors(
                t.PrimaryColor,
                t.PrimaryTextColor,
                t.PrimaryColor),

            AppButtonKind.Secondary => new ButtonColors(
                t.SecondaryBackColor,
                t.SecondaryTextColor,
                t.SecondaryBorderColor),

            AppButtonKind.Danger => new ButtonColors(
                t.SecondaryBackColor,
                t.DangerColor,
                t.SecondaryBorderColor),

            AppButtonKind.Navigation => new ButtonColors(
                t.SidebarButtonBackColor,
                t.TextColor,
                t.SidebarButtonBackColor),

            AppButtonKind.NavigationActive => new ButtonColors(
                t.SidebarSelectedBackColor,
                t.SidebarSelectedTextColor,
                t.SidebarSelectedBackColor),

            AppButtonKind.Success => new ButtonColors(
                Success,
                Color.White,
                Success),

            AppButtonKind.SuccessSoft => new ButtonColors(
                SuccessSoft,
                SuccessText,
                SuccessSoft),

            AppButtonKind.ErrorSoft => new ButtonColors(
                DangerSoft,
                t.DangerColor,
                DangerSoft),

            AppButtonKind.AccentSoft => new ButtonColors(
                t.SidebarSelectedBackColor,
                t.SidebarSelectedTextColor,
                t.SidebarSelectedBackColor),

            _ => new ButtonColors(
                t.SecondaryBackColor,
                t.SecondaryTextColor,
                t.SecondaryBorderColor)
        };
    }

    /// <summary>
    /// Podle jména popisku určí, jestli má mít tlumenou barvu textu.
    /// </summary>
    private static bool IsMutedLabel(Label label)
    {
        // Matching is by substring or suffix, ignoring case. "lblDateFrom" and "lblHelpText" are
        // muted, while "lblTotal" is not. Any name ending in "To" matches.
        var name = label.Name;

        return
            name.Contains("Subtitle", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Detail", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Help", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Info", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith("From", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith("To", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Preset", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Displayed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Zjistí, zda je v systému nainstalovaná daná rodina fontů.
    /// </summary>
    private static bool IsFontInstalled(string fontFamilyName)
    {
        // A new collection is enumerated on each call and disposed when the method returns.
        using var fonts = new System.Drawing.Text.InstalledFontCollection();
        return fonts.Families.Any(f =>
            string.Equals(f.Name, fontFamilyName, StringComparison.OrdinalIgnoreCase));
    }
}
