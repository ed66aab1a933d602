/*
 * Verifies a file's Authenticode signature through the Windows WinVerifyTrust API, then reads the
 * signer certificate embedded in the file. Check calls VerifyTrust only when the file exists, and
 * goes on only if it returns zero; it then extracts the certificate and compares its simple name
 * with Publisher. VerifyTrust copies the file info into unmanaged memory and runs a verify call
 * followed by a close call on the same data. The finally block frees that memory whether or not a
 * call throws. A failed trust check or a CryptographicException yields a Result with Valid false
 * and every other field null.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace OmrGrader.Core.Licensing;

/// <summary>
/// التحقق من شهادة التوقيع الرقمي في الملفات (pe/msi/تحديث) — واجهة النظام
/// wintrust مباشرة، لا أدوات خارجية (signtool) ولا حزم NuGet.
/// </summary>
[SupportedOSPlatform("windows")]
public static class FileSignature
{
    /// <summary>اسم الناشر المتوقع في شهادة التوقيع.</summary>
    public const string Publisher = "Example Software Publisher";

    /// <summary>
    /// These are standard WinTrust values: no UI, the file union choice, and the verify and close
    /// state actions. The provider flags skip revocation checks and limit URL retrieval to the
    /// cache.
    /// </summary>
    private const uint UiNone = 2;
    private const uint RevokeNone = 0;
    private const uint ChoiceFile = 1;
    private const uint StateVerify = 1;
    private const uint StateClose = 2;
    private const uint RevocationCheckNone = 0x00000010;
    private const uint CacheOnlyUrlRetrieval = 0x00001000;

    /// <summary>مزوّد التحقق العام من توقيع الملفات (WINTRUST_ACTION_GENERIC_VERIFY_V2).</summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <param name="Valid">التوقيع موثوق من واجهات النظام واسم الموقّع يطابق الناشر المتوقع.</param>
    /// <param name="Signer">بطاقة النشر على الشهادة.</param>
    /// <param name="Issuer">بطاقة الجهة المُصدِرة.</param>
    /// <param name="CertificateValidUntil">نهاية صلاحية الشهادة.</param>
    public sealed record Result(bool Valid, string? Signer, string? Issuer,
        DateTime? CertificateValidUntil);

    /// <summary>يتحقق من حالة توقيع الملف ويقرأ الشهادة المنشورة فيه.</summary>
    public static Result Check(string file)
    {
        // Any non-zero WinVerifyTrust result counts as untrusted, and the short-circuit skips the
        // API call for a missing path.
        if (!File.Exists(file) || VerifyTrust(file) != 0)
        {
            return new Result(false, null, null, null);
        }

        try
        {
            // CreateFromSignedFile reads the embedded signer certificate, and wrapping it in
            // X509Certificate2 gives access to GetNameInfo and NotAfter.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            var signer = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            var issuer = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
            // Valid needs an exact, case-sensitive name match, so a trusted certificate from
            // another signer still returns its names and expiry, but with Valid false.
            return new Result(signer == Publisher, signer, issuer, certificate.NotAfter);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return new Result(false, null, null, null);
        }
    }

    /// <summary>استدعاء WINTRUST: تحقق + إغلاق حالة (إلزام واجهات النظام بتحرير الموارد).</summary>
    private static int VerifyTrust(string file)
    {
        var fileInfo = new WintrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
            pcwszFilePath = file,
        };

        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, pointer, false);
            var data = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = UiNone,
                fdwRevocationChecks = RevokeNone,
                dwUnionChoice = ChoiceFile,
                pFile = pointer,
                dwStateAction = StateVerify,
                dwProvFlags = CacheOnlyUrlRetrieval | RevocationCheckNone,
            };

            var action = GenericVerifyV2;
            // The first call verifies the file and, through the ref, stores its state handle in
            // data.hWVTStateData.
            var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);

            // The close call reuses that state handle so WinTrust can release it, while the result
            // of the verify call is kept.
            data.dwStateAction = StateClose;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);

            return result;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the path string before FreeHGlobal
            // frees the block itself.
            Marshal.DestroyStructure<WintrustFileInfo>(pointer);
            Marshal.FreeHGlobal(pointer);
        }
    }

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd, ref Guid action, ref WintrustData data);

    /// <summary>
    /// The field order must match the native WINTRUST_DATA layout, and the native union is held by
    /// the single pFile pointer.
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

    /// <summary>
    /// The Unicode charset marshals the path as a pointer to a wide string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}
