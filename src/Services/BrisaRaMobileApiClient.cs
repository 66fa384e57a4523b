/*
 * Wraps one shared HttpClient for the mobile API endpoints. Each public method builds an absolute
 * URL from the server address in settings and hands it to SafeGetAsync, PostJsonAsync or the
 * multipart upload, and all three end in ReadAsync. Transport and parse failures come back as a
 * MobileApiResponse rather than an exception: either the server's own envelope, or a Fail with
 * code NETWORK, AUTH, HTTP or PARSE. Authentication and company selection live in the client's
 * default headers, so each Apply method affects every later request until it is called again.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BrisaRa.Mobile.Api;

namespace BrisaRa.Mobile.Services;

public sealed class BrisaRaMobileApiClient
{
    /// <summary>
    /// Case-insensitive reading lets both camelCase and PascalCase property names bind, and
    /// camelCase writing shapes the request bodies sent by PostJsonAsync.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly HttpClient _http;
    private readonly AppSettingsService _settings;

    public BrisaRaMobileApiClient(HttpClient http, AppSettingsService settings)
    {
        _http = http;
        _settings = settings;
    }

    /// <summary>
    /// Bearer and cookie authentication are kept exclusive: this drops any Cookie header, and
    /// ApplyAuthCookie clears Authorization. A null or blank token removes Authorization entirely,
    /// so later requests go out unauthenticated.
    /// </summary>
    public void ApplyBearerToken(string? accessToken)
    {
        _http.DefaultRequestHeaders.Remove("Cookie");
        _http.DefaultRequestHeaders.Authorization =
            string.IsNullOrWhiteSpace(accessToken)
                ? null
                : new AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>
    /// The old value is removed first because Add would append a second X-Company-Id value. The
    /// pattern is false for null, zero and negatives, so ApplyCompanyId(0), for example, leaves the
    /// header absent instead of sending 0.
    /// </summary>
    public void ApplyCompanyId(int? companyId)
    {
        _http.DefaultRequestHeaders.Remove("X-Company-Id");
        if (companyId is > 0)
            _http.DefaultRequestHeaders.Add("X-Company-Id", companyId.Value.ToString());
    }

    /// <summary>
    /// The Cookie header replaces bearer auth here. A null or blank value leaves the client with
    /// neither.
    /// </summary>
    public void ApplyAuthCookie(string? cookieHeaderValue)
    {
        _http.DefaultRequestHeaders.Authorization = null;
        _http.DefaultRequestHeaders.Remove("Cookie");
        if (!string.IsNullOrWhiteSpace(cookieHeaderValue))
            _http.DefaultRequestHeaders.Add("Cookie", cookieHeaderValue);
    }

    public Task<MobileApiResponse<MobileOidcConfigDto>> GetOidcConfigAsync(CancellationToken ct = default)
    {
        // ServerUrl is read on every call, so a changed server setting takes effect on the next
        // request.
        var url = $"{_settings.ServerUrl}/api/mobile/v1/auth/oidc-config";
        return SafeGetAsync<MobileOidcConfigDto>(url, ct);
    }

    public Task<MobileApiResponse<MobileTokenResponse>> ExchangeTokenAsync(
        MobileTokenExchangeRequest request,
        CancellationToken ct = default)
    {
        var url = $"{_settings.ServerUrl}/api/mobile/v1/auth/token";
        return PostJsonAsync<MobileTokenResponse>(url, request, ct);
    }

    public Task<MobileApiResponse<MobileUserProfileDto>> GetProfileAsync(CancellationToken ct = default)
    {
        var url = $"{_settings.ServerUrl}/api/mobile/v1/me";
        return SafeGetAsync<MobileUserProfileDto>(url, ct);
    }

    public Task<MobileApiResponse<IReadOnlyList<MobileWorkspaceOptionDto>>> GetWorkspacesAsync(
        CancellationToken ct = default)
    {
        var url = $"{_settings.ServerUrl}/api/mobile/v1/me/workspaces";
        return SafeGetAsync<IReadOnlyList<MobileWorkspaceOptionDto>>(url, ct);
    }

    /// <summary>
    /// Unlike GetWorkspacesAsync, this carries the access token in the JSON body instead of relying
    /// on the Authorization header. LoadWorkspacesAsync tries this call first.
    /// </summary>
    public Task<MobileApiResponse<IReadOnlyList<MobileWorkspaceOptionDto>>> PostWorkspacesAsync(
        string accessToken,
        CancellationToken ct = default)
    {
        var url = $"{_settings.ServerUrl}/api/mobile/v1/auth/workspaces";
        return PostJsonAsync<IReadOnlyList<MobileWorkspaceOptionDto>>(
            url,
            new MobileAccessTokenRequest { AccessToken = accessToken },
            ct);
    }

    public Task<MobileApiResponse<MobileUserProfileDto>> PostProfileAsync(
        string accessToken,
        CancellationToken ct = default)
    {
        var url = $"{_settings.ServerUrl}/api/mobile/v1/auth/profile";
        return PostJsonAsync<MobileUserProfileDto>(
            url,
            new MobileAccessTokenRequest { AccessToken = accessToken },
            ct);
    }

    public Task<MobileApiResponse<MobileLaunchResponse>> CreateLaunchUrlAsync(
        MobileLaunchRequest request,
        CancellationToken ct = default)
    {
        var url = $"{_settings.ServerUrl}/api/mobile/v1/me/launch";
        return PostJsonAsync<MobileLaunchResponse>(url, request, ct);
    }

    public Task<MobileApiResponse<MobileAppConfigDto>> GetConfigAsync(CancellationToken ct = default)
    {
        var url = $"{_settings.ServerUrl}/api/mobile/v1/config";
        return SafeGetAsync<MobileAppConfigDto>(url, ct);
    }

    public async Task<MobileApiResponse<MobileMediaUploadResponse>> UploadReceiptImageAsync(
        Stream stream,
        string fileName,
        string contentType,
        CancellationToken ct = default)
    {
        var url = $"{_settings.ServerUrl}/api/mobile/v1/receipts/upload";
        try
        {
            // The file part belongs to the multipart content, which disposes it together with
            // itself at the end of this scope.
            using var content = new MultipartFormDataContent();
            var file = new StreamContent(stream);
            file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            content.Add(file, "file", fileName);
            using var resp = await _http.PostAsync(url, content, ct);
            return await ReadAsync<MobileMediaUploadResponse>(resp, ct);
        }
        catch (Exception ex)
        {
            // Cancellation through ct is caught here too and reported as a NETWORK failure rather
            // than rethrown.
            AuthDiagnosticLog.Error($"POST {url}: {ex}");
            return MobileApiResponse<MobileMediaUploadResponse>.Fail(
                "NETWORK",
                MobileNetworkError.Format(ex, _settings.ServerUrl));
        }
    }

    public Task<MobileApiResponse<Api.Receipts.ReceiptScanPreviewDto>> ScanAsync(
        string cdnUrl,
        CancellationToken ct = default)
    {
        var url = $"{_settings.ServerUrl}/api/mobile/v1/receipts/scan";
        return PostJsonAsync<Api.Receipts.ReceiptScanPreviewDto>(
            url,
            new Api.Receipts.ReceiptScanFromUrlRequest { CdnUrl = cdnUrl },
            ct);
    }

    public Task<MobileApiResponse<Api.Receipts.ReceiptScanConfirmResponse>> ConfirmAsync(
        Guid scanId,
        Api.Receipts.ReceiptScanConfirmRequest request,
        CancellationToken ct = default)
    {
        // The Guid goes into the path in its default hyphenated form.
        var url = $"{_settings.ServerUrl}/api/mobile/v1/receipts/scan/{scanId}/confirm";
        return PostJsonAsync<Api.Receipts.ReceiptScanConfirmResponse>(url, request, ct);
    }

    /// <summary>
    /// Shared GET path: any exception from sending or reading, cancellation included, is logged
    /// with the URL. It then becomes a NETWORK failure whose message MobileNetworkError builds from
    /// the exception and the server address.
    /// </summary>
    private async Task<MobileApiResponse<T>> SafeGetAsync<T>(string url, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(url, ct);
            return await ReadAsync<T>(resp, ct);
        }
        catch (Exception ex)
        {
            AuthDiagnosticLog.Error($"GET {url}: {ex}");
            return MobileApiResponse<T>.Fail("NETWORK", MobileNetworkError.Format(ex, _settings.ServerUrl));
        }
    }

    /// <summary>
    /// Same as SafeGetAsync but for POST. The body object is serialized with JsonOpts, so its
    /// properties go out in camelCase.
    /// </summary>
    private async Task<MobileApiResponse<T>> PostJsonAsync<T>(string url, object body, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync(url, body, JsonOpts, ct);
            return await ReadAsync<T>(resp, ct);
        }
        catch (Exception ex)
        {
            AuthDiagnosticLog.Error($"POST {url}: {ex}");
            return MobileApiResponse<T>.Fail("NETWORK", MobileNetworkError.Format(ex, _settings.ServerUrl));
        }
    }

    /// <summary>
    /// The body is read as text once and tried as the API envelope whatever the status code, so a
    /// 4xx or 5xx that carries a proper envelope is returned as the server wrote it. Only bodies
    /// that are not JSON, or are the literal null, fall through to the status checks below.
    /// </summary>
    private static async Task<MobileApiResponse<T>> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        var body = await resp.Content.ReadAsStringAsync(ct);
        try
        {
            var parsed = JsonSerializer.Deserialize<MobileApiResponse<T>>(body, JsonOpts);
            if (parsed is not null)
                return parsed;
        }
        catch
        {
            // gövde JSON değilse aşağıda genel hata
        }

        if (!resp.IsSuccessStatusCode)
        {
            try
            {
                var apiError = JsonSerializer.Deserialize<MobileApiResponse<T>>(body, JsonOpts);
                if (apiError is not null && !apiError.Success && !string.IsNullOrWhiteSpace(apiError.ErrorMessage))
                    return apiError;
            }
            catch
            {
                // yok say
            }

            // A status that IsHttpUnauthorized accepts becomes AUTH, which the navigator treats as
            // an ended session.
            if (MobileApiAuthHelper.IsHttpUnauthorized(resp.StatusCode))
            {
                return MobileApiResponse<T>.Fail(
                    "AUTH",
                    "Oturum süresi doldu. Lütfen yeniden giriş yapın.");
            }

            // Example: a 502 whose body is a 1000-character HTML page gives "HTTP 502: " followed
            // by the first 300 characters of that page.
            return MobileApiResponse<T>.Fail(
                "HTTP",
                $"HTTP {(int)resp.StatusCode}: {Truncate(body, 300)}");
        }

        // A success status whose body is not an envelope, such as an empty reply that fails
        // deserialization, ends here as PARSE.
        return MobileApiResponse<T>.Fail("PARSE", "Sunucu yanıtı okunamadı.");
    }

    /// <summary>
    /// Keeps the first max characters and returns shorter strings unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max];
}
