using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Lornelix.Windows;

/// <summary>Aceita um instalador somente com assinatura Authenticode válida do mesmo signatário do programa em execução.</summary>
internal static class InstallerTrust
{
    /// <summary>
    /// The shown code uses this action identifier only through a copy made per call, because
    /// WinVerifyTrust takes it by reference.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfo { public uint Size; public nint Path; public nint File; public nint Subject; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size; public nint PolicyCallback; public nint SipClient; public uint UiChoice; public uint RevocationChecks; public uint UnionChoice;
        public nint File; public uint StateAction; public nint StateData; public nint UrlReference; public uint ProviderFlags; public uint UiContext; public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

    /// <summary>
    /// Any failure returns false: a null process path, either file failing verification, or an
    /// exception while reading a signer certificate.
    /// </summary>
    internal static bool IsTrustedUpdate(string installer, string? processPath)
    {
        try
        {
            if (processPath is null || !Verified(installer) || !Verified(processPath)) return false;
            using var update = new X509Certificate2(X509Certificate.CreateFromSignedFile(installer));
            using var running = new X509Certificate2(X509Certificate.CreateFromSignedFile(processPath));
            // Thumbprint equality demands the very same signing certificate, so a renewed
            // certificate from the same publisher is rejected.
            return update.Thumbprint == running.Thumbprint;
        }
        catch (Exception) { return false; }
    }

    private static bool Verified(string path)
    {
        // Both unmanaged buffers must stay allocated until WinVerifyTrust returns; the finally
        // block frees them even when the call throws.
        var name = Marshal.StringToHGlobalUni(System.IO.Path.GetFullPath(path));
        var file = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        try
        {
            Marshal.StructureToPtr(new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), Path = name }, file, false);
            // WTD_UI_NONE, WTD_REVOKE_NONE, WTD_CHOICE_FILE
            var data = new TrustData { Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = 2, RevocationChecks = 0, UnionChoice = 1, File = file };
            var action = GenericVerifyV2;
            return WinVerifyTrust(-1, ref action, ref data) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(name);
        }
    }
}
