/*
 * Runs the OIDC login from a button and also finishes a login whose callback arrives through
 * OidcCallbackBridge, either stored before the page appeared or signalled by the bridge's event
 * while it is visible. Both paths share the _running flag, so only one runs at a time. While
 * running, each path shows the busy indicator, disables the button and refreshes the profile on
 * success. Both then hand off to CloseAndContinueAsync, which pops any modal and opens the
 * workspace only when the session is logged in.
 */
using BrisaRa.Mobile.Services;
using ApplicationModel = Microsoft.Maui.ApplicationModel;

namespace BrisaRa.Mobile.Pages;

public partial class LoginPage : ContentPage
{
    private readonly OidcLoginService _login;
    private readonly MobileWorkspaceNavigator _workspaces;
    private readonly AuthSessionService _session;
    /// <summary>
    /// Shared by the button and callback paths; it is cleared only in their finally blocks, so a
    /// fault cannot leave it stuck on.
    /// </summary>
    private bool _running;

    public LoginPage(
        OidcLoginService login,
        MobileWorkspaceNavigator workspaces,
        AuthSessionService session)
    {
        InitializeComponent();
        _login = login;
        _workspaces = workspaces;
        _session = session;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The handler lives only while the page is visible; the immediate pending check covers a
        // callback stored before this subscription.
        OidcCallbackBridge.CallbackReceived += OnOidcCallbackReceived;
        _ = TryFinishFromPendingCallbackAsync();
    }

    protected override void OnDisappearing()
    {
        OidcCallbackBridge.CallbackReceived -= OnOidcCallbackReceived;
        base.OnDisappearing();
    }

    private void OnOidcCallbackReceived()
    {
        // The event may be raised off the UI thread, and the completion touches controls, so it is
        // moved to the main thread.
        ApplicationModel.MainThread.BeginInvokeOnMainThread(() => _ = TryFinishFromPendingCallbackAsync());
    }

    private async Task TryFinishFromPendingCallbackAsync()
    {
        if (_running)
        {
            return;
        }

        // An existing session skips callback handling and goes straight on.
        if (_session.IsLoggedIn)
        {
            await CloseAndContinueAsync();
            return;
        }

        if (!OidcCallbackBridge.HasStoredCallback())
        {
            return;
        }

        _running = true;
        Busy.IsVisible = Busy.IsRunning = true;
        LoginButton.IsEnabled = false;

        try
        {
            // When no pending callback was handled, it returns with the status text untouched;
            // finally still resets the busy state.
            var (handled, msg) = await _login.TryCompletePendingCallbackAsync();
            if (!handled)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(msg))
            {
                Status.Text = msg;
            }

            await _workspaces.RefreshProfileAsync();
            await CloseAndContinueAsync();
        }
        catch (Exception ex)
        {
            Status.Text = ex.Message;
        }
        finally
        {
            Busy.IsVisible = Busy.IsRunning = false;
            LoginButton.IsEnabled = true;
            _running = false;
        }
    }

    private async void OnLoginClicked(object? sender, EventArgs e)
    {
        await RunLoginSafeAsync();
    }

    private async Task RunLoginSafeAsync()
    {
        if (_running)
        {
            return;
        }

        _running = true;
        LoginButton.IsEnabled = false;
        Busy.IsVisible = Busy.IsRunning = true;
        Status.Text = "";
        AuthDiagnosticLog.Info("Giriş düğmesine basıldı.");

        try
        {
            // A failed login is retried by waiting 400 ms for a stored callback; if one was
            // handled, its message replaces err and the success path continues, where
            // CloseAndContinueAsync still stops unless the session is logged in.
            var (ok, err) = await _login.LoginAsync();
            if (!ok)
            {
                await Task.Delay(400);
                var (handled, pendingMsg) = await _login.TryCompletePendingCallbackAsync();
                if (handled)
                {
                    err = pendingMsg;
                }
                else
                {
                    Status.Text = err ?? "Giriş başarısız.";
                    return;
                }
            }

            if (!string.IsNullOrWhiteSpace(err))
            {
                Status.Text = err;
            }

            // The profile is refreshed only for a logged-in session, yet the modal is still closed
            // either way.
            if (_session.IsLoggedIn)
            {
                await _workspaces.RefreshProfileAsync();
            }

            await CloseAndContinueAsync();
        }
        catch (Exception ex)
        {
            Status.Text = ex.Message;
            // After an exception the callback may still have arrived, so one silent completion is
            // attempted before giving up; its own failure leaves the first message shown.
            try
            {
                await Task.Delay(500);
                if (await TrySilentPendingCompleteAsync())
                {
                    await CloseAndContinueAsync();
                }
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            Busy.IsVisible = Busy.IsRunning = false;
            LoginButton.IsEnabled = true;
            _running = false;
        }
    }

    private async Task<bool> TrySilentPendingCompleteAsync()
    {
        var (handled, _) = await _login.TryCompletePendingCallbackAsync();
        // Counts as success only when a callback was handled and it left the session logged in.
        if (!handled || !_session.IsLoggedIn)
        {
            return false;
        }

        await _workspaces.RefreshProfileAsync();
        return true;
    }

    private async Task CloseAndContinueAsync()
    {
        // The modal is popped before the login check, so a failed login still closes it without
        // opening a workspace.
        if (Navigation.ModalStack.Count > 0)
        {
            await Navigation.PopModalAsync();
        }

        if (!_session.IsLoggedIn)
        {
            return;
        }

        // Prefers the Shell's current page for navigation, then the first window's page; with
        // neither, no workspace is opened.
        var nav = Shell.Current?.CurrentPage?.Navigation
                  ?? (Application.Current?.Windows.Count > 0
                      ? Application.Current.Windows[0].Page?.Navigation
                      : null);
        if (nav is not null)
        {
            await _workspaces.OpenWorkspaceAsync(nav);
        }
    }
}
