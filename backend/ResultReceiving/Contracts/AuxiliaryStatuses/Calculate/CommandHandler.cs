/*
 * Works out a scan's auxiliary statuses from the publisher's scanprocessing settings. It takes
 * each configured status whose scan types include the scan's type, ordered by SortOrder, and
 * always returns an empty item status map.
 */
using MediatR;
using PublisherBackend.ConfigHub.Client;

namespace PublisherBackend.ResultReceiving.Contracts.AuxiliaryStatuses.Calculate;

public sealed class CommandHandler(IConfigHubClient configHub) : IRequestHandler<Command, ResultElement>
{
    public async Task<ResultElement> Handle(Command request, CancellationToken ct)
    {
        // This is null when the publisher has no such settings, which yields no statuses.
        var scanProcessing = await configHub.GetValue<ScanProcessing>("scanprocessing", request.PublisherId);

        // Without a document there are no items, so only scan statuses apply.
        var statuses = (scanProcessing?.AuxiliaryScanStatuses ?? new())
            .Where(x => x.ScanTypes.Contains(request.ScanType))
            .OrderBy(x => x.SortOrder)
            .Select(x => x.Code)
            .ToList();

        return new ResultElement(statuses, new Dictionary<string, List<string>>());
    }
}
