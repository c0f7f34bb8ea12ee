/*
 * MediatR request to upload a publisher's image stream, answered with a Locator.
 */
using MediatR;

namespace PublisherBackend.Scans.Save.UploadImage;

public sealed record Command(Guid PublisherId, string FileName, string MediaType, Stream FileStream) : IRequest<Locator>;
