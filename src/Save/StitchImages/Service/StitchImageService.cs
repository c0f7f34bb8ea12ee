/*
 * Sends a pair of images to a remote stitching endpoint as camel-cased JSON and returns the
 * response body as bytes, turning 400 and 500 replies into NotValidException refusals.
 */
using System.Net;
using Core.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PublisherBackend.Scans.Save.StitchImages.Service;

public sealed class StitchImageService : IStitchImagesService
{
    private readonly HttpClient _httpClient;

    public StitchImageService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<byte[]> StitchImagesAsync(StitchImagesRequest request, CancellationToken ct = default)
    {
        // Camel-casing turns ImageA into imageA and Locator into locator, and a null skipAlignment
        // is still written out as null.
        var content = new StringContent(
            JsonConvert.SerializeObject(request, new JsonSerializerSettings
                { ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() } }),
            System.Text.Encoding.UTF8,
            "application/json"
        );

        // An empty URI resolves against the HttpClient's BaseAddress, so the injected client must
        // have one set.
        var response = await _httpClient.PostAsync(string.Empty, content, ct);

        // 400 and 500 are mapped to refusals; any other failure status throws, so only a success
        // body is returned as the image.
        switch (response.StatusCode)
        {
            case HttpStatusCode.BadRequest:
                throw new NotValidException("cantStitchImages");
            case HttpStatusCode.InternalServerError:
                throw new NotValidException("retry");
        }

        response.EnsureSuccessStatusCode();
        // The body is returned as raw bytes without checking its content type.
        return await response.Content.ReadAsByteArrayAsync(ct);
    }
}
