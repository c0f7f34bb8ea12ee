/*
 * Receipt contract types: the processing status that scans and legacy QR scans record, and the
 * campaigns rejected for a receipt, both per receipt and per item position.
 */
namespace PublisherBackend.Platform.Contracts.Receipt;

/// <summary>
/// ProcessingStatus copies these by number, so reordering them changes what callers see.
/// </summary>
public enum ReceiptProcessingStatus
{
    Processed,
    Succeeded,
    Pass,
}

/// <summary>Campaigns the platform rejected for a receipt, with their reasons.</summary>
public class DiscardedReceiptCampaigns
{
    public List<DiscardedItemCampaign> ItemCampaigns { get; set; } = new();
    public List<DiscardedCampaignWithReasons> ReceiptCampaigns { get; set; } = new();

    public class DiscardedItemCampaign
    {
        public int Position { get; set; }
        public List<DiscardedCampaignWithReasons> Codes { get; set; } = new();
    }
}

public class DiscardedCampaignWithReasons
{
    public string Code { get; set; }
    public List<string> Reasons { get; set; } = new();
}
