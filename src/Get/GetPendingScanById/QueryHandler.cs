/*
 * Looks up one pending scan by scan id and publisher id without change tracking, throws
 * NotFoundException when none matches, and maps the row into the ScanDto type from the GetScanById
 * namespace, filling fields a pending scan does not have with null.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Scans.Get.GetScanById;
using PublisherBackend.Storage;
using Core.Exceptions;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Scans.Get.GetPendingScanById;

public class QueryHandler(PublisherBackendDbContext dbContext)
    : IRequestHandler<Query, ScanDto>
{
    public async Task<ScanDto> Handle(Query request, CancellationToken ct)
    {
        // Requiring the publisher id as well means another publisher's scan is reported as not
        // found, just like a missing id.
        var dbScan = await dbContext.PendingScans
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.ScanId && x.PublisherId == request.PublisherId, ct)
            ?? throw new NotFoundException();

        var mapper = new ScanDtoMapper();

        return mapper.Map(dbScan);
    }
}

public class ScanDtoMapper
{
    public ScanDto Map(PendingScan dbScan)
    {
        // Arguments are positional, so their order must follow ScanDto's constructor; the creation
        // status is fixed to InProgress for every pending scan.
        return new ScanDto(dbScan.Id,
            dbScan.PublisherId,
            null,
            dbScan.CustomerId,
            null,
            null,
            dbScan.ScanType,
            ScanCreationStatus.InProgress,
            null,
            dbScan.CreatedAt,
            dbScan.UpdatedAt,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null);
    }
}
