/*
 * Decides whether a downloaded installer may be launched by running three checks in order. Windows
 * must accept its Authenticode signature. Its product name and four-part file version must match
 * the expected values. Its signer certificate's SHA-256 hash must equal either a pin from assembly
 * metadata or the hash of the running executable's signer. A failed check throws
 * InvalidDataException, and success simply returns; the signature check calls WinVerifyTrust
 * through structures declared by hand.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;

namespace ZenbeTro.Services.Updates;

/// <summary>Verifies the signer certificate and version of a downloaded Setup before launch.</summary>
internal static class InstallerTrust
{
    internal static void Verify(string installer, string runningExecutable, Version version)
    {
        // If the assembly has no metadata entry with this key, the value is null and the pin
        // comparison is skipped.
        var embeddedPins = typeof(InstallerTrust).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "SysanixUpdateSignerSha256")?.Value;
        if (!VerifyWindowsSignature(installer)) throw new InvalidDataException("Windows could not verify the installer signature.");

        var metadata = FileVersionInfo.GetVersionInfo(installer);
        if (!string.Equals(metadata.ProductName?.TrimEnd(' ', '\0'), "ZenbeTro Setup", StringComparison.Ordinal) ||
            new Version(metadata.FileMajorPart, metadata.FileMinorPart, metadata.FileBuildPart, metadata.FilePrivatePart) != version)
            throw new InvalidDataException("The signed Setup version differs from the release manifest.");

        // The certificate is read only after Windows has accepted the file's signature.
        using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(installer));
        var downloaded = signer.GetCertHashString(HashAlgorithmName.SHA256);
        // The metadata may hold several semicolon-separated hashes; each is trimmed and compared
        // ignoring case, so "aa11; BB22" accepts a signer whose hash is AA11 or BB22.
        if (!string.IsNullOrWhiteSpace(embeddedPins) && embeddedPins.Split(';').Any(pin => string.Equals(pin.Trim(), downloaded, StringComparison.OrdinalIgnoreCase))) return;

        // As a fallback, the installer is accepted if its signer matches that of the running
        // executable, which must itself pass the Windows check; otherwise execution falls through
        // to the throw.
        if (VerifyWindowsSignature(runningExecutable))
        {
            using var running = new X509Certificate2(X509Certificate.CreateFromSignedFile(runningExecutable));
            if (string.Equals(downloaded, running.GetCertHashString(HashAlgorithmName.SHA256), StringComparison.Ordinal)) return;
        }
        throw new InvalidDataException("The installer was signed by an unrecognized publisher.");
    }

    private static readonly Guid Authenticode = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private static bool VerifyWindowsSignature(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // The Size fields give the native API the byte size of each structure it receives.
        var fileInfo = new FileInfoData { Size = (uint)Marshal.SizeOf<FileInfoData>(), Path = path };
        var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoData>());
        try
        {
            // This passes false because the new block holds no earlier structure to release; the
            // call also allocates native memory for the Path string.
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var data = new TrustData { Size = (uint)Marshal.SizeOf<TrustData>(), UIChoice = 2, RevocationChecks = 1, UnionChoice = 1, FileInfo = fileInfoPointer, ProviderFlags = 0x2100 };
            var action = Authenticode;
            // Only a zero status counts as verified; any other value returns false.
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
        }
        finally { Marshal.DestroyStructure<FileInfoData>(fileInfoPointer); Marshal.FreeHGlobal(fileInfoPointer); }
    }

    /// <summary>
    /// Field order and types must match the native layout, because the structures are passed
    /// positionally by pointer and by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoData
    {
        internal uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] internal string Path;
        internal IntPtr FileHandle;
        internal IntPtr KnownSubject;
    }

    private struct TrustData
    {
        internal uint Size;
        internal IntPtr PolicyCallbackData;
        internal IntPtr SIPClientData;
        internal uint UIChoice;
        internal uint RevocationChecks;
        internal uint UnionChoice;
        internal IntPtr FileInfo;
        internal uint StateAction;
        internal IntPtr StateData;
        internal IntPtr URLReference;
        internal uint ProviderFlags;
        internal uint UIContext;
        internal IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr owner, ref Guid action, ref TrustData data);
}
