/*
 * Maps the signed license payload's short JSON keys onto an immutable record. Parse yields null
 * for blank or malformed text. LicenseEvaluator.Evaluate then checks Version, Issuer and Audience
 * against the constants here before it reads the time, plan and quota fields.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OmrGrader.Core.Licensing;

/// <summary>
/// The verified claim payload. One immutable record, parsed from the exact
/// signed payload bytes. Claims are never mutated: a term/allowance/revocation
/// change ships a new claim at the next refresh.
/// </summary>
public sealed record LicenseClaims
{
    /// <summary>
    /// Evaluate compares these with ordinal equality, and any mismatch yields LicenseMode.None.
    /// </summary>
    public const string ExpectedIssuer = "grader-portal.example";
    public const string ExpectedAudience = "omr-grader";

    /// <summary>
    /// Evaluate accepts only 1, so a payload lacking "v" keeps 0 and is refused.
    /// </summary>
    [JsonPropertyName("v")] public int Version { get; init; }
    [JsonPropertyName("iss")] public string Issuer { get; init; } = "";
    [JsonPropertyName("aud")] public string Audience { get; init; } = "";
    [JsonPropertyName("jti")] public string TokenId { get; init; } = "";
    [JsonPropertyName("iat")] public long IssuedAt { get; init; }
    /// <summary>
    /// Evaluate compares this with nowUtc plus ClockToleranceSeconds, so all these times share that
    /// seconds scale.
    /// </summary>
    [JsonPropertyName("nbf")] public long NotBefore { get; init; }
    [JsonPropertyName("exp")] public long ExpiresAt { get; init; }
    /// <summary>
    /// ShouldRefresh fires once nowUtc reaches this or ExpiresAt.
    /// </summary>
    [JsonPropertyName("rfa")] public long RefreshAfter { get; init; }
    [JsonPropertyName("acc")] public long AccountId { get; init; }
    [JsonPropertyName("acc_name")] public string AccountName { get; init; } = "";
    [JsonPropertyName("dev")] public long DeviceId { get; init; }
    [JsonPropertyName("fp")] public string Fingerprint { get; init; } = "";
    [JsonPropertyName("plan")] public string Plan { get; init; } = "";
    /// <summary>
    /// When this is null, the lapsed-trial message is skipped even on a "trial" plan.
    /// </summary>
    [JsonPropertyName("trial_end")] public long? TrialEnd { get; init; }
    [JsonPropertyName("paid_end")] public long? PaidEnd { get; init; }
    [JsonPropertyName("term")] public string Term { get; init; } = "";
    [JsonPropertyName("term_name")] public string TermName { get; init; } = "";
    [JsonPropertyName("term_end")] public long? TermEnd { get; init; }
    [JsonPropertyName("free_used")] public int FreeUsed { get; init; }
    [JsonPropertyName("free_limit")] public int FreeLimit { get; init; }
    [JsonPropertyName("max_dev")] public int MaxDevices { get; init; }
    [JsonPropertyName("min_app")] public string MinAppVersion { get; init; } = "";

    public static LicenseClaims Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // With default options, key matching is case-sensitive, absent keys keep the
            // initializers above, and a bare JSON null returns null.
            return JsonSerializer.Deserialize<LicenseClaims>(json);
        }
        catch (JsonException) { return null; }
    }
}
