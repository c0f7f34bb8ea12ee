/*
 * Pairs the two images that are sent together in one stitch call.
 */
namespace PublisherBackend.Scans.Save.StitchImages;

public record StitchImagesRequest(
    Image ImageA, 
    Image ImageB);
