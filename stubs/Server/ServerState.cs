// Stand-in server's in-memory state and the shapes of data.json and of its requests.
using System.Collections.Concurrent;

namespace BrisaRa.StubServer;

public sealed class ServerState
{
    public ServerState(SeedData data, string signInEmail)
    {
        Data = data;
        SignInEmail = signInEmail;
        foreach (var user in data.Users)
            user.SelectedCompanyId = user.CompanyIds.Count > 0 ? user.CompanyIds[0] : null;
    }

    public SeedData Data { get; }
    public string SignInEmail { get; }
    public ConcurrentDictionary<string, AuthCode> Codes { get; } = new();
    public ConcurrentDictionary<string, string> AccessTokens { get; } = new();
    public ConcurrentDictionary<string, string> LaunchTokens { get; } = new();
    public ConcurrentDictionary<string, Upload> Uploads { get; } = new();
    public ConcurrentDictionary<Guid, Scan> Scans { get; } = new();
    public Dictionary<string, Voucher> Vouchers { get; } = new();

    public User? FindUser(string email) =>
        Data.Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));

    public User? UserByToken(string? token) =>
        token is not null && AccessTokens.TryGetValue(token, out var email) ? FindUser(email) : null;

    public IEnumerable<object> Workspaces(User user) =>
        Data.Companies.Where(c => user.CompanyIds.Contains(c.Id)).Select(c => new
        {
            title = c.Title,
            companyName = c.Name,
            companyId = c.Id,
            redirectPath = c.RedirectPath,
        });

    /// <summary>The company in X-Company-Id when it is one of the user's, else the selected one.</summary>
    public Company? CompanyFor(User user, string header)
    {
        var id = int.TryParse(header, out var h) && user.CompanyIds.Contains(h) ? h : user.SelectedCompanyId;
        return Data.Companies.FirstOrDefault(c => c.Id == id);
    }
}

public sealed record SeedData(
    string ClientId, string RedirectUri, string Scopes, AppConfig Config, List<User> Users, List<Company> Companies);

public sealed record AppConfig(string ServerVersion, string ApiVersion, string MinAppVersion);

public sealed class User
{
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public List<int> CompanyIds { get; set; } = new();
    public int? SelectedCompanyId { get; set; }
}

public sealed class Company
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public string RedirectPath { get; set; } = "/";
    public List<Ledger> Ledgers { get; set; } = new();
    public List<Ledger> CashBankLedgers { get; set; } = new();
    public int LastVoucherNo { get; set; }
}

public sealed record Ledger(int Id, string Name);
public sealed record AuthCode(string Email, string Challenge, string RedirectUri);
public sealed record Upload(string Email, byte[] Bytes, string ContentType);
public sealed record Scan(Guid Id, string Email, Company Company, ReceiptFields Fields);
public sealed record Voucher(bool WasDuplicate, string VoucherNo, decimal Amount);

public sealed record TokenRequest(string? Code, string? CodeVerifier, string? RedirectUri);
public sealed record AccessTokenRequest(string? AccessToken);
public sealed record LaunchRequest(int CompanyId, string? RedirectPath);
public sealed record ScanRequest(string? CdnUrl);
public sealed record ConfirmRequest(
    int LedgerId, int CashBankLedgerId, decimal Amount, DateTime? Date, string? Narration, string? IdempotencyKey);
