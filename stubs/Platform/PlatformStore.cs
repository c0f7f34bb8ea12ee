// Stand-in for the receipt platform and campaign management: an in-memory store that the example or a test
// fills, and the handlers answering the back end's queries from it.
using System.Collections.Concurrent;
using Core.Exceptions;
using MediatR;
using Platform.Campaign.Management.Contracts.TracksForPublisher.GetTracksByDocuments;
using Platform.Receipts.Primitives.Documents;
using GetById = Platform.Receipts.Contracts.Universal.GetById;
using GetByIds = Platform.Receipts.Contracts.Universal.GetByIds;
using GetDocumentsBaseQr = Platform.Receipts.Contracts.Qr.GetDocumentsBaseQr;

namespace Platform;

public sealed class PlatformStore
{
    public ConcurrentDictionary<Guid, Document> Documents { get; } = new();

    /// <summary>The document each scanned QR text was recognised as.</summary>
    public ConcurrentDictionary<string, Guid> DocumentIdsByQrText { get; } = new();

    public ConcurrentBag<(Guid DocumentId, Guid PublisherId, string CustomerId, Track Track)> Tracks { get; } = new();
}

public sealed class PlatformQueryHandlers(PlatformStore store) :
    IRequestHandler<GetById.Query, Document>,
    IRequestHandler<GetByIds.Query, List<Document>>,
    IRequestHandler<GetDocumentsBaseQr.Query, List<GetDocumentsBaseQr.ResultElement>>,
    IRequestHandler<Query, List<Track>>
{
    public Task<Document> Handle(GetById.Query request, CancellationToken ct) =>
        Task.FromResult(store.Documents.TryGetValue(request.DocumentId, out var document)
            ? document
            : throw new NotFoundException());

    public Task<List<Document>> Handle(GetByIds.Query request, CancellationToken ct) =>
        Task.FromResult(request.DocumentIds.Distinct()
            .Where(store.Documents.ContainsKey)
            .Select(id => store.Documents[id])
            .ToList());

    public Task<List<GetDocumentsBaseQr.ResultElement>> Handle(GetDocumentsBaseQr.Query request, CancellationToken ct) =>
        Task.FromResult(request.QrTexts
            .Where(qrText => store.DocumentIdsByQrText.TryGetValue(qrText, out var id) && store.Documents.ContainsKey(id))
            .Select(qrText => new GetDocumentsBaseQr.ResultElement(qrText, store.Documents[store.DocumentIdsByQrText[qrText]]))
            .ToList());

    public Task<List<Track>> Handle(Query request, CancellationToken ct) =>
        Task.FromResult(store.Tracks
            .Where(x => request.DocumentIds.Contains(x.DocumentId)
                        && x.PublisherId == request.PublisherId
                        && x.CustomerId == request.CustomerId)
            .Select(x => x.Track)
            .ToList());
}
