namespace PublisherBackend.Model;

public static class FraudReportLevelsHelper
{
    /// <summary>The fraud report levels, lowest first; "white" stands for no suspicion.</summary>
    public static readonly string[] FraudReportLevelsArray = { "white", "yellow", "red", "black" };
}
