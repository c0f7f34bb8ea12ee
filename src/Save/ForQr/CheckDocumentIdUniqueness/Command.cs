using MediatR;

namespace PublisherBackend.Scans.Save.ForQr.CheckDocumentIdUniqueness;

/// <summary>Fails with "duplicate" or "conflict" when a scan of the same receipt exists.</summary>
public sealed record Command(Guid UniquenessId, Guid PublisherId, string CustomerId) : IRequest;
