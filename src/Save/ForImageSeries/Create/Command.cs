/*
 * MediatR request carrying a publisher Guid and customer identifier, answered with a Guid.
 */
using MediatR;

namespace PublisherBackend.Scans.Save.ForImageSeries.Create;

public sealed record Command(Guid PublisherId, string CustomerId) : IRequest<Guid>;
