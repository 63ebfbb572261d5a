/*
 * Classifies a file by its first bytes and the extension of its displayed name, returning format
 * flags, a kind label and whether it counts as executable. Inspect reads a 64-byte prefix once,
 * follows the MZ header to the PE header when present, then picks one label by fixed precedence.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace SignatureAudit.Core;

public static class FileInspector
{
    private static readonly HashSet<string> Scripts = new(StringComparer.OrdinalIgnoreCase)
    { ".ps1", ".psm1", ".psd1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta", ".bat", ".cmd" };
    private static readonly HashSet<string> Zips = new(StringComparer.OrdinalIgnoreCase)
    { ".zip", ".war", ".jar", ".nupkg", ".vsix", ".xpi", ".appx", ".msix" };

    public static FileInformation Inspect(string path, string displayedName)
    {
        var extension = Path.GetExtension(displayedName);
        using var stream = File.OpenRead(path);
        Span<byte> first = stackalloc byte[64];
        // One read may return fewer than 64 bytes, so each check below tests the count first.
        var read = stream.Read(first);
        var cab = read >= 4 && first[..4].SequenceEqual("MSCF"u8);
        var zip = read >= 4 && first[0] == 0x50 && first[1] == 0x4B && first[2] is 3 or 5 or 7;
        // This signature only counts for .msi, .msp or .msm names.
        var compoundOle = read >= 8 && first[..8].SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 })
                  && (extension.Equals(".msi", StringComparison.OrdinalIgnoreCase)
                  || extension.Equals(".msp", StringComparison.OrdinalIgnoreCase)
                  || extension.Equals(".msm", StringComparison.OrdinalIgnoreCase));
        var pe = false;
        var dll = false;
        if (read >= 64 && first[0] == (byte)'M' && first[1] == (byte)'Z')
        {
            var peOffset = BinaryPrimitives.ReadInt32LittleEndian(first[60..64]);
            // The offset read from byte 60 must be at least 64 and leave 24 bytes in the file, the
            // signature plus the file header; the sum is done in long to avoid overflow.
            if (peOffset >= 64 && peOffset + 24L <= stream.Length)
            {
                stream.Position = peOffset;
                Span<byte> peHeader = stackalloc byte[24];
                if (stream.Read(peHeader) == peHeader.Length && peHeader[..4].SequenceEqual(new byte[] { (byte)'P', (byte)'E', 0, 0 }))
                {
                    pe = true;
                    var characteristics = BinaryPrimitives.ReadUInt16LittleEndian(peHeader[22..24]);
                    dll = (characteristics & 0x2000) != 0;
                }
            }
        }

        // Precedence runs PE, installer database, CAB, ZIP, script, other; a PE with the DLL bit
        // is PE DLL even when named .sys.
        var kind = pe ? dll ? "PE DLL" : extension.Equals(".sys", StringComparison.OrdinalIgnoreCase) ? "PE SYS" : "PE EXE"
            : compoundOle ? "MSI/MSP databáze"
            : cab ? "CAB archiv"
            : zip ? "ZIP archiv"
            : Scripts.Contains(extension) ? "Skript"
            : "Ostatní";
        var executable = pe || Scripts.Contains(extension) || compoundOle;
        return new FileInformation(pe, dll, cab, zip, compoundOle,
            Scripts.Contains(extension), executable, kind, extension);
    }
}
