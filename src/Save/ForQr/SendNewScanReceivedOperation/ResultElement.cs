/*
 * Record wrapping a nullable JObject of additional properties; it is the response type of this
 * namespace's Command.
 */
using Newtonsoft.Json.Linq;

namespace PublisherBackend.Scans.Save.ForQr.SendNewScanReceivedOperation;

public sealed record ResultElement(JObject? AdditionalProperties);
