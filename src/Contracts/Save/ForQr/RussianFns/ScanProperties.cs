namespace PublisherBackend.Scans.Contracts.Save.ForQr.RussianFns;

/// <summary>The stored properties of a Russian FNS scan: the receipt's fiscal fields and the QR short form.</summary>
public sealed record ScanProperties(
    string FiscalDriveNumber,
    string FiscalDocumentNumber,
    string FiscalSign,
    DateTime DateTime,
    decimal TotalSum,
    string QrText) : QrScanProperties(QrText);
