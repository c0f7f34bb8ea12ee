/*
 * MediatR request with no data that starts the stale pending scan cleanup.
 */
using MediatR;

namespace PublisherBackend.Scans.Maintenance.DeleteStaleIncomplete;

public sealed record Command() : IRequest;
