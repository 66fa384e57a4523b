/*
 * Drives the step from a logged-in session to an opened web workspace. OpenWorkspaceAsync checks
 * the token through the session coordinator, loads the workspace list with fallbacks, and then
 * either launches the only workspace or pushes a picker. LaunchAndOpenWebAsync asks the server for
 * a launch URL and shows it in a modal web page. Token, company and cached list are read from and
 * written to AuthSessionService, and header state is pushed into the shared API client. An
 * unauthorized answer from the list or launch request ends the session and shows the same re-login
 * alert.
 */
using Microsoft.Extensions.DependencyInjection;
using BrisaRa.Mobile.Api;
using BrisaRa.Mobile.Pages;

namespace BrisaRa.Mobile.Services;

public sealed class MobileWorkspaceNavigator
{
    private readonly BrisaRaMobileApiClient _api;
    private readonly AuthSessionService _session;
    private readonly MobileSessionCoordinator _sessionCoordinator;
    private readonly IServiceProvider _services;

    public MobileWorkspaceNavigator(
        BrisaRaMobileApiClient api,
        AuthSessionService session,
        MobileSessionCoordinator sessionCoordinator,
        IServiceProvider services)
    {
        _api = api;
        _session = session;
        _sessionCoordinator = sessionCoordinator;
        _services = services;
    }

    /// <summary>
    /// Tries GET me with the client's headers first and, if that fails, POST auth/profile with the
    /// stored token in the body. Any remaining failure returns quietly with the session unchanged.
    /// The company is overwritten only by a positive id, so a profile without one keeps the
    /// previous selection.
    /// </summary>
    public async Task RefreshProfileAsync(CancellationToken ct = default)
    {
        if (!_session.IsLoggedIn)
            return;

        var profile = await _api.GetProfileAsync(ct);
        if (!profile.Success || profile.Data is null)
        {
            if (!string.IsNullOrWhiteSpace(_session.AccessToken))
                profile = await _api.PostProfileAsync(_session.AccessToken, ct);
        }

        if (!profile.Success || profile.Data is null)
            return;

        await _session.SetUserDisplayAsync(profile.Data.DisplayName, profile.Data.Email);
        if (profile.Data.SelectedCompanyId is int cid && cid > 0)
        {
            await _session.SetCompanyIdAsync(cid);
            _api.ApplyCompanyId(cid);
        }
    }

    public async Task<bool> OpenWorkspaceAsync(
        INavigation navigation,
        CancellationToken ct = default)
    {
        if (!_session.IsLoggedIn)
            return false;

        // A token that the server refused ends the session and stops here, before any workspace
        // request, so the user is asked to sign in again; a check that only failed (offline, server
        // error) keeps the session and goes on to the list, whose cache serves when offline.
        if (!await _sessionCoordinator.EnsureAccessTokenValidAsync(ct) && !_session.IsLoggedIn)
        {
            var sessionPage = GetHostPage(navigation);
            if (sessionPage is not null)
                await sessionPage.DisplayAlert("Oturum süresi doldu", "Lütfen yeniden giriş yapın.", "Tamam");
            return false;
        }

        // Puts the current token on the client, since it may have changed during the check above.
        // This also removes any Cookie header set earlier.
        _api.ApplyBearerToken(_session.AccessToken);

        var workspaces = await LoadWorkspacesAsync(ct);
        // Checked before the generic failure below, so that a refused token ends the session
        // instead of showing the no-workspace alert.
        if (MobileApiAuthHelper.IsUnauthorized(workspaces))
        {
            await _sessionCoordinator.InvalidateAsync(ct);
            var authPage = GetHostPage(navigation);
            if (authPage is not null)
                await authPage.DisplayAlert("Oturum süresi doldu", "Lütfen yeniden giriş yapın.", "Tamam");
            return false;
        }

        if (!workspaces.Success || workspaces.Data is null || workspaces.Data.Count == 0)
        {
            var page = GetHostPage(navigation);
            if (page is not null)
                await page.DisplayAlert("Paket bulunamadı",
                    workspaces.ErrorMessage ?? "Aktif abonelik veya şirket bulunamadı. Masaüstünden paket seçimini tamamlayın.",
                    "Tamam");
            return false;
        }

        // One workspace skips the picker, and two or more go to WorkspaceSelectPage, which gets
        // its options before it is pushed. The method returns true only when a page was pushed,
        // here or in LaunchAndOpenWebAsync.
        if (workspaces.Data.Count == 1)
            return await LaunchAndOpenWebAsync(navigation, workspaces.Data[0], ct);

        var picker = _services.GetRequiredService<WorkspaceSelectPage>();
        picker.SetOptions(workspaces.Data);
        await navigation.PushAsync(picker);
        return true;
    }

    /// <summary>
    /// Sources are tried in order: POST auth/workspaces with the token in the body, then GET
    /// me/workspaces, then the cached list. A successful but empty list counts as a miss and moves
    /// on. An unauthorized answer stops at once without touching the cache, so the caller can end
    /// the session. Example offline: both requests fail with NETWORK, the cache holds 2 entries,
    /// and an Ok with those 2 is returned, which leads to the picker.
    /// </summary>
    private async Task<MobileApiResponse<IReadOnlyList<MobileWorkspaceOptionDto>>> LoadWorkspacesAsync(CancellationToken ct)
    {
        MobileApiResponse<IReadOnlyList<MobileWorkspaceOptionDto>>? lastFailure = null;

        if (!string.IsNullOrWhiteSpace(_session.AccessToken))
        {
            AuthDiagnosticLog.Info("Paket listesi: POST auth/workspaces…");
            var response = await _api.PostWorkspacesAsync(_session.AccessToken, ct);
            lastFailure = response;
            // Only a non-empty list is cached, so an empty answer never wipes the stored list.
            if (response.Success && response.Data is { Count: > 0 })
            {
                await _session.SetWorkspacesAsync(response.Data);
                AuthDiagnosticLog.Info($"POST OK: {response.Data.Count} paket.");
                return response;
            }

            if (MobileApiAuthHelper.IsUnauthorized(response))
                return response;

            if (!response.Success)
                AuthDiagnosticLog.Error($"POST workspaces: {response.ErrorCode} {response.ErrorMessage}");
        }

        AuthDiagnosticLog.Info("Paket listesi: GET me/workspaces…");
        var get = await _api.GetWorkspacesAsync(ct);
        lastFailure = get;
        if (get.Success && get.Data is { Count: > 0 })
        {
            await _session.SetWorkspacesAsync(get.Data);
            AuthDiagnosticLog.Info($"GET OK: {get.Data.Count} paket.");
            return get;
        }

        if (MobileApiAuthHelper.IsUnauthorized(get))
            return get;

        if (!get.Success)
            AuthDiagnosticLog.Error($"GET workspaces: {get.ErrorCode} {get.ErrorMessage}");

        if (_session.CachedWorkspaces is { Count: > 0 })
        {
            AuthDiagnosticLog.Info($"Ağ hatası sonrası önbellekten {_session.CachedWorkspaces.Count} paket.");
            return MobileApiResponse<IReadOnlyList<MobileWorkspaceOptionDto>>.Ok(_session.CachedWorkspaces);
        }

        // Reaching here means every source missed, and the GET response's failure is what the
        // caller reports.
        return lastFailure ?? MobileApiResponse<IReadOnlyList<MobileWorkspaceOptionDto>>.Fail(
            "WORKSPACES",
            "Paket listesi alınamadı.");
    }

    /// <summary>
    /// Asks the server for a launch URL for the chosen company and redirect path, then opens it in
    /// AppWebPage shown modally. An unauthorized answer ends the session as in OpenWorkspaceAsync.
    /// Other failures show the server's message, or a default one, and return false.
    /// </summary>
    public async Task<bool> LaunchAndOpenWebAsync(
        INavigation navigation,
        MobileWorkspaceOptionDto option,
        CancellationToken ct = default)
    {
        var launch = await _api.CreateLaunchUrlAsync(
            new MobileLaunchRequest { CompanyId = option.CompanyId, RedirectPath = option.RedirectPath }, ct);

        if (MobileApiAuthHelper.IsUnauthorized(launch))
        {
            await _sessionCoordinator.InvalidateAsync(ct);
            var page = GetHostPage(navigation);
            if (page is not null)
                await page.DisplayAlert("Oturum süresi doldu", "Lütfen yeniden giriş yapın.", "Tamam");
            return false;
        }

        if (!launch.Success || launch.Data is null || string.IsNullOrWhiteSpace(launch.Data.LaunchUrl))
        {
            var page = GetHostPage(navigation);
            if (page is not null)
                await page.DisplayAlert("Başlatma", launch.ErrorMessage ?? "Web oturumu oluşturulamadı.", "Tamam");
            return false;
        }

        // The company is saved and applied only after a launch URL came back, so a failed launch
        // leaves the previous company in both the session and the header. Zero or negative ids are
        // not stored.
        if (option.CompanyId > 0)
        {
            await _session.SetCompanyIdAsync(option.CompanyId);
            _api.ApplyCompanyId(option.CompanyId);
        }

        var webPage = _services.GetRequiredService<AppWebPage>();
        webPage.SetLaunchUrl(launch.Data.LaunchUrl, null);
        await navigation.PushModalAsync(webPage);
        return true;
    }

    /// <summary>
    /// Prefers the Shell's current page and falls back to the first window's root page. With
    /// neither, null is returned and callers skip their alerts silently.
    /// </summary>
    private static Page? GetHostPage(INavigation navigation)
    {
        var page = Shell.Current?.CurrentPage;
        if (page is null && Application.Current?.Windows.Count > 0)
            page = Application.Current.Windows[0].Page;
        return page;
    }
}
