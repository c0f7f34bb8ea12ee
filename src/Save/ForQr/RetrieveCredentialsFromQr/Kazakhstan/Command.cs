/*
 * A MediatR request turning a Kazakhstan receipt's QR text into QrCredentials.
 */
using MediatR;

namespace PublisherBackend.Scans.Save.ForQr.RetrieveCredentialsFromQr.Kazakhstan;

public sealed record Command(string QrText) : IRequest<QrCredentials>;
