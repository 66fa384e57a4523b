// Stand-in for the app's server and its sign-in (the identity service is not rebuilt here).
// State lives in memory, seeded from data.json beside it; every answer is the app's envelope
// { success, data, errorCode, errorMessage }.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrisaRa.StubServer;

public static class StubServerApp
{
    /// <summary>Builds the server; "--user e-mail" picks who /connect/authorize signs in.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var data = JsonSerializer.Deserialize<SeedData>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), JsonSerializerOptions.Web)!;
        var state = new ServerState(data, builder.Configuration["user"] ?? data.Users[0].Email);
        Map(app, state);
        return app;
    }

    private static void Map(WebApplication app, ServerState s)
    {
        var api = app.MapGroup("/api/mobile/v1");

        api.MapGet("auth/oidc-config", (HttpContext ctx) => Ok(new
        {
            authorizationEndpoint = BaseUrl(ctx) + "/connect/authorize",
            clientId = s.Data.ClientId,
            redirectUri = s.Data.RedirectUri,
            scopes = s.Data.Scopes,
        }));

        app.MapGet("/connect/authorize", (HttpRequest req) =>
        {
            string Q(string name) => req.Query[name].ToString();
            if (Q("redirect_uri") != s.Data.RedirectUri)
                return Results.BadRequest("invalid redirect_uri");
            string Back(string query) => s.Data.RedirectUri + "?" + query + "&state=" + Uri.EscapeDataString(Q("state"));
            string Error(string error, string description) =>
                Back($"error={error}&error_description={Uri.EscapeDataString(description)}");

            if (Q("client_id") != s.Data.ClientId)
                return Results.Redirect(Error("unauthorized_client", "Bilinmeyen istemci."));
            if (Q("response_type") != "code" || Q("code_challenge_method") != "S256" || Q("code_challenge") == "")
                return Results.Redirect(Error("invalid_request", "PKCE (S256) ile code akışı gerekli."));
            var user = s.FindUser(s.SignInEmail);
            if (user is null)
                return Results.Redirect(Error("access_denied", $"{s.SignInEmail} bu sistemde kayıtlı değil."));

            var code = NewToken();
            s.Codes[code] = new AuthCode(user.Email, Q("code_challenge"), Q("redirect_uri"));
            return Results.Redirect(Back("code=" + code));
        });

        api.MapPost("auth/token", (TokenRequest body) =>
        {
            if (!s.Codes.TryRemove(body.Code ?? "", out var code))
                return Fail(400, "INVALID_GRANT", "Yetkilendirme kodu geçersiz veya kullanılmış.");
            if (body.RedirectUri != code.RedirectUri)
                return Fail(400, "INVALID_GRANT", "redirect_uri uyuşmuyor.");
            var hash = SHA256.HashData(Encoding.ASCII.GetBytes(body.CodeVerifier ?? ""));
            if (Base64Url(hash) != code.Challenge)
                return Fail(400, "INVALID_GRANT", "PKCE doğrulaması başarısız.");

            var access = NewToken();
            s.AccessTokens[access] = code.Email;
            return Ok(new { accessToken = access, refreshToken = NewToken() });
        });

        api.MapGet("me", (HttpContext ctx) => WithUser(s, Bearer(ctx), u => Ok(Profile(u))));
        api.MapPost("auth/profile", (AccessTokenRequest body) => WithUser(s, body.AccessToken, u => Ok(Profile(u))));
        api.MapGet("me/workspaces", (HttpContext ctx) => WithUser(s, Bearer(ctx), u => Ok(s.Workspaces(u))));
        api.MapPost("auth/workspaces", (AccessTokenRequest body) => WithUser(s, body.AccessToken, u => Ok(s.Workspaces(u))));

        api.MapPost("me/launch", (HttpContext ctx, LaunchRequest body) => WithUser(s, Bearer(ctx), u =>
        {
            if (!u.CompanyIds.Contains(body.CompanyId))
                return Fail(403, "COMPANY", "Bu şirkete erişiminiz yok.");
            u.SelectedCompanyId = body.CompanyId;
            var token = NewToken();
            s.LaunchTokens[token] = u.Email;
            var path = body.RedirectPath ?? "/";
            return Ok(new { launchUrl = $"{BaseUrl(ctx)}/launch?token={token}&path={Uri.EscapeDataString(path)}" });
        }));

        app.MapGet("/launch", (string? token, string? path) =>
            token is not null && s.LaunchTokens.TryRemove(token, out var email)
                ? Results.Text($"{email}: {path}")
                : Results.Text("Bağlantı geçersiz veya kullanılmış.", statusCode: 401));

        api.MapGet("config", () => Ok(s.Data.Config));

        api.MapPost("receipts/upload", (HttpRequest req) => WithUser(s, Bearer(req.HttpContext), async u =>
        {
            var form = await req.ReadFormAsync();
            var file = form.Files["file"];
            if (file is null || file.Length == 0)
                return Fail(400, "FILE", "Dosya gönderilmedi.");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var id = Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName);
            s.Uploads[id] = new Upload(u.Email, buffer.ToArray(), file.ContentType);
            return Ok(new { cdnUrl = $"{BaseUrl(req.HttpContext)}/media/{id}" });
        }));

        app.MapGet("/media/{id}", (string id) =>
            s.Uploads.TryGetValue(id, out var up) ? Results.Bytes(up.Bytes, up.ContentType) : Results.NotFound());

        api.MapPost("receipts/scan", (HttpContext ctx, ScanRequest body) => WithUser(s, Bearer(ctx), u =>
        {
            var id = (body.CdnUrl ?? "").Split('/').Last();
            if (!s.Uploads.TryGetValue(id, out var upload) || upload.Email != u.Email)
                return Fail(404, "NOT_FOUND", "Yüklenen makbuz bulunamadı.");
            var company = s.CompanyFor(u, ctx.Request.Headers["X-Company-Id"].ToString());
            if (company is null)
                return Fail(400, "COMPANY", "Şirket seçilmedi.");

            var scan = new Scan(Guid.NewGuid(), u.Email, company, ReceiptOcr.Read(upload.Bytes));
            s.Scans[scan.Id] = scan;
            return Ok(new
            {
                scanId = scan.Id,
                fields = scan.Fields,
                ledgerCandidates = company.Ledgers.Select(Candidate),
                cashBankCandidates = company.CashBankLedgers.Select(Candidate),
            });
        }));

        api.MapPost("receipts/scan/{scanId:guid}/confirm", (HttpContext ctx, Guid scanId, ConfirmRequest body) =>
            WithUser(s, Bearer(ctx), u =>
            {
                if (!s.Scans.TryGetValue(scanId, out var scan) || scan.Email != u.Email)
                    return Fail(404, "NOT_FOUND", "Tarama bulunamadı.");
                lock (s)
                {
                    if (s.Vouchers.TryGetValue(body.IdempotencyKey ?? "", out var first))
                        return Ok(first with { WasDuplicate = true });
                    if (scan.Company.Ledgers.All(l => l.Id != body.LedgerId)
                        || scan.Company.CashBankLedgers.All(l => l.Id != body.CashBankLedgerId))
                        return Fail(400, "LEDGER", "Cari veya kasa/banka bu taramanın adaylarından değil.");
                    if (body.Amount <= 0)
                        return Fail(400, "AMOUNT", "Tutar sıfırdan büyük olmalı.");

                    var voucher = new Voucher(false, $"THS-{scan.Company.Id}-{++scan.Company.LastVoucherNo:D5}", body.Amount);
                    if (!string.IsNullOrEmpty(body.IdempotencyKey))
                        s.Vouchers[body.IdempotencyKey] = voucher;
                    return Ok(voucher);
                }
            }));
    }

    private static object Candidate(Ledger l) => new { ledgerId = l.Id, ledgerName = l.Name };

    private static object Profile(User u) =>
        new { displayName = u.DisplayName, email = u.Email, selectedCompanyId = u.SelectedCompanyId };

    private static string? Bearer(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;
    }

    /// <summary>A missing or unknown token answers 401 with errorCode "AUTH".</summary>
    private static IResult WithUser(ServerState s, string? token, Func<User, IResult> action) =>
        s.UserByToken(token) is { } user ? action(user) : Fail(401, "AUTH", "Oturum geçersiz.");

    private static async Task<IResult> WithUser(ServerState s, string? token, Func<User, Task<IResult>> action) =>
        s.UserByToken(token) is { } user ? await action(user) : Fail(401, "AUTH", "Oturum geçersiz.");

    private static string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    private static IResult Ok(object? data) =>
        Results.Json(new { success = true, data, errorCode = (string?)null, errorMessage = (string?)null });

    private static IResult Fail(int status, string code, string message) =>
        Results.Json(new { success = false, data = (object?)null, errorCode = code, errorMessage = message },
            statusCode: status);

    private static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(24));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
