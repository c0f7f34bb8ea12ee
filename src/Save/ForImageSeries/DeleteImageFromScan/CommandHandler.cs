/*
 * Removes one image from a pending image-series scan owned by the requesting publisher. It loads
 * the scan, checks its type, and removes the matching entry from the deserialized properties. It
 * then sends a command to delete the stored file and saves the updated properties.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PublisherBackend.Storage;
using PublisherBackend.Scans.Contracts.Save.ForImageSeries;
using PublisherBackend.Scans.Save.DeleteUploadedImage;
using Core.Exceptions;

namespace PublisherBackend.Scans.Save.ForImageSeries.DeleteImageFromScan;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
	private readonly PublisherBackendDbContext _dbContext;
	private readonly IMediator _mediator;

	public CommandHandler(PublisherBackendDbContext dbContext, IMediator mediator)
	{
		_dbContext = dbContext;
		_mediator = mediator;
	}

	protected override async Task Handle(Command request, CancellationToken cancellationToken)
	{
		var scan = await _dbContext.PendingScans.SingleOrDefaultAsync(scan => scan.Id == request.ScanId && scan.PublisherId == request.PublisherId, cancellationToken);
		if (scan == null)
			throw new NotFoundException();
		// A scan of any other type is rejected even when the id and publisher match.
		if (scan.ScanType != Model.Enums.ScanType.ImageSeries)
			throw new NotValidException(new ValidationFailure("@", "invalidMimeType"));

		var properties = JsonConvert.DeserializeObject<ScanProperties>(scan.Properties)!;

		// SingleOrDefault throws if two images share the requested id.
		var image = properties.Images.SingleOrDefault(image => image.Id == request.ImageId);
		if (image == null)
			throw new NotFoundException();
		properties.Images.Remove(image);

		// The stored file is deleted before the scan is saved, so a failure here leaves the image
		// entry in the database.
		await _mediator.Send(new Scans.Save.DeleteUploadedImage.Command(scan.PublisherId, new UploadImage.Locator(image.Locator)), cancellationToken);

		scan.Properties = JsonConvert.SerializeObject(properties);
		scan.UpdatedAt = DateTime.UtcNow;
		await _dbContext.SaveChangesAsync();
	}
}
