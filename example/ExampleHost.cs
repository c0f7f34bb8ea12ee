/*
 * Builds the dependency-injection container that runs the scans module on its own. It registers
 * Npgsql storage, MediatR handlers from three assemblies, an in-memory distributed cache, and
 * local replacements for the config hub, storage, locks, bus and HTTP services. Each setting comes
 * from its argument if given, otherwise its environment variable, otherwise a default. The caller
 * builds the provider.
 */
using Core.Locking;
using Core.RabbitMqTransport;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Platform;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ReceiptsLimiting;
using PublisherBackend.Scans;
using PublisherBackend.Scans.Get.GetCashback;
using PublisherBackend.Scans.Save.GoogleStorage;
using PublisherBackend.Scans.Save.StitchImages.Service;
using PublisherBackend.Scenarios.Events;
using PublisherBackend.Storage;
using Services;

namespace Example;

/// <summary>The host's part: the services the scans module needs.</summary>
public static class ExampleHost
{
    public const string DefaultConnectionString = "Host=127.0.0.1;Port=54329;Username=postgres;Database=scans";

    /// <summary>
    /// Settings come from the environment: SCANS_DB (connection string), SCANS_SETTINGS (the config hub's JSON file),
    /// SCANS_STORAGE (the storage folder) and SCANS_STITCHING_URL (the stitching service's address).
    /// </summary>
    public static ServiceCollection CreateServices(string? connectionString = null, string? storageFolder = null)
    {
        // The module passes local, unspecified and UTC times and periods of any offset, as Npgsql before 6.0 took them.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        connectionString ??= Environment.GetEnvironmentVariable("SCANS_DB") ?? DefaultConnectionString;
        storageFolder ??= Environment.GetEnvironmentVariable("SCANS_STORAGE") ?? Path.Combine(Path.GetTempPath(), "scans-storage");
        var settingsFile = Environment.GetEnvironmentVariable("SCANS_SETTINGS") ?? Path.Combine(AppContext.BaseDirectory, "settings.json");
        var stitchingUrl = Environment.GetEnvironmentVariable("SCANS_STITCHING_URL") ?? "http://127.0.0.1:5082/stitch";

        var services = new ServiceCollection();
        services.AddLogging();
        // Handlers are found only by scanning these three assemblies, so a handler elsewhere is
        // not registered.
        services.AddMediatR(typeof(AssemblyMarker).Assembly, typeof(PublisherBackendDbContext).Assembly, typeof(PlatformStore).Assembly);
        services.AddDbContext<PublisherBackendDbContext>(options => options.UseNpgsql(connectionString));
        // Process-local cache: limiter counters and cached scan lists are lost when the process
        // ends and are not shared between processes.
        services.AddDistributedMemoryCache();
        services.AddSingleton<ICashbackRetriever, CashbackRetriever>();
        services.AddScoped<ICustomerReceiptsCountLimiter, CustomerReceiptsCountLimiter>();

        // Stand-ins for the servers behind the module.
        services.AddSingleton<IConfigHubClient>(JsonConfigHubClient.FromFile(settingsFile));
        // Registered as its concrete type so that the stitching handler below resolves this same
        // instance.
        services.AddSingleton(new LocalFolderStorageClient(storageFolder));
        services.AddSingleton<IGoogleStorageClient, LocalGoogleStorageClient>();
        services.AddSingleton<ILockManager, InProcessLockManager>();
        // Open generic registration: each IBusPublisher<T> resolves to one InMemoryBusPublisher<T>
        // per T.
        services.AddSingleton(typeof(IBusPublisher<>), typeof(InMemoryBusPublisher<>));
        services.AddSingleton<PlatformStore>();
        // The typed stitching client sends its requests through StitchingServiceHandler as its
        // primary handler, which is given the local folder storage.
        services.AddHttpClient<IStitchImagesService, StitchImageService>(client => client.BaseAddress = new Uri(stitchingUrl))
            .ConfigurePrimaryHttpMessageHandler(provider => new StitchingServiceHandler(provider.GetRequiredService<LocalFolderStorageClient>()));
        // Only the primary handler is set here; CreateOperationHttpClient sets the base address
        // per publisher.
        services.AddHttpClient(OperationHttpClientExtensions.ClientName)
            .ConfigurePrimaryHttpMessageHandler(() => new OperationsApiHandler());
        return services;
    }
}
