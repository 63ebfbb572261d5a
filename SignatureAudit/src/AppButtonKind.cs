namespace SignatureAudit;

/// <summary>
/// Values 0 to 4 share their numbers with AppButtonStyle, so a cast between the two keeps those
/// entries aligned, while 5 to 8 have no AppButtonStyle counterpart.
/// </summary>
public enum AppButtonKind
{
    Primary = 0,
    Secondary = 1,
    Danger = 2,
    Navigation = 3,
    NavigationActive = 4,
    Success = 5,
    SuccessSoft = 6,
    ErrorSoft = 7,
    AccentSoft = 8
}

/// <summary>
/// Sada vizualnich stylu tlacitek pouzivana napric aplikaci.
/// </summary>
public enum AppButtonStyle
{
    /// <summary>
    /// Hlavni akce.
    /// </summary>
    Primary = 0,

    /// <summary>
    /// Vedlejsi akce.
    /// </summary>
    Secondary = 1,

    /// <summary>
    /// Destruktivni akce.
    /// </summary>
    Danger = 2,

    /// <summary>
    /// Navigacni prepinani.
    /// </summary>
    Navigation = 3,

    /// <summary>
    /// Navigacni prepinani ve vybranem stavu.
    /// </summary>
    NavigationSelected = 4
}
