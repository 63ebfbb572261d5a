namespace SignatureAudit.Core;

/// <summary>
/// Members run from least to most severe, values 0 to 2.
/// </summary>
public enum Severity
{
    Info,
    Warning,
    Error
}

public enum SignatureState
{
    Valid,
    Unsigned,
    Invalid,
    Unverifiable,
    NotChecked,
    NotApplicable
}
