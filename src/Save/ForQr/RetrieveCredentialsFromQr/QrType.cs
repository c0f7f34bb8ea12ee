namespace PublisherBackend.Scans.Save.ForQr.RetrieveCredentialsFromQr;

/// <summary>The fiscal data operator a QR code comes from.</summary>
public enum QrType
{
    RussianKontur,
    UzbekistanSoliq,
    KazakhstanOfd,
}
