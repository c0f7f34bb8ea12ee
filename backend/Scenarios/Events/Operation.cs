/*
 * Holds an operation for the operations API and an exception for an operation that was not
 * executed. It also holds the extension that builds the HTTP client for that API: the client named
 * ClientName, with its base address read per publisher from the config hub.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;

namespace PublisherBackend.Scenarios.Events;

/// <summary>An operation sent to the operations API.</summary>
public class Operation
{
    public string Id { get; set; }
    public string Type { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public JObject Definition { get; set; }
}

public class OperationNotExecutedException(string message) : Exception(message);

public static class OperationHttpClientExtensions
{
    public const string ClientName = "operations";

    /// <summary>The named operations client, addressed at the publisher's configured operations API.</summary>
    public static async Task<HttpClient> CreateOperationHttpClient(this IHttpClientFactory httpClientFactory,
        IConfigHubClient configHub, Guid publisherId)
    {
        var client = httpClientFactory.CreateClient(ClientName);
        // When the publisher has no operations.apiUrl, the Uri constructor throws.
        client.BaseAddress = new Uri(await configHub.GetValue<string>("operations.apiUrl", publisherId));
        return client;
    }
}
