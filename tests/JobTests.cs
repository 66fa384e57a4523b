/*
 * Runs end-to-end tests through AppHarness, which starts the app against a server at app.Url. Each
 * test passes scripted steps to Run, such as tap, wait, type, back, link, select and photo, then
 * checks the device transcript, the screen text, the server requests recorded as "METHOD path"
 * strings, and the app's services. Each harness sits in an await using, so it is disposed when its
 * test ends. Some tests restart the app or the server partway through to show that stored sign-in
 * state carries over, and one test uses app.Fault to make a server answer go missing.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using BrisaRa.Mobile.Pages;
using BrisaRa.Mobile.Services;
using Xunit;

namespace BrisaRa.Mobile.Tests;

/// <summary>One test a job of the app, on the device stand-in against the server stand-in.</summary>
public class JobTests
{
    [Fact]
    public async Task Start_ShowsSplashWithVersion_ThenShellWithSettings()
    {
        await using var app = await AppHarness.StartAsync(saveServer: false);
        app.Run("wait (LoginPage)");

        var transcript = app.Device.Transcript();
        var splash = transcript.IndexOf("(BrandedSplashPage)", StringComparison.Ordinal);
        // The LoginPage index is the upper bound, so this fails if the splash is missing, if it
        // comes after LoginPage, or if LoginPage never appears (IndexOf then returns -1).
        Assert.InRange(splash, 0, transcript.IndexOf("(LoginPage)", StringComparison.Ordinal));
        // The version is searched only from the splash entry onward, so an earlier "v1.0.0" in the
        // transcript does not count.
        Assert.Contains("v1.0.0", transcript[splash..]);
        // The root page of the first window must be an AppShell; it is kept so that the page
        // reached by the next back step can be read from it.
        var shell = Assert.IsType<AppShell>(app.Device.Ui.Invoke(() => Application.Current!.Windows[0].Page));
        app.Run("back", "wait (SettingsPage)");
        Assert.IsType<SettingsPage>(app.Device.Ui.Invoke(() => shell.CurrentPage));
    }

    [Fact]
    public async Task SignIn_ThroughBrowserAndDeepLink_StoresSessionAndOffersWorkspaces()
    {
        await using var app = await AppHarness.SignedInAsync("ayse@ornek.com.tr", "(WorkspaceSelectPage)");

        var session = app.Service<AuthSessionService>();
        Assert.True(session.IsLoggedIn);
        Assert.Equal(1, session.CompanyId);
        // This user has two workspaces, and they are cached in this order.
        Assert.Equal(["Ön Muhasebe", "E-Fatura"], session.CachedWorkspaces!.Select(w => w.Title));
        // After the code is exchanged, the stored PKCE verifier is gone.
        Assert.Null(OidcPkceStore.GetVerifier());
        Assert.Contains("POST /api/mobile/v1/auth/token", app.Requests);
    }

    [Fact]
    public async Task SignIn_CallbackThatArrivesWhileNotListening_CompletesAfterRestart()
    {
        await using var app = await AppHarness.StartAsync("nobody@ornek.com.tr");
        // The first server run rejects this user, so the sign-in attempt ends in an access_denied
        // error and leaves a verifier and state stored.
        app.Run("tap Giriş", "tap Uygulamaya Giriş", "wait access_denied: nobody@ornek.com.tr bu sistemde kayıtlı değil.");

        // The user signs in later; the link reaches the app while LoginPage is closed.
        await app.RestartServerAsync("ayse@ornek.com.tr");
        // Rebuilds the S256 code challenge from the stored verifier: SHA-256 of its ASCII bytes in
        // base64url, without padding. This only matches if the verifier survived the failed
        // attempt.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(OidcPkceStore.GetVerifier()!)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // Acts as the system browser: it calls authorize with the app's client id, redirect URI,
        // challenge and stored state.
        var redirect = await browser.GetAsync(app.Url + "/connect/authorize?client_id=brisara.mobile&response_type=code" +
            "&redirect_uri=brisara%3A%2F%2Fauth%2Fcallback&code_challenge_method=S256&code_challenge=" + challenge +
            "&state=" + OidcPkceStore.GetState());
        Assert.Equal(HttpStatusCode.Found, redirect.StatusCode);
        // Back closes LoginPage first, so the callback link arrives while no login page is open.
        app.Run("back", "wait (SettingsPage)", "link " + redirect.Headers.Location);

        // After the restart, the link delivered earlier must still finish the sign-in.
        app.Restart();
        app.Run("wait (WorkspaceSelectPage)");
        Assert.True(app.Service<AuthSessionService>().IsLoggedIn);
    }

    [Fact]
    public async Task OpenWorkspace_AfterRestartWithStoredSession_LaunchesTheOnlyWorkspace()
    {
        // This user has a single workspace, so sign-in goes straight to AppWebPage.
        await using var app = await AppHarness.SignedInAsync("mehmet@ornek.com.tr", "(AppWebPage)");
        // Cleared so that the assertions below see only requests made after the restart.
        app.Requests.Clear();

        app.Restart();
        app.Run("wait (AppWebPage)");
        Assert.Contains(app.Url + "/launch?token=", app.Screen());
        // The launch URL carries the workspace path URL-encoded; %2F is "/", so this is
        // /app/3/panel.
        Assert.Contains("path=%2Fapp%2F3%2Fpanel", app.Screen());
        // Starting from a stored session refreshes the profile before the launch.
        Assert.Contains("POST /api/mobile/v1/auth/profile", app.Requests);
    }

    [Fact]
    public async Task PickWorkspace_OpensItsLaunchUrlAndStoresItsCompany()
    {
        await using var app = await AppHarness.SignedInAsync("ayse@ornek.com.tr", "(WorkspaceSelectPage)");
        // The session's CompanyId was 1 after sign-in; choosing entry 1 must open /app/2/faturalar
        // and store company 2.
        app.Run("select 1", "wait (AppWebPage)");

        Assert.Contains("path=%2Fapp%2F2%2Ffaturalar", app.Screen());
        Assert.Equal(2, app.Service<AuthSessionService>().CompanyId);
    }

    [Fact]
    public async Task AppWebPage_TagsUserAgentOnce_AndBackClosesIt()
    {
        await using var app = await AppHarness.StartAsync();
        app.Run("tap Portal", "wait (AppWebPage)");

        // Single fails if the user-agent line is missing or appears more than once.
        var agent = app.Screen().Split('\n').Single(l => l.StartsWith("[web user agent]"));
        Assert.EndsWith("Mobile Safari/537.36 BrisaRaMobile/1.0", agent);
        // Splitting on the tag and skipping the first piece leaves one piece per occurrence. For
        // example, "X BrisaRaMobile/1.0" gives two pieces, and one remains, so the tag appears
        // exactly once.
        Assert.Single(agent.Split("BrisaRaMobile").Skip(1));
        app.Run("back", "wait (SettingsPage)");
    }

    [Fact]
    public async Task Portals_OpenUnderTheServerAddress_OrAlertWithoutOne()
    {
        await using var app = await AppHarness.StartAsync();
        // Both portals open under app.Url. After an empty address is saved, Portal shows an alert
        // instead of opening a page.
        app.Run("tap Portal", "wait [web] " + app.Url + "/portal", "back",
            "tap Muhasebeci portalı", "wait [web] " + app.Url + "/muhasebeci", "back",
            "type ServerEntry ", "tap Kaydet", "tap Portal", "wait Önce sunucu adresini ayarlayın.");
        Assert.Contains("(SettingsPage)", app.Screen());
    }

    [Fact]
    public async Task Settings_SavesAddress_ShowsVersions_CopiesAndClearsLog()
    {
        await using var app = await AppHarness.StartAsync();
        // The harness starts with its own URL already saved as the server address.
        Assert.Equal(app.Url, app.Service<AppSettingsService>().ServerUrl);

        // After a trip to LoginPage and back, SettingsPage shows the server, API and minimum-app
        // versions.
        app.Run("tap Giriş", "wait (LoginPage)", "back", "wait Sunucu: 2.4.1 · API v1 · min mobil 1.0");
        Assert.Contains("Uygulama: 1.0.0 (Android)", app.Screen());
        app.Run("tap Günlüğü kopyala", "wait Kopyalandı");
        // The copied log includes the entry written when the address was saved.
        Assert.Contains("Sunucu kaydedildi: " + app.Url, await Clipboard.Default.GetTextAsync());
        app.Run("tap Günlüğü temizle");
        // Clearing leaves the log as an empty string.
        Assert.Equal("", AuthDiagnosticLog.GetText());

        // With an address where no server answers, the version line falls back to the
        // no-connection text.
        app.Run("type ServerEntry http://127.0.0.1:9", "tap Kaydet", "tap Giriş", "wait (LoginPage)", "back",
            "wait Sunucu: bağlantı yok (adresi kaydedip tekrar deneyin)");
    }

    [Fact]
    public async Task ReceiptScan_PhotoToPreviewToCollectionVoucher()
    {
        await using var app = await AppHarness.SignedInAsync("ayse@ornek.com.tr", "(WorkspaceSelectPage)");
        // A text file with a unique name serves as the photo; its lines are what the receipt
        // reader turns into fields.
        var photo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        await File.WriteAllTextAsync(photo, "Tutar: 1.250,50 TL\nTarih: 12.11.2026\nÖdeyen: Arda Market\n");

        // The first pick has no photo queued, so it is cancelled; the photo step supplies the file
        // for the next pick.
        app.Run("tap Makbuz tara", "wait (ReceiptScanPage)", "tap Fotoğraf çek / seç", "wait İşlem iptal edildi.",
            "photo " + photo, "tap Fotoğraf çek / seç", "wait Alanları kontrol edip kaydedin.");
        var screen = app.Screen();
        // "1.250,50" is read with a dot as the thousands separator and a comma as the decimal
        // mark, giving 1250.5.
        Assert.Contains("[entry AmountEntry] 1250.5", screen);
        Assert.Contains("[date DatePicker] 12.11.2026", screen);
        // The ledger picker preselects the payer, shown between asterisks, among the accounts.
        Assert.Contains("[picker LedgerPicker] Cari: *Arda Market*, Deniz Lokantası", screen);
        Assert.Contains("[editor NarrationEditor] Arda Market", screen);

        // An amount of 0 is rejected. "1.250" is then read as 1250 and saved as voucher
        // THS-1-00001 with the amount shown as 1,250.00 TL.
        app.Run("type AmountEntry 0", "tap Tahsilat fişini kaydet", "wait Geçerli tutar girin.",
            "type AmountEntry 1.250", "pick CashPicker 1", "tap Tahsilat fişini kaydet",
            "wait Tahsilat oluşturuldu.\nFiş: THS-1-00001\nTutar: 1,250.00 TL", "wait (WorkspaceSelectPage)");

        // The server stores the next voucher but its answer is lost; saving again must not store a second one.
        app.Fault = ctx =>
        {
            // Only the confirm call is intercepted; returning null lets every other request
            // through unchanged.
            if (!ctx.Request.Path.Value!.EndsWith("/confirm"))
                return null;
            // Cleared before forwarding, so the forwarded request and the later retry reach the
            // server normally.
            app.Fault = null;
            using var http = new HttpClient();
            // Sends the app's body and Authorization header on to the server so the voucher really
            // is stored, then answers the app with 504.
            var forward = new HttpRequestMessage(HttpMethod.Post, app.Url + ctx.Request.Path) { Content = new StreamContent(ctx.Request.Body) };
            forward.Headers.TryAddWithoutValidation("Authorization", ctx.Request.Headers.Authorization.ToString());
            forward.Content.Headers.ContentType = new("application/json");
            // Blocks on the send because the fault handler returns synchronously;
            // EnsureSuccessStatusCode makes sure the store succeeded before the timeout is faked.
            http.SendAsync(forward).GetAwaiter().GetResult().EnsureSuccessStatusCode();
            return (504, new { success = false, errorCode = "TIMEOUT", errorMessage = "Zaman aşımı." });
        };
        // The retry must report THS-1-00002, the voucher stored by the forwarded call, as already
        // saved, instead of creating a third voucher.
        app.Run("tap Makbuz tara", "wait (ReceiptScanPage)", "tap Fotoğraf çek / seç", "wait Alanları kontrol edip kaydedin.",
            "tap Tahsilat fişini kaydet", "wait Zaman aşımı.", "tap Tahsilat fişini kaydet",
            "wait Bu işlem daha önce kaydedilmiş.\nFiş: THS-1-00002", "wait (WorkspaceSelectPage)");
    }
}
