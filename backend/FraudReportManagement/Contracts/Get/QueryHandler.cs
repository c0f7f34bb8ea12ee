/*
 * Finds the publisher's undeleted fraud reports whose value matches any requested identifier, then
 * keeps only reports whose type is the kind that value was requested under.
 */
using Core.Antifraud;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;

namespace PublisherBackend.FraudReportManagement.Contracts.Get;

public sealed class QueryHandler(PublisherBackendDbContext dbContext) : IRequestHandler<Query, List<ResultElement>>
{
    public async Task<List<ResultElement>> Handle(Query request, CancellationToken ct)
    {
        // All kinds' values go into one distinct list, so the database filter is a single IN over
        // values. For example, "123" asked as Inn still fetches a Customer report valued "123",
        // and the next step drops that report.
        var values = request.Identifiers.SelectMany(x => x.Value).Distinct().ToList();

        var reports = await dbContext.FraudReports
            .AsNoTracking()
            .NotDeleted()
            .Where(x => x.PublisherId == request.PublisherId && values.Contains(x.Value))
            .ToListAsync(ct);

        // A value only matches reports of its own kind.
        return reports
            .Where(x => request.Identifiers.TryGetValue((FraudReportEntityType)x.Type, out var ofType) && ofType.Contains(x.Value))
            .Select(x => new ResultElement((FraudReportEntityType)x.Type, x.Value, x.Level))
            .ToList();
    }
}
