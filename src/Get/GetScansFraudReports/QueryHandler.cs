/*
 * Gathers fraud-report lookup keys from a batch of scans and asks the fraud report service,
 * through the mediator, for matching reports for the publisher. One pass over the scans fills four
 * lists: customer ids, document ids, and fiscal drive numbers and INNs read from document
 * properties. Only the non-empty lists become entries of the dictionary sent on.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Core.Antifraud;
using Core.Extensions;
using MediatR;
using PublisherBackend.FraudReportManagement.Contracts.Get;

namespace PublisherBackend.Scans.Get.GetScansFraudReports;

/// <summary>
///     Обработчик <see cref="Query" />.
/// </summary>
public class QueryHandler(IMediator mediator) : IRequestHandler<Query, List<ResultElement>>
{
    public async Task<List<ResultElement>> Handle(Query request, CancellationToken cancellationToken)
    {
        var customerIds = new List<string>();
        var documentIds = new List<string>();
        var fiscalDriveNumbers = new List<string>();
        var userInns = new List<string>();
        foreach (var scanWithDocument in request.ScansWithDocuments)
        {
            var scan = scanWithDocument.Scan;
            // Every scan adds its customer id with no check, and no list is deduplicated, so a
            // repeated value is sent as many times as it occurs.
            customerIds.Add(scan.CustomerId);
            if (scan.DocumentId != null)
            {
                // Format "N" writes the Guid as 32 hex digits without hyphens.
                documentIds.Add(scan.DocumentId.Value.ToString("N"));
            }

            if (scanWithDocument.Document != null)
            {
                var document = scanWithDocument.Document;
                var fiscalDriveNumber =
                    (string)document?.Properties.GetValueOrDefault("fiscalDriveNumber");
                var userInn = (string)document?.Properties.GetValueOrDefault("userInn");

                // Missing, empty or whitespace-only property values are skipped, so a document
                // without these keys adds nothing.
                if (!string.IsNullOrWhiteSpace(fiscalDriveNumber))
                {
                    fiscalDriveNumbers.Add(fiscalDriveNumber);
                }

                if (!string.IsNullOrWhiteSpace(userInn))
                {
                    userInns.Add(userInn);
                }
            }
        }

        var identifierGroups = new Dictionary<FraudReportEntityType, List<string>>();

        // Empty groups are left out of the dictionary, so an empty batch of scans sends an empty
        // dictionary.
        if (customerIds.NotEmpty())
        {
            identifierGroups.Add(FraudReportEntityType.CustomerId, customerIds);
        }

        if (documentIds.NotEmpty())
        {
            identifierGroups.Add(FraudReportEntityType.DocumentId, documentIds);
        }

        if (fiscalDriveNumbers.NotEmpty())
        {
            identifierGroups.Add(FraudReportEntityType.FiscalDriveNumber, fiscalDriveNumbers);
        }

        if (userInns.NotEmpty())
        {
            identifierGroups.Add(FraudReportEntityType.Inn, userInns);
        }

        return await mediator.Send(
            new PublisherBackend.FraudReportManagement.Contracts.Get.Query(request.PublisherId, identifierGroups),
            cancellationToken);
    }
}
