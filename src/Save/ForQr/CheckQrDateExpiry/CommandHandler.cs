using Core.Exceptions;
using MediatR;
using PublisherBackend.ConfigHub.Client;

namespace PublisherBackend.Scans.Save.ForQr.CheckQrDateExpiry;

public sealed class CommandHandler(IConfigHubClient configHub) : AsyncRequestHandler<Command>
{
    public const string ExpiryDaysPath = "scanprocessing.qrDateExpiryDays";

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // Without a configured limit any date is accepted. QR dates are the receipt's local time.
        var expiryDays = await configHub.GetValue<int?>(ExpiryDaysPath, request.PublisherId);

        if (expiryDays.HasValue && request.QrDate < DateTime.Now.AddDays(-expiryDays.Value))
        {
            throw new NotValidException(new ValidationFailure("@", "qrDateExpired"));
        }
    }
}
