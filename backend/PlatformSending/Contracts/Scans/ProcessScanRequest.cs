namespace PublisherBackend.PlatformSending.Contracts.Scans;

/// <summary>Bus message asking the platform to process a stored scan.</summary>
public sealed record ProcessScanRequest(Guid ScanId, Guid PublisherId);
