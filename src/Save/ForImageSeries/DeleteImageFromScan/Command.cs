/*
 * Asks to remove the image with the given id from the publisher's scan.
 */
using MediatR;

namespace PublisherBackend.Scans.Save.ForImageSeries.DeleteImageFromScan;

public sealed record Command(Guid ScanId, Guid PublisherId, string ImageId) : IRequest;
