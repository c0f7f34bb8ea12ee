/*
 * Builds one page of scans for a publisher by sending the filter query through MediatR, then
 * sorting and paging it in the database. For the scans on that page, it loads receipt documents by
 * id. For scans whose processing did not succeed, it also resolves documents from the QR text
 * stored on the scan. Each scan is mapped to a page item with its document and cashback, plus
 * fraud reports for administrators only.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PublisherBackend.Platform.Contracts.Receipt;
using PublisherBackend.Scans.Contracts;
using PublisherBackend.Scans.Contracts.Save.ForQr.RussianFns;
using PublisherBackend.Scans.Get.GetCashback;
using PublisherBackend.Scans.Get.GetScans;
using PublisherBackend.Scans.Get.GetScansFraudReports;
using PublisherBackend.Storage.Models;
using Core.Antifraud.Models;
using Core.Contracts;
using GetDocumentsBaseQr = Platform.Receipts.Contracts.Qr.GetDocumentsBaseQr;
using GetByIds = Platform.Receipts.Contracts.Universal.GetByIds;
using Platform.Receipts.Primitives.Documents;

namespace PublisherBackend.Scans.Get.GetScans;

public class QueryHandler(
    ICashbackRetriever cashbackRetriever,
    IMediator mediator) : IRequestHandler<Query, IPageableReadOnlyCollection<ScanPageItem>>
{
    public async Task<IPageableReadOnlyCollection<ScanPageItem>> Handle(
        Query request,
        CancellationToken cancellationToken)
    {
        var scans = await mediator
            .Send(
                new GetFilteredScans.Query
                {
                    PublisherId = request.PublisherId,
                    CustomerId = request.CustomerId,
                    FiscalDriveNumberOrFiscalDocumentNumber = request.FiscalDriveNumberOrFiscalDocumentNumber,
                    AuxiliaryStatuses = request.AuxiliaryStatuses,
                    Periods = request.Periods,
                    ScanPeriods = request.ScanPeriods,
                    DocumentIds = request.DocumentIds,
                    Status = request.Status,
                    FraudLevels = request.FraudLevels
                },
                CancellationToken.None);

        // Only three sort combinations are matched explicitly; every other pair, including
        // CreatedAt with Desc and unknown values, falls back to newest-created first.
        scans = (request.SortBy, request.SortDirection) switch
        {
            (Query.Sort.CreatedAt, Core.Contracts.SortDirectionType.Asc) => scans.OrderBy(x => x.CreatedAt),
            (Query.Sort.UpdatedAt, Core.Contracts.SortDirectionType.Asc) => scans.OrderBy(x => x.UpdatedAt),
            (Query.Sort.UpdatedAt, Core.Contracts.SortDirectionType.Desc) => scans.OrderByDescending(x => x.UpdatedAt),
            _ => scans.OrderByDescending(x => x.CreatedAt)
        };

        var (pageIndex, pageSize) = request.GetNormalizedValues();

        // Paging is applied to the query before materialising, so only one page is read; for
        // example pageIndex 2 and pageSize 20 skip 40 rows and take 20.
        var scansArray = await scans.Skip((int)(pageIndex * pageSize)).Take((int)pageSize)
            .ToArrayAsync(cancellationToken);

        // Scans without a document are dropped, and Distinct keeps shared document ids from being
        // requested more than once.
        var documentIds = scansArray.Where(x => x.DocumentId.HasValue).Select(x => x.DocumentId!.Value).Distinct()
            .ToArray();

        var documents = await mediator.Send(new GetByIds.Query(documentIds), cancellationToken);

        var documentsForInvalidScansMap = await GetDocumentsForInvalidScans(scansArray, cancellationToken);

        // ToDictionary throws if the returned documents contain a repeated Id, so each Id is
        // expected to come back once.
        var documentsMap = documents.ToDictionary(x => x.Id, x => x);

        var scansWithDocuments = scansArray
            .Select(scan =>
            {
                // A document found by id takes priority; the QR-derived map is consulted only when
                // the id lookup gives nothing.
                documentsMap.TryGetValue(scan.DocumentId ?? Guid.Empty, out var document);
                if (document == null)
                    documentsForInvalidScansMap.TryGetValue(scan.DocumentId ?? Guid.Empty, out document);

                return new ScanWithDocument(scan, document);
            })
            .ToArray();

        // Fraud reports are fetched only for the Administrator visibility; for any other caller
        // Map receives null.
        List<FraudReportManagement.Contracts.Get.ResultElement>? fraudReports =
            request.VisibilityModifier == VisibilityModifierType.Administrator
                ? await mediator.Send(new GetScansFraudReports.Query(scansWithDocuments, request.PublisherId), cancellationToken)
                : null;

        var result = scansWithDocuments
            .Select(scanWithDocument => ScanPageItem.Map(
                scanWithDocument.Scan,
                scanWithDocument.Document,
                cashbackRetriever.GetCashback(scanWithDocument.Scan),
                fraudReports))
            .ToArray();

        return new PageableReadOnlyCollection<ScanPageItem>
        {
            Items = result,
            TotalCount = 1000000
        };
    }
    
    /// <summary>
    /// Returns QR-resolved documents keyed by the scan's DocumentId, for scans that have a document
    /// id but a processing status other than Succeeded.
    /// </summary>
    private async Task<Dictionary<Guid, Document>> GetDocumentsForInvalidScans(ICollection<Scan> scans, CancellationToken cancellationToken)
    {
        var result = new Dictionary<Guid, Document>();
        
        var invalidScansWithQr = scans
            .Where(x => x.DocumentId.HasValue && x.ProcessingStatus != ReceiptProcessingStatus.Succeeded)
            .Select(x =>
            {
                // Properties holds JSON; a null result leaves QrText null, and the following
                // filter then drops that scan.
                var scanProperties = JsonConvert.DeserializeObject<ScanProperties>(x.Properties);
                return (Id: x.Id, DocumentId: x.DocumentId!.Value, QrText: scanProperties?.QrText);
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.QrText))
            .ToArray();

        // Returns the empty map without a mediator call when no scan has usable QR text.
        if (invalidScansWithQr.Length == 0)
            return result;
        
        var documentsBaseQrResult = await mediator
            .Send(
                new GetDocumentsBaseQr.Query(invalidScansWithQr.Select(x => x.QrText).ToArray()),
                cancellationToken);

        foreach(var invalidScansWithQrElement in invalidScansWithQr)
        {
            // The first returned element with identical QR text is used. If several scans share a
            // DocumentId, the first one found keeps the entry, and ContainsKey stops Add from
            // throwing on the repeat.
            var element = documentsBaseQrResult.FirstOrDefault(x => x.QrText == invalidScansWithQrElement.QrText);
            if (element is not null && !result.ContainsKey(invalidScansWithQrElement.DocumentId))
                result.Add(invalidScansWithQrElement.DocumentId, element.Document);
        }

        return result;
    }
}
