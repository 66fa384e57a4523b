/*
 * Holds the signed-in session. The access token is cached in memory and mirrored in SecureStorage,
 * while name, e-mail, company and workspaces live only in Preferences and are read fresh on each
 * access. InitializeAsync must run at start-up to load the stored token, since IsLoggedIn looks
 * only at the in-memory copy. SaveTokensAsync writes storage before updating memory, and
 * ClearAsync wipes both stores and the cached token.
 */
using System.Text.Json;
using BrisaRa.Mobile.Api;

namespace BrisaRa.Mobile.Services;

/// <summary>
/// The signed-in session: tokens in SecureStorage; display name, e-mail, company and the last
/// workspace list in Preferences.
/// </summary>
public sealed class AuthSessionService
{
    private const string AccessTokenKey = "brisara.access_token";
    private const string RefreshTokenKey = "brisara.refresh_token";
    private const string DisplayNameKey = "brisara.user.name";
    private const string EmailKey = "brisara.user.email";
    private const string CompanyIdKey = "brisara.company.id";
    private const string WorkspacesKey = "brisara.workspaces";

    public string? AccessToken { get; private set; }

    public bool IsLoggedIn => !string.IsNullOrEmpty(AccessToken);

    public int? CompanyId
    {
        get
        {
            // A stored 0 and a missing key both read as no company, so only positive ids count as
            // selected.
            var id = Preferences.Default.Get(CompanyIdKey, 0);
            return id > 0 ? id : null;
        }
    }

    public IReadOnlyList<MobileWorkspaceOptionDto>? CachedWorkspaces
    {
        get
        {
            var json = Preferences.Default.Get(WorkspacesKey, string.Empty);
            // Stored text that is not a JSON list throws JsonException here rather than giving
            // null.
            return string.IsNullOrEmpty(json)
                ? null
                : JsonSerializer.Deserialize<List<MobileWorkspaceOptionDto>>(json);
        }
    }

    public async Task InitializeAsync()
    {
        AccessToken = await SecureStorage.Default.GetAsync(AccessTokenKey);
    }

    public async Task SaveTokensAsync(string accessToken, string? refreshToken)
    {
        await SecureStorage.Default.SetAsync(AccessTokenKey, accessToken);
        // An empty refresh token removes any older one, so a refresh token from an earlier sign-in
        // is not left beside the new access token.
        if (string.IsNullOrEmpty(refreshToken))
            SecureStorage.Default.Remove(RefreshTokenKey);
        else
            await SecureStorage.Default.SetAsync(RefreshTokenKey, refreshToken);
        AccessToken = accessToken;
    }

    public Task SetUserDisplayAsync(string? displayName, string? email)
    {
        Preferences.Default.Set(DisplayNameKey, displayName ?? string.Empty);
        Preferences.Default.Set(EmailKey, email ?? string.Empty);
        return Task.CompletedTask;
    }

    public Task SetCompanyIdAsync(int companyId)
    {
        Preferences.Default.Set(CompanyIdKey, companyId);
        return Task.CompletedTask;
    }

    public Task SetWorkspacesAsync(IReadOnlyList<MobileWorkspaceOptionDto> workspaces)
    {
        Preferences.Default.Set(WorkspacesKey, JsonSerializer.Serialize(workspaces));
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        SecureStorage.Default.Remove(AccessTokenKey);
        SecureStorage.Default.Remove(RefreshTokenKey);
        foreach (var key in new[] { DisplayNameKey, EmailKey, CompanyIdKey, WorkspacesKey })
            Preferences.Default.Remove(key);
        AccessToken = null;
        return Task.CompletedTask;
    }
}
