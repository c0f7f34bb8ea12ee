/*
 * Asks for one pending scan of the publisher, shaped as a ScanDto.
 */
using MediatR;
using PublisherBackend.Scans.Get.GetScanById;

namespace PublisherBackend.Scans.Get.GetPendingScanById;

public sealed record Query(Guid ScanId, Guid PublisherId) : IRequest<ScanDto>;
