/*
 * The mobile API's wire shapes. A generic envelope carries success, data and error fields, and
 * helpers tell when a result means "unauthorized". The rest are request and response bodies for
 * sign-in (OIDC config, code exchange, tokens, profile, workspaces), workspace launch, server
 * config and media upload. Ok builds an envelope with Success true and Data set, and Fail builds
 * one with Success false and an error code and message. IsUnauthorized reads only that envelope,
 * while IsHttpUnauthorized reads a raw status code before any envelope exists.
 */
using System.Net;

namespace BrisaRa.Mobile.Api;

/// <summary>Sunucunun her yanıtı: { success, data, errorCode, errorMessage }.</summary>
public sealed class MobileApiResponse<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// ErrorCode and ErrorMessage stay null on success.
    /// </summary>
    public static MobileApiResponse<T> Ok(T data) => new() { Success = true, Data = data };

    /// <summary>
    /// Data keeps default(T), so it is null for reference types.
    /// </summary>
    public static MobileApiResponse<T> Fail(string code, string message) =>
        new() { Success = false, ErrorCode = code, ErrorMessage = message };
}

public static class MobileApiAuthHelper
{
    public static bool IsHttpUnauthorized(HttpStatusCode status) => status == HttpStatusCode.Unauthorized;

    /// <summary>"AUTH" is the code that the server and the client itself give a 401.</summary>
    public static bool IsUnauthorized<T>(MobileApiResponse<T> response) =>
        !response.Success && response.ErrorCode == "AUTH";
}

public sealed class MobileOidcConfigDto
{
    public string AuthorizationEndpoint { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string RedirectUri { get; set; } = "";
    public string Scopes { get; set; } = "";
}

public sealed class MobileTokenExchangeRequest
{
    public string Code { get; set; } = "";
    public string CodeVerifier { get; set; } = "";
    public string RedirectUri { get; set; } = "";
}

public sealed class MobileTokenResponse
{
    public string AccessToken { get; set; } = "";
    public string? RefreshToken { get; set; }
    public IReadOnlyList<MobileWorkspaceOptionDto>? Workspaces { get; set; }
    public MobileUserProfileDto? Profile { get; set; }
}

public sealed class MobileUserProfileDto
{
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public int? SelectedCompanyId { get; set; }
}

public sealed class MobileWorkspaceOptionDto
{
    public string Title { get; set; } = "";
    public string? CompanyName { get; set; }
    /// <summary>
    /// CompanyId and RedirectPath have the same shape as in MobileLaunchRequest, so an option maps
    /// onto a launch request field by field.
    /// </summary>
    public int CompanyId { get; set; }
    public string? RedirectPath { get; set; }
}

public sealed class MobileAccessTokenRequest
{
    public string AccessToken { get; set; } = "";
}

public sealed class MobileLaunchRequest
{
    public int CompanyId { get; set; }
    public string? RedirectPath { get; set; }
}

public sealed class MobileLaunchResponse
{
    public string LaunchUrl { get; set; } = "";
}

public sealed class MobileAppConfigDto
{
    public string? ServerVersion { get; set; }
    public string? ApiVersion { get; set; }
    public string? MinAppVersion { get; set; }
}

public sealed class MobileMediaUploadResponse
{
    public string CdnUrl { get; set; } = "";
}
