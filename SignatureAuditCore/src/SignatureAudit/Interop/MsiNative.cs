/*
 * Wraps the msi.dll calls needed to read an installer database: open it, open a view with a query,
 * execute, fetch rows, and read string or stream fields from each row's record handle. Handles
 * travel as uint. Most wrappers return the raw result code so the caller decides what counts as
 * failure; ReadString and SaveStream check their results through Ensure and throw.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SignatureAudit.Interop;

/// <summary>
/// Read-only access to Windows Installer databases through msi.dll; every handle must be closed
/// with CloseHandle.
/// </summary>
internal static class MsiNative
{
    /// <summary>
    /// These are the Win32 codes ERROR_NO_MORE_ITEMS and ERROR_MORE_DATA.
    /// </summary>
    internal const uint NoMoreItems = 259, MoreData = 234;

    /// <summary>
    /// ExactSpelling with the W names binds the Unicode entry points directly, and CharSet.Unicode
    /// passes strings as UTF-16.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiOpenDatabaseW(string path, IntPtr persist, out uint database);
    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiDatabaseOpenViewW(uint database, string query, out uint view);
    [DllImport("msi.dll", ExactSpelling = true)]
    private static extern uint MsiViewExecute(uint view, uint record);
    [DllImport("msi.dll", ExactSpelling = true)]
    private static extern uint MsiViewFetch(uint view, out uint record);
    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiRecordGetStringW(uint record, uint field, StringBuilder? value, ref uint length);
    [DllImport("msi.dll", ExactSpelling = true)]
    private static extern uint MsiRecordReadStream(uint record, uint field, byte[] buffer, ref uint length);
    [DllImport("msi.dll", ExactSpelling = true)]
    private static extern uint MsiCloseHandle(uint handle);

    /// <summary>IntPtr.Zero as persist opens the database read-only.</summary>
    internal static uint OpenDatabase(string path, IntPtr persist, out uint database)
        => MsiOpenDatabaseW(path, persist, out database);

    internal static uint OpenView(uint database, string query, out uint view)
        => MsiDatabaseOpenViewW(database, query, out view);

    internal static uint ExecuteView(uint view, uint record) => MsiViewExecute(view, record);

    /// <summary>Returns 259 when there are no more rows.</summary>
    internal static uint Fetch(uint view, out uint record) => MsiViewFetch(view, out record);

    internal static uint CloseHandle(uint handle) => MsiCloseHandle(handle);

    /// <summary>The buffer grows to the length the function asks for when it answers 234.</summary>
    internal static string ReadString(uint record, uint field)
    {
        // length counts characters without the terminator, so the builder is given one extra slot
        // for it.
        uint length = 256;
        var buffer = new StringBuilder((int)length + 1);
        var result = MsiRecordGetStringW(record, field, buffer, ref length);
        if (result == MoreData)
        {
            // On 234 the call sets length to the characters needed. A 300-character value gives
            // length 300; ++ makes it 301 to include the terminator, and the builder gets capacity
            // 302.
            buffer = new StringBuilder((int)++length + 1);
            result = MsiRecordGetStringW(record, field, buffer, ref length);
        }
        // Any other nonzero result, from either call, becomes an exception.
        Ensure(result, "MsiRecordGetString");
        return buffer.ToString();
    }

    /// <summary>Copies the stream in chunks, checking the token before each one.</summary>
    internal static void SaveStream(uint record, uint field, string path, CancellationToken token)
    {
        var buffer = new byte[81920];
        // File.Create replaces any existing file at path.
        using var output = File.Create(path);
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // Reset each round because the call overwrites length with the bytes it read; 0 means
            // the stream is exhausted.
            var length = (uint)buffer.Length;
            Ensure(MsiRecordReadStream(record, field, buffer, ref length), "MsiRecordReadStream");
            if (length == 0)
                return;
            output.Write(buffer, 0, (int)length);
        }
    }

    internal static void Ensure(uint result, string functionName)
    {
        // The message carries the function name and the raw code.
        if (result != 0)
            throw new InvalidOperationException($"{functionName} selhala s kódem {result}.");
    }
}
