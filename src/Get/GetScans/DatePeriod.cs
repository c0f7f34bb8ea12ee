/*
 * Two immutable records, each pairing a start and end value as DateTime or DateTimeOffset.
 */
namespace PublisherBackend.Scans.Get.GetScans;

public sealed record DatePeriod(DateTime From, DateTime To);

public sealed record DateOffsetPeriod(DateTimeOffset From, DateTimeOffset To);
