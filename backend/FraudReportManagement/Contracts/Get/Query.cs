using Core.Antifraud;
using MediatR;

namespace PublisherBackend.FraudReportManagement.Contracts.Get;

/// <summary>The publisher's reports matching any of the given values of their kind.</summary>
public sealed record Query(Guid PublisherId, Dictionary<FraudReportEntityType, List<string>> Identifiers)
    : IRequest<List<ResultElement>>;

public sealed record ResultElement(FraudReportEntityType Type, string Value, string Level);
