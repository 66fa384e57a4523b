// OCR stand-in of the server stand-in: it reads the uploaded file as UTF-8 text and takes the
// fields from labelled lines, one a line, label and value split by ':':
//   Tutar: 1.250,50 TL     (Turkish "1.250,50" or plain "1250.50")
//   Tarih: 12.11.2026      (dd.MM.yyyy, dd/MM/yyyy or yyyy-MM-dd)
//   Ödeyen: Arda Market
//   Açıklama: Kasım ayı tahsilatı
// A field it can't find stays null.
using System.Globalization;
using System.Text;

namespace BrisaRa.StubServer;

public sealed record ReceiptFields(decimal? Amount, DateTime? Date, string? Description, string? PayerName);

public static class ReceiptOcr
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    public static ReceiptFields Read(byte[] bytes)
    {
        var labels = new Dictionary<string, string>();
        foreach (var line in Encoding.UTF8.GetString(bytes).Split('\n'))
        {
            var idx = line.IndexOf(':');
            if (idx > 0)
                labels.TryAdd(line[..idx].Trim().ToLower(Turkish), line[(idx + 1)..].Trim());
        }

        string? Get(string label) => labels.TryGetValue(label, out var v) && v.Length > 0 ? v : null;
        return new ReceiptFields(ParseAmount(Get("tutar")), ParseDate(Get("tarih")), Get("açıklama"), Get("ödeyen"));
    }

    private static decimal? ParseAmount(string? text)
    {
        if (text is null)
            return null;
        var number = new string(text.Where(c => char.IsDigit(c) || c is '.' or ',').ToArray());
        // A comma marks the Turkish form (dots group thousands); else the dot is the decimal point.
        var culture = number.Contains(',') ? Turkish : CultureInfo.InvariantCulture;
        return decimal.TryParse(number, NumberStyles.Number, culture, out var amount) ? amount : null;
    }

    private static DateTime? ParseDate(string? text) =>
        DateTime.TryParseExact(text, new[] { "dd.MM.yyyy", "dd/MM/yyyy", "yyyy-MM-dd" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
}
