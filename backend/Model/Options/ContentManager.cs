namespace PublisherBackend.Model.Options;

/// <summary>Where a publisher's uploaded content is stored.</summary>
public class ContentManager
{
    public string BucketName { get; set; }
    public string PublisherPathPrefix { get; set; }
}
