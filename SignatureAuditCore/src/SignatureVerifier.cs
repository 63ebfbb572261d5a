/*
 * Checks a file's Authenticode signature through the Windows WinVerifyTrust API and reports the
 * signer, the issuer, the certificate dates and a timestamp. Both public methods follow the same
 * sequence. They marshal the path into unmanaged memory, call WinVerifyTrust with the verify state
 * action and read the provider data kept in that state. They then call it again with the close
 * action in finally and free the buffers. Verify maps the code through Classify and
 * StatusDescription, while ReadSigningCertificate returns only the leaf certificate that
 * ReadCertificate copies.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using SignatureAudit.Interop;

namespace SignatureAudit.Core;

public static class SignatureVerifier
{
    /// <summary>
    /// Ověření kryptografického podpisu souboru pomocí Windows Authenticode.
    /// Přechází se rovnou na WinVerifyTrust (žádný CLI proces). Online kontrola
    /// odvolání je volitelná.
    /// </summary>
    public static SignatureResult Verify(string path, bool onlineRevocation = true)
    {
        // Pointers start at zero so that finally can tell which buffers were allocated before a
        // failure and free only those.
        IntPtr pathPtr = IntPtr.Zero;
        IntPtr fileInfoPtr = IntPtr.Zero;
        // WinVerifyTrust takes the action GUID and the trust data by reference, and the closing
        // call in finally must pass these same variables.
        Guid action = WinTrustNative.GenericVerifyV2;
        WinTrustNative.TrustData data = new();
        // Set only after the verify call returns, so the close call is skipped when WinVerifyTrust
        // itself threw.
        bool stateAllocated = false;

        try
        {
            // The path is copied as a UTF-16 string for the wide-character pointer in the
            // file-info structure, and it is freed in finally.
            pathPtr = Marshal.StringToHGlobalUni(path);
            var fileInfo = new WinTrustNative.TrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustNative.TrustFileInfo>(),
                pcwszFilePath = pathPtr
            };

            // The structure needs its own unmanaged block because TrustData refers to it only by
            // pointer through pFile.
            fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustNative.TrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            // With online revocation, the whole chain is checked with the root excluded. Without
            // it, revocation is off and URL retrieval is cache-only. The verify state action makes
            // WinVerifyTrust keep its state in hWVTStateData for the reads below.
            data = new WinTrustNative.TrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustNative.TrustData>(),
                dwUIChoice = WinTrustNative.UiNone,
                fdwRevocationChecks = onlineRevocation
                    ? WinTrustNative.RevocationWholeChain
                    : WinTrustNative.RevocationNone,
                dwUnionChoice = WinTrustNative.ChoiceFile,
                pFile = fileInfoPtr,
                dwStateAction = WinTrustNative.StateVerify,
                dwProvFlags = onlineRevocation
                    ? WinTrustNative.RevocationCheckChainExcludeRoot
                    : WinTrustNative.CacheOnlyUrlRetrieval | WinTrustNative.RevocationCheckNone
            };

            // Zero means trusted. A non-zero result still goes on to metadata reading, so an
            // untrusted or expired file can still report its signer.
            int result = WinTrustNative.WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            stateAllocated = true;

            // This inner try keeps the verdict: a failure while reading certificate data still
            // returns the WinVerifyTrust code instead of reaching the outer Unverifiable path.
            try
            {
                string signer = "";
                string issuer = "";
                string timestampAuthority = "";
                DateTimeOffset? timestamp = null;
                DateTimeOffset? certExpires = null;
                DateTimeOffset? certNotBefore = null;

                // When the state data is zero, every metadata field keeps its empty default.
                if (data.hWVTStateData != IntPtr.Zero)
                {
                    IntPtr provDataPtr = WinTrustNative.ProvDataFromStateData(data.hWVTStateData);
                    if (provDataPtr != IntPtr.Zero)
                    {
                        // Signer index 0 with the countersigner flag false selects the primary
                        // signer.
                        IntPtr signerPtr = WinTrustNative.GetProvSignerFromChain(provDataPtr, 0, false, 0);
                        if (signerPtr != IntPtr.Zero)
                        {
                            var providerSigner = Marshal.PtrToStructure<WinTrustNative.ProviderSigner>(signerPtr);
                            // The certificate is disposed at the end of this block, once its name
                            // and dates have been copied into strings and values.
                            using var leaf = ReadCertificate(providerSigner);
                            if (leaf is not null)
                            {
                                signer = leaf.GetNameInfo(X509NameType.SimpleName, false);
                                issuer = leaf.Issuer;
                                // The dates are converted to UTC before wrapping, so both offsets
                                // are zero.
                                certExpires = new DateTimeOffset(leaf.NotAfter.ToUniversalTime());
                                certNotBefore = new DateTimeOffset(leaf.NotBefore.ToUniversalTime());
                            }

                            if (providerSigner.csCounterSigners > 0)
                            {
                                IntPtr counterPtr = WinTrustNative.GetProvSignerFromChain(provDataPtr, 0, true, 0);
                                // If the chain lookup for countersigner 0 finds nothing, the first
                                // element of the signer's own countersigner array is read instead.
                                if (counterPtr == IntPtr.Zero && providerSigner.pasCounterSigners != IntPtr.Zero)
                                {
                                    counterPtr = providerSigner.pasCounterSigners;
                                }

                                if (counterPtr != IntPtr.Zero)
                                {
                                    var counterSigner = Marshal.PtrToStructure<WinTrustNative.ProviderSigner>(counterPtr);
                                    // The countersigner's verification time is preferred, and when
                                    // it yields null the primary signer's value is used.
                                    timestamp = counterSigner.sftVerifyAsOf.ToUtc()
                                        ?? providerSigner.sftVerifyAsOf.ToUtc();
                                    using var tsCert = ReadCertificate(counterSigner);
                                    if (tsCert is not null)
                                    {
                                        timestampAuthority = tsCert.GetNameInfo(X509NameType.SimpleName, false);
                                    }
                                }
                            }

                            // An RFC 3161 token in the signer's unauthenticated attributes
                            // overrides any countersigner time. When no token is found or decoding
                            // fails, the earlier value stays.
                            timestamp = TimestampReader.TryReadRfc3161(providerSigner.psSigner)
                                ?? timestamp;
                        }
                    }
                }

                // Classify maps 0 to Valid, maps its listed codes to Invalid and maps unknown
                // codes to Unverifiable. For 0x800B0002, 0x800B0003 and 0x800B0100, a signer name
                // that was read gives Unverifiable, and no signer name gives Unsigned.
                var state = Classify(result, !string.IsNullOrEmpty(signer));
                // A non-zero result is printed as unsigned 8-digit hex, for example -2146762496
                // becomes 0x800B0100, followed by its StatusDescription text.
                var detail = result == 0
                    ? (onlineRevocation
                        ? "Podpis a řetězec platné (s kontrolou odvolání dle Windows)."
                        : "Podpis a řetězec platné (bez online CRL/OCSP).")
                    : $"WinVerifyTrust: 0x{unchecked((uint)result):X8} ({StatusDescription(result)}).";

                // The note is added when a time exists but no timestamp-authority name was read
                // from a countersigner certificate.
                if (timestamp is not null && string.IsNullOrEmpty(timestampAuthority))
                    detail += " Datum RFC 3161 je načteno z tokenu, TSA není samostatně kryptograficky ověřena tímto čtením.";
                // A Valid state without any timestamp gets a note saying that the date field is
                // left empty.
                if (state == SignatureState.Valid && timestamp is null)
                    detail += " Důvěryhodné datum časového razítka se nepodařilo doložit; údaj je ponechán prázdný.";

                return new SignatureResult(state, signer, issuer, timestamp, timestampAuthority,
                    certNotBefore, certExpires, detail);
            }
            catch (Exception metadataEx) when (metadataEx is ExternalException or ArgumentException or
                System.Security.Cryptography.CryptographicException)
            {
                // hasSigner is false here, so the three signer-dependent codes classify as
                // Unsigned, and all metadata fields are blank.
                var state = Classify(result, false);
                return new SignatureResult(state, "", "", null, "", null, null,
                    $"WinVerifyTrust: 0x{unchecked((uint)result):X8}; metadata certifikátu: {metadataEx.Message}");
            }
        }
        catch (Exception ex) when (ex is ExternalException or DllNotFoundException
            or EntryPointNotFoundException or IOException or UnauthorizedAccessException)
        {
            // A failing native call, a missing library or entry point, or an I/O or access error
            // all produce Unverifiable with the exception message.
            return new SignatureResult(SignatureState.Unverifiable, "", "", null, "", null, null,
                "Ověření podpisu se nezdařilo: " + ex.Message);
        }
        finally
        {
            // The close action releases the state kept by the verify call, and its exceptions are
            // swallowed so they cannot replace the result being returned.
            if (stateAllocated && data.hWVTStateData != IntPtr.Zero)
            {
                data.dwStateAction = WinTrustNative.StateClose;
                try { WinTrustNative.WinVerifyTrust(IntPtr.Zero, ref action, ref data); }
                catch (Exception)
                {
                }
            }

            // The buffers are freed last, after the close call, which still passes data holding
            // pFile.
            if (fileInfoPtr != IntPtr.Zero) Marshal.FreeHGlobal(fileInfoPtr);
            if (pathPtr != IntPtr.Zero) Marshal.FreeHGlobal(pathPtr);
        }
    }

    /// <summary>
    /// Leaf certifikát z Authenticode WinTrust state data.
    /// Metoda pouze čte stav WinTrustu a neprovádí další ověření PE.
    /// </summary>
    public static X509Certificate2 ReadSigningCertificate(string path)
    {
        // Unlike Verify, this throws instead of returning a state: on a blank path, on a missing
        // file, or when no leaf certificate can be read, whatever the trust result.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path))
            throw new FileNotFoundException("Podepsaný soubor nebyl nalezen.", path);

        IntPtr pathPtr = IntPtr.Zero;
        IntPtr fileInfoPtr = IntPtr.Zero;
        Guid action = WinTrustNative.GenericVerifyV2;
        WinTrustNative.TrustData data = new();

        try
        {
            pathPtr = Marshal.StringToHGlobalUni(path);
            var fileInfo = new WinTrustNative.TrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustNative.TrustFileInfo>(),
                pcwszFilePath = pathPtr
            };

            fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustNative.TrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            // Revocation is always off here, so reading the leaf asks for no network retrieval
            // beyond the cache.
            data = new WinTrustNative.TrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustNative.TrustData>(),
                dwUIChoice = WinTrustNative.UiNone,
                fdwRevocationChecks = WinTrustNative.RevocationNone,
                dwUnionChoice = WinTrustNative.ChoiceFile,
                pFile = fileInfoPtr,
                dwStateAction = WinTrustNative.StateVerify,
                dwProvFlags = WinTrustNative.CacheOnlyUrlRetrieval | WinTrustNative.RevocationCheckNone
            };

            // The trust result only appears in the exception text, so a file that fails
            // verification still yields its leaf when one can be read.
            int result = WinTrustNative.WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            if (data.hWVTStateData != IntPtr.Zero)
            {
                IntPtr provDataPtr = WinTrustNative.ProvDataFromStateData(data.hWVTStateData);
                if (provDataPtr != IntPtr.Zero)
                {
                    IntPtr signerPtr = WinTrustNative.GetProvSignerFromChain(provDataPtr, 0, false, 0);
                    if (signerPtr != IntPtr.Zero)
                    {
                        var providerSigner = Marshal.PtrToStructure<WinTrustNative.ProviderSigner>(signerPtr);
                        var leaf = ReadCertificate(providerSigner);
                        if (leaf is not null)
                        {
                            // The certificate is built from copied bytes, so it stays usable after
                            // the state is closed, and the caller takes ownership of it.
                            return leaf;
                        }
                    }
                }
            }

            throw new System.Security.Cryptography.CryptographicException(
                $"V souboru nebyl nalezen certifikát Authenticode (WinVerifyTrust: 0x{unchecked((uint)result):X8}).");
        }
        finally
        {
            // The close action runs whenever the verify call left state data, and any error it
            // raises is swallowed.
            if (data.hWVTStateData != IntPtr.Zero)
            {
                data.dwStateAction = WinTrustNative.StateClose;
                try { WinTrustNative.WinVerifyTrust(IntPtr.Zero, ref action, ref data); }
                catch (Exception)
                {
                }
            }

            if (fileInfoPtr != IntPtr.Zero) Marshal.FreeHGlobal(fileInfoPtr);
            if (pathPtr != IntPtr.Zero) Marshal.FreeHGlobal(pathPtr);
        }
    }

    /// <summary>
    /// Reads the first entry of the signer's certificate chain. It returns null for an empty chain,
    /// a zero pointer, or an encoded length of zero or above 1,048,576 bytes. The bytes are copied
    /// into a managed array before loading, so the certificate does not depend on WinTrust memory.
    /// </summary>
    private static X509Certificate2? ReadCertificate(WinTrustNative.ProviderSigner signer)
    {
        if (signer.csCertChain == 0 || signer.pasCertChain == IntPtr.Zero)
            return null;

        var certEntry = Marshal.PtrToStructure<WinTrustNative.ProviderCertHeader>(signer.pasCertChain);
        if (certEntry.pCert == IntPtr.Zero)
            return null;

        var cert = Marshal.PtrToStructure<WinTrustNative.CertificateContext>(certEntry.pCert);
        if (cert.pbCertEncoded == IntPtr.Zero || cert.cbCertEncoded == 0 || cert.cbCertEncoded > 1024 * 1024)
            return null;

        var bytes = new byte[cert.cbCertEncoded];
        Marshal.Copy(cert.pbCertEncoded, bytes, 0, bytes.Length);
        return X509CertificateLoader.LoadCertificate(bytes);
    }

    /// <summary>
    /// HRESULT → obecný stav dle MS dokumentace WinVerifyTrust návratových kódů.
    /// </summary>
    private static SignatureState Classify(int hr, bool hasSigner) => unchecked((uint)hr) switch
    {
        0u => SignatureState.Valid,
        0x800B0002u
        or 0x800B0003u
        or 0x800B0100u => hasSigner ? SignatureState.Unverifiable : SignatureState.Unsigned,
        0x80096004u
        or 0x80096010u
        or 0x800B0101u
        or 0x800B010Cu
        or 0x800B0111u => SignatureState.Invalid,
        _ => SignatureState.Unverifiable
    };

    /// <summary>
    /// Short descriptions for detail messages. 0x800B0109 and 0x80092013 have texts here but fall
    /// to Unverifiable in Classify, and any other code gets a generic pointer to HRESULT
    /// documentation.
    /// </summary>
    private static string StatusDescription(int hr) => unchecked((uint)hr) switch
    {
        0x800B0100u => "chybí podpis",
        0x800B0003u => "nepodporovaný formát / chybí podpis",
        0x800B0109u => "nedůvěryhodná kořenová CA",
        0x800B0101u => "certifikát expiroval",
        0x80096010u => "nesouhlasí hash – soubor mohl být změněn",
        0x800B010Cu => "certifikát byl odvolán",
        0x800B0111u => "certifikát explicitně nedůvěryhodný",
        0x80092013u => "nelze ověřit stav odvolání",
        _ => "podrobnosti v dokumentaci HRESULT"
    };
}
