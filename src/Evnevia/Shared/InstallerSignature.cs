/*
 * Decides whether a downloaded file may be run by combining two independent checks: WinVerifyTrust
 * must accept the file's Authenticode signature, and the signing certificate's simple name must
 * equal Publisher exactly. IsTrusted copies a file-info struct and a trust-data struct into
 * unmanaged memory. It then runs a verify call and a close call on the same data block, and frees
 * both blocks whatever happens. SignerCommonName reads the certificate embedded in the file on its
 * own. Both methods report failure as false or null rather than throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace Evnevia.Shared;

/// <summary>
/// Downloaded installers are never trusted on TLS alone. An intact Authenticode signature
/// on the file (<see cref="WinVerifyTrust"/> with WTD_REVOKE_NONE) plus the signer's CN
/// matching <see cref="Publisher"/> is the real signal of who signed it.
/// </summary>
internal static class InstallerSignature
{
    /// <summary>
    /// Compared by ordinal string equality, so case, spacing and punctuation must match the
    /// certificate's simple name exactly.
    /// </summary>
    internal const string Publisher = "Example Publisher Ltd.";

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

    private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_SAFER_FLAG = 0x100;

    /// <summary>True only if the file has an intact signature from PUBLISHER.</summary>
    internal static bool IsSignedByEvnevia(string file) =>
        IsTrusted(file) && SignerCommonName(file) == Publisher;

    /// <summary>CN of the signer certificate; null if the file has no signature at all.</summary>
    internal static string? SignerCommonName(string file)
    {
        try
        {
            // CreateFromSignedFile throws for a file with no signature; the catch turns that into
            // null, which then fails the equality check in IsSignedByEvnevia.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            // forIssuer false reads the subject's name (its CN when it has one), not the name of
            // the authority that issued the certificate.
            return cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true only when the verify call returns 0; any nonzero status, or an exception while
    /// marshaling, gives false.
    /// </summary>
    internal static bool IsTrusted(string file)
    {
        var info = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = file,
        };
        // Allocated before the try so the finally can free it on every path; fileStructAllocated
        // records whether the path string inside it was marshaled and must also be released.
        var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        var pData = IntPtr.Zero;
        var fileStructAllocated = false;
        try
        {
            Marshal.StructureToPtr(info, pFile, fDeleteOld: false);
            fileStructAllocated = true;

            // The verify state action makes WinVerifyTrust leave a state handle in hWVTStateData,
            // which the close call below must release.
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pFile,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_SAFER_FLAG,
            };
            pData = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
            Marshal.StructureToPtr(data, pData, fDeleteOld: false);

            var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            var result = WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, pData);

            // close handle WVT (required after WTD_STATEACTION_VERIFY)
            data = Marshal.PtrToStructure<WINTRUST_DATA>(pData);
            // The struct is read back first because WinVerifyTrust wrote that state handle into
            // the unmanaged block, and the close call needs it.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            Marshal.StructureToPtr(data, pData, fDeleteOld: true);
            WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, pData);

            // Only the verify result decides the answer; the close call's return value is ignored.
            return result == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (pData != IntPtr.Zero) Marshal.FreeHGlobal(pData);
            // frees the path string marshaled into the file struct
            if (fileStructAllocated) Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }
}
