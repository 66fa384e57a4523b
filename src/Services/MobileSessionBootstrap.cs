/*
 * Runs start-up once per instance: loads the stored session and, if logged in, has the coordinator
 * check the token.
 */
namespace BrisaRa.Mobile.Services;

/// <summary>Uygulama açılışında oturum + api + token doğrulama. Her sayfada yeniden çağrılabilir (idempotent).</summary>
public sealed class MobileSessionBootstrap
{
	private readonly AuthSessionService _session;
	private readonly MobileSessionCoordinator _sessionCoordinator;
	private bool _done;
	private readonly SemaphoreSlim _gate = new(1, 1);

	public MobileSessionBootstrap(AuthSessionService session, MobileSessionCoordinator sessionCoordinator)
	{
		_session = session;
		_sessionCoordinator = sessionCoordinator;
	}

	public async Task EnsureInitializedAsync(CancellationToken ct = default)
	{
		if (_done)
			return;
		await _gate.WaitAsync(ct);
		try
		{
			// Rechecked inside the gate, so callers that waited while another call finished skip
			// start-up.
			if (_done)
				return;
			await _session.InitializeAsync();
			if (_session.IsLoggedIn)
				await _sessionCoordinator.EnsureAccessTokenValidAsync(ct);
			// Set even when the token check returned false; an exception leaves it false, so the
			// next call retries.
			_done = true;
		}
		finally
		{
			_gate.Release();
		}
	}
}
