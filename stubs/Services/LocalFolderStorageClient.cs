// Stand-in for Google Cloud Storage: objects are files under a local folder, one subfolder per bucket, and
// the IGoogleStorageClient that hands out the one client for every publisher.
using System.Net;
using System.Text.RegularExpressions;
using Google;
using Google.Apis.Download;
using Google.Apis.Upload;
using Google.Cloud.Storage.V1;
using PublisherBackend.Scans.Save.GoogleStorage;
using Object = Google.Apis.Storage.v1.Data.Object;

namespace Services;

public sealed class LocalFolderStorageClient(string root) : StorageClient
{
    private static readonly Regex LocatorPattern = new(@"^https://storage\.googleapis\.com/([^/]+)/(.+)$");

    public string GetPath(string bucket, string objectName) => Path.Combine(root, bucket, objectName);

    /// <summary>The file a public object address points at, or null for another address.</summary>
    public string? GetPath(string locator)
    {
        var match = LocatorPattern.Match(locator);
        return match.Success ? GetPath(match.Groups[1].Value, Uri.UnescapeDataString(match.Groups[2].Value)) : null;
    }

    /// <summary>
    /// Upload options such as generation preconditions, and the progress callback, are ignored
    /// here, unlike Google's client, which honours them; the returned object carries only bucket,
    /// name, content type and size.
    /// </summary>
    public override async Task<Object> UploadObjectAsync(string bucket, string objectName, string contentType,
        Stream source, UploadObjectOptions options = null, CancellationToken cancellationToken = default,
        IProgress<IUploadProgress> progress = null)
    {
        var path = GetPath(bucket, objectName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using (var file = File.Create(path))
        {
            await source.CopyToAsync(file, cancellationToken);
        }

        return new Object { Bucket = bucket, Name = objectName, ContentType = contentType, Size = (ulong)new FileInfo(path).Length };
    }

    /// <summary>
    /// Download options such as a generation or a byte range are ignored too, unlike Google's
    /// client.
    /// </summary>
    public override async Task<Object> DownloadObjectAsync(string bucket, string objectName, Stream destination,
        DownloadObjectOptions options = null, CancellationToken cancellationToken = default,
        IProgress<IDownloadProgress> progress = null)
    {
        await using (var file = File.OpenRead(ExistingPath(bucket, objectName)))
        {
            await file.CopyToAsync(destination, cancellationToken);
        }

        return new Object { Bucket = bucket, Name = objectName };
    }

    public override Task DeleteObjectAsync(string bucket, string objectName, DeleteObjectOptions options = null,
        CancellationToken cancellationToken = default)
    {
        File.Delete(ExistingPath(bucket, objectName));
        return Task.CompletedTask;
    }

    private string ExistingPath(string bucket, string objectName)
    {
        var path = GetPath(bucket, objectName);
        return File.Exists(path)
            ? path
            : throw new GoogleApiException("storage", $"No such object: {bucket}/{objectName}") { HttpStatusCode = HttpStatusCode.NotFound };
    }
}

public sealed class LocalGoogleStorageClient(LocalFolderStorageClient storageClient) : IGoogleStorageClient
{
    public Task<StorageClient> CreateAsync(Guid publisherId) => Task.FromResult<StorageClient>(storageClient);
}
