using MediatR;
using PublisherBackend.Model.Scans;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Scans.Get.GetFilteredScans;

/// <summary>Answers with the unexecuted query of the publisher's created scans under the filter.</summary>
public sealed record Query : GetScansFilter, IRequest<IQueryable<Scan>>;
