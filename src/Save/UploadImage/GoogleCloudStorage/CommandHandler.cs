/*
 * Uploads a publisher's scan file to Google Cloud Storage and returns a locator holding its public
 * URL. It reads the publisher's content manager settings from the config hub, builds the object
 * name from their path prefix, gets a per-publisher storage client, uploads the stream as publicly
 * readable, then formats the URL from bucket and name.
 */
using MediatR;
using Google.Cloud.Storage.V1;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Dto;
using PublisherBackend.ConfigHub.Client.Extensions;
using PublisherBackend.Model.Options;
using PublisherBackend.Scans.Save.GoogleStorage;

namespace PublisherBackend.Scans.Save.UploadImage.GoogleCloudStorage;

public sealed class CommandHandler(IGoogleStorageClient googleStorageClient, IConfigHubClient configHub)
	: IRequestHandler<Command, Locator>
{
	private const string FileUriTemplate = "https://storage.googleapis.com/{0}";

	private static readonly UploadObjectOptions DefaultUploadObjectOptions = new()
	{
		PredefinedAcl = PredefinedObjectAcl.PublicRead
	};

	private IGoogleStorageClient _googleStorageClient = googleStorageClient;
	private IConfigHubClient _configHub = configHub;

	public async Task<Locator> Handle(Command request, CancellationToken cancellationToken)
	{
		var contentManager = await _configHub.GetPathPrefixedEntity<ContentManager>(
			"imageManagement.contentManager", request.PublisherId
		);

		var resultingImageName = GetResultingImageName(request.FileName, contentManager);
		
		// The client is created first and then used for the upload; only the upload receives the
		// cancellation token.
		await (await _googleStorageClient.CreateAsync(request.PublisherId))
			.UploadObjectAsync(contentManager.BucketName, resultingImageName,
				request.MediaType, request.FileStream, DefaultUploadObjectOptions, cancellationToken
			);

		// Builds the public address of the uploaded object, which the PublicRead ACL makes
		// readable; each part of the name is escaped.
		var fileUri = string.Format(FileUriTemplate, contentManager.BucketName + "/" + Uri.EscapeDataString(resultingImageName).Replace("%2F", "/"));
		return new Locator(fileUri);
	}

	private string GetResultingImageName(string fileName, ContentManager contentManager)
	{
		// For example, prefix "pub1" and file "a.jpg" give "pub1/scans/a.jpg".
		return contentManager.PublisherPathPrefix + "/scans/" + fileName;
	} 
}
