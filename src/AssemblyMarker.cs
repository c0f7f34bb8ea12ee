/*
 * Declares an empty sealed class with no members or behaviour.
 */
namespace PublisherBackend.Scans;

public sealed class AssemblyMarker;
