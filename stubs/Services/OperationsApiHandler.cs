// Stand-in for the operations API: answers POST /v4/operations with the additional properties a new scan gets,
// computed from the operation it received.
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.Scans.Save.ForQr.SendNewScanReceivedOperation;
using PublisherBackend.Scenarios.Events;

namespace Services;

public sealed class OperationsApiHandler : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (request.Method != HttpMethod.Post || request.RequestUri!.AbsolutePath != "/v4/operations")
        {
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        var operation = JsonConvert.DeserializeObject<Operation>(await request.Content!.ReadAsStringAsync(ct))!;
        var response = new NewScanReceivedOperationResponse(
            new JObject { ["operationId"] = operation.Id, ["preScanId"] = operation.Definition["PreScanId"] },
            null);
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonConvert.SerializeObject(response)) };
    }
}
