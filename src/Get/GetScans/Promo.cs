using System.Collections.Generic;

namespace PublisherBackend.Scans.Get.GetScans;

/// <summary>
///     Кампании.
/// </summary>
public class Promo
{
    /// <summary>
    ///     Кампании в корзине.
    /// </summary>
    public List<Campaign> ReceiptCampaigns { get; set; } = null!;

    /// <summary>
    ///     Кампании по позициям.
    /// </summary>
    public List<Campaign> ItemCampaigns { get; set; } = null!;
}
