/*
 * Maps a domain document onto a flat record for scan page results. The domain type is mapped onto
 * the local enum, the creation time is turned into a string by an extension method, and the
 * properties are converted into a JSON object.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.Scans.Extensions;
using PublisherBackend.Storage.Models;
using DocumentDomain = Platform.Receipts.Primitives.Documents.Document;
using DomainTypes = Platform.Receipts.Primitives.Documents.Type;

namespace PublisherBackend.Scans.Get.GetScans;

public sealed record DocumentPageItem(
    Guid Id,
    DocumentType DocumentType,
    string DocumentDateTime,
    string Currency,
    long? Total,
    string LocalityId,
    string LanguageId,
    JObject Properties)
{
    internal static DocumentPageItem? Map(DocumentDomain? document)
    {
        // A null document gives a null item rather than throwing.
        if (document is null) return null;
        // Only Receipt and QualityReceipt have a mapping; any other type throws
        // ArgumentOutOfRangeException.
        var documentType = document.Type switch
        {
            DomainTypes.Receipt => DocumentType.Receipt,
            DomainTypes.QualityReceipt => DocumentType.QualityReceipt,
            _ => throw new ArgumentOutOfRangeException(nameof(document.Type))
        };
        var properties = JObject.FromObject(document.Properties);
        return new DocumentPageItem(document.Id, documentType, document.CreatedAt.ToDateWithoutUtcString(), document.Currency,
            document.Total,
            document.Localization.LocalityId, document.Localization.LanguageId, properties);
    }
}
