/*
 * Builds the MAUI app and its DI container. Services are singletons, so settings, session and the
 * shared HttpClient exist once per process. Pages are transient, so every resolve builds a fresh
 * page.
 */
using BrisaRa.Mobile.Pages;
using BrisaRa.Mobile.Services;

namespace BrisaRa.Mobile;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // One HttpClient for the whole app: BrisaRaMobileApiClient keeps auth and company in its
        // default headers.
        builder.Services.AddSingleton(_ => new HttpClient());
        builder.Services.AddSingleton<AppSettingsService>();
        builder.Services.AddSingleton<AppVersionService>();
        builder.Services.AddSingleton<AuthSessionService>();
        builder.Services.AddSingleton<BrisaRaMobileApiClient>();
        builder.Services.AddSingleton<MobileSessionCoordinator>();
        builder.Services.AddSingleton<MobileSessionBootstrap>();
        builder.Services.AddSingleton<OidcLoginService>();
        builder.Services.AddSingleton<MobileWorkspaceNavigator>();
        builder.Services.AddSingleton<MobilePortalWebNavigator>();
        builder.Services.AddSingleton<MobileCompatibilityService>();

        // Each GetRequiredService call for a page, as in App and AppShell, builds a new instance.
        builder.Services.AddTransient<BrandedSplashPage>();
        builder.Services.AddTransient<AppShell>();
        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<WorkspaceSelectPage>();
        builder.Services.AddTransient<AppWebPage>();
        builder.Services.AddTransient<SettingsPage>();
        builder.Services.AddTransient<ReceiptScanPage>();

        return builder.Build();
    }
}
