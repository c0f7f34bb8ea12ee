/*
 * Turns an Uzbekistan Soliq QR text into QrCredentials for a publisher's scan. The text is read
 * only to take its date and time, and the raw text itself is stored as JSON scan properties. A
 * deterministic Guid hashed from scan type, publisher and text identifies the scan.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Core.Contracts.Receipt.Qr.Uzbekistan.Soliq;
using Core.Exceptions;
using MediatR;
using Newtonsoft.Json;
using PublisherBackend.Model.Enums;
using PublisherBackend.Scans.Contracts;

namespace PublisherBackend.Scans.Save.ForQr.RetrieveCredentialsFromQr.Uzbekistan
{
    public class CommandHandler : IRequestHandler<Command, QrCredentials>
    {
        public Task<QrCredentials> Handle(Command request, CancellationToken cancellationToken)
        {
            DateTime time;
            try
            {
                // Only the C value of the read result is kept, as the receipt time. Any exception
                // while reading becomes the same "invalidSpecifier" validation failure.
                time = new QrReader(request.QrText).Read().C;
            }
            catch (Exception)
            {
                throw new NotValidException(new[] { new ValidationFailure("@", "invalidSpecifier") });
            }
            
            var uniquenessId = GetUniquenessId(ScanType.UzbekistanQrDocument, request.PublisherId, request.QrText);
            var qrScanProperties = JsonConvert.SerializeObject(new QrScanProperties(request.QrText));

            return Task.FromResult(new QrCredentials(uniquenessId, time, QrType.UzbekistanSoliq, qrScanProperties));
        }
        
        /// <summary>
        /// Uses the same MD5-to-Guid scheme as the Russian handler, but the scan type is passed in.
        /// With UzbekistanQrDocument as the prefix, a given publisher and text hash differently
        /// than they would under QrDocument.
        /// </summary>
        private Guid GetUniquenessId(ScanType type, Guid publisherId, string qrText)
        {
            var baseString = $"{type}{publisherId}{qrText}";
            using var hashMD5 = HashAlgorithm.Create("MD5");
            return new Guid(hashMD5!.ComputeHash(Encoding.UTF8.GetBytes(baseString)));
        }
    }
}
