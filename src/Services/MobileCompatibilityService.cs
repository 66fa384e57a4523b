using BrisaRa.Mobile.Api;

namespace BrisaRa.Mobile.Services;

/// <summary>Compares this app with the server's config: minimum app version and API version.</summary>
public sealed class MobileCompatibilityService
{
    /// <summary>The API version that BrisaRaMobileApiClient calls (/api/mobile/v1).</summary>
    private static readonly Version ClientApiVersion = new(1, 0, 0, 0);

    private readonly BrisaRaMobileApiClient _api;
    private readonly AppVersionService _appVersion;

    public MobileCompatibilityService(BrisaRaMobileApiClient api, AppVersionService appVersion)
    {
        _api = api;
        _appVersion = appVersion;
    }

    public MobileAppConfigDto? LastConfig { get; private set; }

    public async Task<MobileCompatibilityStatus> CheckAsync()
    {
        var response = await _api.GetConfigAsync();
        LastConfig = response.Success ? response.Data : null;
        if (LastConfig is null)
            return MobileCompatibilityStatus.Unreachable;

        if (ParseVersion(_appVersion.AppVersion) < ParseVersion(LastConfig.MinAppVersion))
            return MobileCompatibilityStatus.UpdateRequired;

        if (ParseVersion(LastConfig.ApiVersion) > ClientApiVersion)
            return MobileCompatibilityStatus.UpdateRecommended;

        return MobileCompatibilityStatus.Ok;
    }

    /// <summary>
    /// "1" reads as 1.0.0.0 and "v1.2" as 1.2.0.0, so "1.0" and "1.0.0" are equal; a missing or
    /// unreadable version reads as 0.0.0.0.
    /// </summary>
    private static Version ParseVersion(string? value)
    {
        var text = (value ?? "").Trim().TrimStart('v', 'V');
        if (!text.Contains('.'))
            text += ".0";
        return Version.TryParse(text, out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : new Version(0, 0, 0, 0);
    }
}
