/*
 * Builds the read model for a single scan by combining the stored scan row with its optional
 * parsed document, cashback amounts, promo, tracks and fraud reports. Map is the only way the code
 * here creates it, and it does no I/O: callers load everything first and pass it in.
 */
using Newtonsoft.Json.Linq;
using Platform.Receipts.Primitives.Documents;
using PublisherBackend.FraudReportManagement.Contracts.Get;
using PublisherBackend.Model.Enums;
using PublisherBackend.Scans.Extensions;
using PublisherBackend.Scans.Helpers;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Scans.Get.GetScanById;

public record ScanDto(
    Guid Id,
    Guid PublisherId,
    Guid? DocumentId,
    string CustomerId,
    long? Total,
    string? Currency,
    ScanType Type,
    ScanCreationStatus CreationStatus,
    ProcessingStatus? Status,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    string? ExpectedDocumentDate,
    List<string> AuxiliaryStatuses,
    IEnumerable<KeyValuePair<string, List<string>>> AuxiliaryDocumentItemStatuses,
    IReadOnlyDictionary<string, long> Cashback,
    DocumentPromo? Promo,
    JObject? Properties,
    JObject? ArbitrageConflict,
    GetScans.DocumentPageItem? Document,
    List<Track>? Tracks,
    List<ResultElement>? FraudReports)
{
    /// <summary>
    /// Tracks, promo and fraud reports default to null. The cashback dictionary is passed through
    /// unchanged.
    /// </summary>
    internal static ScanDto Map(
        Scan dbScan,
        Document? document,
        IReadOnlyDictionary<string, long> cashback,
        List<Track>? tracks = null,
        DocumentPromo? promo = null,
        List<ResultElement>? fraudReports = null)
    {
        // The document may be null, but the scan may not. A null document only leaves Total,
        // Currency and the document item empty.
        ArgumentNullException.ThrowIfNull(dbScan);

        // Auxiliary statuses are de-duplicated, so statuses A, A, B become A, B. Item statuses are
        // grouped by ItemPosition and keep their duplicates. That grouping is a deferred query
        // over the scan's collection. Properties and ArbitrageConflicts become null when empty.
        // Otherwise they are loaded through LowerCasePropertyNameJsonReader, and JObject.Load
        // throws if the text is not a JSON object.
        return new(
            dbScan.Id,
            dbScan.PublisherId,
            dbScan.DocumentId,
            dbScan.CustomerId,
            document?.Total,
            document?.Currency,
            dbScan.ScanType,
            dbScan.CreationStatus,
            ProcessingStatusMapper.Map(dbScan.ProcessingStatus),
            dbScan.CreatedAt,
            dbScan.UpdatedAt,
            dbScan.ExpectedDocumentDate.ToDateWithoutUtcString(),
            dbScan.AuxiliaryStatuses.Select(x => x.Status).Distinct().ToList(),
            dbScan.AuxiliaryDocumentItemStatuses
                .GroupBy(x => x.ItemPosition)
                .Select(x => new KeyValuePair<string, List<string>>(x.Key, x.Select(i => i.Status).ToList())),
            cashback,
            promo,
            string.IsNullOrEmpty(dbScan.Properties)
                ? null
                : JObject.Load(new PublisherBackend.Extensions.JsonReader.LowerCasePropertyNameJsonReader(new StringReader(dbScan.Properties))),
            string.IsNullOrEmpty(dbScan.ArbitrageConflicts)
                ? null
                : JObject.Load(new PublisherBackend.Extensions.JsonReader.LowerCasePropertyNameJsonReader(new StringReader(dbScan.ArbitrageConflicts))),
            GetScans.DocumentPageItem.Map(document),
            tracks,
            fraudReports);
    }
}
