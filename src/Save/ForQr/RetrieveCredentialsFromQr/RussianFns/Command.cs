/*
 * A MediatR request for one publisher's QR text, answered with QrCredentials.
 */
using MediatR;

namespace PublisherBackend.Scans.Save.ForQr.RetrieveCredentialsFromQr.RussianFns;

public sealed record Command(Guid PublisherId, string QrText) : IRequest<QrCredentials>;
