using System;

namespace PublisherBackend.Scans.Get.GetScans;

/// <summary>
///     Код промо.
/// </summary>
public class CampaignCode
{
    /// <summary>
    ///     Идентификатор.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    ///     Код.
    /// </summary>
    public string Code { get; set; } = null!;

    /// <summary>
    ///     Кешбэк.
    /// </summary>
    public long Cashback { get; set; }

    /// <summary>
    ///     Валюта.
    /// </summary>
    public string Currency { get; set; } = null!;

    /// <summary>
    ///     Код продукта для передачи в кампанию.
    /// </summary>
    public string? CampaignProductCode { get; set; } = null!;

    /// <summary>
    ///     Код механики для передачи в кампанию.
    /// </summary>
    public string? CampaignMechanicsCode { get; set; } = null!;
}
