/*
 * Lets the user set the server address, see app and server versions, and view, copy or clear the
 * authentication diagnostic log. The constructor fills the address field and app version once.
 * Each time the page appears, it reloads the log text and runs a compatibility check before
 * showing server details. Saving writes the entry text straight to the settings service, and
 * clearing removes a stored preference entry and empties the editor.
 */
using Microsoft.Maui.Storage;
using BrisaRa.Mobile.Services;

namespace BrisaRa.Mobile.Pages;

public partial class SettingsPage : ContentPage
{
    private readonly AppSettingsService _settings;
    private readonly AppVersionService _appVersion;
    private readonly MobileCompatibilityService _compatibility;

    public SettingsPage(
        AppSettingsService settings,
        AppVersionService appVersion,
        MobileCompatibilityService compatibility)
    {
        InitializeComponent();
        _settings = settings;
        _appVersion = appVersion;
        _compatibility = compatibility;
        ServerEntry.Text = _settings.ServerUrl;
        HintLabel.Text =
            "Identity Server'da brisara.tr istemcisine redirect URI ekleyin: " +
            "brisara://auth/callback";

        AppVersionLabel.Text = $"Uygulama: {_appVersion.AppVersion} ({_appVersion.Platform})";
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        DiagEditor.Text = AuthDiagnosticLog.GetText();

        var status = await _compatibility.CheckAsync();
        // LastConfig is read only after the check has been awaited; a null value falls through to
        // the status-based text below.
        var cfg = _compatibility.LastConfig;
        if (cfg is not null)
        {
            ServerVersionLabel.Text =
                $"Sunucu: {cfg.ServerVersion} · API v{cfg.ApiVersion} · min mobil {cfg.MinAppVersion}";
        }
        else
        {
            // With no config, only an Unreachable status gets the advice to save the address and
            // retry; any other status shows a dash.
            ServerVersionLabel.Text = status == MobileCompatibilityStatus.Unreachable
                ? "Sunucu: bağlantı yok (adresi kaydedip tekrar deneyin)"
                : "Sunucu: —";
        }
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        // A null entry text is stored as an empty string.
        _settings.ServerUrl = ServerEntry.Text ?? "";
        AuthDiagnosticLog.Info("Sunucu kaydedildi: " + _settings.ServerUrl);
        await DisplayAlert("Kaydedildi", "Sunucu adresi güncellendi.", "Tamam");
    }

    private async void OnCopyDiagClicked(object sender, EventArgs e)
    {
        await AuthDiagnosticLog.CopyToClipboardAsync();
        await DisplayAlert("Kopyalandı", "Tanılama günlüğü panoya kopyalandı. WhatsApp/e-posta ile destek ekibine gönderebilirsiniz.", "Tamam");
    }

    private void OnClearDiagClicked(object sender, EventArgs e)
    {
        Preferences.Default.Remove("brisara.auth.diag");
        DiagEditor.Text = "";
    }
}
