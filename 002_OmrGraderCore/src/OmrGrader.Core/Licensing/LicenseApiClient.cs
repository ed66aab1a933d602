using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OmrGrader.Core.Licensing;

/// <summary>
/// Client of the grader license API. One method per endpoint; JSON bodies,
/// cancellable, and never throws on a server/network problem.
///
/// Errors: a 5xx (and the kill switch's "api_disabled") becomes
/// <see cref="ApiOutcome.Offline"/> — "the site is down right now, retry later".
/// A 410 <c>device_revoked</c> reply becomes <see cref="ApiOutcome.Revoked"/>.
/// Every other non-success reply is <see cref="ApiOutcome.Rejected"/>.
/// </summary>
public sealed class LicenseApiClient
{
    /// <summary>Production base endpoint.</summary>
    public const string DefaultBaseUrl = "https://grader-portal.example/grader/api/v1/";

    /// <summary>Header carrying the device key on authenticated calls.</summary>
    public const string DeviceKeyHeader = "X-Omr-Device-Key";

    private readonly HttpClient http;

    public LicenseApiClient(HttpClient http)
    {
        this.http = http;
    }

    /// <summary>
    /// The client build's real <see cref="HttpClient"/>, hardened: redirects are
    /// never followed — the endpoint answers every valid request with a direct
    /// status, so a redirect can only be a server trying to appear healthy while
    /// sending the device key elsewhere.
    /// </summary>
    public static HttpClient CreateHttpClient(string baseUrl = DefaultBaseUrl)
    {
        // With redirects off, a 3xx reply comes back as-is, so PostAsync reports it as Rejected
        // or, when its body is empty or not JSON, as Offline.
        var handler = new System.Net.Http.SocketsHttpHandler { AllowAutoRedirect = false };
        return new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(25),
        };
    }

    /// <summary>
    /// The <c>devices</c> array of a <c>device_limit</c> reply as device rows.
    /// </summary>
    public static IReadOnlyList<DeviceInfo> DevicesFrom(string rawJson)
    {
        // A null or empty body, a missing or non-array "devices", or malformed JSON all give an
        // empty list rather than an exception.
        if (string.IsNullOrEmpty(rawJson))
            return Array.Empty<DeviceInfo>();
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            if (!doc.RootElement.TryGetProperty("devices", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return new List<DeviceInfo>();
            // A JSON null array element or literal deserializes to null, hence the fallback to an
            // empty list.
            return JsonSerializer.Deserialize<List<DeviceInfo>>(arr, Json) ?? new List<DeviceInfo>();
        }
        catch (JsonException)
        {
            return Array.Empty<DeviceInfo>();
        }
    }

    /// <summary>POST /activate {email, password, fingerprint, device_name, app_version, os}.</summary>
    public Task<ApiResult<ActivateResponse>> ActivateAsync(
        string email, string password, string fingerprint, string deviceName,
        string appVersion, string os, CancellationToken ct = default)
        => PostAsync<ActivateResponse>("activate", null, new
        {
            email,
            password,
            fingerprint,
            device_name = deviceName,
            app_version = appVersion,
            os,
        }, ct);

    /// <summary>POST /refresh {device_id, fingerprint, app_version, pending} (X-Omr-Device-Key).</summary>
    public Task<ApiResult<RefreshResponse>> RefreshAsync(
        string deviceKey, long deviceId, string fingerprint, string appVersion,
        int pending, CancellationToken ct = default)
        => PostAsync<RefreshResponse>("refresh", deviceKey, new
        {
            device_id = deviceId,
            fingerprint,
            app_version = appVersion,
            pending,
        }, ct);

    /// <summary>POST /sheets/consume {device_id, term, items:[{sheet_id}]} (X-Omr-Device-Key).</summary>
    public Task<ApiResult<ConsumeResponse>> ConsumeAsync(
        string deviceKey, long deviceId, string term, IReadOnlyList<SheetItem> items, CancellationToken ct = default)
        => PostAsync<ConsumeResponse>("sheets/consume", deviceKey, new { device_id = deviceId, term, items }, ct);

    /// <summary>POST /deactivate {device_id, fingerprint} (X-Omr-Device-Key).</summary>
    public Task<ApiResult<DeactivateResponse>> DeactivateAsync(
        string deviceKey, long deviceId, string fingerprint, CancellationToken ct = default)
        => PostAsync<DeactivateResponse>("deactivate", deviceKey, new { device_id = deviceId, fingerprint }, ct);

    /// <summary>
    /// The order of the checks below decides the outcome: transport failure, unparseable body,
    /// revocation, server down or disabled, rejection, then the typed payload.
    /// </summary>
    private async Task<ApiResult<T>> PostAsync<T>(string op, string deviceKey, object body, CancellationToken ct)
        where T : class
    {
        HttpResponseMessage response;
        string raw;
        try
        {
            // The op is resolved against BaseAddress, which must end in "/". For example,
            // ".../api/v1/" plus "sheets/consume" gives ".../api/v1/sheets/consume"; without the
            // slash, "v1" would be replaced.
            using var request = new HttpRequestMessage(HttpMethod.Post, op)
            {
                Content = JsonContent.Create(body, options: Json),
            };
            // Activate passes null, so it sends no device key header.
            if (deviceKey != null)
                request.Headers.Add(DeviceKeyHeader, deviceKey);
            response = await http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read inside the try, so a connection dropped mid-body is also Offline.
            raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        // Any trouble reaching the site means nothing was received — offline,
        // never an auth outcome. A user-initiated cancel is not caught here.
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException or OperationCanceledException)
                                   && !ct.IsCancellationRequested)
        {
            return new ApiResult<T>(ApiOutcome.Offline, null, "network",
                "تعذّر الاتصال بالموقع. تحقّق من الإنترنت وأعد المحاولة.");
        }

        // The response is disposed on every return path below.
        using (response)
        {
            JsonElement doc;
            try
            {
                // Clone detaches the element from the parsed document. An empty body, as a 3xx or
                // 204 may have, throws here and counts as Offline.
                doc = JsonDocument.Parse(raw).RootElement.Clone();
            }
            catch (JsonException)
            {
                return new ApiResult<T>(ApiOutcome.Offline, null, "bad_response",
                    "ردّ الموقع غير مفهوم. أعد المحاولة لاحقًا.");
            }
            // Only a JSON object counts as an envelope; an array or bare value does not.
            if (doc.ValueKind != JsonValueKind.Object)
                return new ApiResult<T>(ApiOutcome.Offline, null, "bad_response",
                    "ردّ الموقع غير مفهوم. أعد المحاولة لاحقًا.");

            // server_time is kept only when it is an integer, so a string or fractional value
            // gives null.
            long? serverTime = doc.TryGetProperty("server_time", out var st) && st.TryGetInt64(out var t) ? t : null;
            string error = doc.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            // Only the server's own Arabic text.
            string message = doc.TryGetProperty("message_ar", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            // Only a literal JSON true counts; "true" or 1 leaves ok false.
            bool ok = doc.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True;

            // Revocation needs both a 410 status and this exact error code. A 410 with any other
            // code falls through to Rejected.
            if (response.StatusCode == HttpStatusCode.Gone && error == "device_revoked")
                return new ApiResult<T>(ApiOutcome.Revoked, null, error,
                    message ?? "أُلغي هذا الجهاز من حسابك. سجّل الدخول من جديد إن أردت.", serverTime, raw);

            // api_disabled means Offline at any status, even 200 with ok true, because it is
            // checked before ok.
            if ((int)response.StatusCode >= 500 || error == "api_disabled")
                return new ApiResult<T>(ApiOutcome.Offline, null, error ?? "server_error",
                    message ?? "الموقع غير متاح الآن. أعد المحاولة لاحقًا.", serverTime, raw);

            // A 2xx with ok false, or ok true under a 4xx, is Rejected.
            if (!ok || !response.IsSuccessStatusCode)
                return new ApiResult<T>(ApiOutcome.Rejected, null, error ?? $"http_{(int)response.StatusCode}",
                    message ?? "رفض الموقع الطلب.", serverTime, raw);

            try
            {
                // The whole envelope, not a nested field, is deserialized into T.
                var data = JsonSerializer.Deserialize<T>(doc, Json);
                return data == null
                    ? new ApiResult<T>(ApiOutcome.Offline, null, "bad_response", "ردّ الموقع غير مفهوم. أعد المحاولة لاحقًا.", serverTime, raw)
                    : new ApiResult<T>(ApiOutcome.Ok, data, null, null, serverTime, raw);
            }
            catch (JsonException)
            {
                return new ApiResult<T>(ApiOutcome.Offline, null, "bad_response",
                    "ردّ الموقع غير مفهوم. أعد المحاولة لاحقًا.", serverTime, raw);
            }
        }
    }

    // Unknown response fields are ignored; null request fields are omitted.
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
