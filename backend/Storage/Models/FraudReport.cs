/*
 * Stored fraud report: a value of one kind flagged at a level for a publisher. Its reads skip
 * deleted rows through NotDeleted().
 */
using Core.Storage.EntityFrameworkCore;
using PublisherBackend.FraudReportManagement.FraudReports.Enums;

namespace PublisherBackend.Storage.Models;

public class FraudReport : ISoftDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    /// <summary>
    /// The query handler casts this to FraudReportEntityType by number, so the two enums must keep
    /// the same order.
    /// </summary>
    public FraudReportType Type { get; set; }

    /// <summary>One of FraudReportLevelsHelper.FraudReportLevelsArray, lower case.</summary>
    public string Level { get; set; }

    public string Value { get; set; }
    public DateTime? DeletedAt { get; set; }
}
