using System.Net.Http;
using System.Security.Authentication;

namespace BrisaRa.Mobile.Services;

/// <summary>Android'de "SSL connect error" ve benzeri alt ağ hatalarını kullanıcıya uygun metne çevirir.</summary>
internal static class MobileNetworkError
{
	/// <summary>
	/// Returns a user-facing Turkish message; unrecognised exception types fall through to the
	/// unwrapped exception's own Message.
	/// </summary>
	public static string Format(Exception ex, string? serverUrl = null)
	{
		var e = Unwrap(ex);
		var host = TryGetHost(serverUrl);

		// The SSL check runs first because TLS failures also surface as HttpRequestException and
		// would otherwise get the generic "unreachable" text.
		if (e is AuthenticationException || (e is HttpRequestException { InnerException: AuthenticationException }))
		{
			if (!string.IsNullOrEmpty(host))
				return $"“{host}” ile güvenli bağlantı kurulamadı. Adresin https ile başladığından, sertifikanın geçerli olduğundan ve cihaz saatinin doğru olduğundan emin olun.";
			return "Güvenli bağlantı (SSL) kurulamadı. Cihaz tarih/saatinizi, Wi‑Fi bağlantınızı ve Sunucu ayarlarındaki adresi (https://…) kontrol edin.";
		}

		if (e is TaskCanceledException or OperationCanceledException)
			return "Sunucu yanıt vermedi (zaman aşımı). Bağlantınızı kontrol edip tekrar deneyin.";

		if (e is HttpRequestException)
		{
			if (!string.IsNullOrEmpty(host))
				return $"“{host}” adresine ulaşılamadı. Sunucu ayarlarından adresi doğrulayın.";
			return "Sunucuya ulaşılamadı. İnternet bağlantınızı ve Sunucu ayarlarını kontrol edin.";
		}

		return e.Message;
	}

	private static Exception Unwrap(Exception ex)
	{
		// Only unwraps through HTTP, IO and authentication wrappers, and only into a cause that a
		// branch above knows, so a socket or platform error under them leaves the wrapper to decide.
		while (ex.InnerException is HttpRequestException or AuthenticationException or OperationCanceledException
		       && ex is HttpRequestException or IOException or AuthenticationException)
			ex = ex.InnerException;
		return ex;
	}

	private static string? TryGetHost(string? serverUrl)
	{
		if (string.IsNullOrWhiteSpace(serverUrl))
			return null;
		if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var u))
			return serverUrl;
		return u.Host;
	}
}
