/*
 * Deletes an uploaded image from Google Cloud Storage, given a public storage URL as its locator.
 * The URL is split into a bucket and an object path, and the object is deleted through a storage
 * client created for the request's publisher. A missing object is reported as NotFoundException.
 */
using System.Text.RegularExpressions;
using Core.Exceptions;
using Google;
using MediatR;
using PublisherBackend.Scans.Save.GoogleStorage;

namespace PublisherBackend.Scans.Save.DeleteUploadedImage.GoogleCloudStorage;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    /// <summary>
    /// Group 1 is the first path segment, which is the bucket, and group 2 is everything after it.
    /// Match is not anchored, so the pattern may occur anywhere in the string.
    /// </summary>
    private static readonly Regex UriPattern = new Regex(@"https:\/\/storage\.googleapis\.com\/([^\/]+)\/(.+)", RegexOptions.Compiled);

    private IGoogleStorageClient _googleStorageClient;

    public CommandHandler(IGoogleStorageClient googleStorageClient)
    {
        _googleStorageClient = googleStorageClient;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var match = UriPattern.Match(request.Locator.Value);

        if (!match.Success)
        {
            throw new ArgumentException("Unknown locator type given.", nameof(request));
        }

        string bucket = match.Groups[1].Value;
        // The object name is URL-decoded. For example, the path "dir/x%20y.jpg" gives the object
        // "dir/x y.jpg".
        string pathInBucket = Uri.UnescapeDataString(match.Groups[2].Value);

        // A client is created per publisher for each call.
        var storageClient = await _googleStorageClient.CreateAsync(request.PublisherId);

        try
        {
            await storageClient.DeleteObjectAsync(bucket, pathInBucket, cancellationToken: cancellationToken);
        }
        catch (GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // Other Google API errors propagate unchanged.
            throw new NotFoundException();
        }
    }
}
