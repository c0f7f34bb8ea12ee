/*
 * Routes a QR credential request by scan type to a country-specific MediatR command and returns
 * the QrCredentials that command produces. The Russian aggregated branch first trims NUL, space,
 * newline, carriage return and tab from both ends of the QR text. The Uzbekistan branch passes the
 * text unchanged, and the Kazakhstan branch sends only the text, without the publisher id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using PublisherBackend.Model.Enums;
using PublisherBackend.Scans.Save.ForQr.RetrieveCredentialsFromQr;
using PublisherBackend.Scans.Save.ForQr.RetrieveCredentialsFromQr.RussianFns;
using Command = PublisherBackend.Scans.Save.ForQr.RetrieveCredentialsFromQr.Command;

namespace PublisherBackend.Scans.Save.ForQr.RetrieveCredentialsFromQr;

/// <summary>
/// Обработчик команды <see cref="Command"/>
/// </summary>
public sealed class CommandHandler : IRequestHandler<Command, QrCredentials>
{
    private IMediator _mediator;

    public CommandHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    /// <summary>
    /// Обработка команды
    /// </summary>
    /// <param name="request">Запрос <see cref="Command"/></param>
    /// <param name="cancellationToken">Токен отмены</param>
    public async Task<QrCredentials> Handle(Command request, CancellationToken cancellationToken)
    {
        // Any scan type without an arm here throws NotSupportedException, so supporting a new type
        // needs a new arm.
        return request.Type switch
        {
            ScanType.RussianFnsAgregated => await _mediator.Send(new RussianFns.Command(request.PublisherId,
                request.QrText.Trim('\0', ' ', '\n', '\r', '\t')), cancellationToken),
            ScanType.Uzbekistan => await _mediator.Send(new Uzbekistan.Command(request.PublisherId, request.QrText),
                cancellationToken),
            ScanType.Kazakhstan => await _mediator.Send(new Kazakhstan.Command(request.QrText), cancellationToken),
            _ => throw new NotSupportedException(),
        };
    }
}
