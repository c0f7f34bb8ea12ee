namespace PublisherBackend.Scans.Get;

/// <summary>A scan's processing status as callers see it: the platform's statuses, by value, or InProcess while it has none.</summary>
public enum ProcessingStatus
{
    InProcess = -1,
    Processed = Platform.Contracts.Receipt.ReceiptProcessingStatus.Processed,
    Succeeded = Platform.Contracts.Receipt.ReceiptProcessingStatus.Succeeded,
    Pass = Platform.Contracts.Receipt.ReceiptProcessingStatus.Pass,
}
