/*
 * Hands the sign-in redirect delivered to the app to whichever code is waiting for it. A redirect
 * that matches the callback pattern is persisted in Preferences before any live waiter is
 * completed. That lets it survive the app being recreated and be picked up later through
 * HasStoredCallback and ConsumePendingCallback. The static waiter and event are shared across the
 * whole process.
 */
namespace BrisaRa.Mobile.Services;

public static class OidcCallbackBridge
{
    private const string PendingCallbackKey = "brisara.oidc.pending.callback";

    private static TaskCompletionSource<Uri>? _pending;

    public static event Action? CallbackReceived;

    public static bool IsCallbackUri(Uri? uri)
        => uri is not null
           && uri.Scheme == "brisara"
           && uri.Host == "auth"
           && (uri.AbsolutePath.Equals("/callback", StringComparison.OrdinalIgnoreCase)
               || uri.AbsolutePath.EndsWith("/callback", StringComparison.OrdinalIgnoreCase));

    public static Task<Uri> WaitForCallbackAsync(CancellationToken ct)
    {
        // Each call replaces any earlier waiter, so only the latest sign-in attempt receives the
        // callback. Continuations run asynchronously so the completer's thread is not hijacked.
        // The token cancels only its own waiter, never a later attempt's.
        var pending = _pending = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        ct.Register(() => pending.TrySetCanceled(ct));
        return pending.Task;
    }

    public static void CancelPending()
    {
        _pending?.TrySetCanceled();
        _pending = null;
    }

    /// <summary>
    /// Returns true for any matching URI, whether or not a waiter exists. The stored copy stays
    /// even after a live waiter completes, until ConsumePendingCallback removes it. Only the host,
    /// the path and whether a code parameter exists are logged, not the query values.
    /// </summary>
    public static bool TryComplete(Uri? uri)
    {
        if (!IsCallbackUri(uri))
            return false;

        Microsoft.Maui.Storage.Preferences.Default.Set(PendingCallbackKey, uri!.ToString());
        AuthDiagnosticLog.Info($"Callback alındı: {uri.Host}{uri.AbsolutePath} (code var mı: {uri.Query.Contains("code=", StringComparison.OrdinalIgnoreCase)})");

        if (_pending is not null)
        {
            _pending.TrySetResult(uri);
            _pending = null;
            CallbackReceived?.Invoke();
            return true;
        }

        // Uygulama arka planda yeniden oluşturulduysa beklemede olmayabilir; depoda kalır.
        AuthDiagnosticLog.Info("Callback kaydedildi (uygulama yeniden başlamış olabilir).");
        CallbackReceived?.Invoke();
        return true;
    }

    public static bool TryCompleteFromString(string? uriString)
    {
        if (string.IsNullOrWhiteSpace(uriString))
            return false;
        return Uri.TryCreate(uriString, UriKind.Absolute, out var uri) && TryComplete(uri);
    }

    public static bool HasStoredCallback()
    {
        var raw = Microsoft.Maui.Storage.Preferences.Default.Get(PendingCallbackKey, string.Empty);
        return !string.IsNullOrEmpty(raw)
               && Uri.TryCreate(raw, UriKind.Absolute, out var uri)
               && IsCallbackUri(uri);
    }

    /// <summary>Depodaki callback'i tüketir ve Preferences'ı temizler.</summary>
    public static Uri? ConsumePendingCallback()
    {
        var raw = Microsoft.Maui.Storage.Preferences.Default.Get(PendingCallbackKey, string.Empty);
        if (string.IsNullOrEmpty(raw))
            return null;

        // The entry is removed before validation, so an unreadable stored value is discarded
        // rather than left behind.
        Microsoft.Maui.Storage.Preferences.Default.Remove(PendingCallbackKey);
        return Uri.TryCreate(raw, UriKind.Absolute, out var uri) && IsCallbackUri(uri)
            ? uri
            : null;
    }
}
