/*
 * Appends timestamped INFO or HATA lines to a single Preferences string, which is read back whole
 * for display or for copying to the clipboard.
 */
namespace BrisaRa.Mobile.Services;

/// <summary>Giriş tanılama günlüğü: Preferences'ta saklanır, Ayarlar'da gösterilir ve kopyalanır.</summary>
public static class AuthDiagnosticLog
{
    private const string Key = "brisara.auth.diag";
    private static readonly object Gate = new();

    public static void Info(string message) => Append("INFO", message);

    public static void Error(string message) => Append("HATA", message);

    public static string GetText() => Preferences.Default.Get(Key, string.Empty);

    public static Task CopyToClipboardAsync() => Clipboard.Default.SetTextAsync(GetText());

    private static void Append(string level, string message)
    {
        // The lock makes the read and the write one step, so two threads appending at once cannot
        // drop a line.
        lock (Gate)
            Preferences.Default.Set(Key, GetText() + $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}\n");
    }
}
