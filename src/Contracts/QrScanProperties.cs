namespace PublisherBackend.Scans.Contracts;

/// <summary>The stored properties of a scan that only keeps its QR text.</summary>
public record QrScanProperties(string QrText);
