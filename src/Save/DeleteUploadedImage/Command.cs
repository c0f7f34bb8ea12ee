/*
 * Asks to delete one uploaded image of the publisher, found by its locator.
 */
using MediatR;

namespace PublisherBackend.Scans.Save.DeleteUploadedImage;

public sealed record Command(Guid PublisherId, UploadImage.Locator Locator) : IRequest;
