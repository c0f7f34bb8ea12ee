/*
 * MediatR request carrying scan-document pairs and a publisher id, answered with fraud report
 * result elements.
 */
using System.Collections.Generic;
using MediatR;

namespace PublisherBackend.Scans.Get.GetScansFraudReports;

public sealed record Query(IReadOnlyCollection<ScanWithDocument> ScansWithDocuments, Guid PublisherId)
    : IRequest<List<FraudReportManagement.Contracts.Get.ResultElement>>;
