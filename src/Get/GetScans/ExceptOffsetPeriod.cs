using System;

namespace PublisherBackend.Scans.Get.GetScans;

/// <summary>
///     Исключить период.
/// </summary>
public class ExceptOffsetPeriod
{
    /// <summary>
    ///     Исключить от.
    /// </summary>
    public DateTimeOffset ExceptFrom { get; set; }

    /// <summary>
    ///     Исключить до.
    /// </summary>
    public DateTimeOffset ExceptTo { get; set; }
}
