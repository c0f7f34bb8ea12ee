/*
 * Converts between the API's processing status and the stored receipt status, where the stored
 * value is null while processing. Other members cast across by their underlying number.
 */
using PublisherBackend.Scans.Get;

using RProcessingStatus = PublisherBackend.Platform.Contracts.Receipt.ReceiptProcessingStatus;

namespace PublisherBackend.Scans.Helpers;

public static class ProcessingStatusMapper
{
    public static RProcessingStatus? Map(ProcessingStatus status)
    {
        // InProcess has no stored counterpart, so it is written as null.
        if (status == ProcessingStatus.InProcess)
        {
            return null;
        }

        // An enum cast keeps the numeric value, so each member maps to the stored member with the
        // same number.
        return (RProcessingStatus?)status;
    }

    public static ProcessingStatus Map(RProcessingStatus? dbStatus)
    {
        if (dbStatus is null)
        {
            return ProcessingStatus.InProcess;
        }

        return (ProcessingStatus)dbStatus.Value;
    }
}
