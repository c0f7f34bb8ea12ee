// Stand-in for the config hub server: per-publisher settings from a JSON file,
// { "<publisher id>": { "scanprocessing": { "supportedOfd": { ... } }, ... } }, read by dot path, case-insensitively.
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;

namespace Services;

public sealed class JsonConfigHubClient(JObject settings) : IConfigHubClient
{
    /// <summary>The settings of every publisher, keyed by publisher id.</summary>
    public JObject Settings { get; } = settings;

    public static JsonConfigHubClient FromFile(string path) => new(JObject.Parse(File.ReadAllText(path)));

    /// <summary>A missing path gives default; there is no cache to use.</summary>
    public Task<T> GetValue<T>(string path, Guid publisherId, bool useCache = true)
    {
        JToken? token = Settings.GetValue(publisherId.ToString(), StringComparison.OrdinalIgnoreCase);
        foreach (var name in path.Split('.'))
        {
            token = (token as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        return Task.FromResult(token is null || token.Type == JTokenType.Null ? default! : token.ToObject<T>()!);
    }
}
