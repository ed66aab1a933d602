using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OmrGrader.Core.Licensing;

namespace OmrGrader.Core.Tests;

/// <summary>A key pair the tests make themselves, to sign receipts and licence tokens as the portal does.</summary>
internal static class Signer
{
    public const string Kid = "test-1";
    /// <summary>
    /// A new key is made on each run, so the tokens verify only against Ring.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>The ring the tests pass in instead of <see cref="LicenseKeys.Ring"/>.</summary>
    public static IReadOnlyDictionary<string, string> Ring { get; } =
        new Dictionary<string, string> { [Kid] = Key.ExportSubjectPublicKeyInfoPem() };

    public static string Sign(object payload, string typ, string kid = Kid)
    {
        var head = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", typ, kid }));
        var body = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(payload));
        // The signature covers the ASCII text "header.body". ES256 tokens carry the raw 64-byte
        // r‖s form, not DER.
        var signature = Key.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return $"{head}.{body}.{Base64Url.Encode(signature)}";
    }
}
