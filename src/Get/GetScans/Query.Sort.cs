/*
 * Fields by which the scan list query can order its results.
 */
namespace PublisherBackend.Scans.Get.GetScans;

public sealed partial record Query
{
    public enum Sort
    {
        CreatedAt,
        UpdatedAt,
    }
}
