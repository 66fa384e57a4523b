namespace BrisaRa.Mobile.Services;

/// <summary>Mobil parity durumu.</summary>
public enum MobileCompatibilityStatus
{
    /// <summary>Mobil ve web uyumlu.</summary>
    Ok,

    /// <summary>Mobil güncellenmeli (önerilir).</summary>
    UpdateRecommended,

    /// <summary>Mobil güncellemesi zorunlu.</summary>
    UpdateRequired,

    /// <summary>Uyumluluk bilgisi alınamadı.</summary>
    Unreachable,
}
