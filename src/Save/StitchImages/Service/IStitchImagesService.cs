namespace PublisherBackend.Scans.Save.StitchImages.Service;

/// <summary>Stitches two stored images into one, answering with the result's bytes.</summary>
public interface IStitchImagesService
{
    Task<byte[]> StitchImagesAsync(StitchImagesRequest request, CancellationToken ct = default);
}
