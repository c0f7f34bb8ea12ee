namespace PublisherBackend.Scans.Get.GetScanById;

/// <summary>The customer's progress in a campaign that the scan's document counted towards.</summary>
public sealed record Track(
    DateTime CreatedAt,
    DateTime UpdatedAt,
    string Stage,
    int ReceiptsCount,
    int TotalObjectsCount,
    long TotalObjectsAmount,
    long AverageObjectsAmount,
    long TotalObjectsLimitedAmount,
    long TotalCashback,
    Campaign Campaign);

public sealed record Campaign(string Code);
