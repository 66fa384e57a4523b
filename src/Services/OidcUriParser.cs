/*
 * Reads values from a callback URI's query string and turns an OAuth error there into one message.
 * Pairs are split on '&', and pairs without '=' are skipped. Names are unescaped and matched
 * case-insensitively, and the first match wins; for example, "?code=a%2Fb&state=x" gives "a/b" for
 * the key "CODE".
 */
namespace BrisaRa.Mobile.Services;

internal static class OidcUriParser
{
    public static string? GetQueryParam(Uri uri, string key)
    {
        var query = uri.Query.TrimStart('?');
        if (string.IsNullOrEmpty(query))
            return null;

        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            if (idx < 0)
                continue;

            var name = Uri.UnescapeDataString(pair[..idx]);
            if (!name.Equals(key, StringComparison.OrdinalIgnoreCase))
                continue;

            // A present but empty value such as "code=" returns an empty string, which callers
            // treat as missing through IsNullOrWhiteSpace.
            return Uri.UnescapeDataString(pair[(idx + 1)..]);
        }

        return null;
    }

    public static string? GetOAuthError(Uri uri)
    {
        var error = GetQueryParam(uri, "error");
        if (string.IsNullOrWhiteSpace(error))
            return null;

        var description = GetQueryParam(uri, "error_description");
        return string.IsNullOrWhiteSpace(description) ? error : $"{error}: {description}";
    }
}
