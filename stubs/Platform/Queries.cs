// Stand-in for the receipt platform and campaign management: the queries the back end sends.
using MediatR;
using Platform.Receipts.Primitives.Documents;

namespace Platform.Receipts.Contracts.Universal.GetById
{
    public sealed record Query(Guid DocumentId) : IRequest<Document>;
}

namespace Platform.Receipts.Contracts.Universal.GetByIds
{
    public sealed record Query(Guid[] DocumentIds) : IRequest<List<Document>>;
}

namespace Platform.Receipts.Contracts.Qr.GetDocumentsBaseQr
{
    public sealed record Query(string[] QrTexts) : IRequest<List<ResultElement>>;

    public sealed record ResultElement(string QrText, Document Document);
}

namespace Platform.Campaign.Management.Contracts.TracksForPublisher.GetTracksByDocuments
{
    public sealed record Query(Guid[] DocumentIds) : IRequest<List<Track>>
    {
        public Guid PublisherId { get; init; }
        public string CustomerId { get; init; }
    }

    public sealed record Campaign(string Code);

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
}
