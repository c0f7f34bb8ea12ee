/*
 * Wraps one string value, and image upload requests answer with this record.
 */
namespace PublisherBackend.Scans.Save.UploadImage;

public record Locator(string Value);
