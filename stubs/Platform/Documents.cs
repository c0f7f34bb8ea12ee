// Stand-in for the receipt platform's document model (Platform.Receipts.Primitives.Documents).
namespace Platform.Receipts.Primitives.Documents;

public enum Type
{
    Receipt,
    QualityReceipt,
}

public sealed record Localization(string LocalityId, string LanguageId);

public sealed class Document
{
    public Guid Id { get; init; }
    public Type Type { get; init; }
    public DateTime CreatedAt { get; init; }
    public string Currency { get; init; }
    public long? Total { get; init; }
    public Dictionary<string, object> Properties { get; init; } = new();
    public Localization Localization { get; init; }
}
