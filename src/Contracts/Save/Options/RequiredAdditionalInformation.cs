namespace PublisherBackend.Scans.Contracts.Save.Options;

/// <summary>A property that a publisher requires in a scan's additional information.</summary>
public class RequiredAdditionalInformation
{
    public string Name { get; set; }
}
