/*
 * MediatR request for a publisher, customer id and pre-scan id, with an optional JSON object of
 * additional properties, answered with a ResultElement.
 */
using MediatR;
using Newtonsoft.Json.Linq;

namespace PublisherBackend.Scans.Save.ForQr.SendNewScanReceivedOperation;

public sealed record Command(Guid PublisherId, string CustomerId, Guid PreScanId, JObject? AdditionalProperties) : IRequest<ResultElement>;
