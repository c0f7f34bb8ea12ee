/*
 * Deletes pending scans whose last update is at least thirty minutes old, loading the matching
 * rows first and then removing them in one save.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;

namespace PublisherBackend.Scans.Maintenance.DeleteStaleIncomplete;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;

    public CommandHandler(
        PublisherBackendDbContext dbContext,
        IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // UTC is used because pending scans record CreatedAt and UpdatedAt with DateTime.UtcNow.
        var cutoffDateTime = DateTime.UtcNow - TimeSpan.FromMinutes(30);
        var overdueScans = await _dbContext
            .PendingScans
            .Where(scan => scan.UpdatedAt <= cutoffDateTime)
            .ToListAsync(cancellationToken);

        // Only the loaded rows are deleted. A scan updated after the query ran is still removed.
        _dbContext.PendingScans.RemoveRange(overdueScans);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
