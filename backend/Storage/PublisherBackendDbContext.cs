/*
 * EF Core context over scans, pending scans, legacy QR scans and fraud reports. Conventions map
 * every JObject to compact JSON text and every DateTime to a zoned timestamp. Model creation then
 * switches the two receipt date columns to zoneless timestamps.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Storage;

public class PublisherBackendDbContext(DbContextOptions<PublisherBackendDbContext> options) : DbContext(options)
{
    public DbSet<Scan> Scans => Set<Scan>();
    public DbSet<PendingScan> PendingScans => Set<PendingScan>();
    public DbSet<DbQrScan> QrScans => Set<DbQrScan>();
    public DbSet<FraudReport> FraudReports => Set<FraudReport>();

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<JObject>().HaveConversion<JObjectToTextConverter>();
        // Instants, also under Npgsql's legacy timestamp handling that the host turns on.
        configurationBuilder.Properties<DateTime>().HaveColumnType("timestamp with time zone");
    }

    /// <summary>
    /// This runs after the conventions, so these per-property column types replace the zoned
    /// default for these two columns only.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Document dates are the receipt's local time, with no zone.
        modelBuilder.Entity<Scan>().Property(x => x.ExpectedDocumentDate).HasColumnType("timestamp without time zone");
        modelBuilder.Entity<DbQrScan>().Property(x => x.DateTime).HasColumnType("timestamp without time zone");
    }

    /// <summary>
    /// Writes JSON with no indentation and parses it back. EF Core does not call value converters
    /// for null, so null JObjects stay null columns.
    /// </summary>
    private sealed class JObjectToTextConverter() : ValueConverter<JObject, string>(
        value => value.ToString(Formatting.None),
        text => JObject.Parse(text));
}
