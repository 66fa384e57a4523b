/*
 * Tests the rules underneath the user flows: how callback query values and OAuth errors are read,
 * how exception chains become user messages, and how a callback reaches its waiter and is checked.
 * It also covers workspace-list fallbacks, sign-in off Android, and the compatibility check.
 * Parsing cases call the static helpers directly. The others start AppHarness and steer the server
 * through app.Fault, which returns a status and body to send in place of the real answer, or null
 * to let the request through.
 */
using System.Net.Security;
using System.Security.Authentication;
using BrisaRa.Mobile.Services;
using Xunit;

namespace BrisaRa.Mobile.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// The first row shows that keys match regardless of case, the first match wins, and %2F is
    /// decoded to "/". The other rows show a "+" is kept rather than turned into a space, a bare
    /// flag is skipped, an empty value gives "", and a missing key gives null.
    /// </summary>
    [Theory]
    [InlineData("brisara://auth/callback?Code=a%2Fb&code=second", "code", "a/b")]
    [InlineData("brisara://auth/callback?flag&state=x+y", "state", "x+y")]
    [InlineData("brisara://auth/callback?state=", "state", "")]
    [InlineData("brisara://auth/callback", "code", null)]
    public void OidcUriParser_FirstCaseInsensitiveMatch_Decoded_PlusKept(string uri, string key, string? expected) =>
        Assert.Equal(expected, OidcUriParser.GetQueryParam(new Uri(uri), key));

    /// <summary>
    /// An error and its description are joined with ": ", and an empty description leaves the error
    /// alone. A whitespace-only error counts as no error, even when a code is present.
    /// </summary>
    [Theory]
    [InlineData("brisara://auth/callback?error=access_denied&error_description=Kullan%C4%B1c%C4%B1%20reddetti", "access_denied: Kullanıcı reddetti")]
    [InlineData("brisara://auth/callback?error=invalid_request&error_description=", "invalid_request")]
    [InlineData("brisara://auth/callback?error=%20&code=abc", null)]
    public void OidcUriParser_OAuthError_WithOrWithoutDescription(string uri, string? expected) =>
        Assert.Equal(expected, OidcUriParser.GetOAuthError(new Uri(uri)));

    [Fact]
    public void MobileNetworkError_MapsTheInnermostCause()
    {
        // The innermost AuthenticationException decides the result: the SSL message, which names
        // the host when a URL is given.
        var ssl = new HttpRequestException("outer", new AuthenticationException("tls"));
        Assert.StartsWith("“api.brisara.tr” ile güvenli bağlantı kurulamadı.", MobileNetworkError.Format(ssl, "https://api.brisara.tr/x"));
        Assert.StartsWith("Güvenli bağlantı (SSL) kurulamadı.", MobileNetworkError.Format(ssl));
        Assert.StartsWith("Sunucu yanıt vermedi (zaman aşımı).", MobileNetworkError.Format(new TaskCanceledException()));
        Assert.Equal("“10.0.0.5” adresine ulaşılamadı. Sunucu ayarlarından adresi doğrulayın.",
            MobileNetworkError.Format(new HttpRequestException("refused"), "http://10.0.0.5:5080"));
        // A blank URL gives the generic unreachable message.
        Assert.StartsWith("Sunucuya ulaşılamadı.", MobileNetworkError.Format(new HttpRequestException("refused"), " "));
        // A socket error two levels deep still maps to unreachable.
        Assert.StartsWith("Sunucuya ulaşılamadı.", MobileNetworkError.Format(
            new HttpRequestException("outer", new IOException("io", new System.Net.Sockets.SocketException(111)))));
        Assert.StartsWith("Güvenli bağlantı (SSL) kurulamadı.", MobileNetworkError.Format(
            new HttpRequestException("outer", new AuthenticationException("tls", new Exception("SSL connect error")))));
        // An exception type with no mapping returns its own Message; its inner exception is
        // ignored.
        Assert.Equal("boom", MobileNetworkError.Format(new InvalidOperationException("boom", new Exception("inner"))));
    }

    [Fact]
    public async Task Callback_ReachesTheLatestWaiter_StateMismatchAndOAuthError_FailWithTheirMessage()
    {
        await using var app = await AppHarness.StartAsync();
        var login = app.Service<OidcLoginService>();
        // A saved verifier and state give the callback checks something to compare against.
        OidcPkceStore.Save("verifier", "saved-state");

        using var earlier = new CancellationTokenSource();
        // Two waiters are registered and the earlier one is cancelled; the link must still reach
        // the later one.
        _ = OidcCallbackBridge.WaitForCallbackAsync(earlier.Token);
        var latest = OidcCallbackBridge.WaitForCallbackAsync(CancellationToken.None);
        earlier.Cancel();
        var link = new Uri("brisara://auth/callback?code=abc&state=other");
        OidcCallbackBridge.TryComplete(link);
        Assert.Equal(link, await latest);
        // State "other" does not match "saved-state", so completion fails with the state message.
        Assert.Equal((false, "Güvenlik doğrulaması başarısız (state)."), await login.TryCompletePendingCallbackAsync());

        // With a matching state, the error parameter wins over the code. The verifier stays stored
        // and no token exchange is made.
        OidcCallbackBridge.TryComplete(new Uri("brisara://auth/callback?code=abc&error=access_denied&error_description=Reddedildi&state=saved-state"));
        Assert.Equal((false, "access_denied: Reddedildi"), await login.TryCompletePendingCallbackAsync());
        Assert.Equal("verifier", OidcPkceStore.GetVerifier());
        Assert.DoesNotContain("POST /api/mobile/v1/auth/token", app.Requests);
    }

    [Fact]
    public async Task Callback_MissingVerifier_FailsWithoutSession_RefreshesProfileWithOne()
    {
        await using var app = await AppHarness.StartAsync("mehmet@ornek.com.tr");
        var login = app.Service<OidcLoginService>();
        OidcCallbackBridge.TryComplete(new Uri("brisara://auth/callback?code=abc"));
        // No verifier is stored yet, so completion fails and no session is created.
        var (ok, error) = await login.TryCompletePendingCallbackAsync();
        Assert.False(ok);
        Assert.StartsWith("Oturum doğrulama verisi kayboldu.", error);

        app.Run("tap Giriş", "tap Uygulamaya Giriş", "wait (AppWebPage)");
        app.Requests.Clear();
        // With a session already in place, a pending callback succeeds by only refreshing the
        // profile: exactly one GET to /me and no token request.
        OidcCallbackBridge.TryComplete(new Uri("brisara://auth/callback?code=used-before"));
        Assert.Equal((true, null), await login.TryCompletePendingCallbackAsync());
        Assert.Equal(["GET /api/mobile/v1/me"], app.Requests);
    }

    [Fact]
    public async Task SignIn_OffAndroid_GoesThroughWebAuthenticator()
    {
        await using var app = await AppHarness.StartAsync("mehmet@ornek.com.tr", DevicePlatform.iOS);
        app.Run("tap Giriş", "tap Uygulamaya Giriş", "wait (AppWebPage)");
        // On iOS, sign-in skips the system-browser launch and callback-received log lines written
        // by the Android path.
        Assert.DoesNotContain("sistem tarayıcısı açılıyor", AuthDiagnosticLog.GetText());
        Assert.DoesNotContain("Callback alındı", AuthDiagnosticLog.GetText());
    }

    [Fact]
    public async Task WorkspaceList_FallsBackPostGetCache_AndStopsAtUnauthorized()
    {
        await using var app = await AppHarness.SignedInAsync("ayse@ornek.com.tr", "(WorkspaceSelectPage)");
        var navigator = app.Service<MobileWorkspaceNavigator>();
        // Runs the navigator from within app.OnUi against the current shell's navigation.
        Task<bool> Open() => app.OnUi(() => navigator.OpenWorkspaceAsync(Shell.Current.Navigation));
        var failed = (500, (object)new { success = false, errorCode = "DB", errorMessage = "db down" });
        string[] Lists() => app.Requests.Where(r => r.EndsWith("workspaces")).ToArray();

        // Only the POST fails, so the GET fallback supplies the list.
        app.Fault = ctx => ctx.Request.Path.Value!.EndsWith("auth/workspaces") ? failed : null;
        app.Requests.Clear();
        Assert.True(await Open());
        Assert.Equal(["POST /api/mobile/v1/auth/workspaces", "GET /api/mobile/v1/me/workspaces"], Lists());

        // When both calls fail, the two workspaces cached at sign-in are used and the fallback is
        // logged.
        app.Fault = ctx => ctx.Request.Path.Value!.EndsWith("workspaces") ? failed : null;
        Assert.True(await Open());
        Assert.Contains("önbellekten 2 paket", AuthDiagnosticLog.GetText());

        // A 401 on the POST stops at once: no GET fallback, the session is signed out, the cache
        // is cleared, and an expiry alert is shown.
        app.Fault = ctx => ctx.Request.Path.Value!.EndsWith("auth/workspaces")
            ? (401, new { success = false, errorCode = "AUTH", errorMessage = "expired" })
            : null;
        app.Requests.Clear();
        Assert.False(await Open());
        Assert.Equal(["POST /api/mobile/v1/auth/workspaces"], Lists());
        Assert.False(app.Service<AuthSessionService>().IsLoggedIn);
        Assert.Null(app.Service<AuthSessionService>().CachedWorkspaces);
        app.Run("wait [alert] Oturum süresi doldu: Lütfen yeniden giriş yapın.");
    }

    [Fact]
    public async Task OpenWorkspace_NoWorkspacesOrUnknownToken_Alerts()
    {
        // This user has no workspaces, so an alert appears after sign-in.
        await using var app = await AppHarness.SignedInAsync("zeynep@ornek.com.tr", "[alert] Paket bulunamadı");

        // The restarted server no longer accepts the session's token, so opening the workspaces
        // ends the session.
        await app.RestartServerAsync("zeynep@ornek.com.tr");
        app.Run("tap Paketlerim", "wait [alert] Oturum süresi doldu");
        Assert.False(app.Service<AuthSessionService>().IsLoggedIn);
    }

    [Fact]
    public async Task Compatibility_FromServerConfig()
    {
        await using var app = await AppHarness.StartAsync();
        var compatibility = app.Service<MobileCompatibilityService>();
        // Serves a config with the given API and minimum app version. The app reports 1.0.0 and
        // API v1.
        async Task<MobileCompatibilityStatus> With(string api, string min)
        {
            app.Fault = ctx => ctx.Request.Path.Value!.EndsWith("/config")
                ? (200, new { success = true, data = new { serverVersion = "3.0", apiVersion = api, minAppVersion = min } })
                : null;
            return await compatibility.CheckAsync();
        }

        Assert.Equal(MobileCompatibilityStatus.Ok, await With("1", "1.0.0"));
        // "1.0" matches API 1, and a minimum of 0.9 is below the app's version.
        Assert.Equal(MobileCompatibilityStatus.Ok, await With("1.0", "0.9"));
        // A newer minor API version only recommends an update.
        Assert.Equal(MobileCompatibilityStatus.UpdateRecommended, await With("1.1", "1.0"));
        // API 2 together with a minimum of 1.0.1, which is above the app's 1.0.0, requires an
        // update.
        Assert.Equal(MobileCompatibilityStatus.UpdateRequired, await With("2", "1.0.1"));
        Assert.Equal("3.0", compatibility.LastConfig!.ServerVersion);

        // A 503 with a plain-text body counts as unreachable and clears the last config.
        app.Fault = _ => (503, "bakımda");
        Assert.Equal(MobileCompatibilityStatus.Unreachable, await compatibility.CheckAsync());
        Assert.Null(compatibility.LastConfig);
    }
}
