/*
 * Kinds of scan that scans, pending scans and auxiliary status settings refer to.
 */
namespace PublisherBackend.Model.Enums;

public enum ScanType
{
    RussianFnsAgregated,
    Uzbekistan,
    Kazakhstan,
    QrDocument,
    UzbekistanQrDocument,
    LegacyQr,
    ImageSeries,
}
