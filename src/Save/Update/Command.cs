/*
 * MediatR request, with no result, to update properties of one publisher's scan.
 */
using MediatR;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Scans.Save.Update;

public sealed record Command(
    Guid ScanId,
    Guid PublisherId,
    Command.PropertiesToUpdate Properties) : IRequest
{
    public sealed record PropertiesToUpdate
    {
        /// <summary>
        /// Nullable, so a request may carry no status.
        /// </summary>
        public ScanCreationStatus? CreationStatus { get; init; }
    }
}
