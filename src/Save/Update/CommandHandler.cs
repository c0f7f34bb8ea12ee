/*
 * Turns a pending image-series scan into a stored scan for a publisher. It loads the pending
 * record, rejects requests that do not fit, and reads the stored properties JSON. If the
 * publisher's image management config enables QR search, it first tries to create a QR-based scan
 * and stops there if that succeeds. Otherwise it builds a Scan in CheckingForReceipt state and
 * attaches the calculated auxiliary statuses. It then swaps the pending row for the scan in one
 * save and publishes a processing request after that save.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Exceptions;
using Core.Extensions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Model.Enums;
using PublisherBackend.PlatformSending.Contracts.Scans;
using PublisherBackend.ResultReceiving.Contracts.AuxiliaryStatuses.Calculate;
using PublisherBackend.Scans.Contracts.Cache;
using PublisherBackend.Scans.Contracts.Save.ForImageSeries;
using PublisherBackend.Scans.Contracts.Save.ForQr;
using PublisherBackend.Scans.Save.ForImageSeries;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using CalculateCommand = PublisherBackend.ResultReceiving.Contracts.AuxiliaryStatuses.Calculate.Command;

#endregion

namespace PublisherBackend.Scans.Save.Update;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly IConfigHubClient configHub;
    private readonly PublisherBackendDbContext dbContext;
    private readonly Core.RabbitMqTransport.IBusPublisher<ProcessScanRequest> busPublisher;
    private readonly IMediator mediator;

    public CommandHandler(IConfigHubClient configHub, PublisherBackendDbContext dbContext, IMediator mediator, Core.RabbitMqTransport.IBusPublisher<ProcessScanRequest> busPublisher)
    {
        this.configHub = configHub;
        this.dbContext = dbContext;
        this.mediator = mediator;
        this.busPublisher = busPublisher;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // The query matches both scan id and publisher, so a scan id that belongs to another
        // publisher throws NotFoundException, the same as a missing one.
        var pendingScan = await this.dbContext.PendingScans
            .SingleOrDefaultAsync(scan => scan.Id == request.ScanId && scan.PublisherId == request.PublisherId, cancellationToken);

        if (pendingScan is null)
        {
            throw new NotFoundException();
        }

        // Only pending scans of type ImageSeries can be finalized, and the requested status must
        // not be Pending. Both failures are reported against the CreationStatus field.
        if (pendingScan.ScanType != ScanType.ImageSeries || request.Properties.CreationStatus == ScanCreationStatus.Pending)
        {
            throw new NotValidException(new ValidationFailure(nameof(request.Properties.CreationStatus), "invalid"));
        }

        // A null result, for example when the stored text is the JSON literal null, is reported as
        // missing Images.
        var scanProperties = JsonConvert.DeserializeObject<ScanProperties>(pendingScan.Properties);

        if (scanProperties is null)
        {
            throw new NotValidException(new ValidationFailure("Images", "missing"));
        }

        var imageManagement = await this.configHub.GetValue<ImageManagementConfig>(ImageManagementConfig.ConfigPath, request.PublisherId);

        // A missing config, or a config without the flag set, counts as disabled.
        if (imageManagement?.EnableQrImageSearchAndRecognition ?? false)
        {
            // On success the helper has already removed and saved the pending row, so returning
            // here avoids a second insert with the same Id.
            if (await this.TryCreateScanWithQrText(pendingScan, scanProperties, cancellationToken))
            {
                return;
            }
        }

        var now = DateTime.UtcNow;

        // The scan keeps the pending scan's Id and CreatedAt. UpdatedAt uses UTC now, while
        // ExpectedDocumentDate uses local DateTime.Now.
        var scan = new Storage.Models.Scan
        {
            Id = pendingScan.Id,
            PublisherId = pendingScan.PublisherId,
            CustomerId = pendingScan.CustomerId,
            ScanType = pendingScan.ScanType,
            CreatedAt = pendingScan.CreatedAt,
            UpdatedAt = now,
            CreationStatus = ScanCreationStatus.CheckingForReceipt,
            Properties = pendingScan.Properties,
            ExpectedDocumentDate = DateTime.Now,
        };

        var auxiliaryStatuses = await this.mediator.Send(new CalculateCommand(scan.PublisherId, scan.Id, null, scan.ScanType, null));

        if (auxiliaryStatuses.Statuses.NotEmpty())
        {
            scan.AuxiliaryStatuses = auxiliaryStatuses.Statuses.Select(x => new AuxiliaryScanStatus
            {
                Id = Guid.NewGuid(),
                PublisherId = scan.PublisherId,
                ScanId = scan.Id,
                CreatedAt = now,
                Status = x
            }).ToList();

        }

        if (auxiliaryStatuses.ItemStatuses.NotEmpty())
        {
            // ItemStatuses maps each status to its item positions and is flattened to one row per
            // pair. For example, {A: [1, 3]} becomes two rows, A at position 1 and A at position
            // 3.
            scan.AuxiliaryDocumentItemStatuses = auxiliaryStatuses.ItemStatuses.SelectMany(x => x.Value.Select(i => new AuxiliaryDocumentItemStatus
            {
                Id = Guid.NewGuid(),
                PublisherId = scan.PublisherId,
                ScanId = scan.Id,
                CreatedAt = now,
                ItemPosition = i,
                Status = x.Key
            })).ToList();
        }

        await this.dbContext.Scans.AddAsync(scan);
        await this.mediator.Send(new ClearCustomerScans.Command(pendingScan.CustomerId, pendingScan.PublisherId));
        this.dbContext.PendingScans.Remove(pendingScan);
        // This one save both inserts the scan with its status rows and deletes the pending row.
        await this.dbContext.SaveChangesAsync();
        // Publishing comes after the save, so if the save throws, no request is sent.
        await this.busPublisher.Publish(new ProcessScanRequest(scan.Id, scan.PublisherId));
    }

    /// <summary>
    /// Returns false when no QR text is found. On success it passes the QR type, the text and the
    /// pending scan info to the QR save command, then repeats Handle's cleanup steps.
    /// </summary>
    private async Task<bool> TryCreateScanWithQrText(PendingScan pendingScan, ScanProperties properties, CancellationToken cancellationToken)
    {
        var tryRetrieveQrTextResult = await this.mediator.Send(new TryRetrieveQrText.Command(pendingScan.PublisherId, properties), cancellationToken);

        if (tryRetrieveQrTextResult.IsSuccess)
        {
            await this.mediator.Send(new Contracts.Save.ForQr.Command(pendingScan.PublisherId, pendingScan.CustomerId, tryRetrieveQrTextResult.Type.Value, tryRetrieveQrTextResult.QrText, null, false, null, new PendingScanInfo(pendingScan.Id, properties)), cancellationToken);
            await this.mediator.Send(new ClearCustomerScans.Command(pendingScan.CustomerId, pendingScan.PublisherId));
            this.dbContext.PendingScans.Remove(pendingScan);
            await this.dbContext.SaveChangesAsync();

            return true;
        }

        return false;
    }
}
