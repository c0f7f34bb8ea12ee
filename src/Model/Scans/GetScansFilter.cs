/*
 * Filter members inherited as a record by the scan count and filtered-scans queries. All of them
 * are init-only, so each filter is fixed once built.
 */
using PublisherBackend.Scans.Get;
using PublisherBackend.Scans.Get.GetScans;

namespace PublisherBackend.Model.Scans;

/// <summary>The filter members of the scan list queries; empty members filter nothing.</summary>
public record GetScansFilter
{
    public Guid PublisherId { get; init; }
    public string? CustomerId { get; init; }
    public string? FiscalDriveNumberOrFiscalDocumentNumber { get; init; }
    public List<string>? AuxiliaryStatuses { get; init; }
    public List<DatePeriod>? Periods { get; init; }
    public List<DateOffsetPeriod>? ScanPeriods { get; init; }
    public List<Guid>? DocumentIds { get; init; }
    /// <summary>
    /// InProcess selects scans that have no platform status yet.
    /// </summary>
    public ProcessingStatus? Status { get; init; }
    public string[]? FraudLevels { get; init; }
}
