/*
 * Asks for the QrCredentials of an Uzbek QR text, for one publisher.
 */
using MediatR;

namespace PublisherBackend.Scans.Save.ForQr.RetrieveCredentialsFromQr.Uzbekistan;

public sealed record Command(Guid PublisherId, string QrText) : IRequest<QrCredentials>;
