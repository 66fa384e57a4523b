namespace BrisaRa.Mobile.Services;

/// <summary>Sunucu adresi; kullanıcı Ayarlar'da kaydedene kadar boş.</summary>
public sealed class AppSettingsService
{
    private const string ServerUrlKey = "brisara.server.url";

    /// <summary>Kept without a trailing '/', since every caller appends "/api/..." or "/portal".</summary>
    public string ServerUrl
    {
        get => Preferences.Default.Get(ServerUrlKey, string.Empty);
        set => Preferences.Default.Set(ServerUrlKey, (value ?? string.Empty).Trim().TrimEnd('/'));
    }
}
