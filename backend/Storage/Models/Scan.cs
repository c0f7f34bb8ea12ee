/*
 * Entity types of scan storage. Scan holds creation and processing state, promo JSON and its child
 * rows: searchable filter values, auxiliary statuses for the whole scan, and auxiliary statuses
 * per document item position. Each child row points back by ScanId, and Scan holds the children as
 * lists. PendingScan keeps only owner, type, times and properties.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.Model.Enums;
using PublisherBackend.Platform.Contracts.Receipt;

namespace PublisherBackend.Storage.Models;

public enum ScanCreationStatus
{
    Pending,
    CheckingForReceipt,
    InProgress,
    NotCreated,
}

public class Scan
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    /// <summary>
    /// Null until a document is linked; the auxiliary status command treats a new scan as having
    /// none.
    /// </summary>
    public Guid? DocumentId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public ScanCreationStatus CreationStatus { get; set; }
    /// <summary>
    /// Null while the platform has given no status; callers' ProcessingStatus shows that as
    /// InProcess.
    /// </summary>
    public ReceiptProcessingStatus? ProcessingStatus { get; set; }
    public ScanType ScanType { get; set; }
    public string Properties { get; set; }
    /// <summary>
    /// CashbackRetriever reads this JSON as a DocumentPromo; null or empty means no cashback.
    /// </summary>
    public string Promo { get; set; }
    public string DiscardedPromo { get; set; }
    public string ArbitrageConflicts { get; set; }
    /// <summary>
    /// The DbContext stores this without a time zone, as the receipt's local time.
    /// </summary>
    public DateTime ExpectedDocumentDate { get; set; }
    public Guid? UniquenessId { get; set; }
    public JObject AdditionalProperties { get; set; }
    /// <summary>
    /// Soft-deletable through DeletedAt on each status row.
    /// </summary>
    public List<AuxiliaryScanStatus> AuxiliaryStatuses { get; set; } = new();
    public List<AuxiliaryDocumentItemStatus> AuxiliaryDocumentItemStatuses { get; set; } = new();
    public List<ScanFilter> Filters { get; set; } = new();
}

/// <summary>A searchable value of a scan, such as its fiscal drive or fiscal document number.</summary>
public class ScanFilter
{
    public Guid Id { get; set; }
    public Guid ScanId { get; set; }
    public string Type { get; set; }
    public string Value { get; set; }
}

public class PendingScan
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public ScanType ScanType { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string Properties { get; set; }
}

public class AuxiliaryScanStatus
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public Guid ScanId { get; set; }
    public string Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

public class AuxiliaryDocumentItemStatus
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public Guid ScanId { get; set; }
    public string ItemPosition { get; set; }
    public string Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
