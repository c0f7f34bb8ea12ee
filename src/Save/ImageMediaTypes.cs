/*
 * Maps the JPEG and PNG media types to file extensions, matching case-insensitively by prefix so
 * trailing parameters still match.
 */
namespace PublisherBackend.Scans.Save;

internal static class ImageMediaTypes
{
    private static readonly Dictionary<string, string> Types = new()
    {
        { "image/jpeg", ".jpg" },
        { "image/png", ".png" }
    };

    public static bool IsImage(string mediaType)
    {
        return Types.Keys.Any(key => mediaType.ToLowerInvariant().StartsWith(key));
    }

    public static string GetFileExtension(string mediaType)
    {
        // First throws when no known type matches, so callers should check IsImage beforehand.
        return Types.First(pair => mediaType.ToLowerInvariant().StartsWith(pair.Key)).Value;
    }
}
