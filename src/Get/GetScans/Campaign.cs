using System.Collections.Generic;

namespace PublisherBackend.Scans.Get.GetScans;

/// <summary>
///     Модели промо.
/// </summary>
public class Campaign
{
    /// <summary>
    ///     Позиция.
    /// </summary>
    public int Position { get; set; }

    /// <summary>
    ///     Коды.
    /// </summary>
    public List<CampaignCode> Codes { get; set; } = null!;
}
