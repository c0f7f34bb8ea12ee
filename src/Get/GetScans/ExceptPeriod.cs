using System;

namespace PublisherBackend.Scans.Get.GetScans;

/// <summary>
///     Исключить период.
/// </summary>
public class ExceptPeriod
{
    /// <summary>
    ///     Исключить от.
    /// </summary>
    public DateTime ExceptFrom { get; set; }

    /// <summary>
    ///     Исключить до.
    /// </summary>
    public DateTime ExceptTo { get; set; }
}
