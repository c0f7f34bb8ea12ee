using MediatR;
using Newtonsoft.Json.Linq;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.Scans.Contracts.Save.ForQr;

/// <summary>Saves a scanned receipt QR code; answers with the scan id.</summary>
public sealed record Command(
    Guid PublisherId,
    string CustomerId,
    ScanType Type,
    string QrText,
    DateTime? ScannedAt,
    bool IsForceInsert,
    JObject? AdditionalInformation,
    PendingScanInfo? PendingScan) : IRequest<Guid>;

/// <summary>The pending image-series scan whose images the QR code was found on.</summary>
public sealed record PendingScanInfo(Guid ScanId, ForImageSeries.ScanProperties Properties);
