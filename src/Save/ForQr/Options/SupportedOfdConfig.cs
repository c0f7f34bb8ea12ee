/*
 * Per-publisher switches saying which QR code kinds are accepted; GetValueByType maps a QrType to
 * its switch, and a value with no switch, such as an undefined enum number, gives false.
 */
using PublisherBackend.Scans.Save.ForQr.RetrieveCredentialsFromQr;

namespace PublisherBackend.Scans.Save.ForQr.Options;

/// <summary>The QR code kinds ("scanprocessing.supportedOfd") a publisher accepts.</summary>
public class SupportedOfdConfig
{
    public bool RussianKontur { get; set; }
    public bool UzbekistanSoliq { get; set; }
    public bool KazakhstanOfd { get; set; }

    public bool GetValueByType(QrType type) => type switch
    {
        QrType.RussianKontur => RussianKontur,
        QrType.UzbekistanSoliq => UzbekistanSoliq,
        QrType.KazakhstanOfd => KazakhstanOfd,
        _ => false,
    };
}
