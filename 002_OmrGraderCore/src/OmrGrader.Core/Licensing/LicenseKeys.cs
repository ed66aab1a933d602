namespace OmrGrader.Core.Licensing;

/// <summary>
/// The embedded verification public keys — one current constant plus a ring keyed
/// by kid. Rotation ships a new public key inside a new client; the private half
/// never ships.
/// </summary>
public static class LicenseKeys
{
    /// <summary>
    /// ECDSA P-256 (prime256v1) public key — SPKI, PEM. Kid on the wire: "lic-2026a".
    /// </summary>
    public const string Lic2026a =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEoihOZkjal7lqUCJLyf3kcPMNcuDP\n" +
        "+ISMWgauOjpq8GMX/BXEqSytN8MW3+t57iYOJUJjq9LyKdYiHsiZOsnqug==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>kid → public key. The ring holds the current key only, so a
    /// rotation is a data change, not an architecture change.</summary>
    public static IReadOnlyDictionary<string, string> Ring { get; } =
        new Dictionary<string, string> { ["lic-2026a"] = Lic2026a };
}
