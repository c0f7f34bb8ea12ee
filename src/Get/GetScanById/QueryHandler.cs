/*
 * Builds the ScanDto for one scan that belongs to the requesting publisher. Handle loads the scan
 * with its non-deleted auxiliary statuses, resolves the linked receipt document through the
 * mediator and deserializes the stored promo. Only for administrator visibility does it also fetch
 * fraud reports and campaign tracks and merge rejected promo codes into the promo. Other callers
 * get nulls in those places. GetDocument falls back to a search by the scan's QR text when the
 * document ID is not found and the scan is not yet processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Antifraud.Models;
using Core.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PublisherBackend.FraudReportManagement.Contracts;
using PublisherBackend.FraudReportManagement.Contracts.Get;
using PublisherBackend.Platform.Contracts.Receipt;
using PublisherBackend.Scans.Contracts.Save.ForQr.RussianFns;
using PublisherBackend.Scans.Get.GetCashback;
using PublisherBackend.Scans.Get.GetScansFraudReports;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Scans.Get.GetScanById;

/// <summary>
/// Query handler.
/// </summary>
public class QueryHandler : IRequestHandler<Query, ScanDto>
{
    private readonly IMediator _mediator;
    private readonly PublisherBackendDbContext _dbContext;
    private readonly ICashbackRetriever _cashbackRetriever;
    private readonly ILogger<QueryHandler> _logger;

    /// <summary>
    ///  Конструктор.
    /// </summary>
    /// <param name="mediator"></param>
    /// <param name="dbContext"></param>
    /// <param name="cashbackRetriever"></param>
    /// <param name="logger"></param>
    public QueryHandler(
        IMediator mediator,
        PublisherBackendDbContext dbContext,
        ICashbackRetriever cashbackRetriever,
        ILogger<QueryHandler> logger)
    {
        _mediator = mediator;
        _dbContext = dbContext;
        _cashbackRetriever = cashbackRetriever;
        _logger = logger;
    }

    /// <summary>
    /// Получить информацию о QR-коде по его ID.
    /// </summary>
    /// <param name="request">QR-код по его ID.</param>
    /// <param name="ct"></param>
    /// <returns>Информация по скану.</returns>
    public async Task<ScanDto> Handle(Query request, CancellationToken ct)
    {
        // The filtered Include loads only status rows whose DeletedAt is null. Because the query
        // also matches on PublisherId, a scan ID owned by another publisher behaves as not found.
        var scan = await _dbContext.Scans
            .Include(x => x.AuxiliaryStatuses
                .Where(s => s.DeletedAt == null)
            )
            .Include(x => x.AuxiliaryDocumentItemStatuses
                .Where(s => s.DeletedAt == null)
            )
            .FirstOrDefaultAsync(x =>
                x.Id == request.ScanId &&
                x.PublisherId == request.PublisherId, ct);
        
        if (scan == null)
        {
            _logger.LogWarning("Can't find scan ID '{scanId}' for publisher ID '{publisherId}'.", request.ScanId, request.PublisherId);
            // A missing scan produces a logged warning and a null result rather than an exception.
            return null;
        }

        var document = scan.DocumentId is null
            ? null
            : await GetDocument(scan, ct);

        // An empty Promo yields a DocumentPromo with empty lists, so the later merge has lists to
        // add to.
        var promo = string.IsNullOrEmpty(scan.Promo)
            ? new DocumentPromo()
            : JsonConvert.DeserializeObject<DocumentPromo>(scan.Promo);
        
        // Non-administrators get null tracks and fraud reports, and their promo has no rejected
        // codes merged in.
        if (request.VisibilityModifier != VisibilityModifierType.Administrator)
        {
            return ScanDto.Map(scan, document, _cashbackRetriever.GetCashback(scan), null, promo, null);
        }
        
        // The fraud report query receives a single scan and document pair for this publisher.
        var fraudReports = await _mediator.Send(new GetScansFraudReports.Query(new[] { new ScanWithDocument(scan, document) }, request.PublisherId), ct);
        
        var tracks = await GetTracks(scan, ct);

        // The null-conditional covers Promo text that deserializes to null. JoinDiscardedPromo
        // changes the promo object in place before it is mapped.
        return ScanDto.Map(scan, document, _cashbackRetriever.GetCashback(scan), tracks, promo?.JoinDiscardedPromo(scan.DiscardedPromo), fraudReports);
    }

    private async Task<global::Platform.Receipts.Primitives.Documents.Document> GetDocument(Scan scan, CancellationToken cancellationToken)
    {
        if (!scan.DocumentId.HasValue)
        {
            return null;
        }

        try
        {
            return await _mediator.Send(new global::Platform.Receipts.Contracts.Universal.GetById.Query(scan.DocumentId.Value), cancellationToken);
        }
        catch (NotFoundException)
        {
            // For a processed scan, a document that cannot be found means no document. An
            // unprocessed scan instead falls through to the QR search.
            if (scan.ProcessingStatus == ReceiptProcessingStatus.Processed)
            {
                return null;
            }
            
            // Properties is stored as JSON text. If Properties is absent or its QrText is blank,
            // no search is attempted.
            var scanProperties = scan.Properties == null ? null : JsonConvert.DeserializeObject<ScanProperties>(scan.Properties);

            if (scanProperties == null || string.IsNullOrWhiteSpace(scanProperties.QrText))
            {
                return null;
            }
            
            var search = await _mediator.Send(
                new global::Platform.Receipts.Contracts.Qr.GetDocumentsBaseQr.Query(new[] { scanProperties.QrText }),
                cancellationToken);

            // Only the first search result's document is used, and an empty result gives null.
            return search.FirstOrDefault()?.Document;
        }
    }
    
    private async Task<List<Track>> GetTracks(Scan dbScan, CancellationToken ct)
    {
        // Tracks exist only for processed scans with a document. Otherwise an empty list is
        // returned, so administrators see an empty list rather than null.
        if (dbScan.ProcessingStatus != ReceiptProcessingStatus.Processed || dbScan.DocumentId == null)
        {
            return new List<Track>();
        }
        
        // The track query is narrowed to the scan's own publisher and customer.
        var tracks = await _mediator.Send(new global::Platform.Campaign.Management.Contracts.TracksForPublisher.GetTracksByDocuments.Query(new[] { dbScan.DocumentId.Value })
        {
            PublisherId = dbScan.PublisherId,
            CustomerId = dbScan.CustomerId
        }, ct);

        // Each track is copied field by field into a local Track, with its campaign reduced to
        // just the campaign code.
        return tracks.Select(x => new Track(
            x.CreatedAt,
            x.UpdatedAt,
            x.Stage,
            x.ReceiptsCount,
            x.TotalObjectsCount,
            x.TotalObjectsAmount,
            x.AverageObjectsAmount,
            x.TotalObjectsLimitedAmount,
            x.TotalCashback,
            new Campaign(x.Campaign.Code)
        )).ToList();
    }
}
