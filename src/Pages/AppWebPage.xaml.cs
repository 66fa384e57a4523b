/*
 * Shows web content full screen in a WebView with the navigation bar hidden, and adds a
 * BrisaRaMobile marker to the Android WebView's user agent. It sends the hardware back button to
 * the web content before native navigation. The marker is applied both when the page appears and
 * when its handler changes, because the native view may exist at only one of those points. A back
 * press is always consumed, then handled asynchronously on the main thread.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace BrisaRa.Mobile.Pages;

public partial class AppWebPage : ContentPage
{
    public AppWebPage()
    {
        InitializeComponent();
        // Hidden for both Shell and NavigationPage hosts, so the page shows no bar whichever
        // container presents it.
        Shell.SetNavBarIsVisible(this, false);
        NavigationPage.SetHasNavigationBar(this, false);
    }

    public void SetLaunchUrl(string launchUrl, string? title = null)
    {
        AppWebView.Source = launchUrl;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Shell.SetNavBarIsVisible(this, false);
        NavigationPage.SetHasNavigationBar(this, false);
        ApplyMobileWebViewUserAgent();
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        ApplyMobileWebViewUserAgent();
    }

    private void ApplyMobileWebViewUserAgent()
    {
        // Returns without change while no handler is attached, and wherever the native view is not
        // an Android WebView.
        if (AppWebView.Handler?.PlatformView is not Android.Webkit.WebView platformView)
            return;

        var settings = platformView.Settings;
        if (settings is null)
            return;

        var ua = settings.UserAgentString ?? string.Empty;
        // The case-insensitive substring check lets this run on every appearance and handler
        // change without appending the suffix twice.
        if (!ua.Contains("BrisaRaMobile", StringComparison.OrdinalIgnoreCase))
            settings.UserAgentString = ua.TrimEnd() + " BrisaRaMobile/1.0";
    }

    protected override bool OnBackButtonPressed()
    {
        MainThread.BeginInvokeOnMainThread(async () => await HandleBackAsync());
        // Returning true stops the default back behaviour; HandleBackAsync decides what actually
        // happens.
        return true;
    }

    private async Task HandleBackAsync()
    {
        // The web page gets the first chance, then a native modal is popped, then a pushed page;
        // on a root page with no modal nothing happens.
        if (await TryCloseWebModalFirstAsync())
            return;

        if (Navigation.ModalStack.Count > 0)
            await Navigation.PopModalAsync();
        else if (Navigation.NavigationStack.Count > 1)
            await Navigation.PopAsync();
    }

    private async Task<bool> TryCloseWebModalFirstAsync()
    {
        try
        {
            // This returns true only if the page closed a modal or went back in its history. Pages
            // without window.brisaraMobile fall back to history.
            const string script = "(function(){if(window.brisaraMobile&&window.brisaraMobile.hasOpenModal()){return window.brisaraMobile.closeTopModal();}if(window.history.length>1){window.history.back();return true;}return false;})()";
            var raw = await AppWebView.EvaluateJavaScriptAsync(script);
            // The script result may arrive wrapped in JSON quotes, so they are trimmed before
            // comparing; any failure counts as "not handled" and lets native navigation proceed.
            return string.Equals(raw?.Trim('"'), "true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
