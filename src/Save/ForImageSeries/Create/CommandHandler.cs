/*
 * Starts a new image series scan for a customer. It first rejects the request when the customer's
 * receipt limit is exceeded. Otherwise it stores a pending scan with empty JSON properties and
 * returns the scan's id, which later steps use to add to the scan. Stale cleanup removes the scan
 * once UpdatedAt is thirty minutes old.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PublisherBackend.Model.Enums;
using PublisherBackend.ReceiptsLimiting;
using PublisherBackend.Scans.Contracts.Save.ForImageSeries;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Core.Exceptions;
using System.Collections.Immutable;

using ValidationFailure = Core.Exceptions.ValidationFailure;

namespace PublisherBackend.Scans.Save.ForImageSeries.Create;

public sealed class CommandHandler : IRequestHandler<Command, Guid>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly ICustomerReceiptsCountLimiter _customerReceiptsCountLimiter;

    public CommandHandler(
        PublisherBackendDbContext dbContext,
        ICustomerReceiptsCountLimiter customerReceiptsCountLimiter)
    {
        _dbContext = dbContext;
        _customerReceiptsCountLimiter = customerReceiptsCountLimiter;
    }

    public async Task<Guid> Handle(Command request, CancellationToken cancellationToken)
    {
        // The limit is checked before anything is written, so a rejected request leaves no pending
        // scan behind.
        var isCustomerReceiptsLimitExceeded = await _customerReceiptsCountLimiter.IsCustomerReceiptsLimitExceeded(request.CustomerId, request.PublisherId);
        if (isCustomerReceiptsLimitExceeded)
        {
            // The "@" property name is used for a failure that is not tied to one field.
            throw new NotValidException(new[] { new ValidationFailure("@", "documentsLimitExceeded") });
        }

        var newPendingScan = new PendingScan
        {
            Id = Guid.NewGuid(),
            PublisherId = request.PublisherId,
            CustomerId = request.CustomerId,
            ScanType = ScanType.ImageSeries,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            Properties = JsonConvert.SerializeObject(new ScanProperties(ImmutableArray.Create<ScanProperties.Image>(), new List<ScanProperties.Image>(), default))
        };

        _dbContext.PendingScans.Add(newPendingScan);
        // The row must be saved before its id is returned, or callers would refer to a scan that
        // does not exist.
        await _dbContext.SaveChangesAsync(cancellationToken);

        return newPendingScan.Id;
    }
}
