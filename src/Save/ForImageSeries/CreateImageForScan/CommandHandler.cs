/*
 * Adds one uploaded image to a pending image-series scan and returns the new image's id as a
 * string. The scan's JSON properties are read, and the next image and source-image ids are derived
 * from them. The file is stored as a JPEG through the upload command, and a 100-pixel-wide JPEG
 * thumbnail is stored as well. When the publisher's config enables stitching, the new upload is
 * merged with the single existing image, and the stitched result replaces it. The properties are
 * then written back to the scan and saved.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PublisherBackend.Storage;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Scans.Contracts.Save.ForImageSeries;
using PublisherBackend.Scans.Save.StitchImages.Service;
using PublisherBackend.Scans.Save.UploadImage;
using Core.Exceptions;
using SkiaSharp;

namespace PublisherBackend.Scans.Save.ForImageSeries.CreateImageForScan;

public sealed class CommandHandler : IRequestHandler<Command, string>
{
	private const int ThumbnailWidth = 100;

	private readonly PublisherBackendDbContext _dbContext;

	private readonly IMediator _mediator;

	private readonly IConfigHubClient _configHub;

	private readonly IStitchImagesService _stitchImagesService;

	public CommandHandler(PublisherBackendDbContext dbContext, IMediator mediator, IConfigHubClient configHub, IStitchImagesService stitchImagesService)
	{
		_dbContext = dbContext;
		_mediator = mediator;
		_configHub = configHub;
		_stitchImagesService = stitchImagesService;
	}

	public async Task<string> Handle(Command request, CancellationToken ct)
	{
		// Only a scan with the requested id, owned by the requesting publisher and of image-series
		// type is found; anything else yields NotFoundException.
		var pendingScan = await _dbContext.PendingScans.Where(scan =>
			scan.Id == request.ScanId &&
			scan.PublisherId == request.PublisherId &&
			scan.ScanType == Model.Enums.ScanType.ImageSeries)
			.SingleOrDefaultAsync(ct) ?? throw new NotFoundException();
		if (!ImageMediaTypes.IsImage(request.MediaType))
			throw new NotValidException(new ValidationFailure("@", "invalidMimeType"));

		var properties = JsonConvert.DeserializeObject<ScanProperties>(pendingScan.Properties)!;
		// The highest numeric id plus one, so ids "1" and "3" give 4, and an empty list falls back
		// to "0" and gives 1.
		var newImageId = int.Parse(properties.Images.MaxBy(image => int.Parse(image.Id))?.Id ?? "0") +	1 ;
		var newSourceImageId = int.Parse(properties.SourceImages.MaxBy(image => int.Parse(image.Id))?.Id ?? "0") + 1;

		var utcNow = DateTimeOffset.UtcNow;
		Stream imageStream = request.FileStream;
		var uploadFileName = $"{utcNow:yyyyMMdd_HHmmss}_{pendingScan.Id:N}_{newImageId}.jpg";
		UploadImage.Locator? uploadResult = null;
		// Non-JPEG input is decoded and re-encoded as JPEG at quality 90, so the stored file
		// always matches the ".jpg" name and "image/jpeg" type.
		if (request.MediaType != "image/jpeg")
		{
			imageStream.Seek(0, SeekOrigin.Begin);
			using var sourceData = SKData.Create(imageStream);
			using var sourceImage = SKImage.FromEncodedData(sourceData);
			using SKData reencodedData = sourceImage.Encode(SKEncodedImageFormat.Jpeg, quality: 90);
			await using Stream reencodedStream = reencodedData.AsStream();
			uploadResult = await _mediator.Send(new Scans.Save.UploadImage.Command(pendingScan.PublisherId, uploadFileName, "image/jpeg", reencodedStream), ct);
		}
		else
		{
			uploadResult = await _mediator.Send(new Scans.Save.UploadImage.Command(pendingScan.PublisherId, uploadFileName, "image/jpeg", imageStream), ct);
		}

		// The stream is rewound because the upload above has already read it, and the thumbnail
		// must decode it from the start.
		imageStream.Seek(0, SeekOrigin.Begin);
		using (var sourceData = SKData.Create(imageStream))
		using (var skCodec = SKCodec.Create(sourceData))
		{
			// The height keeps the aspect ratio: a 400x300 source gives scale 0.25 and a 100x75
			// thumbnail.
			var scale = ThumbnailWidth / (float)skCodec.Info.Width;
			using var sourceBitmap = SKBitmap.Decode(skCodec);
			using var thumbnailBitmap = sourceBitmap.Resize(new SKImageInfo(ThumbnailWidth, (int)(skCodec.Info.Height * scale)), SKFilterQuality.High);
			using var thumbnailImage = SKImage.FromBitmap(thumbnailBitmap);
			using var reencodedData = thumbnailImage.Encode(SKEncodedImageFormat.Jpeg, quality: 90);
			await using Stream reencodedStream = reencodedData.AsStream();
			// The thumbnail reuses the main file name with ".100x" inserted before the extension.
			var thumbnailFileName = $"{utcNow:yyyyMMdd_HHmmss}_{pendingScan.Id:N}_{newImageId}.{ThumbnailWidth}x.jpg";
			_ = await _mediator.Send(new Scans.Save.UploadImage.Command(pendingScan.PublisherId, thumbnailFileName, "image/jpeg", reencodedStream), ct);
		}

		var imageConfig = await _configHub.GetValue<ImageManagementConfig>(ImageManagementConfig.ConfigPath, request.PublisherId);
		if (imageConfig.IsStitchImagesEnabled)
		{
			// With stitching on, a scan may hold at most one image before this upload.
			if (properties.Images.Count > 1)
			{
				throw new NotValidException("invalidScanImagesCount");
			}

			if (properties.Images.Count == 1)
			{
				var imageA = properties.Images.First();
				// The existing image is marked reversed once more than one source image has
				// stitched successfully.
				var imageAReversed = properties.SourceImages.Count(si => si.IsSuccess) > 1;
				byte[]? stitchResult = null;
				try
				{
					stitchResult = await _stitchImagesService.StitchImagesAsync(new Save.StitchImages.StitchImagesRequest(
						new Save.StitchImages.Image(imageA.Locator, imageAReversed),
						new Save.StitchImages.Image(uploadResult.Value, skipAlignment: false)), ct);
					// Each upload is kept as a source image, flagged by whether stitching
					// succeeded.
					properties.SourceImages.Add(new ScanProperties.Image(newSourceImageId.ToString(), uploadResult.Value, true));
				}
				catch (NotValidException)
				{
					// A rejected stitch is still recorded as a failed source image and saved
					// before the exception is rethrown.
					properties.SourceImages.Add(new ScanProperties.Image(newSourceImageId.ToString(), uploadResult.Value, false));
					pendingScan.Properties = JsonConvert.SerializeObject(properties);
					pendingScan.UpdatedAt = DateTime.UtcNow;
					await _dbContext.SaveChangesAsync(ct);
					throw;
				}

				// The stitched result takes the next id, so it differs from the id given to the
				// source upload.
				newImageId++;
				var fileExtensionFromMediaType = ImageMediaTypes.GetFileExtension(request.MediaType);
				var newFileName = $"{DateTimeOffset.UtcNow:yyyyMMdd_HHmmss}_{pendingScan.Id:N}_{newImageId}{fileExtensionFromMediaType}";
				// The stitched bytes are uploaded under the request's media type, and this upload
				// becomes the one recorded in Images.
				uploadResult = await _mediator.Send(new Scans.Save.UploadImage.Command(pendingScan.PublisherId, newFileName, request.MediaType, new MemoryStream(stitchResult)), ct);

				// The previous image is dropped, leaving only the stitched one.
				properties.Images.Remove(imageA);
			}
		}

		properties.Images.Add(new ScanProperties.Image(newImageId.ToString(), uploadResult.Value, true));

		pendingScan.Properties = JsonConvert.SerializeObject(properties);
		pendingScan.UpdatedAt = DateTime.UtcNow;
		await _dbContext.SaveChangesAsync(ct);

		return newImageId.ToString();
	}
}
