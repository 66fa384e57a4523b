/*
 * Bodies for the receipt-scan flow. An uploaded image's CDN URL goes in, and a preview comes back
 * with the fields read from the receipt plus candidate ledgers and cash/bank ledgers. A confirm
 * request then posts the chosen ledgers, amount and an idempotency key, and is answered with the
 * voucher number and whether the post was a duplicate.
 */
namespace BrisaRa.Mobile.Api.Receipts;

public sealed class ReceiptScanPreviewDto
{
    public Guid ScanId { get; set; }
    public ReceiptScanFieldsDto Fields { get; set; } = new();
    /// <summary>
    /// These default to empty arrays rather than null, so callers can enumerate them without a null
    /// check.
    /// </summary>
    public IReadOnlyList<LedgerCandidateDto> LedgerCandidates { get; set; } = Array.Empty<LedgerCandidateDto>();
    public IReadOnlyList<LedgerCandidateDto> CashBankCandidates { get; set; } = Array.Empty<LedgerCandidateDto>();
}

/// <summary>Makbuzdan okunan alanlar; okunamayan alan null kalır.</summary>
public sealed class ReceiptScanFieldsDto
{
    public decimal? Amount { get; set; }
    public DateTime? Date { get; set; }
    public string? Description { get; set; }
    public string? PayerName { get; set; }
}

public sealed class LedgerCandidateDto
{
    public int LedgerId { get; set; }
    public string LedgerName { get; set; } = "";
}

public sealed class ReceiptScanFromUrlRequest
{
    public string CdnUrl { get; set; } = "";
}

public sealed class ReceiptScanConfirmRequest
{
    public int LedgerId { get; set; }
    public int CashBankLedgerId { get; set; }
    public decimal Amount { get; set; }
    public DateTime? Date { get; set; }
    public string? Narration { get; set; }
    public string IdempotencyKey { get; set; } = "";
}

public sealed class ReceiptScanConfirmResponse
{
    public bool WasDuplicate { get; set; }
    public string VoucherNo { get; set; } = "";
    public decimal Amount { get; set; }
}
