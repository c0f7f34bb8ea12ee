using Google.Cloud.Storage.V1;

namespace PublisherBackend.Scans.Save.GoogleStorage;

/// <summary>Hands out a Google Cloud Storage client with the publisher's credentials.</summary>
public interface IGoogleStorageClient
{
    Task<StorageClient> CreateAsync(Guid publisherId);
}
