/*
 * Immutable record of format flags and labels describing one inspected file.
 */
namespace SignatureAudit.Core;

public sealed record FileInformation(bool IsPe, bool IsDll, bool IsCab, bool IsZip, bool IsMsi, bool IsScript, bool IsExecutable, string Kind, string Extension);
