/*
 * Runs an OpenID Connect authorization-code login with PKCE against a server whose endpoints come
 * from the API client, then stores the resulting tokens, profile, company and workspaces in the
 * session. LoginCoreAsync builds the authorize URL, saves the verifier and state to persistent
 * preferences, and obtains a callback URI. On Android that URI comes from the system browser plus
 * a callback bridge and a fallback poll; elsewhere it comes from WebAuthenticator. Every path ends
 * in CompleteAuthorizationAsync, which validates the callback and exchanges the code. A single
 * static semaphore lets only one login or callback completion run at a time, across all instances.
 */
using BrisaRa.Mobile.Api;

namespace BrisaRa.Mobile.Services;

public sealed class OidcLoginService
{
    /// <summary>
    /// Static, so the one-at-a-time rule holds even if several service instances exist.
    /// </summary>
    private static readonly SemaphoreSlim AuthGate = new(1, 1);

    private readonly BrisaRaMobileApiClient _api;
    private readonly AuthSessionService _session;
    private readonly AppSettingsService _settings;

    public OidcLoginService(BrisaRaMobileApiClient api, AuthSessionService session, AppSettingsService settings)
    {
        _api = api;
        _session = session;
        _settings = settings;
    }

    /// <summary>Uygulama ön plandayken gelen callback'i işle.</summary>
    public async Task<(bool Success, string? Error)> TryCompletePendingCallbackAsync(CancellationToken ct = default)
    {
        // The callback is taken from the bridge before the gate is awaited; a null result means
        // nothing is pending and returns (false, null) without an error message.
        var pending = OidcCallbackBridge.ConsumePendingCallback();
        if (pending is null)
            return (false, null);

        await AuthGate.WaitAsync(ct);
        try
        {
            AuthDiagnosticLog.Info("Bekleyen callback işleniyor…");
            return await CompleteAuthorizationAsync(pending, ct);
        }
        catch (Exception ex)
        {
            AuthDiagnosticLog.Error(ex.ToString());
            return (false, MobileNetworkError.Format(ex, _settings.ServerUrl));
        }
        finally
        {
            AuthGate.Release();
        }
    }

    public async Task<(bool Success, string? Error)> LoginAsync(CancellationToken ct = default)
    {
        // A zero timeout makes a second concurrent login fail at once with a message instead of
        // queueing behind the first.
        if (!await AuthGate.WaitAsync(0, ct))
            return (false, "Giriş işlemi zaten devam ediyor. Lütfen bekleyin.");

        try
        {
            // A callback left over from an earlier browser round trip is completed instead of
            // starting a new authorization.
            var pending = OidcCallbackBridge.ConsumePendingCallback();
            if (pending is not null)
            {
                AuthDiagnosticLog.Info("Önceki oturumdan callback bulundu.");
                return await CompleteAuthorizationAsync(pending, ct);
            }

            return await LoginCoreAsync(ct);
        }
        finally
        {
            AuthGate.Release();
        }
    }

    private async Task<(bool Success, string? Error)> LoginCoreAsync(CancellationToken ct)
    {
        AuthDiagnosticLog.Info("Giriş başladı. Sunucu: " + _settings.ServerUrl);

        var configResponse = await _api.GetOidcConfigAsync(ct);
        if (!configResponse.Success || configResponse.Data is null)
        {
            AuthDiagnosticLog.Error(configResponse.ErrorMessage ?? "OIDC config alınamadı");
            return (false, configResponse.ErrorMessage ?? "OIDC yapılandırması alınamadı.");
        }

        var config = configResponse.Data;
        AuthDiagnosticLog.Info($"OIDC client={config.ClientId}, redirect={config.RedirectUri}");

        var verifier = GenerateCodeVerifier();
        var challenge = CreateCodeChallenge(verifier);
        // Thirty-two hex digits with no dashes; this value is saved and later compared ordinally
        // with the callback's state.
        var state = Guid.NewGuid().ToString("N");
        // Persisted before the browser opens so the verifier and state are still available when
        // the callback arrives after a process restart.
        OidcPkceStore.Save(verifier, state);

        try
        {
            // Each value is percent-escaped and joined with '&'; the challenge method is fixed to
            // S256 to match CreateCodeChallenge.
            var authUrl = new UriBuilder(config.AuthorizationEndpoint)
            {
                Query = string.Join(
                    "&",
                    $"client_id={Uri.EscapeDataString(config.ClientId)}",
                    $"redirect_uri={Uri.EscapeDataString(config.RedirectUri)}",
                    "response_type=code",
                    $"scope={Uri.EscapeDataString(config.Scopes)}",
                    $"state={Uri.EscapeDataString(state)}",
                    $"code_challenge={Uri.EscapeDataString(challenge)}",
                    "code_challenge_method=S256")
            }.Uri;

            Uri callbackUri;
            if (DeviceInfo.Platform == DevicePlatform.Android)
                callbackUri = await AuthenticateViaBrowserAsync(authUrl, new Uri(config.RedirectUri), ct);
            else
                callbackUri = await AuthenticateViaWebAuthenticatorAsync(authUrl, new Uri(config.RedirectUri), ct);

            // Both platform paths return a callback URI in the same query form, so one completion
            // routine handles both.
            return await CompleteAuthorizationAsync(callbackUri, ct);
        }
        catch (Exception ex)
        {
            AuthDiagnosticLog.Error(ex.ToString());
            // Errors from the browser flow, including the timeout message, surface to the caller
            // as the exception message.
            return (false, ex.Message);
        }
    }

    /// <summary>Android: Chrome → brisara://auth/callback; uygulama ön plandayken + yedek poll.</summary>
    private async Task<Uri> AuthenticateViaBrowserAsync(Uri authUrl, Uri expectedCallback, CancellationToken ct)
    {
        AuthDiagnosticLog.Info("Android: sistem tarayıcısı açılıyor (WebAuthenticator devre dışı).");

        // Linked to the caller's token, so either caller cancellation or the eight-minute limit
        // ends both waits.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(8));

        // The bridge wait starts before the browser opens, so it is already listening when the
        // browser returns.
        var waitTask = OidcCallbackBridge.WaitForCallbackAsync(timeout.Token);
        await Browser.Default.OpenAsync(authUrl, BrowserLaunchMode.SystemPreferred);

        try
        {
            // The bridge's live signal and the 300 ms poll of the stored callback race; whichever
            // yields a URI first is used.
            var winner = await Task.WhenAny(waitTask, PollStoredCallbackAsync(timeout.Token));
            var callbackUri = await winner;
            // The loser stops here, so a poll left running cannot take a later callback; the live
            // callback's stored copy, which that poll would have taken, goes too.
            timeout.Cancel();
            if (winner == waitTask)
                OidcCallbackBridge.ConsumePendingCallback();
            if (!OidcCallbackBridge.IsCallbackUri(callbackUri))
                throw new InvalidOperationException("Beklenmeyen geri dönüş adresi.");

            return callbackUri;
        }
        catch (OperationCanceledException)
        {
            // Cancellation or timeout gets one last look at the stored callback before failing.
            var stored = OidcCallbackBridge.ConsumePendingCallback();
            if (stored is not null)
            {
                AuthDiagnosticLog.Info("Zaman aşımı sonrası kayıtlı callback bulundu.");
                return stored;
            }

            throw new InvalidOperationException(
                "Giriş tamamlanmadı. Google girişinden sonra 'BrisaRa'ye dön' veya bildirime dokunun. OnePlus'ta son uygulamalar listesinden BrisaRa'yi seçmeyi deneyin.");
        }
    }

    /// <summary>
    /// Checks the stored callback every 300 ms, so the eight-minute window allows up to about 1,600
    /// checks.
    /// </summary>
    private static async Task<Uri> PollStoredCallbackAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var uri = OidcCallbackBridge.ConsumePendingCallback();
            if (uri is not null)
            {
                AuthDiagnosticLog.Info("Kayıtlı callback poll ile alındı.");
                return uri;
            }

            await Task.Delay(300, ct);
        }

        // Task.Delay throws on cancellation itself; this line only runs if cancellation lands
        // between a check and the next delay.
        throw new OperationCanceledException(ct);
    }

    private static async Task<Uri> AuthenticateViaWebAuthenticatorAsync(Uri authUrl, Uri callbackUrl, CancellationToken ct)
    {
        Microsoft.Maui.Authentication.WebAuthenticatorResult result;
        try
        {
            result = await Microsoft.Maui.Authentication.WebAuthenticator.Default.AuthenticateAsync(
                new Microsoft.Maui.Authentication.WebAuthenticatorOptions
                {
                    Url = authUrl,
                    CallbackUrl = callbackUrl
                });
        }
        catch (TaskCanceledException)
        {
            // A cancelled authenticator task becomes a readable "cancelled" error for
            // LoginCoreAsync to return.
            throw new InvalidOperationException("Giriş iptal edildi.");
        }

        var oauthError = GetWebAuthError(result);
        if (oauthError is not null)
            throw new InvalidOperationException(oauthError);

        var code = GetWebAuthCode(result);
        if (string.IsNullOrWhiteSpace(code))
            throw new InvalidOperationException("Yetkilendirme kodu alınamadı.");

        var query = "?code=" + Uri.EscapeDataString(code);
        var state = GetWebAuthProperty(result, "state");
        if (!string.IsNullOrEmpty(state))
            query += "&state=" + Uri.EscapeDataString(state);

        return new Uri($"{callbackUrl.Scheme}://{callbackUrl.Host}{callbackUrl.AbsolutePath}{query}");
    }

    /// <summary>
    /// Checks run in a fixed order: provider error, then code, then state, then verifier; each
    /// failure returns early and leaves the stored PKCE data in place.
    /// </summary>
    private async Task<(bool Success, string? Error)> CompleteAuthorizationAsync(Uri callbackUri, CancellationToken ct)
    {
        var oauthError = OidcUriParser.GetOAuthError(callbackUri);
        if (oauthError is not null)
        {
            AuthDiagnosticLog.Error(oauthError);
            return (false, oauthError);
        }

        var code = OidcUriParser.GetQueryParam(callbackUri, "code");
        if (string.IsNullOrWhiteSpace(code))
        {
            AuthDiagnosticLog.Error($"Callback'te code yok. Uri: {callbackUri}");
            return (false, "Yetkilendirme kodu alınamadı. Identity Server redirect URI: brisara://auth/callback olmalı.");
        }

        var state = OidcUriParser.GetQueryParam(callbackUri, "state");
        var savedState = OidcPkceStore.GetState();
        // The state check is skipped when no state is stored; otherwise the state must match
        // exactly and case-sensitively.
        if (!string.IsNullOrEmpty(savedState) && !string.Equals(state, savedState, StringComparison.Ordinal))
        {
            AuthDiagnosticLog.Error("state uyuşmuyor");
            return (false, "Güvenlik doğrulaması başarısız (state).");
        }

        var storedVerifier = OidcPkceStore.GetVerifier();
        if (string.IsNullOrEmpty(storedVerifier))
        {
            // With no verifier but an existing session, the callback is treated as already used:
            // the profile is refreshed and success is reported, with the profile error message if
            // that call fails.
            if (_session.IsLoggedIn)
            {
                AuthDiagnosticLog.Info("PKCE verifier yok; mevcut oturum — profil yenileniyor.");
                _api.ApplyBearerToken(_session.AccessToken);
                var existingProfile = await _api.GetProfileAsync(ct);
                if (existingProfile.Success && existingProfile.Data is not null)
                    await _session.SetUserDisplayAsync(existingProfile.Data.DisplayName, existingProfile.Data.Email);

                return (true, existingProfile.Success ? null : existingProfile.ErrorMessage);
            }

            AuthDiagnosticLog.Error("PKCE verifier bulunamadı");
            return (false, "Oturum doğrulama verisi kayboldu. Lütfen tekrar giriş yapın (uygulamayı arada kapatmayın).");
        }

        AuthDiagnosticLog.Info("Token exchange isteniyor…");

        var configResponse = await _api.GetOidcConfigAsync(ct);
        // The configuration is fetched again for the redirect URI; if that call fails, the literal
        // callback address is used.
        var redirectUri = configResponse.Data?.RedirectUri ?? "brisara://auth/callback";

        var tokenResponse = await _api.ExchangeTokenAsync(new MobileTokenExchangeRequest
        {
            Code = code,
            CodeVerifier = storedVerifier,
            RedirectUri = redirectUri
        }, ct);

        if (!tokenResponse.Success || tokenResponse.Data is null)
        {
            var err = tokenResponse.ErrorMessage ?? "Token alınamadı.";
            AuthDiagnosticLog.Error(err);
            return (false, err + " (Mobil istemci + PKCE + redirect URI kontrol edin.)");
        }

        AuthDiagnosticLog.Info("Token alındı, oturum kaydediliyor…");

        var token = tokenResponse.Data;
        await _session.SaveTokensAsync(token.AccessToken, token.RefreshToken);
        // The new bearer token is applied before the profile and workspace calls that follow.
        _api.ApplyBearerToken(token.AccessToken);

        if (token.Workspaces is { Count: > 0 })
            await _session.SetWorkspacesAsync(token.Workspaces);

        var profileData = token.Profile;
        if (profileData is null)
        {
            // Without a profile in the token response, a GET is tried first, then a POST carrying
            // the access token if the GET fails.
            var fetched = await _api.GetProfileAsync(ct);
            if (!fetched.Success && !string.IsNullOrWhiteSpace(token.AccessToken))
                fetched = await _api.PostProfileAsync(token.AccessToken, ct);

            profileData = fetched.Data;
            if (!fetched.Success)
                AuthDiagnosticLog.Error(fetched.ErrorMessage ?? "Profil alınamadı.");
        }

        if (profileData is not null)
        {
            await _session.SetUserDisplayAsync(profileData.DisplayName, profileData.Email);
            // The company id is stored and applied only when it is present and greater than zero.
            if (profileData.SelectedCompanyId is { } cid and > 0)
            {
                await _session.SetCompanyIdAsync(cid);
                _api.ApplyCompanyId(cid);
            }
            AuthDiagnosticLog.Info("Profil OK: " + profileData.Email);
        }

        // Workspaces are requested separately only when the token response carried none; an empty
        // server list is logged but not treated as an error.
        if (token.Workspaces is not { Count: > 0 })
        {
            var wsResponse = await _api.PostWorkspacesAsync(token.AccessToken, ct);
            if (wsResponse.Success && wsResponse.Data is { Count: > 0 })
            {
                await _session.SetWorkspacesAsync(wsResponse.Data);
                AuthDiagnosticLog.Info($"Girişte {wsResponse.Data.Count} paket yüklendi.");
            }
            else if (!wsResponse.Success)
            {
                AuthDiagnosticLog.Error("Girişte paket listesi: " + wsResponse.ErrorCode + " " + wsResponse.ErrorMessage);
            }
            else
            {
                AuthDiagnosticLog.Info("Girişte aktif paket/şirket bulunamadı (sunucu boş liste).");
            }
        }
        else
        {
            AuthDiagnosticLog.Info($"Token ile {token.Workspaces.Count} paket geldi.");
        }

        // Reached only after a successful exchange, so the verifier and state are single-use.
        OidcPkceStore.Clear();

        // A missing profile still counts as success, but the caller gets an informational message.
        return (true, profileData is null ? "Giriş tamam; profil bilgisi alınamadı." : null);
    }

    private static string? GetWebAuthError(Microsoft.Maui.Authentication.WebAuthenticatorResult result)
    {
        var error = GetWebAuthProperty(result, "error");
        if (string.IsNullOrWhiteSpace(error))
            return null;

        var description = GetWebAuthProperty(result, "error_description");
        // Combines the error and its description as "error: description", or returns the error
        // alone.
        return string.IsNullOrWhiteSpace(description) ? error : $"{error}: {description}";
    }

    private static string? GetWebAuthCode(Microsoft.Maui.Authentication.WebAuthenticatorResult result)
        => GetWebAuthProperty(result, "code");

    /// <summary>Sağlayıcılara göre anahtar büyük/küçük harf farkını tolere eder.</summary>
    private static string? GetWebAuthProperty(Microsoft.Maui.Authentication.WebAuthenticatorResult result, string key)
    {
        // An exact key with a non-blank value wins; otherwise the first key that matches
        // case-insensitively is returned, even if its value is blank.
        if (result.Properties.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            return value;

        foreach (var prop in result.Properties)
        {
            if (prop.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                return prop.Value;
        }

        return null;
    }

    private static string GenerateCodeVerifier()
    {
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // Thirty-two random bytes give 44 Base64 characters with one '=' pad; trimming the pad and
        // swapping '+' and '/' leaves a 43-character base64url verifier.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static string CreateCodeChallenge(string verifier)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier));
        // The SHA-256 of the verifier's ASCII bytes is 32 bytes, which also encodes to 43
        // base64url characters after the same trimming.
        return Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
