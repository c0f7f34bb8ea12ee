/*
 * Keeps per-customer daily counters of receipts and of requests in the distributed cache, and
 * tells whether the receipts counter has reached the publisher's configured daily limit. Each key
 * joins the counter name, publisher, customer and current UTC date, so each new UTC day starts
 * from zero. Each entry expires at the next UTC midnight. Only the receipts counter is compared
 * with the limit; the requests counter is only incremented here.
 */
using Microsoft.Extensions.Caching.Distributed;
using PublisherBackend.ConfigHub.Client;

namespace PublisherBackend.ReceiptsLimiting;

public interface ICustomerReceiptsCountLimiter
{
    Task<bool> IsCustomerReceiptsLimitExceeded(string customerId, Guid publisherId);
    Task IncrementCustomerReceiptsCountValue(string customerId, Guid publisherId);
    Task IncrementCustomerRequestsCountValue(string customerId, Guid publisherId);
}

/// <summary>Counts a customer's receipts and requests per UTC day against the publisher's daily receipt limit.</summary>
public sealed class CustomerReceiptsCountLimiter(IDistributedCache cache, IConfigHubClient configHub) : ICustomerReceiptsCountLimiter
{
    public const string LimitPath = "scanprocessing.customerReceiptsDailyLimit";

    public async Task<bool> IsCustomerReceiptsLimitExceeded(string customerId, Guid publisherId)
    {
        // No limit configured, no limit.
        var limit = await configHub.GetValue<int?>(LimitPath, publisherId);
        // Reaching the limit counts as exceeded. With a limit of 3 and a count of 3 the answer is
        // true, and a limit of 0 is exceeded before any receipt.
        return limit.HasValue && await GetCount(Key("receipts", customerId, publisherId)) >= limit.Value;
    }

    public Task IncrementCustomerReceiptsCountValue(string customerId, Guid publisherId) =>
        Increment(Key("receipts", customerId, publisherId));

    public Task IncrementCustomerRequestsCountValue(string customerId, Guid publisherId) =>
        Increment(Key("requests", customerId, publisherId));

    private static string Key(string counter, string customerId, Guid publisherId) =>
        $"{counter}.{publisherId}.{customerId}.{DateTime.UtcNow:yyyyMMdd}";

    /// <summary>
    /// A missing or unparsable entry reads as 0, so the first increment of a day writes "1".
    /// </summary>
    private async Task<int> GetCount(string key) =>
        int.TryParse(await cache.GetStringAsync(key), out var count) ? count : 0;

    private async Task Increment(string key) =>
        await cache.SetStringAsync(key, (await GetCount(key) + 1).ToString(),
            new DistributedCacheEntryOptions { AbsoluteExpiration = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(1)) });
}
