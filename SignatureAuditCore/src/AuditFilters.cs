/*
 * Narrows audit items to those matching independent view options, each acting as one more AND
 * condition. Apply chains lazy filters for kind, signing state, certificate expiry, severity and
 * free text, optionally collapses same-hash items, and materializes the result once. Expiry
 * filters parse stored certificate text through GetExpiration against one captured moment.
 */
using System.Globalization;

namespace SignatureAudit.Core;

public static class AuditFilters
{
    public enum KindFilter { All, Dll, Exe, OtherPe, Msi, AnalysisErrors }
    public enum SigningFilter { All, Valid, Unsigned, Invalid, Unverifiable, WithoutTimestamp, WithTimestamp, NotChecked, NotValid }
    public enum ExpiryFilter { All, Expired, Within30Days, Within90Days, Unknown }
    public enum LevelFilter { All, Issues, Errors }

    public sealed record Options(
        KindFilter Kind = KindFilter.All,
        SigningFilter Signing = SigningFilter.All,
        ExpiryFilter Expiry = ExpiryFilter.All,
        LevelFilter Level = LevelFilter.All,
        string Search = "",
        bool HideIdentical = false);

    public static List<AuditItem> Apply(
        IEnumerable<AuditItem> items,
        Options options,
        DateTimeOffset? nowUtc = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(options);

        // Captured once so every expiry comparison in a call uses the same moment; a caller may
        // pass a fixed value for repeatable results.
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        IEnumerable<AuditItem> query = items;

        // Compared with the exact labels FileInspector produces; OtherPe catches remaining PE
        // labels such as PE SYS, and AnalysisErrors selects by signature state rather than by
        // kind.
        query = options.Kind switch
        {
            KindFilter.Dll => query.Where(i => i.Kind == "PE DLL"),
            KindFilter.Exe => query.Where(i => i.Kind == "PE EXE"),
            KindFilter.OtherPe => query.Where(i =>
                i.Kind.StartsWith("PE ", StringComparison.Ordinal)
                && i.Kind is not "PE DLL" and not "PE EXE"),
            KindFilter.Msi => query.Where(i => i.Kind == "MSI/MSP databáze"),
            KindFilter.AnalysisErrors => query.Where(i => i.Signature == SignatureState.NotChecked),
            _ => query
        };

        // The timestamp options consider only valid signatures; NotValid keeps every other state,
        // including Unsigned and NotChecked.
        query = options.Signing switch
        {
            SigningFilter.Valid => query.Where(i => i.Signature == SignatureState.Valid),
            SigningFilter.Unsigned => query.Where(i => i.Signature == SignatureState.Unsigned),
            SigningFilter.Invalid => query.Where(i => i.Signature == SignatureState.Invalid),
            SigningFilter.Unverifiable => query.Where(i => i.Signature == SignatureState.Unverifiable),
            SigningFilter.WithoutTimestamp => query.Where(i =>
                i.Signature == SignatureState.Valid && string.IsNullOrEmpty(i.TimestampUtc)),
            SigningFilter.WithTimestamp => query.Where(i =>
                i.Signature == SignatureState.Valid && !string.IsNullOrEmpty(i.TimestampUtc)),
            SigningFilter.NotChecked => query.Where(i => i.Signature == SignatureState.NotChecked),
            SigningFilter.NotValid => query.Where(i => i.Signature != SignatureState.Valid),
            _ => query
        };

        // Unparsable expiry text drops an item from the dated filters. The windows are inclusive:
        // an expiry exactly now counts as within 30 days, not expired, and one 45 days ahead
        // matches only Within90Days.
        query = options.Expiry switch
        {
            ExpiryFilter.Expired => query.Where(i => GetExpiration(i, out var expires) && expires < now),
            ExpiryFilter.Within30Days => query.Where(i =>
                GetExpiration(i, out var expires) && expires >= now && expires <= now.AddDays(30)),
            ExpiryFilter.Within90Days => query.Where(i =>
                GetExpiration(i, out var expires) && expires >= now && expires <= now.AddDays(90)),
            ExpiryFilter.Unknown => query.Where(i =>
                i.Signature == SignatureState.Valid && !GetExpiration(i, out _)),
            _ => query
        };

        query = options.Level switch
        {
            LevelFilter.Issues => query.Where(i => i.Severity is Severity.Warning or Severity.Error),
            LevelFilter.Errors => query.Where(i => i.Severity == Severity.Error),
            _ => query
        };

        // A whitespace-only search applies no filter; otherwise the item is kept if any of the
        // twelve listed fields contains the text, ignoring case.
        var search = options.Search.Trim();
        if (search.Length > 0)
        {
            query = query.Where(i => new[]
            {
                i.Name,
                i.FileVersion,
                i.ProductVersion,
                i.Origin,
                i.Signer,
                i.Issuer,
                i.TimestampUtc,
                i.CertificateNotBeforeUtc,
                i.CertificateExpiresUtc,
                i.Kind,
                i.Detail,
                i.Sha256
            }.Any(value => value.Contains(search, StringComparison.OrdinalIgnoreCase)));
        }

        if (options.HideIdentical)
        {
            // Hashless items are keyed by origin and name, so they merge only with items of the
            // same origin and name. Each group keeps its highest severity, the first in input
            // order on ties since the sort is stable; duplicates are hidden only among items that
            // passed the earlier filters.
            query = query
                .GroupBy(i => string.IsNullOrWhiteSpace(i.Sha256) ? $"chyba:{i.Origin}:{i.Name}" : i.Sha256,
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => group
                    .OrderByDescending(i => i.Severity)
                    .First());
        }

        return [.. query];
    }

    /// <summary>
    /// Only the exact invariant format with a literal UTC suffix parses; empty or other text
    /// returns false.
    /// </summary>
    private static bool GetExpiration(AuditItem item, out DateTimeOffset expires)
        => DateTimeOffset.TryParseExact(item.CertificateExpiresUtc,
            "yyyy-MM-dd HH:mm:ss 'UTC'",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out expires);
}
