/*
 * Turns a Russian fiscal receipt QR text into QrCredentials for a publisher's scan. The text is
 * parsed into receipt credentials and re-encoded to a short form that may be at most 100
 * characters long. The parsed fields and the short form are serialized together as JSON scan
 * properties. A Guid built deterministically from an MD5 hash identifies the scan.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Core.Contracts.Receipt;
using Core.Exceptions;
using MediatR;
using Newtonsoft.Json;
using PublisherBackend.Scans.Contracts;
using PublisherBackend.Scans.Contracts.Save.ForQr.RussianFns;
using ScanType = PublisherBackend.Model.Enums.ScanType;

namespace PublisherBackend.Scans.Save.ForQr.RetrieveCredentialsFromQr.RussianFns
{
    public class CommandHandler : IRequestHandler<Command, QrCredentials>
    {
        public Task<QrCredentials> Handle(Command request, CancellationToken cancellationToken)
        {
            ReceiptCredentials receiptCredentials;
            try
            {
                // A parse failure of any exception type becomes a single validation failure on "@"
                // with "invalidSpecifier", so callers never see the parser's own exception.
                receiptCredentials = ReceiptCredentials.FromQrString(request.QrText);
            }
            catch (Exception)
            {
                throw new NotValidException(
                    new[] { new ValidationFailure("@", "invalidSpecifier") }
                );
            }
            
            // The short form is rebuilt from the parsed fields, so it can differ from the scanned
            // text.
            var shortForm = receiptCredentials.ToQrString();

            // A short form of exactly 100 characters passes, while one of 101 fails with the same
            // error as a parse failure.
            if (shortForm.Length > 100)
            {
                throw new NotValidException(
                    new[] { new ValidationFailure("@", "invalidSpecifier") }
                );
            }

            // We must store full receipt data
            var uniquenessId = GetUniquenessId(request.PublisherId, request.QrText);
            
            var scanProperties =
                JsonConvert.SerializeObject(new ScanProperties(receiptCredentials.FiscalDriveNumber,
                    receiptCredentials.FiscalDocumentNumber, receiptCredentials.FiscalSign,
                    receiptCredentials.DateTime, receiptCredentials.TotalSum, shortForm));

            return Task.FromResult(new QrCredentials(uniquenessId, receiptCredentials.DateTime, QrType.RussianKontur,
                scanProperties));
        }
        
        /// <summary>
        /// MD5 yields 16 bytes, exactly what the Guid constructor needs, so the same publisher and
        /// the same raw text always map to the same id. Two texts that parse to one short form
        /// still get different ids.
        /// </summary>
        private Guid GetUniquenessId(Guid publisherId, string qrText)
        {
            var baseString = $"{ScanType.QrDocument}{publisherId}{qrText}";
            using var hashMD5 = HashAlgorithm.Create("MD5");
            return new Guid(hashMD5!.ComputeHash(Encoding.UTF8.GetBytes(baseString)));
        }
    }
}
