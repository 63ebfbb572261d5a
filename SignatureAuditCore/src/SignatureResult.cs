/*
 * Immutable result for one file, where Verify leaves empty strings and null dates for metadata it
 * could not read.
 */
namespace SignatureAudit.Core;

public sealed record SignatureResult(
    SignatureState State,
    string Signer,
    string Issuer,
    DateTimeOffset? Timestamp,
    string TimestampAuthority,
    DateTimeOffset? CertNotBefore,
    DateTimeOffset? CertExpires,
    string Detail);
