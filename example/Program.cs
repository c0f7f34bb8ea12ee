/*
 * Runs the module once end to end. It builds the services and creates the database schema if
 * absent, then saves a Russian FNS QR scan for customer-1. Last, it prints that customer's first
 * page of scans and the saved scan as indented JSON.
 */
using System.Globalization;
using Core.Antifraud.Models;
using Example;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage;
using GetScanById = PublisherBackend.Scans.Get.GetScanById;
using GetScans = PublisherBackend.Scans.Get.GetScans;
using SaveQr = PublisherBackend.Scans.Contracts.Save.ForQr;

// The first publisher of settings.json.
var publisherId = Guid.Parse("0b6f7f3e-5d2a-4c41-9a57-1f0c4a3b2e01");

await using var services = ExampleHost.CreateServices().BuildServiceProvider();
using var scope = services.CreateScope();
// EnsureCreated builds the schema from the model only when the database is missing; it does not
// update an existing one.
await scope.ServiceProvider.GetRequiredService<PublisherBackendDbContext>().Database.EnsureCreatedAsync();
var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

// A Russian FNS receipt from now, so that every run scans a new one.
var now = DateTime.Now;
// Local time fills both t and i. At 14:05:09, t ends in T1405 and i is 140509, so runs at
// different seconds give different receipts.
var qrText = $"t={now.ToString("yyyyMMdd'T'HHmm", CultureInfo.InvariantCulture)}&s=349.93&fn=9287440300090728&i={now:HHmmss}&fp=1482926127&n=1";
var scanId = await mediator.Send(new SaveQr.Command(publisherId, "customer-1", ScanType.RussianFnsAgregated, qrText,
    null, false, new JObject { ["source"] = "example" }, null));
Console.WriteLine($"Saved scan {scanId}");

// At most ten scans are asked for.
var page = await mediator.Send(new GetScans.Query { PublisherId = publisherId, CustomerId = "customer-1", PageCount = 10 });
Console.WriteLine($"Scans of customer-1: {JsonConvert.SerializeObject(page, Formatting.Indented)}");

var scan = await mediator.Send(new GetScanById.Query(scanId, publisherId, VisibilityModifierType.Default));
Console.WriteLine($"Scan {scanId}: {JsonConvert.SerializeObject(scan, Formatting.Indented)}");
