/*
 * Query for scan counts per auxiliary status. It repeats GetScansFilter's members except
 * FraudLevels without inheriting from it, so members added to that filter do not appear here.
 */
using MediatR;
using PublisherBackend.Scans.Get.GetScans;

namespace PublisherBackend.Scans.Get.GetScanStatuses;

/// <summary>Answers with the number of scans per auxiliary status under the filter.</summary>
public sealed record Query : IRequest<List<KeyValuePair<string, int>>>
{
    public Guid PublisherId { get; init; }
    public string? CustomerId { get; init; }
    public string? FiscalDriveNumberOrFiscalDocumentNumber { get; init; }
    public List<string>? AuxiliaryStatuses { get; init; }
    public List<DatePeriod>? Periods { get; init; }
    public List<DateOffsetPeriod>? ScanPeriods { get; init; }
    public List<Guid>? DocumentIds { get; init; }
    public ProcessingStatus? Status { get; init; }
}
