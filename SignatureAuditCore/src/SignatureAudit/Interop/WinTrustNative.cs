/*
 * Declares the wintrust.dll entry points, flag values and sequential struct layouts needed to
 * verify a file's Authenticode signature and read its signer data. A caller passes a TrustData
 * pointing at a TrustFileInfo to WinVerifyTrust with StateVerify, then walks the returned state
 * handle through ProvDataFromStateData and GetProvSignerFromChain into ProviderSigner and
 * CertificateContext. Calling WinVerifyTrust again with StateClose releases that state.
 */
using System.Runtime.InteropServices;

namespace SignatureAudit.Interop;

internal static class WinTrustNative
{
    /// <summary>
    /// RevocationNone and RevocationWholeChain go in fdwRevocationChecks, while the three hex
    /// values are bit flags for dwProvFlags and can be OR-ed together.
    /// </summary>
    internal const uint StateVerify=1, StateClose=2, ChoiceFile=1, UiNone=2, RevocationNone=0,
        RevocationWholeChain=1, CacheOnlyUrlRetrieval=0x00001000,
        RevocationCheckNone=0x00000010, RevocationCheckChainExcludeRoot=0x00000080;

    internal static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", EntryPoint="WinVerifyTrust", ExactSpelling=true)] internal static extern int WinVerifyTrust(
        IntPtr hwnd, ref Guid action, ref TrustData data);
    [DllImport("wintrust.dll", EntryPoint="WTHelperProvDataFromStateData", ExactSpelling=true)] internal static extern IntPtr ProvDataFromStateData(IntPtr state);
    /// <summary>
    /// With counterSigner false, indexCounterSigner is ignored and the signer at indexSigner is
    /// returned; the pointer lives inside the state data.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint="WTHelperGetProvSignerFromChain", ExactSpelling=true)] internal static extern IntPtr GetProvSignerFromChain(
        IntPtr providerData, uint indexSigner, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint indexCounterSigner);

    /// <summary>
    /// Field order and widths must match the native structure exactly, and cbStruct must hold its
    /// marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    internal struct TrustData
    {
        public uint cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile;
        public uint dwStateAction; public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext; public IntPtr pSignatureSettings;
    }
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    internal struct TrustFileInfo { public uint cbStruct; public IntPtr pcwszFilePath, hFile, pgKnownSubject; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct FileTime
    {
        public uint Low, High;
        public DateTimeOffset? ToUtc()
        {
            // Joins the two 32-bit halves, e.g. High=1, Low=0 gives 4294967296; zero or an
            // out-of-range value yields null.
            try { long ft = ((long)High << 32) | Low; return ft == 0 ? null : new(DateTime.FromFileTimeUtc(ft)); }
            catch (ArgumentOutOfRangeException) { return null; }
        }
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct ProviderSigner
    {
        public uint cbStruct; public FileTime sftVerifyAsOf; public uint csCertChain;
        public IntPtr pasCertChain; public uint dwSignerType; public IntPtr psSigner;
        public uint dwError, csCounterSigners;
        public IntPtr pasCounterSigners, pChainContext;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct CertificateContext
    {
        public uint dwCertEncodingType; public IntPtr pbCertEncoded; public uint cbCertEncoded;
        public IntPtr pCertInfo; public IntPtr hCertStore;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct ProviderCertHeader { public uint cbStruct; public IntPtr pCert; }
}
