namespace PublisherBackend.ConfigHub.Client.Extensions;

public static class ConfigHubClientExtensions
{
    /// <summary>The entity whose members stand under the path, as "path.member".</summary>
    public static Task<T> GetPathPrefixedEntity<T>(this IConfigHubClient configHub, string path, Guid publisherId) =>
        configHub.GetValue<T>(path, publisherId);
}
