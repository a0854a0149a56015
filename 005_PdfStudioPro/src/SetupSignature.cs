using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfStudioPro;

/// <summary>Checks the Authenticode signature of a downloaded setup.</summary>
internal static class SetupSignature
{
    /// <summary>
    /// The Authenticode generic verify action that WinVerifyTrust runs.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile
    {
        public int Size;
        public string Path;
        public IntPtr Handle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData, SipClientData;
        public int UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData, UrlReference;
        public int ProviderFlags, UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    /// <summary>
    /// True when Windows trusts the file's Authenticode signature (chain and revocation of the
    /// whole chain) and the signing certificate's SHA-256 hash is the expected publisher's.
    /// </summary>
    internal static bool IsTrustedPublisher(string path, string sha256)
    {
        var file = new TrustFile { Size = Marshal.SizeOf<TrustFile>(), Path = path };
        IntPtr filePointer = Marshal.AllocHGlobal(file.Size);
        try
        {
            Marshal.StructureToPtr(file, filePointer, false);
            // No UI, whole-chain revocation, a file subject, verify then close the state.
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = 2, RevocationChecks = 1,
                UnionChoice = 1, File = filePointer, StateAction = 1, ProviderFlags = 0x80 };
            var action = GenericVerifyV2;
            int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // Closes the verification state whatever the result was, so the state data is always
            // released.
            data.StateAction = 2;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // Returning here still runs the finally block below.
            if (result != 0) return false;
        }
        finally
        {
            // Frees the marshalled Path string inside the block before freeing the block itself.
            Marshal.DestroyStructure<TrustFile>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
        try
        {
#pragma warning disable SYSLIB0057
            // Runs only after Windows has accepted the signature. A file without a signature makes
            // this throw, and that is treated as not trusted.
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            // GetCertHashString returns hex without separators, so sha256 must be given the same
            // way; letter case does not matter.
            return signer.GetCertHashString(HashAlgorithmName.SHA256).Equals(sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (CryptographicException) { return false; }
    }
}
