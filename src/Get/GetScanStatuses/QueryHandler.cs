/*
 * Counts scans per auxiliary status for a publisher. The incoming filter fields go through the
 * mediator as a filtered-scans query, and the returned scan query is flattened into its
 * non-deleted auxiliary statuses and grouped in one database round trip. The resulting pairs are
 * then reordered by the sort order in the publisher's scan-processing configuration. Each pair
 * holds a status code and the number of distinct scans that carry it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Extensions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ResultReceiving.Contracts.AuxiliaryStatuses.Calculate;
using PublisherBackend.Scans.Get.GetFilteredScans;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Scans.Get.GetScanStatuses;

/// <summary>
///     Обработчик <see cref="Query" />.
/// </summary>
public class QueryHandler : IRequestHandler<Query, List<KeyValuePair<string, int>>>
{
    private readonly IConfigHubClient _configHub;
    private readonly IMediator        _mediator;

    /// <summary>
    ///     Конструктор.
    /// </summary>
    public QueryHandler(IMediator mediator, IConfigHubClient configHub)
    {
        _mediator = mediator;
        _configHub = configHub;
    }

    /// <summary>
    ///     Найти статусы сканов вместе с кол-вом.
    /// </summary>
    public async Task<List<KeyValuePair<string, int>>> Handle(Query query, CancellationToken ct)
    {
        var scansQuery = await _mediator.Send(
                new GetFilteredScans.Query
                {
                    PublisherId              = query.PublisherId,
                    AuxiliaryStatuses        = query.AuxiliaryStatuses,
                    CustomerId               = query.CustomerId,
                    FiscalDriveNumberOrFiscalDocumentNumber = query.FiscalDriveNumberOrFiscalDocumentNumber,
                    Periods                  = query.Periods,
                    ScanPeriods              = query.ScanPeriods,
                    DocumentIds              = query.DocumentIds,
                    Status                   = query.Status
                });

        // Distinct on ScanId makes a scan with repeated live records of one status count once:
        // scan A with status X twice plus scan B with X once gives (X, 2). Records with DeletedAt
        // set are dropped before grouping, so a status with only deleted records does not appear.
        var statusesCount = await scansQuery
            .SelectMany(x => x.AuxiliaryStatuses)
            .Where(x => x.DeletedAt == null)
            .GroupBy(x => x.Status)
            .Select(g => new KeyValuePair<string, int>(g.Key, g.Select(x => x.ScanId).Distinct().Count()))
            .ToListAsync(ct);

        var scanProcessing = await _configHub.GetValue<ScanProcessing>("scanprocessing", query.PublisherId);
        var configStatuses = scanProcessing?.AuxiliaryScanStatuses;

        // Without configured statuses the database order is returned unchanged. Statuses missing
        // from the config get int.MaxValue and sort after every configured one, and because
        // OrderBy is stable they keep their relative order.
        if (configStatuses.NotEmpty())
        {
            statusesCount = statusesCount
                .OrderBy(
                    x => 
                        configStatuses.FirstOrDefault(y => y.Code == x.Key)?.SortOrder ?? int.MaxValue)
                .ToList();
        }

        return statusesCount;
    }
}
