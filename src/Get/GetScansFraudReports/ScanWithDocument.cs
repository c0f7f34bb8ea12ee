/*
 * Pairs a stored scan with its domain document for the fraud report query.
 */
using Platform.Receipts.Primitives.Documents;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Scans.Get.GetScansFraudReports;

public sealed record ScanWithDocument(Scan Scan, Document Document);
