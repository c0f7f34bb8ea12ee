/*
 * Builds a test environment from the example's service wiring on a separate test database, with a
 * fresh publisher and customer id for each instance and helpers to send mediator requests, save QR
 * scans and seed scans. The schema is dropped and recreated only once per process, under a static
 * lock. Each host copies the settings stored under a fixed publisher key to its own publisher id,
 * so a test can edit Settings without touching the source entry. Qr builds receipt texts with
 * random numbers, and Responder is an HTTP handler that gives a fixed answer.
 */
using System.Globalization;
using System.Net;
using Core.Exceptions;
using Core.RabbitMqTransport;
using Example;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Npgsql;
using Platform;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Model.Enums;
using PublisherBackend.PlatformSending.Contracts.Scans;
using PublisherBackend.Scans.Contracts.Save.ForQr;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Services;

namespace Tests;

/// <summary>The example's wiring on the test database, with a publisher of its own: a copy of the example's first.</summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// Whatever database SCANS_DB or the default names, the database is replaced with scans_tests.
    /// </summary>
    private static readonly string ConnectionString = new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("SCANS_DB") ?? ExampleHost.DefaultConnectionString) { Database = "scans_tests" }.ConnectionString;

    /// <summary>
    /// Together with _schemaCreated, this makes hosts built in parallel reset the schema just once
    /// per process.
    /// </summary>
    private static readonly object SchemaLock = new();
    private static bool _schemaCreated;

    private readonly ServiceProvider _provider;
    private readonly IServiceScope _scope;

    public TestHost(Action<IServiceCollection>? configure = null)
    {
        var services = ExampleHost.CreateServices(ConnectionString, Path.Combine(Path.GetTempPath(), "scans-tests-storage"));
        // Runs before the provider is built, so a test can replace registrations.
        configure?.Invoke(services);
        _provider = services.BuildServiceProvider();
        // Db, Get and Send all resolve from this one scope, so they share the same scoped
        // DbContext for the host's lifetime.
        _scope = _provider.CreateScope();
        lock (SchemaLock)
        {
            if (!_schemaCreated)
            {
                // Wipes rows from earlier runs. Later hosts share the database and keep their rows
                // apart only through their own publisher and customer ids.
                Db.Database.EnsureDeleted();
                Db.Database.EnsureCreated();
                _schemaCreated = true;
            }
        }

        // The cast throws unless the registered client is a JsonConfigHubClient.
        var config = (JsonConfigHubClient)_provider.GetRequiredService<IConfigHubClient>();
        Settings = (JObject)config.Settings["0b6f7f3e-5d2a-4c41-9a57-1f0c4a3b2e01"]!.DeepClone();
        // PublisherId already holds its value here, because property initializers run before the
        // constructor body.
        config.Settings[PublisherId.ToString()] = Settings;
    }

    public Guid PublisherId { get; } = Guid.NewGuid();
    public string CustomerId { get; } = "customer-" + Guid.NewGuid().ToString("N");
    public JObject Settings { get; }
    public PublisherBackendDbContext Db => _scope.ServiceProvider.GetRequiredService<PublisherBackendDbContext>();
    public PlatformStore Platform => _provider.GetRequiredService<PlatformStore>();
    public LocalFolderStorageClient Storage => _provider.GetRequiredService<LocalFolderStorageClient>();

    /// <summary>
    /// Lists what was sent through the bus, provided the registered publisher is the in-memory one.
    /// </summary>
    public IReadOnlyCollection<ProcessScanRequest> Published =>
        ((InMemoryBusPublisher<ProcessScanRequest>)_provider.GetRequiredService<IBusPublisher<ProcessScanRequest>>()).Published;

    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    public Task<T> Send<T>(IRequest<T> request) => _scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);

    /// <summary>
    /// A null customerId or information falls back to this host's customer and a {"source":"test"}
    /// object.
    /// </summary>
    public Task<Guid> SaveQr(ScanType type, string qrText, string? customerId = null, bool force = false,
        JObject? information = null, PendingScanInfo? pendingScan = null) =>
        Send(new Command(PublisherId, customerId ?? CustomerId, type, qrText, null, force,
            information ?? new JObject { ["source"] = "test" }, pendingScan));

    /// <summary>Stores a created scan of this publisher, as the platform leaves it.</summary>
    public async Task<Scan> AddScan(Action<Scan>? edit = null)
    {
        var scan = new Scan
        {
            Id = Guid.NewGuid(), PublisherId = PublisherId, CustomerId = CustomerId, CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow, CreationStatus = ScanCreationStatus.CheckingForReceipt,
            ScanType = ScanType.RussianFnsAgregated, Properties = "{}", ExpectedDocumentDate = DateTime.Today,
        };
        // Runs before Add, so the test's overrides are what gets saved.
        edit?.Invoke(scan);
        Db.Scans.Add(scan);
        await Db.SaveChangesAsync();
        return scan;
    }

    public void Dispose()
    {
        // The scope is disposed before the provider that created it.
        _scope.Dispose();
        _provider.Dispose();
    }

    /// <summary>
    /// Fails the test unless the action throws NotValidException. Single throws unless there is
    /// exactly one failure, whose error text is returned.
    /// </summary>
    public static async Task<string> Refusal(Func<Task> action) =>
        (await Assert.ThrowsAsync<NotValidException>(action)).Failures.Single().Error;
}

/// <summary>Receipt QR texts, each with a number of its own.</summary>
public static class Qr
{
    /// <summary>
    /// The upper bound is exclusive, so values run from 1 to 999,999,999.
    /// </summary>
    public static string Number() => Random.Shared.NextInt64(1, 1_000_000_000).ToString();

    /// <summary>
    /// Invariant culture keeps the date text the same on any machine. This format stops at minutes,
    /// while the other two include seconds.
    /// </summary>
    public static string Russian(DateTime date) =>
        $"t={date.ToString("yyyyMMdd'T'HHmm", CultureInfo.InvariantCulture)}&s=349.93&fn=9287440300090728&i={Number()}&fp=1482926127&n=1";

    public static string Uzbek(DateTime date) =>
        $"https://ofd.soliq.uz/epi?t=EZ000000000001&r={Number()}&c={date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}&s=461961720001";

    public static string Kazakh(DateTime date) =>
        $"http://consumer.oofd.kz?i={Number()}&f=010100000001&s=1500.00&t={date.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Every type except Uzbekistan and Kazakhstan gets the Russian format.
    /// </summary>
    public static string Of(ScanType type, DateTime date) =>
        type switch { ScanType.Uzbekistan => Uzbek(date), ScanType.Kazakhstan => Kazakh(date), _ => Russian(date) };
}

/// <summary>A server answering every request with one status and body.</summary>
public sealed class Responder(HttpStatusCode status, string body = "") : HttpMessageHandler
{
    /// <summary>
    /// The request is ignored, and each call builds a new response and content.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
}
