/*
 * Removes one distributed cache entry whose key joins publisher and customer. Code that caches the
 * scan list must build its key with CacheKey for this removal to hit it.
 */
using MediatR;
using Microsoft.Extensions.Caching.Distributed;

namespace PublisherBackend.Scans.Contracts.Cache;

/// <summary>Drops the customer's cached scan list, so that it is read anew.</summary>
public static class ClearCustomerScans
{
    public sealed record Command(string CustomerId, Guid PublisherId) : IRequest;

    /// <summary>
    /// For customer-1 the key is "scans.", then the publisher Guid, then ".customer-1".
    /// </summary>
    public static string CacheKey(string customerId, Guid publisherId) => $"scans.{publisherId}.{customerId}";

    public sealed class CommandHandler(IDistributedCache cache) : AsyncRequestHandler<Command>
    {
        protected override Task Handle(Command request, CancellationToken cancellationToken) =>
            cache.RemoveAsync(CacheKey(request.CustomerId, request.PublisherId), cancellationToken);
    }
}
