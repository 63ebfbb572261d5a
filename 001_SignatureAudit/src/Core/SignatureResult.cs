namespace SignatureAudit.Core;

/// <summary>
/// Outcome of verifying one file; nullable dates stay null when no trusted value was found, never
/// an invented one.
/// </summary>
public sealed record SignatureResult(
    SignatureState State, string Signer, string Issuer, DateTimeOffset? Timestamp,
    string TimestampAuthority, DateTimeOffset? CertNotBefore, DateTimeOffset? CertExpires,
    string Detail);
