/*
 * Builds portal addresses from the configured server address and shows them in the app by pushing
 * an AppWebPage modally. Both open methods use OpenAsync, which shows an alert and returns false
 * when no server address is set, and returns true once the page is pushed.
 */
using Microsoft.Extensions.DependencyInjection;
using BrisaRa.Mobile.Pages;

namespace BrisaRa.Mobile.Services;

/// <summary>Portal ve Muhasebeci portalini uygulama içi WebView'da açar.</summary>
public sealed class MobilePortalWebNavigator
{
	private readonly AppSettingsService _settings;
	private readonly IServiceProvider _services;

	public MobilePortalWebNavigator(AppSettingsService settings, IServiceProvider services)
	{
		_settings = settings;
		_services = services;
	}

	public string PortalUrl => _settings.ServerUrl + "/portal";
	public string AccountantPortalUrl => _settings.ServerUrl + "/muhasebeci";

	public async Task<bool> OpenPortalAsync(INavigation navigation, Page hostPage, CancellationToken ct = default)
		=> await OpenAsync(navigation, hostPage, PortalUrl, ct);

	public async Task<bool> OpenAccountantPortalAsync(INavigation navigation, Page hostPage, CancellationToken ct = default)
		=> await OpenAsync(navigation, hostPage, AccountantPortalUrl, ct);

	private async Task<bool> OpenAsync(INavigation navigation, Page hostPage, string url, CancellationToken ct)
	{
		// Checked before any page is resolved, so a blank address leads to no navigation.
		if (string.IsNullOrWhiteSpace(_settings.ServerUrl))
		{
			await hostPage.DisplayAlert("Sunucu", "Önce sunucu adresini ayarlayın.", "Tamam");
			return false;
		}

		var page = _services.GetRequiredService<AppWebPage>();
		page.SetLaunchUrl(url, null);
		await navigation.PushModalAsync(page);
		return true;
	}
}
