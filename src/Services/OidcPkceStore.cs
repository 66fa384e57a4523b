/*
 * Keeps the PKCE verifier and OAuth state in persistent preferences between the start of a login
 * and the token exchange, so they outlast the app process. An empty stored string is reported as
 * null, so callers only need a null check. Save and Clear always act on both keys together.
 */
namespace BrisaRa.Mobile.Services;

/// <summary>Android'de VM işlemden kapanıp güncellendiğinde PKCE verifier'ı kaybolmasın diye kalıcı saklanır.</summary>
internal static class OidcPkceStore
{
    private const string VerifierKey = "brisara.oidc.verifier";
    private const string StateKey = "brisara.oidc.state";

    public static void Save(string verifier, string state)
    {
        Preferences.Default.Set(VerifierKey, verifier);
        Preferences.Default.Set(StateKey, state);
    }

    public static string? GetVerifier()
    {
        var value = Preferences.Default.Get(VerifierKey, string.Empty);
        return string.IsNullOrEmpty(value) ? null : value;
    }

    public static string? GetState()
    {
        var value = Preferences.Default.Get(StateKey, string.Empty);
        return string.IsNullOrEmpty(value) ? null : value;
    }

    public static void Clear()
    {
        Preferences.Default.Remove(VerifierKey);
        Preferences.Default.Remove(StateKey);
    }
}
