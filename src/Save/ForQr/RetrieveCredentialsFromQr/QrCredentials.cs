/*
 * Immutable record of a document id, an optional QR date, a QR type and a scan properties string.
 */
namespace PublisherBackend.Scans.Save.ForQr.RetrieveCredentialsFromQr;

public record QrCredentials(Guid UniqueDocumentId, DateTime? QrDate, QrType Type, string ScanProperties);
