/*
 * Passes the arguments and console streams to the audit command without cancellation and returns
 * its exit code; any exception that escapes it is printed in full to standard error instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SignatureAudit.Core;

namespace SignatureAudit.Cli;

/// <summary>
/// CLI entry point. All real work lives in
/// <see cref="SignatureAudit.Core.AuditCommand"/>.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        try
        {
            return await AuditCommand.RunAsync(
                args,
                Console.Out,
                Console.Error,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"FATAL: {ex}");
            // Exit code 2 reports a failure that reached this handler.
            return 2;
        }
    }
}
