/*
 * Asks for the number of scans matching the shared scan list filter.
 */
using MediatR;
using PublisherBackend.Model.Scans;

namespace PublisherBackend.Scans.Get.GetCount;

public sealed record Query : GetScansFilter, IRequest<ResultElement>;

public sealed record ResultElement(int Count);
