/*
 * Tests the read side of scans: counts, sorted pages, per-status counts, single and pending scan
 * reads, fraud report lookup and the parsing of query-string periods. Each test builds its own
 * TestHost and seeds it. Scans are added through AddScan, documents go into host.Platform's
 * in-memory maps, and fraud reports go into host.Db. Queries then go through host.Send. Reports
 * added to host.Db are saved with SaveChangesAsync before any query is sent. Results depend on the
 * caller's publisher id and on the visibility modifier, which decides whether administrator-only
 * parts such as tracks, fraud reports and discard reasons are filled.
 */
using Core.Antifraud;
using Core.Antifraud.Models;
using Core.Exceptions;
using FluentValidation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Platform.Campaign.Management.Contracts.TracksForPublisher.GetTracksByDocuments;
using Platform.Receipts.Primitives.Documents;
using PublisherBackend.FraudReportManagement.FraudReports.Enums;
using PublisherBackend.Model.Enums;
using PublisherBackend.Platform.Contracts.Receipt;
using PublisherBackend.Scans.Get;
using PublisherBackend.Scans.Get.GetScans;
using Campaign = Platform.Campaign.Management.Contracts.TracksForPublisher.GetTracksByDocuments.Campaign;
using Query = PublisherBackend.Scans.Get.GetScans.Query;
using PublisherBackend.Scans.Helpers;
using PublisherBackend.Storage.Models;
using Create = PublisherBackend.Scans.Save.ForImageSeries.Create;
using GetCount = PublisherBackend.Scans.Get.GetCount;
using GetPendingScanById = PublisherBackend.Scans.Get.GetPendingScanById;
using GetScanById = PublisherBackend.Scans.Get.GetScanById;
using GetScansFraudReports = PublisherBackend.Scans.Get.GetScansFraudReports;
using GetScanStatuses = PublisherBackend.Scans.Get.GetScanStatuses;
using DocumentType = Platform.Receipts.Primitives.Documents.Type;

namespace Tests;

public class ReadTests
{
    /// <summary>
    /// A fixed UTC reference instant. Creation times are offsets from it, which keeps the expected
    /// period and sort results exact.
    /// </summary>
    private static readonly DateTime March = new(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// One receipt campaign worth 100 RUB and one item campaign code worth 30 RUB. The tests expect
    /// a total cashback of 130, split 100 and 30, from this text.
    /// </summary>
    private const string Promo = """
        { "ReceiptCampaigns": [ { "Code": "c1", "CampaignProductCode": "p1", "Cashback": 100, "Currency": "RUB" } ],
          "ItemCampaigns": [ { "Position": 1, "Codes": [ { "Code": "c2", "Cashback": 30, "Currency": "RUB" } ] } ] }
        """;

    [Fact]
    public async Task Counts_the_publishers_created_scans_under_each_filter()
    {
        using var host = new TestHost();
        // The first scan is processed and belongs to the host's customer. It has fiscal drive
        // filter 111, a live "gold" status, a January expected date, and was created one day
        // before March.
        var first = await host.AddScan(x =>
        {
            x.ProcessingStatus = ReceiptProcessingStatus.Processed;
            x.DocumentId = Guid.NewGuid();
            x.Filters.Add(new ScanFilter { Id = Guid.NewGuid(), Type = "fiscalDriveNumber", Value = "111" });
            x.AuxiliaryStatuses.Add(Status(x, "gold"));
            x.ExpectedDocumentDate = new DateTime(2024, 1, 10);
            x.CreatedAt = March.AddDays(-1);
        });
        // The second scan belongs to another customer and its "gold" status is deleted. Its
        // expected date is in March and it was created exactly at March.
        var second = await host.AddScan(x =>
        {
            x.CustomerId = "another customer";
            x.DocumentId = Guid.NewGuid();
            x.Filters.Add(new ScanFilter { Id = Guid.NewGuid(), Type = "fiscalDocumentNumber", Value = "222" });
            x.AuxiliaryStatuses.Add(Status(x, "gold", deleted: true));
            x.ExpectedDocumentDate = new DateTime(2024, 3, 10);
            x.CreatedAt = March;
        });
        // A scan that was never created must be left out of every count, so the totals below stay
        // at 2.
        await host.AddScan(x => x.CreationStatus = ScanCreationStatus.NotCreated);
        // A scan added through a separate host is not counted by this host's publisher queries
        // either.
        using (var other = new TestHost())
        {
            await other.AddScan();
        }

        // A red report keyed by the first scan's document id in "N" format, which is the format
        // the fraud-level filter matches.
        AddReport(host, FraudReportType.Receipt, first.DocumentId!.Value.ToString("N"), "red");
        await host.Db.SaveChangesAsync();

        // Fills in this host's PublisherId with a with-expression, so each count is limited to
        // this publisher.
        async Task<int> Count(GetCount.Query query) => (await host.Send(query with { PublisherId = host.PublisherId })).Count;

        Assert.Equal(2, await Count(new()));
        Assert.Equal(1, await Count(new() { Status = ProcessingStatus.Processed }));
        // The second scan has no processing status set, and it is the one counted as InProcess.
        Assert.Equal(1, await Count(new() { Status = ProcessingStatus.InProcess }));
        // Only the first scan belongs to the host customer; the second uses another customer id.
        Assert.Equal(1, await Count(new() { CustomerId = host.CustomerId }));
        Assert.Equal(1, await Count(new() { DocumentIds = [second.DocumentId!.Value] }));
        // The value is trimmed before matching. One parameter matches either filter type, so " 222
        // " finds the fiscal document number and "111" finds the fiscal drive number.
        Assert.Equal(1, await Count(new() { FiscalDriveNumberOrFiscalDocumentNumber = " 222 " }));
        Assert.Equal(1, await Count(new() { FiscalDriveNumberOrFiscalDocumentNumber = "111" }));
        // The second scan's "gold" status is deleted, so only the first scan matches.
        Assert.Equal(1, await Count(new() { AuxiliaryStatuses = ["gold"] }));
        // Periods filter on ExpectedDocumentDate: January 10 is inside January, and March 10 is
        // outside.
        Assert.Equal(1, await Count(new() { Periods = [new(new DateTime(2024, 1, 1), new DateTime(2024, 2, 1))] }));
        // A scan created exactly at a period's start is inside it.
        Assert.Equal(1, await Count(new() { ScanPeriods = [new(March, March.AddDays(30))] }));
        // Level names are matched ignoring case and surrounding spaces, so "Red " finds the first
        // scan's red report.
        Assert.Equal(1, await Count(new() { FraudLevels = ["Red "] }));
        // The second scan has no report, and a scan without a report counts as "white".
        Assert.Equal(1, await Count(new() { FraudLevels = ["white"] }));
        Assert.Equal(2, await Count(new() { FraudLevels = ["white", "red"] }));
        // A level that no report has and that is not "white" matches nothing.
        Assert.Equal(0, await Count(new() { FraudLevels = ["unknown"] }));
    }

    [Fact]
    public async Task Lists_a_sorted_page_of_scans()
    {
        using var host = new TestHost();
        // Scan i is created at March+i and updated at March−i, so sorting by creation time and
        // sorting by update time give opposite orders.
        for (var i = 0; i < 12; i++)
        {
            await host.AddScan(x => (x.CreatedAt, x.UpdatedAt) = (March.AddDays(i), March.AddDays(-i)));
        }

        // Reduces each page to UTC creation times, so pages can be compared with offsets from
        // March.
        async Task<List<DateTime>> Page(Query query) =>
            (await host.Send(query with { PublisherId = host.PublisherId })).Items.Select(x => x.CreatedAt.ToUniversalTime()).ToList();

        // A page holds 10 to 100 scans, newest first unless told otherwise.
        var newest = await Page(new() { PageCount = 5 });
        // A PageCount of 5 is raised to 10, so the first page holds days 11 down to 2, newest
        // first.
        Assert.Equal(Enumerable.Range(2, 10).Reverse().Select(x => March.AddDays(x)), newest);
        // Pages are counted from zero. Page 1 of 10 per page holds the remaining two scans, days 1
        // and 0.
        Assert.Equal(new[] { March.AddDays(1), March }, await Page(new() { Page = 1, PageCount = 5 }));
        Assert.Equal(March, (await Page(new() { SortBy = Query.Sort.CreatedAt, SortDirection = Core.Contracts.SortDirectionType.Asc }))[0]);
        // Ascending by update time, the oldest update is March−11, and that scan was created at
        // March+11.
        Assert.Equal(March.AddDays(11), (await Page(new() { SortBy = Query.Sort.UpdatedAt, SortDirection = Core.Contracts.SortDirectionType.Asc }))[0]);
        // Without a direction, UpdatedAt sorts descending. The newest update is March−0, which
        // belongs to the scan created at March.
        Assert.Equal(March, (await Page(new() { SortBy = Query.Sort.UpdatedAt }))[0]);
    }

    [Fact]
    public async Task Lists_scans_with_documents_promo_and_fraud_reports_for_administrators()
    {
        using var host = new TestHost();
        var document = AddDocument(host);
        // This scan points at a document the platform knows, carries the Promo cashback, and
        // succeeded.
        var withDocument = await host.AddScan(x => (x.DocumentId, x.Promo, x.ProcessingStatus) = (document.Id, Promo, ReceiptProcessingStatus.Succeeded));
        // A scan that did not succeed is shown with the document its QR text was recognised as.
        var recognised = AddDocument(host);
        host.Platform.DocumentIdsByQrText["t=qr"] = recognised.Id;
        // The DocumentId is random and unknown to the platform, so the document can only be found
        // through the QrText kept in Properties.
        var failed = await host.AddScan(x => (x.DocumentId, x.Properties, x.CreatedAt) = (Guid.NewGuid(), """{"QrText":"t=qr"}""", March));
        // A customer-level report, so it attaches to every scan of the host customer.
        AddReport(host, FraudReportType.Customer, host.CustomerId, "red");
        await host.Db.SaveChangesAsync();

        var page = await host.Send(new Query { PublisherId = host.PublisherId, VisibilityModifier = VisibilityModifierType.Administrator });

        var item = page.Items.Single(x => x.Id == withDocument.Id);
        // DocumentNumber 77133 comes from the document's fiscalDocumentNumber property. Total
        // 34993 and RUB come from the document set up by AddDocument.
        Assert.Equal((document.Id, 77133L, 34993L, "RUB"), (item.Document!.Id, item.DocumentNumber, item.Total, item.Currency));
        Assert.Equal(true, item.HasCampaigns);
        // 130 is the receipt campaign's 100 plus the item campaign's 30.
        Assert.Equal(130, item.Cashback["RUB"]);
        Assert.Equal((130, 100, 30), (item.TotalCashback!["RUB"], item.TotalReceiptCampaignsCashback!["RUB"], item.TotalItemCampaignsCashback!["RUB"]));
        Assert.Equal(host.CustomerId, item.FraudReports!.Single().Value);
        Assert.Equal(recognised.Id, page.Items.Single(x => x.Id == failed.Id).Document!.Id);

        // With the default visibility the reports are omitted as null, not returned as empty
        // lists.
        var forCustomer = await host.Send(new Query { PublisherId = host.PublisherId });
        Assert.All(forCustomer.Items, x => Assert.Null(x.FraudReports));
    }

    [Fact]
    public async Task Counts_scans_per_status_in_the_configured_order()
    {
        using var host = new TestHost();
        // The configured SortOrder puts "b" (1) before "a" (2), even though "a" comes first
        // alphabetically.
        host.Settings["scanprocessing"]!["auxiliaryScanStatuses"] = JArray.FromObject(new[] { new { Code = "b", SortOrder = 1 }, new { Code = "a", SortOrder = 2 } });
        // The deleted "gone" status is not counted and does not appear in the result.
        await host.AddScan(x => x.AuxiliaryStatuses.AddRange([Status(x, "a"), Status(x, "b"), Status(x, "gone", deleted: true)]));
        await host.AddScan(x => x.AuxiliaryStatuses.Add(Status(x, "a")));

        var statuses = await host.Send(new GetScanStatuses.Query { PublisherId = host.PublisherId });

        // "a" is live on both scans and "b" on one, listed in configured order.
        Assert.Equal(new[] { KeyValuePair.Create("b", 1), KeyValuePair.Create("a", 2) }, statuses);
    }

    [Fact]
    public async Task Reads_a_scan_with_its_document_and_for_administrators_tracks_reports_and_discarded_promo()
    {
        using var host = new TestHost();
        var document = AddDocument(host);
        var scan = await host.AddScan(x =>
        {
            (x.DocumentId, x.Promo, x.ProcessingStatus) = (document.Id, Promo, ReceiptProcessingStatus.Processed);
            // Discard reasons for the receipt campaign. Only administrators see them.
            x.DiscardedPromo = """{ "ReceiptCampaigns": [ { "Code": "p1", "Reasons": [ "limit" ] } ], "ItemCampaigns": [] }""";
        });
        var track = new Track(March, March, "done", 1, 2, 3, 4, 5, 6, new Campaign("summer"));
        // The track is registered for this document, publisher and customer, so the administrator
        // read returns it.
        host.Platform.Tracks.Add((document.Id, host.PublisherId, host.CustomerId, track));
        AddReport(host, FraudReportType.Receipt, document.Id.ToString("N"), "black");
        await host.Db.SaveChangesAsync();

        var forCustomer = (await host.Send(new GetScanById.Query(scan.Id, host.PublisherId, VisibilityModifierType.Default)))!;
        // The document total and the 130 cashback are visible to every reader.
        Assert.Equal((document.Id, 34993L, 130L), (forCustomer.Document!.Id, forCustomer.Total, forCustomer.Cashback["RUB"]));
        // For default readers the discarded promo is not merged in, so Reasons stays null.
        Assert.Null(forCustomer.Promo!.ReceiptCampaigns.Single().Reasons);
        // Default readers get neither tracks nor fraud reports.
        Assert.Equal((null, null), (forCustomer.Tracks, forCustomer.FraudReports));

        var forAdministrator = (await host.Send(new GetScanById.Query(scan.Id, host.PublisherId, VisibilityModifierType.Administrator)))!;
        Assert.Equal("summer", forAdministrator.Tracks!.Single().Campaign.Code);
        Assert.Equal("black", forAdministrator.FraudReports!.Single().Level);
        Assert.Equal(new[] { "limit" }, forAdministrator.Promo!.ReceiptCampaigns.Single().Reasons);

        // For a foreign publisher id the read returns null instead of throwing. The pending-scan
        // read below throws instead.
        Assert.Null(await host.Send(new GetScanById.Query(scan.Id, Guid.NewGuid(), VisibilityModifierType.Administrator)));
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData(ReceiptProcessingStatus.Processed, false)]
    public async Task Reads_a_scan_whose_document_is_gone_by_its_qr_text_unless_processed(ReceiptProcessingStatus? status, bool found)
    {
        using var host = new TestHost();
        var recognised = AddDocument(host);
        var qrText = Qr.Russian(March);
        host.Platform.DocumentIdsByQrText[qrText] = recognised.Id;
        // The stored DocumentId is unknown to the platform. The QR text in Properties is the only
        // route to the recognised document.
        var scan = await host.AddScan(x => (x.DocumentId, x.ProcessingStatus, x.Properties) = (Guid.NewGuid(), status, JsonConvert.SerializeObject(new { QrText = qrText })));

        var dto = (await host.Send(new GetScanById.Query(scan.Id, host.PublisherId, VisibilityModifierType.Default)))!;

        // A null processing status falls back to the QR text recognition. A Processed scan gets no
        // fallback, and its Document stays null.
        Assert.Equal(found ? recognised.Id : null, dto.Document?.Id);
    }

    [Fact]
    public async Task Reads_a_pending_scan_of_the_publisher()
    {
        using var host = new TestHost();
        // Creating an image-series scan gives an id that the pending read can find right away.
        var id = await host.Send(new Create.Command(host.PublisherId, host.CustomerId));

        var dto = await host.Send(new GetPendingScanById.Query(id, host.PublisherId));

        Assert.Equal((ScanType.ImageSeries, ScanCreationStatus.InProgress, host.CustomerId), (dto.Type, dto.CreationStatus, dto.CustomerId));
        // A pending scan read under another publisher throws NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new GetPendingScanById.Query(id, Guid.NewGuid())));
    }

    [Fact]
    public async Task Finds_the_reports_matching_the_scans()
    {
        using var host = new TestHost();
        var document = AddDocument(host);
        var scan = await host.AddScan(x => x.DocumentId = document.Id);
        // The four matching reports use the values AddDocument stores: the customer id, the
        // document id in "N" format, fiscalDriveNumber and userInn.
        AddReport(host, FraudReportType.Customer, host.CustomerId, "red");
        AddReport(host, FraudReportType.Receipt, document.Id.ToString("N"), "red");
        AddReport(host, FraudReportType.FiscalDrive, "9287440300090728", "red");
        AddReport(host, FraudReportType.Inn, "7700000000", "red");
        // Neither a deleted report, nor a value of another kind, nor another publisher's report.
        AddReport(host, FraudReportType.Customer, "7700000000", "red");
        // The hyphenated document id format does not match the "N" format.
        AddReport(host, FraudReportType.Receipt, document.Id.ToString(), "red");
        host.Db.FraudReports.Add(new FraudReport { Id = Guid.NewGuid(), PublisherId = host.PublisherId, Type = FraudReportType.Customer, Level = "red", Value = host.CustomerId, DeletedAt = DateTime.UtcNow });
        host.Db.FraudReports.Add(new FraudReport { Id = Guid.NewGuid(), PublisherId = Guid.NewGuid(), Type = FraudReportType.Customer, Level = "red", Value = host.CustomerId });
        await host.Db.SaveChangesAsync();

        var reports = await host.Send(new GetScansFraudReports.Query([new PublisherBackend.Scans.Get.GetScansFraudReports.ScanWithDocument(scan, document)], host.PublisherId));

        // Exactly one report per kind; the types are ordered so the comparison ignores result
        // order.
        Assert.Equal(
            new[] { FraudReportEntityType.CustomerId, FraudReportEntityType.DocumentId, FraudReportEntityType.FiscalDriveNumber, FraudReportEntityType.Inn },
            reports.Select(x => x.Type).Order());
    }

    [Fact]
    public void Parses_query_string_periods()
    {
        // Without time zones, the "+03:00" offset is dropped and the clock time 10:00 is kept. "Z"
        // gives midnight on January 2.
        Assert.Equal(new DatePeriod(new DateTime(2024, 1, 1, 10, 0, 0), new DateTime(2024, 1, 2)),
            QueryStringParser.ParseDatePeriodsNoTz(["2024-01-01T10:00:00+03:00|2024-01-02T00:00:00Z"], "periods")!.Single());
        // With time zones, the instant is kept: 10:00+03:00 is 07:00 UTC.
        Assert.Equal(new DateOffsetPeriod(new DateTimeOffset(2024, 1, 1, 7, 0, 0, TimeSpan.Zero), March),
            QueryStringParser.ParseDatePeriodsWithTz(["2024-01-01T10:00:00+03:00|2024-03-01T00:00:00Z"], "scanPeriods")!.Single());
        // No period strings give null, not an empty list.
        Assert.Null(QueryStringParser.ParseDatePeriodsNoTz([], "periods"));
        // A value without the "|" separator is a ValidationException. So is an end that does not
        // parse.
        Assert.Throws<ValidationException>(() => QueryStringParser.ParseDatePeriodsNoTz(["2024-01-01"], "periods"));
        Assert.Throws<ValidationException>(() => QueryStringParser.ParseDatePeriodsWithTz(["2024-01-01|x"], "scanPeriods"));
    }

    /// <summary>
    /// Builds a status tied to the given scan's publisher and id. With deleted set, DeletedAt is
    /// filled, and queries then ignore the status.
    /// </summary>
    private static AuxiliaryScanStatus Status(Scan scan, string status, bool deleted = false) => new()
    {
        Id = Guid.NewGuid(), PublisherId = scan.PublisherId, ScanId = scan.Id, Status = status, CreatedAt = DateTime.UtcNow,
        DeletedAt = deleted ? DateTime.UtcNow : null,
    };

    /// <summary>
    /// Only adds to the context; the caller must call SaveChangesAsync before querying.
    /// </summary>
    private static void AddReport(TestHost host, FraudReportType type, string value, string level) =>
        host.Db.FraudReports.Add(new FraudReport { Id = Guid.NewGuid(), PublisherId = host.PublisherId, Type = type, Level = level, Value = value });

    /// <summary>
    /// Registers the document in the platform's in-memory map only, not in host.Db. Its
    /// fiscalDocumentNumber, fiscalDriveNumber and userInn properties are what the document-number
    /// and fraud-report assertions rely on.
    /// </summary>
    private static Document AddDocument(TestHost host)
    {
        var document = new Document
        {
            Id = Guid.NewGuid(), Type = DocumentType.Receipt, CreatedAt = new DateTime(2024, 1, 10, 12, 0, 0), Currency = "RUB", Total = 34993,
            Properties = new() { ["fiscalDriveNumber"] = "9287440300090728", ["fiscalDocumentNumber"] = 77133L, ["userInn"] = "7700000000" },
            Localization = new("moscow", "ru"),
        };
        host.Platform.Documents[document.Id] = document;
        return document;
    }
}
