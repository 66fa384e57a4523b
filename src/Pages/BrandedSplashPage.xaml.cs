/*
 * Shows a splash page while the session bootstrap runs, then replaces the first window's root page
 * with the app shell. The constructor fills the version label. On appearing, the page starts a
 * looping logo pulse and waits for both a 900 ms minimum delay and the bootstrap. It ignores any
 * bootstrap failure and then navigates. The _navigated flag keeps navigation to a single run, and
 * navigating cancels the pulse.
 */
using BrisaRa.Mobile.Services;

namespace BrisaRa.Mobile.Pages;

public partial class BrandedSplashPage : ContentPage
{
    private readonly IServiceProvider _services;
    private readonly MobileSessionBootstrap _bootstrap;
    private readonly AppVersionService _appVersion;
    private CancellationTokenSource? _pulseCts;
    /// <summary>
    /// Set before any await in NavigateToShellAsync, so a later OnAppearing or a repeated call
    /// returns at once.
    /// </summary>
    private bool _navigated;

    public BrandedSplashPage(
        IServiceProvider services,
        MobileSessionBootstrap bootstrap,
        AppVersionService appVersion)
    {
        InitializeComponent();
        _services = services;
        _bootstrap = bootstrap;
        _appVersion = appVersion;
        VersionLabel.Text = $"v{_appVersion.AppVersion}";
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_navigated)
        {
            return;
        }

        _pulseCts = new CancellationTokenSource();
        _ = RunLogoPulseAsync(_pulseCts.Token);

        try
        {
            // The splash stays up at least 900 ms even when bootstrap finishes sooner; a bootstrap
            // fault is swallowed so the finally block still navigates.
            await Task.WhenAll(
                Task.Delay(900),
                _bootstrap.EnsureInitializedAsync());
        }
        catch
        {
        }
        finally
        {
            await NavigateToShellAsync();
        }
    }

    private async Task RunLogoPulseAsync(CancellationToken ct)
    {
        try
        {
            // The token is read only before each grow-and-shrink pair, so a cancel lets the
            // current pair finish before the loop ends.
            while (!ct.IsCancellationRequested)
            {
                await SplashLogo.ScaleTo(1.1, 450, Easing.SinInOut);
                await SplashLogo.ScaleTo(0.9, 450, Easing.SinInOut);
            }
        }
        catch (TaskCanceledException)
        {
        }
    }

    private async Task NavigateToShellAsync()
    {
        if (_navigated)
        {
            return;
        }

        _navigated = true;
        _pulseCts?.Cancel();
        _pulseCts?.Dispose();
        _pulseCts = null;

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // If no window exists, nothing is replaced and the splash stays.
            if (Application.Current?.Windows.Count > 0)
            {
                Application.Current.Windows[0].Page = _services.GetRequiredService<AppShell>();
            }
        });
    }
}
