/*
 * Integration tests for the image-series scan flow. Create makes a series as a pending scan,
 * CreateImageForScan uploads grow it (stitched onto the held image when enabled),
 * DeleteImageFromScan removes images, and Update finishes it into a stored scan. Each test builds
 * its own TestHost and edits host.Settings, the publisher's config JSON, before sending commands,
 * then checks the database, the files behind host.Storage and the published messages.
 * TestHost.Refusal gives the error code a refused call reports. Three tests drive
 * StitchImageService over a bare HttpClient, and one runs the stale pending-scan cleanup.
 */
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using Core.Exceptions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.Model.Enums;
using PublisherBackend.Scans.Contracts.Save.ForImageSeries;
using PublisherBackend.Scans.Save.StitchImages;
using PublisherBackend.Scans.Save.StitchImages.Service;
using PublisherBackend.Scans.Save.UploadImage;
using PublisherBackend.Storage.Models;
using SkiaSharp;
using ZXing;
using ZXing.Common;
using Create = PublisherBackend.Scans.Save.ForImageSeries.Create;
using CreateImageForScan = PublisherBackend.Scans.Save.ForImageSeries.CreateImageForScan;
using DeleteImageFromScan = PublisherBackend.Scans.Save.ForImageSeries.DeleteImageFromScan;
using DeleteStaleIncomplete = PublisherBackend.Scans.Maintenance.DeleteStaleIncomplete;
using DeleteUploadedImage = PublisherBackend.Scans.Save.DeleteUploadedImage;
using Update = PublisherBackend.Scans.Save.Update;

namespace Tests;

public class ImageSeriesTests
{
    [Fact]
    public async Task Creates_a_pending_series_within_the_customer_limit()
    {
        using var host = new TestHost();

        // Create answers with the new series' id, which is the key of its PendingScans row.
        var id = await host.Send(new Create.Command(host.PublisherId, host.CustomerId));

        var pending = (await host.Db.PendingScans.FindAsync(id))!;
        Assert.Equal(ScanType.ImageSeries, pending.ScanType);
        var properties = JsonConvert.DeserializeObject<ScanProperties>(pending.Properties)!;
        // A fresh series starts with no images and no source images.
        Assert.Empty(properties.Images);
        Assert.Empty(properties.SourceImages);

        // The limit is raised only after the first Create, so that one succeeds; one QR receipt
        // dated today then fills the limit of 1, and a second series is refused.
        host.Settings["scanprocessing"]!["customerReceiptsDailyLimit"] = 1;
        await host.SaveQr(ScanType.RussianFnsAgregated, Qr.Russian(DateTime.Today));
        Assert.Equal("documentsLimitExceeded", await TestHost.Refusal(() => host.Send(new Create.Command(host.PublisherId, host.CustomerId))));
    }

    [Fact]
    public async Task Stores_a_photo_as_jpeg_with_a_thumbnail()
    {
        using var host = new TestHost();
        var id = await host.Send(new Create.Command(host.PublisherId, host.CustomerId));

        // Image ids are strings counted from 1 within a series: 400x300 gets 1, the next photo 2.
        Assert.Equal("1", await AddPhoto(host, id, Picture(400, 300)));
        Assert.Equal("2", await AddPhoto(host, id, Picture(40, 30)));

        var image = (await Properties(host, id)).Images.First();
        // Locators are public storage addresses in the example-scans bucket, under the publisher's
        // path prefix and scans/; Storage.GetPath maps one back to its local file.
        Assert.StartsWith("https://storage.googleapis.com/example-scans/publisher-1/scans/", image.Locator);
        var path = host.Storage.GetPath(image.Locator)!;
        using var original = SKCodec.Create(path);
        // A PNG upload is stored re-encoded as JPEG at its full width of 400 pixels.
        Assert.Equal((SKEncodedImageFormat.Jpeg, 400), (original.EncodedFormat, original.Info.Width));
        // The thumbnail sits beside the original with .100x before .jpg and is 100 wide at the
        // same ratio: 400x300 scaled by 100/400 gives 100x75.
        using var thumbnail = SKBitmap.Decode(path.Replace(".jpg", ".100x.jpg"));
        Assert.Equal((100, 75), (thumbnail.Width, thumbnail.Height));
        // Names start with the upload's UTC time on the 24-hour clock.
        var uploadedAt = DateTime.ParseExact(Path.GetFileName(path)[..15], "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        // The name must be within a minute of now in UTC; a name written in local time fails on
        // any machine whose offset from UTC isn't zero, since the span then comes out negative or
        // hours long.
        Assert.InRange(DateTime.UtcNow - uploadedAt, TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task Numbers_images_past_nine()
    {
        using var host = new TestHost();
        var id = await host.Send(new Create.Command(host.PublisherId, host.CustomerId));
        // Ten photos take ids 1 to 10.
        for (var i = 0; i < 10; i++)
        {
            await AddPhoto(host, id, Picture(4, 4));
        }

        // As strings "9" sorts above "10", so getting "11" here holds only if the next id is
        // worked out as a number.
        Assert.Equal("11", await AddPhoto(host, id, Picture(4, 4)));
    }

    [Fact]
    public async Task Refuses_other_media_and_unknown_series()
    {
        using var host = new TestHost();
        var id = await host.Send(new Create.Command(host.PublisherId, host.CustomerId));

        // A media type other than an image is refused with invalidMimeType even though the bytes
        // are a valid PNG.
        Assert.Equal("invalidMimeType", await TestHost.Refusal(() => host.Send(
            new CreateImageForScan.Command(id, host.PublisherId, "text/plain", Picture(10, 10), host.CustomerId))));
        // An unknown series id gives NotFoundException rather than a refusal.
        await Assert.ThrowsAsync<NotFoundException>(() => AddPhoto(host, Guid.NewGuid(), Picture(10, 10)));
    }

    [Fact]
    public async Task Stitches_each_photo_onto_the_held_one_when_enabled()
    {
        using var host = new TestHost();
        // With stitching on, each new photo is merged with the image the series holds instead of
        // being added beside it.
        host.Settings["scanprocessing"]!["imageManagement"]!["isStitchImagesEnabled"] = true;
        var id = await host.Send(new Create.Command(host.PublisherId, host.CustomerId));

        await AddPhoto(host, id, Picture(200, 100));
        // The second upload, a JPEG, is answered with 3, the id of the stitched image, rather than
        // its own photo id.
        Assert.Equal("3", await AddPhoto(host, id, Picture(200, 50, SKEncodedImageFormat.Jpeg), "image/jpeg"));

        var properties = await Properties(host, id);
        // Only the stitched image remains in Images, while the first photo, id 1, moves to
        // SourceImages marked successful.
        var stitched = properties.Images.Single();
        Assert.Equal("3", stitched.Id);
        Assert.Equal(("1", true), (properties.SourceImages.Single().Id, properties.SourceImages.Single().IsSuccess));
        using (var bitmap = SKBitmap.Decode(host.Storage.GetPath(stitched.Locator)))
        {
            // The stitching stub stacks the images: width max(200, 200) = 200, height 100 + 50 =
            // 150.
            Assert.Equal((200, 150), (bitmap.Width, bitmap.Height));
        }

        // The stitching service can't read a held image that is gone: the photo is recorded as a failed source.
        File.Delete(host.Storage.GetPath(stitched.Locator)!);
        // With the held file gone, the stitching stub answers 400, which reaches the caller as
        // cantStitchImages.
        Assert.Equal("cantStitchImages", await TestHost.Refusal(() => AddPhoto(host, id, Picture(200, 50))));
        Assert.False((await Properties(host, id)).SourceImages.Last().IsSuccess);
    }

    [Fact]
    public async Task Deletes_an_image_and_its_file()
    {
        using var host = new TestHost();
        // A prefix holding a space and # shows the escaping: publisher 1# becomes publisher%201%23
        // in the locator.
        host.Settings["imageManagement"]!["contentManager"]!["publisherPathPrefix"] = "publisher 1#";
        var id = await host.Send(new Create.Command(host.PublisherId, host.CustomerId));
        var imageId = await AddPhoto(host, id, Picture(20, 20));
        var locator = (await Properties(host, id)).Images.Single().Locator;
        // The object's name stands escaped in its address.
        Assert.Contains("/publisher%201%23/scans/", locator);
        // GetPath unescapes the address, so the file lives in a folder named publisher 1#.
        var path = host.Storage.GetPath(locator)!;
        Assert.True(File.Exists(path));

        await host.Send(new DeleteImageFromScan.Command(id, host.PublisherId, imageId));

        Assert.Empty((await Properties(host, id)).Images);
        // The stored file goes along with the entry in Images.
        Assert.False(File.Exists(path));
        // Deleting the same image again, or an image of an unknown series, gives
        // NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new DeleteImageFromScan.Command(id, host.PublisherId, imageId)));
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new DeleteImageFromScan.Command(Guid.NewGuid(), host.PublisherId, "1")));
    }

    [Fact]
    public async Task Deleting_an_upload_needs_a_storage_locator_of_an_existing_object()
    {
        using var host = new TestHost();

        // A locator that is no storage address gives ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => host.Send(
            new DeleteUploadedImage.Command(host.PublisherId, new Locator("file:///tmp/a.jpg"))));
        // A storage address naming no object gives NotFoundException, not a storage library error.
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(
            new DeleteUploadedImage.Command(host.PublisherId, new Locator("https://storage.googleapis.com/example-scans/none.jpg"))));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Finishing_a_series_without_a_qr_code_makes_an_image_scan(bool recognition)
    {
        using var host = new TestHost();
        // Runs with QR search both off and on; a single plain photo holds no code, so both runs
        // end as an image scan.
        host.Settings["scanprocessing"]!["imageManagement"]!["enableQrImageSearchAndRecognition"] = recognition;
        var id = await host.Send(new Create.Command(host.PublisherId, host.CustomerId));
        await AddPhoto(host, id, Picture(50, 50));

        // Moving the series to CheckingForReceipt finishes it.
        await host.Send(new Update.Command(id, host.PublisherId, new() { CreationStatus = ScanCreationStatus.CheckingForReceipt }));

        // Read untracked, so the row's values come from the database rather than an entity the
        // context already holds.
        var scan = await host.Db.Scans.AsNoTracking().Include(x => x.AuxiliaryStatuses).SingleAsync(x => x.Id == id);
        Assert.Equal((ScanType.ImageSeries, ScanCreationStatus.CheckingForReceipt), (scan.ScanType, scan.CreationStatus));
        // Sorted before comparing, so the check doesn't depend on the order in which the statuses
        // were stored.
        Assert.Equal(new[] { "new", "photo" }, scan.AuxiliaryStatuses.Select(x => x.Status).Order());
        // The pending row is gone, and a message naming the new scan was published.
        Assert.False(await host.Db.PendingScans.AnyAsync(x => x.Id == id));
        Assert.Contains(host.Published, x => x.ScanId == id);
    }

    [Fact]
    public async Task Finishing_a_series_with_a_qr_code_saves_the_receipt_under_the_series_id()
    {
        using var host = new TestHost();
        // The QR path gets no additional information from a series.
        host.Settings["scanprocessing"]!["requiredAdditionalInformation"] = new JArray();
        host.Settings["scanprocessing"]!["imageManagement"]!["enableQrImageSearchAndRecognition"] = true;
        var id = await host.Send(new Create.Command(host.PublisherId, host.CustomerId));
        await AddPhoto(host, id, Picture(50, 50));
        var qrText = Qr.Russian(DateTime.Today);
        // The second photo is a rendered QR code of the receipt text, for finishing to find.
        await AddPhoto(host, id, QrPicture(qrText));

        await host.Send(new Update.Command(id, host.PublisherId, new() { CreationStatus = ScanCreationStatus.CheckingForReceipt }));

        var scan = await host.Db.Scans.AsNoTracking().SingleAsync(x => x.Id == id);
        // The finished scan keeps the series id but takes the receipt's scan type, and carries the
        // QR text and both photos.
        Assert.Equal(ScanType.RussianFnsAgregated, scan.ScanType);
        var properties = JsonConvert.DeserializeObject<ScanProperties>(scan.Properties)!;
        Assert.Equal((qrText, 2), (properties.QrText, properties.Images.Count));
        Assert.False(await host.Db.PendingScans.AnyAsync(x => x.Id == id));
    }

    [Fact]
    public async Task Finishing_refuses_a_pending_status_and_other_scans()
    {
        using var host = new TestHost();
        var id = await host.Send(new Create.Command(host.PublisherId, host.CustomerId));
        // A pending scan of another type, added straight to the database for the same customer, to
        // check that Update finishes image series only.
        var other = new PendingScan { Id = Guid.NewGuid(), PublisherId = host.PublisherId, CustomerId = host.CustomerId, ScanType = ScanType.QrDocument, Properties = "{}" };
        host.Db.PendingScans.Add(other);
        await host.Db.SaveChangesAsync();

        // Asking for status Pending is refused as invalid, as is finishing a pending scan that is
        // not an image series.
        Assert.Equal("invalid", await TestHost.Refusal(() => host.Send(new Update.Command(id, host.PublisherId, new() { CreationStatus = ScanCreationStatus.Pending }))));
        Assert.Equal("invalid", await TestHost.Refusal(() => host.Send(new Update.Command(other.Id, host.PublisherId, new() { CreationStatus = ScanCreationStatus.CheckingForReceipt }))));
        // A publisher that doesn't own the series gets NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new Update.Command(id, Guid.NewGuid(), new())));
    }

    [Theory]
    [InlineData(HttpStatusCode.BadRequest, "cantStitchImages")]
    [InlineData(HttpStatusCode.InternalServerError, "retry")]
    public async Task Stitching_service_errors_become_refusals(HttpStatusCode status, string error)
    {
        // The service is built straight over an HttpClient with a Responder handler, without
        // TestHost.
        var service = new StitchImageService(new HttpClient(new Responder(status)) { BaseAddress = new Uri("http://127.0.0.1:5082/stitch") });

        // Per the data rows, a 400 gives cantStitchImages and a 500 gives retry.
        Assert.Equal(error, await TestHost.Refusal(() => service.StitchImagesAsync(new StitchImagesRequest(new Image("a"), new Image("b")))));
    }

    [Fact]
    public async Task Other_stitching_service_failures_are_not_taken_for_an_image()
    {
        var service = new StitchImageService(new HttpClient(new Responder(HttpStatusCode.ServiceUnavailable, "busy")) { BaseAddress = new Uri("http://127.0.0.1:5082/stitch") });

        // A 503 with a body is taken neither for a refusal nor for image bytes: it surfaces as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.StitchImagesAsync(new StitchImagesRequest(new Image("a"), new Image("b"))));
    }

    [Fact]
    public async Task Stale_cleanup_removes_untouched_pending_scans_only()
    {
        using var host = new TestHost();
        var stale = await host.Send(new Create.Command(host.PublisherId, host.CustomerId));
        var fresh = await host.Send(new Create.Command(host.PublisherId, host.CustomerId));
        (await host.Db.PendingScans.FindAsync(stale))!.UpdatedAt = DateTime.UtcNow.AddMinutes(-31);
        // A finished scan an hour old checks that cleanup leaves Scans alone whatever their age.
        var finished = await host.AddScan(x => x.UpdatedAt = DateTime.UtcNow.AddHours(-1));
        // Saves the backdated timestamp to the database, where the cleanup looks for it; unsaved,
        // the stale series would still show its fresh time.
        await host.Db.SaveChangesAsync();

        await host.Send(new DeleteStaleIncomplete.Command());

        // Only the fresh series remains among this publisher's pending scans.
        Assert.Equal(new[] { fresh }, host.Db.PendingScans.Where(x => x.PublisherId == host.PublisherId).Select(x => x.Id));
        Assert.True(await host.Db.Scans.AnyAsync(x => x.Id == finished.Id));
    }

    /// <summary>
    /// Uploads as PNG unless told otherwise; the handler answers with the id it gives the image.
    /// </summary>
    private static Task<string> AddPhoto(TestHost host, Guid scanId, Stream photo, string mediaType = "image/png") =>
        host.Send(new CreateImageForScan.Command(scanId, host.PublisherId, mediaType, photo, host.CustomerId));

    /// <summary>
    /// Reads the pending scan's stored JSON untracked, so it shows what the handlers saved.
    /// </summary>
    private static async Task<ScanProperties> Properties(TestHost host, Guid pendingScanId) =>
        JsonConvert.DeserializeObject<ScanProperties>((await host.Db.PendingScans.AsNoTracking().SingleAsync(x => x.Id == pendingScanId)).Properties)!;

    /// <summary>
    /// A solid-colour image of the given size, PNG unless another format is given.
    /// </summary>
    private static MemoryStream Picture(int width, int height, SKEncodedImageFormat format = SKEncodedImageFormat.Png)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.SteelBlue);
        return Encode(bitmap, format);
    }

    /// <summary>
    /// Renders the text as a QR code of a requested 300x300; the bitmap takes the pixel data's own
    /// size, which can differ, and ZXing's BGRA pixels are copied raw into it before encoding as
    /// PNG.
    /// </summary>
    private static MemoryStream QrPicture(string text)
    {
        var pixels = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new EncodingOptions { Width = 300, Height = 300 } }.Write(text);
        using var bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
        return Encode(bitmap, SKEncodedImageFormat.Png);
    }

    /// <summary>
    /// Quality 90 counts only for JPEG, as PNG is lossless; the returned stream starts at position
    /// 0, so a handler reads it from the beginning.
    /// </summary>
    private static MemoryStream Encode(SKBitmap bitmap, SKEncodedImageFormat format)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(format, 90);
        return new MemoryStream(data.ToArray());
    }
}
