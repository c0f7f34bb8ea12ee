/*
 * MediatR request carrying a publisher id, scan type and raw QR text, answered with QrCredentials.
 */
using MediatR;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.Scans.Save.ForQr.RetrieveCredentialsFromQr;

public sealed record Command(Guid PublisherId, ScanType Type, string QrText) : IRequest<QrCredentials>;
