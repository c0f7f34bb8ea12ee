/*
 * Tests saving a scan from QR text through host.SaveQr or the ForQr Command. A successful save
 * stores a pending scan with parsed properties, merges the operations API answer into the
 * additional information, publishes one ProcessScanRequest and clears the customer's cached scan
 * list. Refusals come back as codes read with TestHost.Refusal, and bad requests throw
 * ValidationException. Per-publisher settings in host.Settings are changed before saving to switch
 * on the daily limit, expiry, supported code kinds and event subscribers. A failed operation call
 * leaves no scan and no published message.
 */
using System.Net;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PublisherBackend.Model.Enums;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.PlatformSending.Contracts.Scans;
using PublisherBackend.Scans.Contracts.Cache;
using PublisherBackend.Scans.Contracts.Save.ForQr;
using PublisherBackend.Scans.Helpers;
using PublisherBackend.Scenarios.Events;
using PublisherBackend.Storage.Models;
using GetCount = PublisherBackend.Scans.Get.GetCount;
using RequiredInformation = PublisherBackend.Scans.Save.Validation.RequiredAdditionalInformation;
using ImageSeries = PublisherBackend.Scans.Contracts.Save.ForImageSeries;

namespace Tests;

public class SaveQrTests
{
    /// <summary>
    /// Five hours before today's midnight, which falls on the previous day. That is recent enough
    /// to pass the expiry check, and the saved scan's ExpectedDocumentDate must equal it.
    /// </summary>
    private static readonly DateTime Yesterday = DateTime.Today.AddHours(-5);

    [Theory]
    [InlineData(ScanType.RussianFnsAgregated)]
    [InlineData(ScanType.Uzbekistan)]
    [InlineData(ScanType.Kazakhstan)]
    public async Task Saves_a_receipt_code(ScanType type)
    {
        using var host = new TestHost();
        var qrText = Qr.Of(type, Yesterday);
        var cacheKey = ClearCustomerScans.CacheKey(host.CustomerId, host.PublisherId);
        // Seeds the customer's cached scan list, so the test can show that a save removes it.
        await host.Get<IDistributedCache>().SetStringAsync(cacheKey, "cached scans");

        var id = await host.SaveQr(type, qrText);

        // The auxiliary statuses are included so the initial "new" status can be checked.
        var scan = await host.Db.Scans.AsNoTracking().Include(x => x.AuxiliaryStatuses).SingleAsync(x => x.Id == id);
        Assert.Equal((type, ScanCreationStatus.Pending, Yesterday), (scan.ScanType, scan.CreationStatus, scan.ExpectedDocumentDate));
        Assert.Equal(qrText, (string)JObject.Parse(scan.Properties)["QrText"]!);
        Assert.NotNull(scan.UniquenessId);
        Assert.Equal(new[] { "new" }, scan.AuxiliaryStatuses.Select(x => x.Status));
        // The operations API's answer is merged over the request's additional information.
        Assert.Equal("test", (string)scan.AdditionalProperties["source"]!);
        // The saved additional information carries the new scan's own id as "preScanId".
        Assert.Equal(id.ToString(), (string)scan.AdditionalProperties["preScanId"]!);
        // Exactly one processing request is published, addressed by scan id and publisher.
        Assert.Equal(new ProcessScanRequest(id, host.PublisherId), host.Published.Single());
        Assert.Null(await host.Get<IDistributedCache>().GetStringAsync(cacheKey));
    }

    [Fact]
    public async Task Stores_the_fiscal_fields_of_a_russian_code()
    {
        using var host = new TestHost();
        // The sum is shortened to one decimal and "&n=1" becomes "&n=2", to show how each part is
        // normalised.
        var id = await host.SaveQr(ScanType.RussianFnsAgregated, Qr.Russian(Yesterday).Replace("&s=349.93", "&s=349.9").Replace("&n=1", "&n=2"));

        var properties = JObject.Parse((await host.Db.Scans.FindAsync(id))!.Properties);
        Assert.Equal("9287440300090728", (string)properties["FiscalDriveNumber"]!);
        // TotalSum is stored as the parsed amount, 349.9.
        Assert.Equal(349.9m, (decimal)properties["TotalSum"]!);
        // The stored QR text is rewritten with two decimals, 349.90. The changed "n" value is kept
        // as it was sent.
        Assert.Contains("&s=349.90&", (string)properties["QrText"]!);
        Assert.EndsWith("&n=2", (string)properties["QrText"]!);
    }

    [Fact]
    public async Task Saves_a_local_scan_time_and_finds_it_by_scan_periods_with_any_offset()
    {
        using var host = new TestHost();
        // A local time is passed as the scan time, so the stored value has to stand for the same
        // instant.
        var scannedAt = DateTime.Now;

        var id = await host.Send(new Command(host.PublisherId, host.CustomerId, ScanType.RussianFnsAgregated, Qr.Russian(Yesterday),
            scannedAt, false, new JObject { ["source"] = "test" }, null));

        var stored = (await host.Db.Scans.AsNoTracking().SingleAsync(x => x.Id == id)).CreatedAt;
        Assert.Equal(scannedAt.ToUniversalTime(), stored.ToUniversalTime(), TimeSpan.FromMilliseconds(1));
        // The window runs from one hour before to one hour after the scan. It is written at
        // offsets 0 and +03:00, and both forms name the same instants, so each finds the scan.
        var from = new DateTimeOffset(scannedAt).ToUniversalTime().AddHours(-1);
        foreach (var offset in new[] { TimeSpan.Zero, TimeSpan.FromHours(3) })
        {
            var period = $"{from.ToOffset(offset):yyyy-MM-ddTHH:mm:sszzz}|{from.AddHours(2).ToOffset(offset):yyyy-MM-ddTHH:mm:sszzz}";
            var periods = QueryStringParser.ParseDatePeriodsWithTz([period], "scanPeriods");
            Assert.Equal(1, (await host.Send(new GetCount.Query { PublisherId = host.PublisherId, ScanPeriods = periods })).Count);
        }
    }

    [Fact]
    public async Task Refuses_unreadable_long_and_unsupported_codes()
    {
        using var host = new TestHost();
        foreach (var type in new[] { ScanType.RussianFnsAgregated, ScanType.Uzbekistan, ScanType.Kazakhstan })
        {
            // A URL that is not a receipt code is refused with "invalidSpecifier" for every
            // supported type.
            Assert.Equal("invalidSpecifier", await TestHost.Refusal(() => host.SaveQr(type, "https://example.org/?t=1")));
        }

        // The sum and the "fp" value are lengthened past what the parser accepts, and the refusal
        // is the same code.
        var tooLong = Qr.Russian(Yesterday).Replace("349.93", "1234567890123456789012345.00").Replace("fp=", "fp=999999999");
        Assert.Equal("invalidSpecifier", await TestHost.Refusal(() => host.SaveQr(ScanType.RussianFnsAgregated, tooLong)));
        // LegacyQr is not handled by this save: it throws NotSupportedException rather than
        // returning a refusal code.
        await Assert.ThrowsAsync<NotSupportedException>(() => host.SaveQr(ScanType.LegacyQr, Qr.Russian(Yesterday)));
        // None of the refused or failed attempts stores a scan.
        Assert.Empty(host.Db.Scans.Where(x => x.PublisherId == host.PublisherId));
    }

    [Fact]
    public async Task Validates_the_request()
    {
        using var host = new TestHost();
        var qrText = Qr.Russian(Yesterday);

        // Empty QR text fails with a single "missing" error.
        var empty = await Assert.ThrowsAsync<ValidationException>(() => host.SaveQr(ScanType.RussianFnsAgregated, ""));
        Assert.Equal("missing", empty.Errors.Single().ErrorMessage);
        // The example publisher requires "source" in the additional information.
        await Assert.ThrowsAsync<ValidationException>(() => host.Send(new Command(host.PublisherId, host.CustomerId,
            ScanType.RussianFnsAgregated, qrText, null, false, null, null)));
        var missingName = await Assert.ThrowsAsync<ValidationException>(() =>
            host.SaveQr(ScanType.RussianFnsAgregated, qrText, information: new JObject { ["other"] = 1 }));
        Assert.Contains("source", missingName.Message);
        // A pending scan with an empty id is rejected, and so is one whose properties are null.
        await Assert.ThrowsAsync<ValidationException>(() => host.SaveQr(ScanType.RussianFnsAgregated, qrText,
            pendingScan: new PendingScanInfo(Guid.Empty, new ImageSeries.ScanProperties([], [], null))));
        await Assert.ThrowsAsync<ValidationException>(() => host.SaveQr(ScanType.RussianFnsAgregated, qrText,
            pendingScan: new PendingScanInfo(Guid.NewGuid(), null!)));
        // One validator instance judges each request on its own.
        var validator = new RequiredInformation.Validator(host.Get<IConfigHubClient>());
        Assert.False((await validator.ValidateAsync(new RequiredInformation.Request(host.PublisherId, new JObject()))).IsValid);
        Assert.True((await validator.ValidateAsync(new RequiredInformation.Request(host.PublisherId, new JObject { ["source"] = "x" }))).IsValid);
    }

    [Fact]
    public async Task Refuses_a_code_kind_the_publisher_does_not_support()
    {
        using var host = new TestHost();
        // Switching off this code kind in the publisher's supportedOfd settings refuses Uzbek
        // codes.
        host.Settings["scanprocessing"]!["supportedOfd"]!["uzbekistanSoliq"] = false;

        Assert.Equal("invalidSpecifier", await TestHost.Refusal(() => host.SaveQr(ScanType.Uzbekistan, Qr.Uzbek(Yesterday))));
    }

    [Fact]
    public async Task Counts_saved_receipts_against_the_limit_unless_forced()
    {
        using var host = new TestHost();
        // The daily limit is two receipts per customer.
        host.Settings["scanprocessing"]!["customerReceiptsDailyLimit"] = 2;
        var first = Qr.Russian(Yesterday);

        await host.SaveQr(ScanType.RussianFnsAgregated, first);
        // A refused save counts nothing, so the second receipt still fits.
        Assert.Equal("duplicate", await TestHost.Refusal(() => host.SaveQr(ScanType.RussianFnsAgregated, first)));
        // A fresh Qr.Russian call is not a duplicate of the first, as this successful save shows.
        await host.SaveQr(ScanType.RussianFnsAgregated, Qr.Russian(Yesterday));

        // The third distinct receipt goes over the limit of 2.
        Assert.Equal("documentsLimitExceeded",
            await TestHost.Refusal(() => host.SaveQr(ScanType.RussianFnsAgregated, Qr.Russian(Yesterday))));
        // A forced save skips the limit.
        await host.SaveQr(ScanType.RussianFnsAgregated, Qr.Russian(Yesterday), force: true);
    }

    [Fact]
    public async Task Refuses_an_expired_code_unless_forced()
    {
        using var host = new TestHost();
        // 31 days old is past the expiry set in the default settings.
        var old = Qr.Russian(DateTime.Today.AddDays(-31));

        Assert.Equal("qrDateExpired", await TestHost.Refusal(() => host.SaveQr(ScanType.RussianFnsAgregated, old)));
        await host.SaveQr(ScanType.RussianFnsAgregated, old, force: true);

        ((JObject)host.Settings["scanprocessing"]!).Remove("qrDateExpiryDays");
        await host.SaveQr(ScanType.RussianFnsAgregated, Qr.Russian(DateTime.Today.AddYears(-3)));
    }

    [Fact]
    public async Task Refuses_a_second_scan_of_the_same_receipt()
    {
        using var host = new TestHost();
        var qrText = Qr.Kazakh(Yesterday);
        await host.SaveQr(ScanType.Kazakhstan, qrText);

        // The same customer sending the same receipt again gets "duplicate". Another customer gets
        // "conflict".
        Assert.Equal("duplicate", await TestHost.Refusal(() => host.SaveQr(ScanType.Kazakhstan, qrText)));
        Assert.Equal("conflict", await TestHost.Refusal(() => host.SaveQr(ScanType.Kazakhstan, qrText, "another customer")));
        // Even forced: the receipt is one scan.
        Assert.Equal("conflict", await TestHost.Refusal(() => host.SaveQr(ScanType.Kazakhstan, qrText, "another customer", true)));
    }

    [Fact]
    public async Task Calls_the_operations_api_only_for_subscribers()
    {
        using var host = new TestHost();
        // An empty events list leaves no subscribers, so the operations API is not called. The
        // stored information is only what the request sent.
        host.Settings["events"] = new JArray();

        var id = await host.SaveQr(ScanType.RussianFnsAgregated, Qr.Russian(Yesterday));

        Assert.Equal(new JObject { ["source"] = "test" }.ToString(), (await host.Db.Scans.FindAsync(id))!.AdditionalProperties.ToString());
    }

    [Theory]
    [InlineData("{}")]
    [InlineData("")]
    public async Task Keeps_the_request_properties_when_the_operation_adds_none(string body)
    {
        // The API answers OK with an empty object or an empty body. In both cases the request's
        // properties are kept unchanged.
        using var host = new TestHost(services => services.AddHttpClient(OperationHttpClientExtensions.ClientName)
            .ConfigurePrimaryHttpMessageHandler(() => new Responder(HttpStatusCode.OK, body)));

        var id = await host.SaveQr(ScanType.RussianFnsAgregated, Qr.Russian(Yesterday));

        Assert.Equal(new JObject { ["source"] = "test" }.ToString(), (await host.Db.Scans.FindAsync(id))!.AdditionalProperties.ToString());
    }

    [Theory]
    [InlineData(HttpStatusCode.BadGateway, "{}")]
    [InlineData(HttpStatusCode.OK, "{\"ErrorMessage\":\"customer blocked\"}")]
    public async Task Fails_the_save_when_the_operation_fails(HttpStatusCode status, string body)
    {
        // A failure status, or an OK body carrying ErrorMessage, both count as a failed operation.
        using var host = new TestHost(services => services.AddHttpClient(OperationHttpClientExtensions.ClientName)
            .ConfigurePrimaryHttpMessageHandler(() => new Responder(status, body)));

        // The failure comes out wrapped; its inner exception is OperationNotExecutedException.
        var error = await Assert.ThrowsAsync<Exception>(() => host.SaveQr(ScanType.RussianFnsAgregated, Qr.Russian(Yesterday)));

        Assert.IsType<OperationNotExecutedException>(error.InnerException);
        // The save is abandoned as a whole: no scan is stored and nothing is published.
        Assert.Empty(host.Db.Scans.Where(x => x.PublisherId == host.PublisherId));
        Assert.Empty(host.Published);
    }

    [Fact]
    public async Task Takes_the_id_and_missing_properties_of_a_pending_scan()
    {
        using var host = new TestHost();
        var pendingId = Guid.NewGuid();
        var image = new ImageSeries.ScanProperties.Image("1", "https://storage.googleapis.com/b/1.jpg", true);
        var qrText = Qr.Russian(Yesterday);

        // The pending scan's id becomes the saved scan's id. Its images are copied into the stored
        // properties next to the QR text.
        var id = await host.SaveQr(ScanType.RussianFnsAgregated, qrText,
            pendingScan: new PendingScanInfo(pendingId, new ImageSeries.ScanProperties([image], [], "ignored")));

        Assert.Equal(pendingId, id);
        var properties = JObject.Parse((await host.Db.Scans.FindAsync(id))!.Properties);
        Assert.Equal(qrText, (string)properties["QrText"]!);
        Assert.Equal(image.Locator, (string)properties["Images"]![0]!["Locator"]!);
    }
}
