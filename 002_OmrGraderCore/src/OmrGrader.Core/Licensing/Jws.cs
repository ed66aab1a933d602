/*
 * Verifies a compact ES256 signed token against PEM public keys looked up by the header's kid. It
 * returns the decoded payload text, or null when the structure, header, key or signature fails.
 * Exceptions of the types listed in the catch become null; other exception types propagate.
 */
namespace OmrGrader.Core.Licensing;

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class Jws
{

    public static string? Verify(string? compact, IReadOnlyDictionary<string, string> publicKeysPemByKid,
                                 string expectedTyp)
    {
        if (string.IsNullOrWhiteSpace(compact)) return null;
        // The three segments are header, payload and signature.
        var parts = compact.Trim().Split('.');
        if (parts.Length != 3) return null;
        try
        {
            // Header — alg must be ES256, typ must be the artefact's type; kid must be
            // one we hold a key for (never trust a key carried in the token).
            using var header = JsonDocument.Parse(Base64Url.Decode(parts[0]));
            var root = header.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || Text(root, "alg") != "ES256" || Text(root, "typ") != expectedTyp
                || Text(root, "kid") is not { } kid
                || !publicKeysPemByKid.TryGetValue(kid, out var pem))
                return null;
            var sig = Base64Url.Decode(parts[2]);
            // A raw P-256 signature is r and s, 32 bytes each.
            if (sig.Length != 64) return null;
            using var ec = ECDsa.Create();
            ec.ImportFromPem(pem);
            // Rejects keys from curves other than 256-bit ones.
            if (ec.KeySize != 256) return null;
            // The signature covers the original encoded segments as ASCII, not re-serialised JSON.
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            return ec.VerifyData(signed, sig, HashAlgorithmName.SHA256,
                                 DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                ? Encoding.UTF8.GetString(Base64Url.Decode(parts[1]))  //returns the signed token’s payload (its body), sometimes named claims
                : null;
        }

        catch (Exception ex) when (ex is FormatException or JsonException
                                   or CryptographicException or ArgumentException
                                   or InvalidOperationException)
        { return null; }
    }

    /// <summary>
    /// A missing or non-string property gives null, so a numeric alg or typ fails the header check.
    /// </summary>
    private static string? Text(JsonElement header, string name) =>

        header.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
