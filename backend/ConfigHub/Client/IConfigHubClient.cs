using PublisherBackend.ConfigHub.Client.Dto;

namespace PublisherBackend.ConfigHub.Client;

/// <summary>Per-publisher settings from the config hub.</summary>
public interface IConfigHubClient
{
    /// <summary>The value at a dot-separated path, or default when there is none.</summary>
    Task<T> GetValue<T>(string path, Guid publisherId, bool useCache = true);
}

public static class ConfigHubClientEventsExtensions
{
    /// <summary>The operation types the publisher subscribes to; empty when it has none.</summary>
    public static async Task<PublisherEvents> GetPublisherEvents(this IConfigHubClient configHub, Guid publisherId) =>
        new() { Events = await configHub.GetValue<List<string>>("events", publisherId) ?? new List<string>() };
}
