/*
 * Builds one scan row for a paged scan list from a stored scan, its optional receipt document,
 * precomputed cashback and optional fraud reports. Map reads fiscal fields from the document and
 * campaign data from the scan's promo JSON. It sums campaign cashback per currency three ways:
 * receipt campaigns, item campaigns and both combined. It keeps only the fraud reports that match
 * this scan, and copies the rest of the scan's fields into the record.
 */
using System.IO;
using Core.Antifraud;
using Core.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Platform.Receipts.Primitives.Documents;
using PublisherBackend.Extensions.JsonReader;
using PublisherBackend.FraudReportManagement.Contracts.Get;
using PublisherBackend.Model.Enums;
using PublisherBackend.Platform.Contracts.Receipt;
using PublisherBackend.Scans.Extensions;
using PublisherBackend.Scans.Helpers;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Scans.Get.GetScans;

public record ScanPageItem(
    Guid Id,
    Guid PublisherId,
    Guid? DocumentId,
    string CustomerId,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    ScanCreationStatus CreationStatus,
    bool? HasCampaigns,
    long? Total,
    long? DocumentNumber,
    string? Currency,
    IReadOnlyDictionary<string, long> Cashback,
    ProcessingStatus? Status,
    ScanType Type,
    JObject? Properties,
    bool HasArbitrageConflicts,
    string? ExpectedDocumentDate,
    DocumentPageItem? Document,
    List<string> AuxiliaryStatuses,
    Dictionary<string, long>? TotalCashback,
    Dictionary<string, long>? TotalReceiptCampaignsCashback,
    Dictionary<string, long>? TotalItemCampaignsCashback,
    List<ResultElement>? FraudReports)
{
    /// <summary>
    /// Only dbScan is required; document and fraudReports may be null, and their derived fields
    /// then come out null or empty.
    /// </summary>
    internal static ScanPageItem Map(
        Scan dbScan,
        Document? document,
        IReadOnlyDictionary<string, long> cashback,
        List<ResultElement>? fraudReports)
    {
        ArgumentNullException.ThrowIfNull(dbScan, nameof(dbScan));

        // These three values are null when there is no document; they feed the fraud-report match
        // and the DocumentNumber field.
        var fiscalDriveNumber = (string?)document?.Properties.GetValueOrDefault("fiscalDriveNumber");
        var fiscalDocumentNumber = (long?)document?.Properties.GetValueOrDefault("fiscalDocumentNumber");
        var userInn = (string?)document?.Properties.GetValueOrDefault("userInn");

        // An empty or null Promo means no campaign info, so every campaign total below becomes an
        // empty dictionary.
        var campaignsInfo = !string.IsNullOrEmpty(dbScan.Promo)
            ? JsonConvert.DeserializeObject<GetScanById.DocumentPromo>(dbScan.Promo)
            : null;

        // Comparing with true turns the null from a missing promo into false, so HasCampaigns is
        // never null here and reflects item campaigns with codes only.
        var hasItemCampaigns = campaignsInfo?.ItemCampaigns.Any(x => x.Codes.Count > 0) == true;

        // Receipt campaigns without a code are skipped; the rest are grouped by currency, keeping
        // each campaign's cashback as a group element.
        var totalReceiptCampaignCashbackPerCurrency = campaignsInfo?.ReceiptCampaigns
            .Where(x => x.Code.NotEmpty())
            .GroupBy(x => x.Currency, code => code.Cashback)
            .ToList() ?? [];

        // Each item campaign's codes are flattened first, so every code counts separately toward
        // its currency group.
        var totalItemCampaignCashbackPerCurrency = campaignsInfo?.ItemCampaigns
            .Where(x => x.Codes.NotEmpty())
            .SelectMany(x => x.Codes)
            .GroupBy(x => x.Currency, code => code.Cashback)
            .ToList() ?? [];

        // When both lists have groups, groups sharing a currency are merged by summing. For
        // example, receipt USD 100 plus item USD 50 and EUR 20 gives USD 150 and EUR 20. Otherwise
        // whichever list is non-empty is used as is.
        var concatenatedCampaignCashbacksPerCurrency = totalReceiptCampaignCashbackPerCurrency.NotEmpty()
                                                       && totalItemCampaignCashbackPerCurrency.NotEmpty()
            ? totalReceiptCampaignCashbackPerCurrency.Concat(totalItemCampaignCashbackPerCurrency)
                .GroupBy(x => x.Key, y => y.Sum())
                .ToList()
            : (totalReceiptCampaignCashbackPerCurrency.NotEmpty()
                ? totalReceiptCampaignCashbackPerCurrency
                : totalItemCampaignCashbackPerCurrency);

        // A report is kept if it names this scan's customer, or its fiscal drive, user INN or
        // receipt id. The last two text keys count only when non-empty, and the receipt id is
        // compared as the document id in 32-digit form without hyphens.
        var fraudReportsResult = fraudReports?
            .Where(x =>
                x is { Type: FraudReportEntityType.CustomerId, Value: var customerId } &&
                customerId == dbScan.CustomerId ||
                        !string.IsNullOrEmpty(fiscalDriveNumber) &&
                        x is { Type: FraudReportEntityType.FiscalDrive, Value: var fiscalDrive } &&
                        fiscalDrive == fiscalDriveNumber ||

                        !string.IsNullOrEmpty(userInn) &&
                        x is { Type: FraudReportEntityType.UserInn, Value: var userInnValue } &&
                        userInnValue == userInn ||

                        dbScan.DocumentId is not null &&
                        x is { Type: FraudReportEntityType.ReceiptId, Value: var receiptIdValue } &&
                        receiptIdValue == dbScan.DocumentId.Value.ToString("N"))
            .ToList();

        // Properties is parsed only when non-empty. Auxiliary statuses are de-duplicated. Each
        // cashback dictionary sums its currency's values and skips nulls, so a currency whose
        // cashbacks are all null maps to 0.
        return new ScanPageItem(
            dbScan.Id,
            dbScan.PublisherId,
            dbScan.DocumentId,
            dbScan.CustomerId,
            dbScan.CreatedAt,
            dbScan.UpdatedAt,
            dbScan.CreationStatus,
            hasItemCampaigns,
            document?.Total,
            fiscalDocumentNumber,
            document?.Currency,
            cashback,
            ProcessingStatusMapper.Map(dbScan.ProcessingStatus),
            dbScan.ScanType,
            string.IsNullOrEmpty(dbScan.Properties)
                ? null
                : JObject.Load(new LowerCasePropertyNameJsonReader(new StringReader(dbScan.Properties))),
            dbScan.ArbitrageConflicts is not null,
            dbScan.ExpectedDocumentDate.ToDateWithoutUtcString(),
            DocumentPageItem.Map(document),
            dbScan.AuxiliaryStatuses.Select(x => x.Status).Distinct().ToList(),
            concatenatedCampaignCashbacksPerCurrency
                .ToDictionary(
                    x => x.Key,
                    x => x.Where(y => y.HasValue).Sum(y => y!.Value)),
            totalReceiptCampaignCashbackPerCurrency
                .ToDictionary(
                    x => x.Key,
                    x => x.Where(y => y.HasValue).Sum(y => y!.Value)),
            totalItemCampaignCashbackPerCurrency
                .ToDictionary(
                    x => x.Key,
                    x => x.Where(y => y.HasValue).Sum(y => y!.Value)),
            fraudReportsResult);
    }
}
