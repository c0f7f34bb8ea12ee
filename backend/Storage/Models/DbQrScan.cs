/*
 * Row for a legacy QR scan, tied to its Scan row by ScanId, keeping the raw QR text beside the
 * receipt's fiscal fields and total.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.Platform.Contracts.Receipt;

namespace PublisherBackend.Storage.Models;

/// <summary>A legacy QR scan, kept beside its Scan row.</summary>
public class DbQrScan
{
    /// <summary>
    /// The constructor sets only the receipt fields. Id gets a fresh Guid from its initializer, and
    /// CreatedByAdmin, AdditionalInformation and ProcessingResult keep their defaults until set.
    /// </summary>
    public DbQrScan(string qrText, string customerId, string fiscalDriveNumber, string fiscalDocumentNumber,
        string fiscalSign, DateTime dateTime, decimal totalSum, Guid publisherId, Guid scanId, DateTime createdAt)
    {
        QrText = qrText;
        CustomerId = customerId;
        FiscalDriveNumber = fiscalDriveNumber;
        FiscalDocumentNumber = fiscalDocumentNumber;
        FiscalSign = fiscalSign;
        DateTime = dateTime;
        TotalSum = totalSum;
        PublisherId = publisherId;
        ScanId = scanId;
        CreatedAt = createdAt;
    }

    public Guid Id { get; set; } = Guid.NewGuid();
    public string QrText { get; set; }
    public string CustomerId { get; set; }
    public string FiscalDriveNumber { get; set; }
    public string FiscalDocumentNumber { get; set; }
    public string FiscalSign { get; set; }
    /// <summary>
    /// The DbContext maps this to a timestamp without time zone, holding the receipt's own local
    /// time.
    /// </summary>
    public DateTime DateTime { get; set; }
    public decimal TotalSum { get; set; }
    public Guid PublisherId { get; set; }
    public Guid ScanId { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool CreatedByAdmin { get; set; }
    /// <summary>
    /// Stored as compact JSON text through the DbContext's JObject converter.
    /// </summary>
    public JObject AdditionalInformation { get; set; }
    public ReceiptProcessingStatus? ProcessingResult { get; set; }
}
