/*
 * Checks a file's Authenticode signature through the Windows WinVerifyTrust API and, on success,
 * returns a SHA-256 fingerprint of the signer certificate's public key. The two structs mirror the
 * native WINTRUST_FILE_INFO and WINTRUST_DATA layouts so they can be marshaled.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FatturaPA.App;
internal static class AuthenticodePublisher
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        internal uint StructSize;
        [MarshalAs(UnmanagedType.LPWStr)]
        internal string FilePath;
        internal IntPtr FileHandle;
        internal IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        internal uint StructSize;
        internal IntPtr PolicyCallbackData;
        internal IntPtr SipClientData;
        internal uint UiChoice;
        internal uint RevocationChecks;
        internal uint UnionChoice;
        internal IntPtr FileInfo;
        internal uint StateAction;
        internal IntPtr StateData;
        internal IntPtr UrlReference;
        internal uint ProviderFlags;
        internal uint UiContext;
    }

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    internal static string VerifiedKey(string path)
    {
        // The file info must live in unmanaged memory, because WinTrustData refers to it only
        // through a pointer.
        var file = new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            // This GUID is WINTRUST_ACTION_GENERIC_VERIFY_V2, the generic Authenticode
            // verification action.
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            // UiChoice 2 suppresses any UI, UnionChoice 1 selects file verification, and
            // RevocationChecks 1 with flag 0x80 asks for revocation checks across the chain,
            // excluding the root.
            var data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,
                UnionChoice = 1,
                FileInfo = filePtr,
                RevocationChecks = 1,
                ProviderFlags = 0x80
            };
            // Any nonzero result, such as for an unsigned file or a failed revocation check,
            // throws InvalidDataException before the certificate is read.
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0)
                throw new InvalidDataException(StringTable.aph(624579867));
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            // The result is uppercase hex of the hash of the public key bytes alone, so two
            // certificates with the same key give the same value.
            return Convert.ToHexString(SHA256.HashData(certificate.GetPublicKey()));
        }
        finally
        {
            // DestroyStructure frees the path string that StructureToPtr marshaled, and
            // FreeHGlobal then releases the block itself.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }
}
