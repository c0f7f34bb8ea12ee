/*
 * MediatR request carrying an image stream, its media type and identifiers, plus optional QR text
 * that defaults to null; answered with a string.
 */
using MediatR;

namespace PublisherBackend.Scans.Save.ForImageSeries.CreateImageForScan;

public sealed record Command(
    Guid ScanId,
    Guid PublisherId,
    string MediaType,
    Stream FileStream,
    string CustomerId,
    string? QrText = null) : IRequest<string>;
