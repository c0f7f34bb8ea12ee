/*
 * Holds the operation type names a publisher subscribes to, read from its config hub settings.
 */
namespace PublisherBackend.ConfigHub.Client.Dto;

public class PublisherEvents
{
    public List<string> Events { get; set; } = new();
}
