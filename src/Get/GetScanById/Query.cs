using Core.Antifraud.Models;
using MediatR;

namespace PublisherBackend.Scans.Get.GetScanById;

/// <summary>Answers with the scan, or null when the publisher has no scan with that id.</summary>
public sealed record Query(Guid ScanId, Guid PublisherId, VisibilityModifierType VisibilityModifier) : IRequest<ScanDto>;
