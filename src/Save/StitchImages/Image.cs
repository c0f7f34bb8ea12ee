/*
 * Describes one image to stitch by its locator, with an optional alignment-skipping flag.
 */
namespace PublisherBackend.Scans.Save.StitchImages;

public sealed record Image(
    string Locator,
    bool? skipAlignment = false);
