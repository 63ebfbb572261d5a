namespace SignatureAudit.Core;

/// <summary>
/// Classification flags derived from one file; Extension and Kind describe the same file as the
/// flags.
/// </summary>
public sealed record FileInformation(
    bool IsPe, bool IsDll, bool IsCab, bool IsZip, bool IsMsi, bool IsScript, bool IsExecutable,
    string Kind, string Extension);
