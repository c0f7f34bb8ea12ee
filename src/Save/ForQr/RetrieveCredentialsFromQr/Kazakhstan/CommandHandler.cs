using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Core.Exceptions;
using MediatR;
using Newtonsoft.Json;
using PublisherBackend.Model.Enums;
using PublisherBackend.Scans.Contracts;

namespace PublisherBackend.Scans.Save.ForQr.RetrieveCredentialsFromQr.Kazakhstan
{
    /// <summary>
    /// Turns a Kazakhstan fiscal receipt QR link (query i, f, s and t=yyyyMMddTHHmmss) into stored-scan
    /// credentials; the receipt time comes from t.
    /// </summary>
    public class CommandHandler : IRequestHandler<Command, QrCredentials>
    {
        public Task<QrCredentials> Handle(Command request, CancellationToken cancellationToken)
        {
            DateTime time;
            try
            {
                var query = HttpUtility.ParseQueryString(new Uri(request.QrText).Query);
                if (new[] { "i", "f", "s" }.Any(key => string.IsNullOrWhiteSpace(query[key])))
                {
                    throw new FormatException();
                }

                time = DateTime.ParseExact(query["t"]!, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                throw new NotValidException(new[] { new ValidationFailure("@", "invalidSpecifier") });
            }

            // The command carries no publisher id, so one receipt has one id for every publisher.
            var uniquenessId = GetUniquenessId(ScanType.Kazakhstan, request.QrText);
            var qrScanProperties = JsonConvert.SerializeObject(new QrScanProperties(request.QrText));

            return Task.FromResult(new QrCredentials(uniquenessId, time, QrType.KazakhstanOfd, qrScanProperties));
        }

        private Guid GetUniquenessId(ScanType type, string qrText)
        {
            using var hashMD5 = HashAlgorithm.Create("MD5");
            return new Guid(hashMD5!.ComputeHash(Encoding.UTF8.GetBytes($"{type}{qrText}")));
        }
    }
}
