/*
 * Builds the one window on the branded splash page taken from DI. Each app link the OS delivers
 * goes to OidcCallbackBridge.TryComplete.
 */
using BrisaRa.Mobile.Pages;
using BrisaRa.Mobile.Services;

namespace BrisaRa.Mobile;

public partial class App : Application
{
    private readonly IServiceProvider _services;

    public App(IServiceProvider services)
    {
        InitializeComponent();
        _services = services;
    }

    /// <summary>
    /// BrandedSplashPage is transient, so each window gets a new one.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
        => new(_services.GetRequiredService<BrandedSplashPage>());

    /// <summary>The OS opens the app with brisara://auth/callback after the browser sign-in.</summary>
    protected override void OnAppLinkRequestReceived(Uri uri)
    {
        base.OnAppLinkRequestReceived(uri);
        OidcCallbackBridge.TryComplete(uri);
    }
}
