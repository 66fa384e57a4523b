/*
 * The app's Shell. On its first appearance it opens the workspace when a session token is loaded,
 * or shows the login page modally. After that, its menu handlers open login, the workspace, the
 * portal or the accountant portal, or push the receipt scanner. The settings tab's content is
 * resolved from DI once, in the constructor. Workspace and portal navigation is handed to
 * MobileWorkspaceNavigator and MobilePortalWebNavigator, which get this Shell's Navigation (and,
 * for the portals, its current page).
 */
using BrisaRa.Mobile.Pages;
using BrisaRa.Mobile.Services;

namespace BrisaRa.Mobile;

public partial class AppShell : Shell
{
    private readonly IServiceProvider _services;
    private readonly AuthSessionService _session;
    private readonly MobileWorkspaceNavigator _workspaces;
    private readonly MobilePortalWebNavigator _portal;
    private bool _started;

    public AppShell(
        IServiceProvider services,
        AuthSessionService session,
        MobileWorkspaceNavigator workspaces,
        MobilePortalWebNavigator portal)
    {
        InitializeComponent();
        _services = services;
        _session = session;
        _workspaces = workspaces;
        _portal = portal;
        SettingsContent.Content = _services.GetRequiredService<SettingsPage>();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Only the first appearance signs in or opens the workspace, as LoginPage does after a
        // sign-in.
        if (_started)
            return;
        _started = true;

        // IsLoggedIn looks only at the in-memory AccessToken, so
        // AuthSessionService.InitializeAsync must have run before this point for a stored token to
        // count.
        if (_session.IsLoggedIn)
            await _workspaces.OpenWorkspaceAsync(Navigation);
        else
            await ShowLoginAsync();
    }

    /// <summary>Modal, since LoginPage pops its own modal when it is done.</summary>
    private Task ShowLoginAsync() => Navigation.PushModalAsync(_services.GetRequiredService<LoginPage>());

    private async void OnLoginClicked(object? sender, EventArgs e) => await ShowLoginAsync();

    private async void OnWorkspacesClicked(object? sender, EventArgs e) =>
        await _workspaces.OpenWorkspaceAsync(Navigation);

    private async void OnPortalClicked(object? sender, EventArgs e) =>
        await _portal.OpenPortalAsync(Navigation, CurrentPage);

    private async void OnAccountantPortalClicked(object? sender, EventArgs e) =>
        await _portal.OpenAccountantPortalAsync(Navigation, CurrentPage);

    /// <summary>Pushed, since ReceiptScanPage pops itself after saving.</summary>
    private async void OnReceiptScanClicked(object? sender, EventArgs e) =>
        await Navigation.PushAsync(_services.GetRequiredService<ReceiptScanPage>());
}
