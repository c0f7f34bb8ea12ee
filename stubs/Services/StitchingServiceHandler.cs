// Stand-in for the stitching service: loads both images of a request by locator from the local storage folder
// and answers with them stacked, A above B, as one JPEG; 400 when one can't be read.
using System.Net;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace Services;

public sealed class StitchingServiceHandler(LocalFolderStorageClient storage) : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = JObject.Parse(await request.Content!.ReadAsStringAsync(ct));
        using var imageA = Load(body["imageA"]?["locator"]?.ToString());
        using var imageB = Load(body["imageB"]?["locator"]?.ToString());
        if (imageA is null || imageB is null)
        {
            return new HttpResponseMessage(HttpStatusCode.BadRequest);
        }

        using var surface = SKSurface.Create(new SKImageInfo(Math.Max(imageA.Width, imageB.Width), imageA.Height + imageB.Height));
        surface.Canvas.Clear(SKColors.White);
        surface.Canvas.DrawBitmap(imageA, 0, 0);
        surface.Canvas.DrawBitmap(imageB, 0, imageA.Height);
        using var snapshot = surface.Snapshot();
        using var jpeg = snapshot.Encode(SKEncodedImageFormat.Jpeg, 90);
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(jpeg.ToArray()) };
    }

    private SKBitmap? Load(string? locator)
    {
        var path = locator is null ? null : storage.GetPath(locator);
        return path is not null && File.Exists(path) ? SKBitmap.Decode(path) : null;
    }
}
