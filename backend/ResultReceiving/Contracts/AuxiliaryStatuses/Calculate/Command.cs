using MediatR;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.ResultReceiving.Contracts.AuxiliaryStatuses.Calculate;

/// <summary>The auxiliary statuses a scan gets; a new scan has no document id nor promo yet.</summary>
public sealed record Command(Guid PublisherId, Guid ScanId, Guid? DocumentId, ScanType ScanType, string Promo)
    : IRequest<ResultElement>;

/// <summary>ItemStatuses maps each status to the document item positions it applies to.</summary>
public sealed record ResultElement(List<string> Statuses, Dictionary<string, List<string>> ItemStatuses);

/// <summary>The publisher's "scanprocessing" settings that auxiliary statuses read.</summary>
public class ScanProcessing
{
    public List<AuxiliaryScanStatus> AuxiliaryScanStatuses { get; set; } = new();

    public class AuxiliaryScanStatus
    {
        public string Code { get; set; }
        public int SortOrder { get; set; }

        /// <summary>The scan types that get this status when created.</summary>
        public List<ScanType> ScanTypes { get; set; } = new();
    }
}
