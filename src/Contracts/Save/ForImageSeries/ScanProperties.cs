namespace PublisherBackend.Scans.Contracts.Save.ForImageSeries;

/// <summary>
/// The stored properties of an image-series scan: its images, the source photos of stitched ones, and the QR
/// text once one is known.
/// </summary>
public sealed class ScanProperties(IEnumerable<ScanProperties.Image> images, List<ScanProperties.Image> sourceImages, string? qrText)
{
    public List<Image> Images { get; } = images.ToList();
    public List<Image> SourceImages { get; } = sourceImages;
    public string? QrText { get; } = qrText;

    public sealed record Image(string Id, string Locator, bool IsSuccess);
}
