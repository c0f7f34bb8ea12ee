/*
 * Builds, without executing it, a query of one publisher's created scans narrowed by optional
 * filters, for callers such as the count handler to enumerate or aggregate. Handle sets up the
 * base query and Filter adds one AND-ed condition for each filter the request supplies. Date
 * filters turn the requested periods into the gaps around them and exclude each gap. Fraud-level
 * filtering uses the publisher's receipt fraud reports as subqueries, so the whole result stays a
 * single database query.
 */
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.FraudReportManagement.FraudReports.Enums;
using PublisherBackend.Model;
using PublisherBackend.Scans.Get.GetScans;
using PublisherBackend.Scans.Helpers;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Scans.Get.GetFilteredScans;

public class QueryHandler : IRequestHandler<Query, IQueryable<Scan>>
{
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Scans come with only their non-deleted auxiliary statuses, without change tracking, and are
    /// limited to the publisher and to a creation status other than NotCreated. Nothing runs here,
    /// so the task is returned already completed.
    /// </summary>
    public Task<IQueryable<Scan>> Handle(Query request, CancellationToken ct)
    {
        var dbScansQuery = _dbContext
            .Scans
            .Include(x => x.AuxiliaryStatuses.Where(s => s.DeletedAt == null))
            .AsNoTracking()
            .AsQueryable()
            .Where(
                x => x.PublisherId == request.PublisherId)
            .Where(x => x.CreationStatus != ScanCreationStatus.NotCreated);

        return Task.FromResult(Filter(request, dbScansQuery));
    }

    /// <summary>
    /// Each supplied filter narrows the query further, so the conditions combine with AND. A filter
    /// whose request field is absent is skipped.
    /// </summary>
    private IQueryable<Scan> Filter(Query request, IQueryable<Scan> dbScansQuery)
    {
        if (request.Status != null)
        {
            var processingStatus = ProcessingStatusMapper.Map(request.Status.Value);

            dbScansQuery = dbScansQuery
                .Where(
                    x => x.ProcessingStatus == processingStatus);
        }

        if (!string.IsNullOrWhiteSpace(request.CustomerId))
        {
            dbScansQuery = dbScansQuery
                .Where(
                    x => x.CustomerId == request.CustomerId);
        }

        if (request.DocumentIds.NotEmpty())
        {
            dbScansQuery = dbScansQuery
                .Where(x => x.DocumentId != null && request.DocumentIds.Contains(x.DocumentId.Value));
        }

        if (!string.IsNullOrWhiteSpace(request.FiscalDriveNumberOrFiscalDocumentNumber))
        {
            // The trimmed value matches a scan when any of its filter entries is a fiscal drive
            // number or a fiscal document number equal to that value.
            var fdValue = request.FiscalDriveNumberOrFiscalDocumentNumber.Trim();
            
            dbScansQuery = dbScansQuery
                .Where(
                    x => x.Filters.Any(
                        y =>
                            y.Type == "fiscalDriveNumber" &&
                            y.Value == fdValue)
                    || x.Filters.Any(
                        y =>
                            y.Type == "fiscalDocumentNumber" &&
                            y.Value == fdValue));
        }

        if (request.AuxiliaryStatuses.NotEmpty())
        {
            // The Include filter only shapes the loaded collection, so deleted statuses are
            // excluded again here. A scan passes if at least one remaining status is in the
            // requested set.
            dbScansQuery = dbScansQuery
                .Where(
                    x => x.AuxiliaryStatuses.Any(
                        y =>
                            y.DeletedAt == null &&
                            request.AuxiliaryStatuses.Contains(y.Status)
                    ));
        }

        if (request.Periods.NotEmpty())
        {
            // Removing every gap leaves the scans whose expected document date lies inside some
            // requested period. Scans with a default date are removed as well.
            foreach (var period in GetPeriodsToExcept(
                         request.Periods.ToList()))
            {
                // && binds tighter than ||, so this drops default dates and dates in [ExceptFrom,
                // ExceptTo). A period's From is therefore kept and its To is excluded.
                dbScansQuery = dbScansQuery
                    .WhereNot(
                        x =>
                            x.ExpectedDocumentDate == default
                            || x.ExpectedDocumentDate >= period.ExceptFrom
                            && x.ExpectedDocumentDate < period.ExceptTo);
            }
        }

        if (request.ScanPeriods.NotEmpty())
        {
            foreach (var period in GetPeriodsToExcept(request.ScanPeriods.ToList()))
            {
                dbScansQuery = dbScansQuery
                    .WhereNot(
                        x =>
                            x.CreatedAt == default
                            || x.CreatedAt >= period.ExceptFrom
                            && x.CreatedAt < period.ExceptTo);
            }
        }

        if (request.FraudLevels != null && request.FraudLevels.Any())
        {
            dbScansQuery = FilterByFraudLevel(request.FraudLevels, dbScansQuery, request.PublisherId);
        }

        return dbScansQuery;
    }

    /// <summary>
    /// Returns the complement of the periods as half-open gaps, seeded with the gap that ends at
    /// the earliest From. For each period in From order, the last gap is closed at that period's
    /// From and a new gap opens at its To, reaching up to the maximum. Example: Jan 1–10 and Jan
    /// 20–31 give [default, Jan 1), [Jan 10, Jan 20) and [Jan 31, max). First() needs at least one
    /// period, which the caller checks before calling.
    /// </summary>
    private List<ExceptPeriod> GetPeriodsToExcept(List<DatePeriod> periods)
    {
        var periodsOrderedByFrom = periods
            .OrderBy(x => x.From)
            .ToList();

        return periodsOrderedByFrom
            .Aggregate(
                new List<ExceptPeriod>
                {
                    new()
                    {
                        ExceptFrom = default, ExceptTo = periodsOrderedByFrom.First().From,
                    },
                },
                (acc, elem) =>
                {
                    acc.Last().ExceptTo = elem.From;

                    acc.Add(
                        new ExceptPeriod
                        {
                            ExceptFrom = elem.To,
                            ExceptTo = DateTime.MaxValue,
                        });

                    return acc;
                });
    }

    /// <summary>
    /// Same gap construction for DateOffsetPeriod values, used for the scan creation time.
    /// </summary>
    private List<ExceptOffsetPeriod> GetPeriodsToExcept(List<DateOffsetPeriod> periods)
    {
        var periodsOrderedByFrom = periods
            .OrderBy(x => x.From)
            .ToList();

        return periodsOrderedByFrom
            .Aggregate(
                new List<ExceptOffsetPeriod>
                {
                    new()
                    {
                        ExceptFrom = default,
                        ExceptTo = periodsOrderedByFrom.First().From,
                    },
                },
                (acc, elem) =>
                {
                    acc.Last().ExceptTo = elem.From;

                    acc.Add(
                        new ExceptOffsetPeriod
                        {
                            ExceptFrom = elem.To,
                            ExceptTo = DateTime.MaxValue,
                        });

                    return acc;
                });
    }

    private IQueryable<Scan> FilterByFraudLevel(string[] fraudLevelsToFilterBy, IQueryable<Scan> dbScansQuery, Guid publisherId)
    {
        // Only levels found in the known level list, compared case-insensitively after trimming,
        // are kept, and they are kept in lower case. If none remain, no scan passes the filter
        // below.
        var levelsToCheck = new List<string>();
        foreach (var level in fraudLevelsToFilterBy)
        {
            if (FraudReportLevelsHelper.FraudReportLevelsArray.Any(
                    x => x.Equals(
                        level.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                levelsToCheck.Add(level.Trim().ToLower());
            }
        }

        // Both report queries stay unexecuted and become subqueries of the scan filter. The first
        // holds all of the publisher's receipt report values left by NotDeleted, and the second
        // holds only those at a chosen level.
        var allFraudReportsReceiptIds = _dbContext.FraudReports
            .AsNoTracking()
            .NotDeleted()
            .Where(x => x.PublisherId == publisherId && x.Type == FraudReportType.Receipt)
            .Select(x => x.Value);

        var fraudReportsReceiptIds = _dbContext.FraudReports
            .AsNoTracking()
            .NotDeleted()
            .Where(
                x => 
                    x.PublisherId == publisherId &&
                    x.Type == FraudReportType.Receipt &&
                    levelsToCheck.Contains(x.Level))
            .Select(x => x.Value);

        // A report value matches a scan if it equals the DocumentId's string form, with or without
        // hyphens. When white is requested, a scan also passes if no receipt report matches it at
        // all. Otherwise it needs a report at one of the chosen levels. Scans without a DocumentId
        // never pass.
        dbScansQuery = dbScansQuery
            .Where(x => x.DocumentId != null)
            .Where(x => levelsToCheck.Any(l => l == "white")
                ? !allFraudReportsReceiptIds.Contains(
                      x.DocumentId.ToString()!)
                  && !allFraudReportsReceiptIds.Contains(
                      x.DocumentId.ToString()!.Replace("-", ""))
                  || fraudReportsReceiptIds.Contains(
                      x.DocumentId.ToString()!)
                  || fraudReportsReceiptIds.Contains(
                      x.DocumentId.ToString()!.Replace("-", ""))
                : fraudReportsReceiptIds.Contains(
                      x.DocumentId.ToString()!)
                  || fraudReportsReceiptIds.Contains(
                      x.DocumentId.ToString()!.Replace("-", "")));

        return dbScansQuery;
    }
}
