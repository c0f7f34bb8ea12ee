/*
 * Pairs a publisher id with free-form additional information held as a Newtonsoft JObject.
 */
using Newtonsoft.Json.Linq;

namespace PublisherBackend.Scans.Save.Validation.RequiredAdditionalInformation;

public sealed record Request(Guid PublisherId, JObject AdditionalInformation);
