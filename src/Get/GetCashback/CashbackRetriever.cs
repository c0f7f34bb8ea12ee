/*
 * Turns a scan's stored Promo JSON into cashback totals per currency. It holds no state, so one
 * singleton instance serves every scan.
 */
using Newtonsoft.Json;
using PublisherBackend.Scans.Get.GetScanById;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Scans.Get.GetCashback;

public interface ICashbackRetriever
{
    IReadOnlyDictionary<string, long> GetCashback(Scan scan);
}

/// <summary>Sums the cashback of the scan's applied promo, receipt and item campaigns alike, per currency.</summary>
public sealed class CashbackRetriever : ICashbackRetriever
{
    public IReadOnlyDictionary<string, long> GetCashback(Scan scan)
    {
        // A null or empty Promo gives an empty dictionary, never null.
        if (string.IsNullOrEmpty(scan.Promo))
        {
            return new Dictionary<string, long>();
        }

        var promo = JsonConvert.DeserializeObject<DocumentPromo>(scan.Promo)!;

        return promo.ReceiptCampaigns
            .Concat(promo.ItemCampaigns.SelectMany(x => x.Codes))
            .Where(x => x.Cashback.HasValue && x.Currency != null)
            .GroupBy(x => x.Currency)
            .ToDictionary(x => x.Key, x => x.Sum(c => c.Cashback!.Value));
    }
}
