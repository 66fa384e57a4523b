/*
 * Keeps the API client's bearer token and company id in step with the stored session. Token
 * validation posts the profile request; on success it stores the name, email and any positive
 * selected company in both session and client. An unauthorized reply clears both through
 * InvalidateAsync, and other failures retry once with a GET.
 */
using BrisaRa.Mobile.Api;

namespace BrisaRa.Mobile.Services;

/// <summary>
/// SecureStorage'daki token ile sunucudaki oturumun uyumlu olmasını sağlar.
/// Çıkış/zorla çıkış sonrası yanlış başlık gönderilmesin diye tek kapı.
/// </summary>
public sealed class MobileSessionCoordinator
{
	private readonly AuthSessionService _session;
	private readonly BrisaRaMobileApiClient _api;

	public MobileSessionCoordinator(AuthSessionService session, BrisaRaMobileApiClient api)
	{
		_session = session;
		_api = api;
	}

	public async Task InvalidateAsync(CancellationToken ct = default)
	{
		await _session.ClearAsync();
		_api.ApplyBearerToken(null);
		_api.ApplyCompanyId(null);
	}

	/// <summary>true = token geçerli (veya yenilendi), false = oturum yok / yok edildi.</summary>
	public async Task<bool> EnsureAccessTokenValidAsync(CancellationToken ct = default)
	{
		if (!_session.IsLoggedIn)
			return false;

		_api.ApplyBearerToken(_session.AccessToken);
		// Applying the stored company first means the profile request carries it; a positive
		// server selection replaces it.
		if (_session.CompanyId is { } localCo)
			_api.ApplyCompanyId(localCo);

		var first = await _api.PostProfileAsync(_session.AccessToken, ct);
		if (first.Success && first.Data != null)
		{
			await _session.SetUserDisplayAsync(first.Data.DisplayName, first.Data.Email);
			if (first.Data.SelectedCompanyId is { } srvCo && srvCo > 0)
			{
				await _session.SetCompanyIdAsync(srvCo);
				_api.ApplyCompanyId(srvCo);
			}
			return true;
		}

		// Only an unauthorized reply ends the session; any other failure falls through to the GET
		// retry.
		if (MobileApiAuthHelper.IsUnauthorized(first))
		{
			await InvalidateAsync(ct);
			return false;
		}

		var second = await _api.GetProfileAsync(ct);
		if (second.Success && second.Data != null)
		{
			await _session.SetUserDisplayAsync(second.Data.DisplayName, second.Data.Email);
			if (second.Data.SelectedCompanyId is { } co2 && co2 > 0)
			{
				await _session.SetCompanyIdAsync(co2);
				_api.ApplyCompanyId(co2);
			}
			return true;
		}

		// A failure other than unauthorized keeps the session but still returns false.
		if (MobileApiAuthHelper.IsUnauthorized(second))
			await InvalidateAsync(ct);

		return false;
	}
}
