/*
 * Verify gives the file to WinVerifyTrust with the generic Authenticode action and keeps the
 * verification state open long enough for Signer to walk it to the leaf certificate's simple name.
 * The path string and the file-info struct live in unmanaged memory, and the stream's handle is
 * ref-counted while Windows reads it. The finally block first closes the state with a second call,
 * then frees the memory and releases the handle, whether verification returned or threw. A stream
 * that is not a FileStream is verified by path alone.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TheIsleOverlay.App;

/// <summary>
/// Authenticode check through WinVerifyTrust. Status is "valid", "unsigned" or "invalid"; it is
/// "unknown" when Windows could not be asked, the same value the identity inspector uses for files
/// it could not read.
/// </summary>
internal static class WindowsExecutableTrust
{
    /// <summary>
    /// These three results count as unsigned: no signature, a file format Windows cannot check, and
    /// an unknown provider. Any other nonzero result is invalid.
    /// </summary>
    private const int TrustNoSignature = unchecked((int)0x800B0100);
    private const int TrustSubjectFormUnknown = unchecked((int)0x800B0003);
    private const int TrustProviderUnknown = unchecked((int)0x800B0001);
    /// <summary>
    /// No dialog is shown, and no revocation check beyond the policy's own is requested.
    /// </summary>
    private const uint UiNone = 2;
    private const uint RevokeNone = 0;
    private const uint ChoiceFile = 1;
    /// <summary>
    /// Verify leaves the state data open after the call; Close must later be sent with the same
    /// data to release it.
    /// </summary>
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;
    // Revocation data is taken from the local cache only, so a scan never waits on the network.
    private const uint CacheOnlyUrlRetrieval = 0x00001000;
    /// <summary>
    /// The well-known WINTRUST_ACTION_GENERIC_VERIFY_V2 action for Authenticode files.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Returns the status together with the leaf signer's simple name, or null when the file is
    /// unsigned or no name can be read.
    /// </summary>
    public static (string, string?) Verify(string path, Stream stream)
    {
        // WinVerifyTrust exists only on Windows, so anywhere else the status is unknown.
        if (!OperatingSystem.IsWindows()) return ("unknown", null);
        var handle = (stream as FileStream)?.SafeFileHandle;
        // addedRef records whether DangerousAddRef succeeded, so the finally releases only a
        // reference that was actually taken.
        var addedRef = false;
        var pathPointer = IntPtr.Zero;
        var filePointer = IntPtr.Zero;
        // data starts zeroed, so the finally finds no state handle to close if setup throws before
        // the call.
        var data = new WintrustData();
        var action = GenericVerifyV2;
        try
        {
            // The handle that was just hashed is verified, so a file swapped after hashing cannot
            // lend its signature to the hash.
            handle?.DangerousAddRef(ref addedRef);
            pathPointer = Marshal.StringToHGlobalUni(path);
            var file = new WintrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
                pcwszFilePath = pathPointer,
                hFile = addedRef ? handle!.DangerousGetHandle() : IntPtr.Zero,
            };
            filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
            Marshal.StructureToPtr(file, filePointer, false);
            data = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = UiNone,
                fdwRevocationChecks = RevokeNone,
                dwUnionChoice = ChoiceFile,
                pFile = filePointer,
                dwStateAction = StateActionVerify,
                dwProvFlags = CacheOnlyUrlRetrieval,
            };
            // A window handle of -1 (INVALID_HANDLE_VALUE) tells WinVerifyTrust there is no
            // interactive window.
            var result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            var status = result switch
            {
                0 => "valid",
                TrustNoSignature or TrustSubjectFormUnknown or TrustProviderUnknown => "unsigned",
                _ => "invalid",
            };
            // An invalid signature still names its signer when Windows could parse it.
            return (status, status == "unsigned" ? null : Signer(data.hWVTStateData));
        }
        catch
        {
            // Any interop or marshalling failure reports unknown, the same value given for a file
            // that could not be read.
            return ("unknown", null);
        }
        finally
        {
            // A state handle exists only if the verify call opened one. A failure while closing it
            // is ignored so the frees below still run.
            if (data.hWVTStateData != IntPtr.Zero)
            {
                data.dwStateAction = StateActionClose;
                try { WinVerifyTrust(new IntPtr(-1), ref action, ref data); } catch { }
            }
            if (filePointer != IntPtr.Zero) Marshal.FreeHGlobal(filePointer);
            if (pathPointer != IntPtr.Zero) Marshal.FreeHGlobal(pathPointer);
            if (addedRef) handle!.DangerousRelease();
        }
    }

    /// <summary>
    /// Goes from state data to provider data, then to the first signer and its chain's first
    /// certificate, and stops with null at any missing link.
    /// </summary>
    private static string? Signer(IntPtr stateData)
    {
        if (stateData == IntPtr.Zero) return null;
        var provider = WTHelperProvDataFromStateData(stateData);
        if (provider == IntPtr.Zero) return null;
        var signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
        if (signer == IntPtr.Zero) return null;
        // Certificate 0 of the chain is the leaf that signed the file.
        var certificate = WTHelperGetProvCertFromChain(signer, 0);
        if (certificate == IntPtr.Zero) return null;
        // CRYPT_PROVIDER_CERT starts with a DWORD size; the CERT_CONTEXT pointer follows at pointer
        // alignment.
        var context = Marshal.ReadIntPtr(certificate, IntPtr.Size);
        if (context == IntPtr.Zero) return null;
        // The certificate is read while the state is still open and is disposed once its name has
        // been taken.
        using var leaf = new X509Certificate2(context);
        var name = leaf.GetNameInfo(X509NameType.SimpleName, false);
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// The fields follow WINTRUST_FILE_INFO. pgKnownSubject stays zero, so Windows works out the
    /// subject type itself.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// The fields follow WINTRUST_DATA; cbStruct is set to the marshalled size so Windows knows
    /// which fields are present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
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

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WintrustData pWVTData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(
        IntPtr pProvData,
        uint idxSigner,
        [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner,
        uint idxCounterSigner);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, uint idxCert);
}
