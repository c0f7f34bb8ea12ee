using MediatR;

namespace PublisherBackend.Scans.Save.ForQr.CheckQrDateExpiry;

/// <summary>Fails when the receipt is older than the publisher accepts.</summary>
public sealed record Command(Guid PublisherId, DateTime QrDate) : IRequest;
