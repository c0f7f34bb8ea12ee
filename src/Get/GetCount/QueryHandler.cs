/*
 * Counts the scans matching a filter request by passing its fields to the filtered-scans query,
 * which returns an unexecuted query, and then running a database count over that query. No scan
 * rows are loaded.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Scans.Get.GetFilteredScans;

namespace PublisherBackend.Scans.Get.GetCount;

public class QueryHandler : IRequestHandler<Query, ResultElement>
{
    private readonly IMediator _mediator;

    public QueryHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    public async Task<ResultElement> Handle(Query request, CancellationToken ct)
    {
        // The inner await yields the query, and CountAsync then runs it with the token. Any filter
        // field left out of this copy would not narrow the count.
        return new ResultElement(
            await (await
                    _mediator.Send(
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
                            FraudLevels = request.FraudLevels,
                        }))
                .CountAsync(ct));
    }
}
