/*
 * Immutable records that System.Text.Json fills from snake_case JSON responses, with each
 * JsonPropertyName attribute binding one key to one positional parameter. DeviceCount and
 * AccountInfo nest inside the activation and deactivation results, while SheetItem lists carry the
 * consume outcome.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace OmrGrader.Core.Licensing;

/// <summary>
/// The same active/max pair is reused by ActivateResponse and DeactivateResponse.
/// </summary>
public sealed record DeviceCount([property: JsonPropertyName("active")] int Active,
                                  [property: JsonPropertyName("max")]    int Max);

public sealed record AccountInfo([property: JsonPropertyName("id")]          long Id,
                                  [property: JsonPropertyName("school_name")] string SchoolName);

public sealed record ActivateResponse(
    [property: JsonPropertyName("device_id")]  long       DeviceId,
    [property: JsonPropertyName("device_key")] string     DeviceKey,
    [property: JsonPropertyName("token")]      string     Token,
    [property: JsonPropertyName("account")]    AccountInfo Account,
    [property: JsonPropertyName("devices")]    DeviceCount Devices);

public sealed record RefreshResponse(
    [property: JsonPropertyName("token")]     string Token,
    [property: JsonPropertyName("notice_ar")] string NoticeAr);

public sealed record SheetItem([property: JsonPropertyName("exam")] string Exam,
                                [property: JsonPropertyName("h")]    string H);

/// <summary>
/// FreeUsed and FreeLimit are int?, so an absent or null key yields null, not 0. A missing accepted
/// or rejected key leaves that list null rather than empty.
/// </summary>
public sealed record ConsumeResponse(
    [property: JsonPropertyName("mode")]       string          Mode,
    [property: JsonPropertyName("term")]       string          Term,
    [property: JsonPropertyName("accepted")]   List<SheetItem> Accepted,
    [property: JsonPropertyName("rejected")]   List<SheetItem> Rejected,
    [property: JsonPropertyName("free_used")]  int?            FreeUsed,
    [property: JsonPropertyName("free_limit")] int?            FreeLimit,
    [property: JsonPropertyName("receipt")]    string          Receipt,
    [property: JsonPropertyName("token")]      string          Token);

/// <summary>
/// Carries nothing but the updated device counts.
/// </summary>
public sealed record DeactivateResponse(
    [property: JsonPropertyName("devices")] DeviceCount Devices);
