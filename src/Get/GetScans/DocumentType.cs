/*
 * Kinds of document known to the scan list queries: receipts and quality receipts.
 */
namespace PublisherBackend.Scans.Get.GetScans;

public enum DocumentType
{
    Receipt,
    QualityReceipt,
}
