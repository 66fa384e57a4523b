/*
 * Turns a receipt photo into a confirmed collection entry. A photo is taken or picked, uploaded,
 * and scanned by its returned URL; the scan result is kept in _preview and written into the form
 * for the user to check. Confirm parses the edited amount, reads both pickers and sends the
 * request keyed by the scan id. SetBusyAsync switches the indicator and status text around each
 * step, and every finally block hides it again while keeping the last message.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BrisaRa.Mobile.Api.Receipts;
using BrisaRa.Mobile.Services;

namespace BrisaRa.Mobile.Pages;

public partial class ReceiptScanPage
{
    private readonly BrisaRaMobileApiClient _api;
    /// <summary>
    /// Stays null until a scan succeeds; OnConfirmClicked does nothing while it is null.
    /// </summary>
    private ReceiptScanPreviewDto? _preview;

    public ReceiptScanPage(BrisaRaMobileApiClient api)
    {
        InitializeComponent();
        _api = api;
    }

    private async void OnPickPhotoClicked(object? sender, EventArgs e)
    {
        try
        {
            await SetBusyAsync(true, "Fotoğraf seçiliyor…");

            // The camera is tried first; if it returns no photo, the gallery picker is opened
            // instead.
            var photo = await Microsoft.Maui.Media.MediaPicker.Default.CapturePhotoAsync(
                new Microsoft.Maui.Media.MediaPickerOptions { Title = "Makbuz" });
            photo ??= await Microsoft.Maui.Media.MediaPicker.Default.PickPhotoAsync(
                new Microsoft.Maui.Media.MediaPickerOptions { Title = "Makbuz" });

            if (photo is null)
            {
                StatusLabel.Text = "İşlem iptal edildi.";
                return;
            }

            await SetBusyAsync(true, "Yükleniyor…");
            // The stream is disposed when the handler exits, after both upload and scan.
            await using var stream = await photo.OpenReadAsync();
            var upload = await _api.UploadReceiptImageAsync(stream, photo.FileName ?? "receipt.jpg", photo.ContentType);
            if (!upload.Success || upload.Data is null)
            {
                StatusLabel.Text = upload.ErrorMessage ?? "Yükleme başarısız.";
                return;
            }

            await SetBusyAsync(true, "Makbuz analiz ediliyor…");
            // The scan works on the uploaded image's CDN URL, not on the local bytes.
            var scan = await _api.ScanAsync(upload.Data.CdnUrl);
            if (!scan.Success || scan.Data is null)
            {
                StatusLabel.Text = scan.ErrorMessage ?? "Analiz başarısız.";
                return;
            }

            _preview = scan.Data;
            BindPreview(_preview);
            PreviewFrame.IsVisible = true;
            StatusLabel.Text = "Alanları kontrol edip kaydedin.";
        }
        catch (Microsoft.Maui.ApplicationModel.FeatureNotSupportedException)
        {
            StatusLabel.Text = "Bu cihazda kamera desteklenmiyor.";
        }
        catch (Microsoft.Maui.ApplicationModel.PermissionException)
        {
            StatusLabel.Text = "Kamera izni gerekli.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = ex.Message;
        }
        finally
        {
            // Passing the current text keeps whatever message the try or catch set, including
            // after an early return.
            await SetBusyAsync(false, StatusLabel.Text);
        }
    }

    private async void OnConfirmClicked(object? sender, EventArgs e)
    {
        if (_preview is null) return;
        if (LedgerPicker.SelectedIndex < 0 || CashPicker.SelectedIndex < 0)
        {
            await DisplayAlert("Eksik", "Cari ve kasa/banka seçin.", "Tamam");
            return;
        }

        // Dots that group thousands the Turkish way ("1.250", "1.234,50") are dropped, then commas
        // become dots before an invariant parse, which also reads the "1250.5" that BindPreview
        // writes. NumberStyles.Any also lets through currency signs.
        // Zero and negative amounts are rejected.
        var text = AmountEntry.Text?.Trim();
        // For example "1.250" matches and becomes 1250, while "1.25" does not match, keeps its dot
        // and parses as 1.25.
        if (text is not null && Regex.IsMatch(text, @"^\d{1,3}(\.\d{3})+(,\d+)?$"))
            text = text.Replace(".", "");
        if (!decimal.TryParse(text?.Replace(',', '.'), NumberStyles.Any,
                CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            await DisplayAlert("Eksik", "Geçerli tutar girin.", "Tamam");
            return;
        }

        // Both pickers are filled with LedgerCandidateDto lists by BindPreview, and the index
        // check above ensures an item is selected.
        var ledger = (LedgerCandidateDto)LedgerPicker.SelectedItem;
        var cash = (LedgerCandidateDto)CashPicker.SelectedItem;
        var request = new ReceiptScanConfirmRequest
        {
            LedgerId = ledger.LedgerId,
            CashBankLedgerId = cash.LedgerId,
            Amount = amount,
            Date = DatePicker.Date,
            Narration = NarrationEditor.Text,
            // One key per scanned receipt, so a save retried after a lost answer is not stored twice.
            IdempotencyKey = _preview.ScanId.ToString("N"),
        };

        try
        {
            await SetBusyAsync(true, "Kaydediliyor…");
            var response = await _api.ConfirmAsync(_preview.ScanId, request);
            if (!response.Success || response.Data is null)
            {
                StatusLabel.Text = response.ErrorMessage ?? "Kayıt başarısız.";
                return;
            }

            // A duplicate answer shows only the voucher number; a new one also shows the amount
            // with two decimals.
            var msg = response.Data.WasDuplicate
                ? $"Bu işlem daha önce kaydedilmiş.\nFiş: {response.Data.VoucherNo}"
                : $"Tahsilat oluşturuldu.\nFiş: {response.Data.VoucherNo}\nTutar: {response.Data.Amount:N2} TL";
            await DisplayAlert("Tamam", msg, "Kapat");
            // The page is closed only after the user dismisses the alert.
            await Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = ex.Message;
        }
        finally
        {
            await SetBusyAsync(false, StatusLabel.Text);
        }
    }

    private void BindPreview(ReceiptScanPreviewDto preview)
    {
        // "0.##" with the invariant culture writes 1250.50 as "1250.5", without group separators,
        // so confirm reads it back unchanged.
        if (preview.Fields.Amount is { } amount)
            AmountEntry.Text = amount.ToString("0.##", CultureInfo.InvariantCulture);

        // A receipt without a readable date defaults to today.
        DatePicker.Date = preview.Fields.Date ?? DateTime.Today;

        LedgerPicker.ItemsSource = preview.LedgerCandidates.ToList();
        LedgerPicker.ItemDisplayBinding = new Microsoft.Maui.Controls.Binding(nameof(LedgerCandidateDto.LedgerName));
        // The first candidate is preselected; with an empty list the index stays -1 and confirm
        // shows the missing-selection alert.
        if (preview.LedgerCandidates.Count > 0) LedgerPicker.SelectedIndex = 0;

        CashPicker.ItemsSource = preview.CashBankCandidates.ToList();
        CashPicker.ItemDisplayBinding = new Microsoft.Maui.Controls.Binding(nameof(LedgerCandidateDto.LedgerName));
        if (preview.CashBankCandidates.Count > 0) CashPicker.SelectedIndex = 0;

        // The description is preferred, then the payer name, then a fixed text.
        NarrationEditor.Text = preview.Fields.Description ?? preview.Fields.PayerName ?? "Mobil makbuz taraması";
    }

    /// <summary>
    /// Nothing is awaited here; the Task form only lets callers await it uniformly.
    /// </summary>
    private async Task SetBusyAsync(bool busy, string status)
    {
        BusyIndicator.IsRunning = busy;
        BusyIndicator.IsVisible = busy;
        StatusLabel.Text = status;
        await Task.CompletedTask;
    }
}
