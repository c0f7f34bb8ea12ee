/*
 * Pairs an optional JSON object of properties to add with an optional error message; both members
 * are nullable.
 */
using Newtonsoft.Json.Linq;

namespace PublisherBackend.Scans.Save.ForQr.SendNewScanReceivedOperation;

public sealed record NewScanReceivedOperationResponse(JObject? AdditionalPropertiesToAdd, string? ErrorMessage);
