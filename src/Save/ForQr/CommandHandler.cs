/*
 * Registers a scan from QR text and returns the new scan's id. It validates the request, gets
 * credentials from the QR through the mediator, checks that the credential type is enabled in
 * config, and builds a pending Scan with its auxiliary statuses. Under two locks, one keyed by
 * customer and one by document uniqueness id, it runs the limit, expiry and uniqueness checks and
 * then saves. After the save it increments the customer counters unless the scan is
 * force-inserted, publishes a processing request to the bus and clears the customer's scan cache.
 */
using FluentValidation;
using MediatR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.PlatformSending.Contracts.Scans;
using PublisherBackend.ResultReceiving.Contracts.AuxiliaryStatuses.Calculate;
using PublisherBackend.ReceiptsLimiting;
using PublisherBackend.Storage;
using PublisherBackend.Scans.Save.ForQr.Options;
using PublisherBackend.Storage.Models;

using Core.Exceptions;
using Core.Locking;
using Core.Extensions;

namespace PublisherBackend.Scans.Save.ForQr;

using PublisherBackend.Scans.Contracts.Save.ForQr;
using PublisherBackend.Platform.Contracts.Receipt;
using PublisherBackend.Model.Enums;
using Core.RabbitMqTransport;
using Microsoft.EntityFrameworkCore;
using ResultReceiving.Contracts;
using PublisherBackend.Scans.Contracts.Save.ForQr.RussianFns;

public class CommandHandler: IRequestHandler<Command, Guid> {
  private readonly PublisherBackendDbContext _dbContext;
  private readonly ILockManager _lockManager;
  private readonly ICustomerReceiptsCountLimiter _customerReceiptsCountLimiter;
  private readonly IMediator _mediator;
  private readonly IConfigHubClient _configHub;
  private readonly IBusPublisher<ProcessScanRequest> _busPublisher;

  public CommandHandler(
    PublisherBackendDbContext dbContext,
    ILockManager lockManager,
    ICustomerReceiptsCountLimiter customerReceiptsCountLimiter,
    IMediator mediator,
    IConfigHubClient configHub,
    IBusPublisher<ProcessScanRequest> busPublisher
    ) {
    _dbContext = dbContext;
    _lockManager = lockManager;
    _customerReceiptsCountLimiter = customerReceiptsCountLimiter;
    _mediator = mediator;
    _configHub = configHub;
    _busPublisher = busPublisher;
  }

  public async Task<Guid> Handle(Command request, CancellationToken cancellationToken) {
    await new Validator(_configHub)
      .ValidateAndThrowAsync(request, cancellationToken);

    // The credentials supply the scan type, the properties JSON, the unique document id and an
    // optional QR date, all of which are used below.
    var credentials = await _mediator.Send(new RetrieveCredentialsFromQr.Command(
      request.PublisherId,
      request.Type,
      request.QrText), cancellationToken);

    var enabled = await _configHub.GetValue<SupportedOfdConfig>(
      "scanprocessing.supportedOfd",
      request.PublisherId
    );

    // The config holds a flag per credential type; a false flag rejects the request with
    // "invalidSpecifier" on the "@" property.
    if(!enabled.GetValueByType(credentials.Type)) {
      throw new NotValidException(new ValidationFailure("@", "invalidSpecifier"));
    }

    var now = DateTime.UtcNow;
    var scanId = Guid.NewGuid();
    var jsonProperties = credentials.ScanProperties;

    // A pending scan keeps its own id, and its properties only fill keys missing from the
    // QR-derived JSON, so QR values win. For example, QR {"a":1} with pending {a:2,b:3} gives
    // {"a":1,"b":3}; JSON that deserializes to null starts from an empty object.
    if (request.PendingScan != null) {
      var mergedProperties = JsonConvert.DeserializeObject<JObject>(jsonProperties) ?? new JObject();
      foreach (var property in JObject.FromObject(request.PendingScan.Properties).Properties()) {
        if (!mergedProperties.ContainsKey(property.Name)) {
          mergedProperties.Add(property.Name, property.Value);
        }
      }

      scanId = request.PendingScan.ScanId;
      jsonProperties = JsonConvert.SerializeObject(mergedProperties);
    }

    var dbScan = new Scan {
      Id = scanId,
      CreatedAt = request.ScannedAt ?? now,
      UpdatedAt = now,
      PublisherId = request.PublisherId,
      CustomerId = request.CustomerId,
      ScanType = request.Type,
      Properties = jsonProperties,
      UniquenessId = credentials.UniqueDocumentId,
      ExpectedDocumentDate = credentials.QrDate ?? DateTime.Now,
      AdditionalProperties = request.AdditionalInformation,
      CreationStatus = ScanCreationStatus.Pending,
    };

    // Statuses are calculated from the publisher, the scan id and the scan type alone, with null
    // passed for the other two arguments.
    var auxiliaryStatuses = await _mediator.Send(new PublisherBackend.ResultReceiving
      .Contracts.AuxiliaryStatuses.Calculate.Command(request.PublisherId, dbScan.Id, null, dbScan.ScanType, null), cancellationToken);
    if (auxiliaryStatuses.Statuses.NotEmpty()) {
      // Each calculated status becomes one row, and all rows share the same timestamp as the scan.
      dbScan.AuxiliaryStatuses = auxiliaryStatuses.Statuses
        .Select(x => new AuxiliaryScanStatus {
          Id = Guid.NewGuid(),
          PublisherId = dbScan.PublisherId,
          ScanId = dbScan.Id,
          CreatedAt = now,
          Status = x
        })
        .ToList();
    }

    // ItemStatuses maps a status to item positions and is flattened into one row per pair. For
    // example, {X:[1,2]} gives two rows with positions 1 and 2.
    if (auxiliaryStatuses.ItemStatuses.NotEmpty()) {
      dbScan.AuxiliaryDocumentItemStatuses = auxiliaryStatuses.ItemStatuses
        .SelectMany(x => x.Value.Select(i => new AuxiliaryDocumentItemStatus {
          Id = Guid.NewGuid(),
          PublisherId = dbScan.PublisherId,
          ScanId = dbScan.Id,
          CreatedAt = now,
          ItemPosition = i,
          Status = x.Key
        }))
        .ToList();
    }

    // Both locks are declared with using var, so they are released only when Handle returns and
    // span the checks, the save and the publish.
    using var customerLock = await _lockManager
      .TryAcquire("qr-receiver." + dbScan.CustomerId);

    using var @lock = await _lockManager
      .TryAcquire($"qr-processing.{dbScan.UniquenessId}");

    // Force inserts and QRs without a date skip the receipt limit and expiry checks, but the
    // uniqueness check below runs for every scan.
    if (!request.IsForceInsert && credentials.QrDate.HasValue) {
      if (await _customerReceiptsCountLimiter.IsCustomerReceiptsLimitExceeded(dbScan.CustomerId, dbScan.PublisherId)) {
        throw new NotValidException(new ValidationFailure("@", "documentsLimitExceeded"));
      }

      await _mediator.Send(new CheckQrDateExpiry.Command(dbScan.PublisherId, credentials.QrDate.Value));
    }

    await _mediator.Send(new CheckDocumentIdUniqueness.Command(dbScan.UniquenessId.Value,
      dbScan.PublisherId, dbScan.CustomerId));

    // The operation returns additional properties that replace the ones from the request before
    // the scan is stored.
    var additionalInformation = await _mediator.Send(new SendNewScanReceivedOperation.Command(
      dbScan.PublisherId,
      dbScan.CustomerId,
      dbScan.Id,
      dbScan.AdditionalProperties), cancellationToken);

    dbScan.AdditionalProperties = additionalInformation.AdditionalProperties;

    // The legacy row is only added to the context here, so the single SaveChangesAsync below
    // writes it together with the scan.
    if (dbScan.ScanType == ScanType.LegacyQr) {
      await AddLegacyQrScan(dbScan, request.IsForceInsert);
    }

    _dbContext.Scans.Add(dbScan);
    await _dbContext.SaveChangesAsync();

    // Counters go up only after a successful save, and force inserts are never counted.
    if (!request.IsForceInsert) {
      await _customerReceiptsCountLimiter.IncrementCustomerReceiptsCountValue(dbScan.CustomerId, dbScan.PublisherId);
      await _customerReceiptsCountLimiter.IncrementCustomerRequestsCountValue(dbScan.CustomerId, dbScan.PublisherId);
    }

    // The processing request is published only after the scan row has been committed.
    await _busPublisher.Publish(new ProcessScanRequest(dbScan.Id, dbScan.PublisherId));

    await _mediator.Send(new PublisherBackend.Scans.Contracts.Cache.ClearCustomerScans.Command(
      dbScan.CustomerId, dbScan.PublisherId));

    return dbScan.Id;
  }

  /// <summary>
  /// Reads the merged Properties JSON as ScanProperties and throws FormatException when it
  /// deserializes to null. A matching row is one with the same publisher, fiscal drive number and
  /// fiscal document number whose result is anything but Pass. If that row belongs to the same
  /// customer the error is "duplicate", otherwise it is "conflict". CreatedByAdmin mirrors the
  /// force-insert flag.
  /// </summary>
  private async Task AddLegacyQrScan(Scan scan, bool isForceInsert) {
    var credentials = JsonConvert.DeserializeObject<ScanProperties>(scan.Properties)
      ?? throw new FormatException();

    var duplicate = await _dbContext.QrScans
      .Where(o => o.PublisherId == scan.PublisherId)
      .Where(o => o.FiscalDriveNumber == credentials.FiscalDriveNumber)
      .Where(o => o.FiscalDocumentNumber == credentials.FiscalDocumentNumber)
      .Where(o => o.ProcessingResult != ReceiptProcessingStatus.Pass)
      .Select(o => new { o.Id, o.CustomerId, o.PublisherId })
      .FirstOrDefaultAsync();

    if (duplicate != null) {
      if (duplicate.CustomerId == scan.CustomerId && duplicate.PublisherId == scan.PublisherId) {
        throw new NotValidException(new ValidationFailure("@", "duplicate"));
      }

      throw new NotValidException(new ValidationFailure("@", "conflict"));
    }

    var legacyQrScan = new DbQrScan(
      credentials.QrText,
      scan.CustomerId,
      credentials.FiscalDriveNumber,
      credentials.FiscalDocumentNumber,
      credentials.FiscalSign,
      credentials.DateTime,
      credentials.TotalSum,
      scan.PublisherId,
      scan.Id,
      scan.CreatedAt) {
      CreatedByAdmin = isForceInsert,
      AdditionalInformation = scan.AdditionalProperties
    };

    _dbContext.QrScans.Add(legacyQrScan);
  }
}
