namespace SignatureAudit.Core;

/// <summary>
/// Depth records nesting level of the file within its source.
/// </summary>
public sealed record FileSource(string Path, string Origin, string DisplayName, int Depth);
