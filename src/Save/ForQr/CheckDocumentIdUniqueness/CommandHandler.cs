/*
 * Throws a validation exception when a scan with the request's uniqueness id already exists;
 * returning normally means the id is unused. The failure code separates a repeat by the same
 * customer and publisher from a clash with another owner.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using Core.Exceptions;

namespace PublisherBackend.Scans.Save.ForQr.CheckDocumentIdUniqueness;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;

    public CommandHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // Only the two owner ids are projected; null means no scan uses this id.
        var existedScan = await _dbContext.Scans
            .Where(x => x.UniquenessId == request.UniquenessId)
            .Select(x => new { x.CustomerId, x.PublisherId })
            .FirstOrDefaultAsync(cancellationToken);

        if (existedScan != null)
        {
            // Both ids must match for "duplicate"; a match on just one still gives "conflict".
            if (existedScan.CustomerId == request.CustomerId &&
                existedScan.PublisherId == request.PublisherId)
            {
                throw new NotValidException(new[]
                {
                    new ValidationFailure("@", "duplicate")
                });
            }
            else
            {
                throw new NotValidException(new[]
                {
                    new ValidationFailure("@", "conflict")
                });
            }
        }
    }
}
