/*
 * Holds a scan's promo result as receipt-level campaigns and per-item campaigns keyed by position,
 * and merges rejected campaigns into it. JoinDiscardedPromo parses a second JSON payload of
 * rejected codes. For each rejected item it finds or creates the item entry by position.
 * JoinOrAppend then attaches each rejected code's reasons to a matching campaign, or to a new
 * entry that carries only the code. The merge changes this instance in place and returns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using PublisherBackend.Platform.Contracts.Receipt;
using Newtonsoft.Json;

namespace PublisherBackend.Scans.Get.GetScanById;

public class DocumentPromo
{
    public List<ReceiptCampaign> ReceiptCampaigns { get; set; } = new();
    public List<ItemCampaign> ItemCampaigns { get; set; } = new();

    public sealed class ReceiptCampaign
    {
        public string Code { get; set; }
        public string CampaignProductCode { get; set; }
        public string CampaignMechanicsCode { get; set; }
        public long? Cashback { get; set; }
        public string Currency { get; set; }
        public List<string> Reasons { get; set; }
    }
    
    public sealed class ItemCampaign
    {
        public int Position { get; set; }
        public List<ReceiptCampaign> Codes { get; set; } = new();
    }

    /// <summary>
    /// A null or empty argument returns the instance untouched. For example, a rejected item at
    /// Position 3 with no existing entry becomes a new ItemCampaign at Position 3 whose Codes hold
    /// only rejected codes.
    /// </summary>
    public DocumentPromo JoinDiscardedPromo(string discardedPromo)
    {
        if (string.IsNullOrEmpty(discardedPromo))
        {
            return this;
        }
        
        var discardedDocPromo = JsonConvert.DeserializeObject<DiscardedReceiptCampaigns>(discardedPromo);

        foreach (var discardedItem in discardedDocPromo.ItemCampaigns)
        {
            // Only the first entry with that position is used, so any later entries with the same
            // position never receive rejected codes.
            var itemCampaign = ItemCampaigns.FirstOrDefault(x => x.Position == discardedItem.Position);

            if (itemCampaign == null)
            {
                itemCampaign = new ItemCampaign { Position = discardedItem.Position };
                ItemCampaigns.Add(itemCampaign);
            }
            
            foreach (var discardedCode in discardedItem.Codes)
            {
                // The rejected code is compared against CampaignProductCode, or against Code for an
                // entry created here from a rejected code.
                JoinOrAppend(itemCampaign.Codes, x => x.FirstOrDefault(c => (c.CampaignProductCode ?? c.Code) == discardedCode.Code), discardedCode);
            }
        }

        foreach (var discardedCode in discardedDocPromo.ReceiptCampaigns)
        {
            JoinOrAppend(ReceiptCampaigns, x => x.FirstOrDefault(c => (c.CampaignProductCode ?? c.Code) == discardedCode.Code), discardedCode);
        }
        
        return this;
    }

    /// <summary>
    /// The caller passes the lookup as a delegate, so the match rule stays with the caller. If
    /// nothing matches, a new entry with only Code set is appended. A later rejected code with the
    /// same value then matches that entry through the Code fallback, and its reasons collect on the
    /// same entry.
    /// </summary>
    internal static void JoinOrAppend(List<ReceiptCampaign> source,
        Func<List<ReceiptCampaign>, ReceiptCampaign> expression,
        DiscardedCampaignWithReasons discardedWithReasons)
    {
        var discardedCampaignForCode = expression(source);

        if (discardedCampaignForCode == null)
        {
            discardedCampaignForCode = new ReceiptCampaign { Code = discardedWithReasons.Code };
            source.Add(discardedCampaignForCode);
        }
                
        // Reasons can be null after deserialization or on a new entry, so the list is created
        // first. Existing reasons are kept, and rejected reasons are added after them.
        discardedCampaignForCode.Reasons ??= new List<string>();
        discardedCampaignForCode.Reasons.AddRange(discardedWithReasons.Reasons);
    }
}
