/*
 * Downloads each image of a pending image-series scan from Google Cloud Storage in list order,
 * decodes a QR code from it and classifies the text. The first image whose code gets a scan type
 * ends the search. Images whose locator does not match the storage URL pattern are skipped, as are
 * those that fail to decode or give an unknown code. The storage client is created once per
 * request for the publisher.
 */
using System.Text.RegularExpressions;
using Core.Contracts.Receipt;
using MediatR;
using PublisherBackend.Model.Enums;
using PublisherBackend.Scans.Contracts.Save.ForImageSeries;
using PublisherBackend.Scans.Save.GoogleStorage;
using SkiaSharp;
using ZXing;

namespace PublisherBackend.Scans.Save.ForImageSeries;

/// <summary>
/// Looks for a receipt QR code on the images of a pending image-series scan.
/// </summary>
public static class TryRetrieveQrText
{
    public sealed record Command(Guid PublisherId, ScanProperties Properties) : IRequest<Result>;

    /// <summary>On success, the first recognised receipt code and the scan type it is of.</summary>
    public sealed record Result(bool IsSuccess, ScanType? Type, string? QrText);

    public sealed class CommandHandler(IGoogleStorageClient googleStorageClient) : IRequestHandler<Command, Result>
    {
        /// <summary>
        /// Group 1 is the bucket and group 2 the object name. For a path of /b/dir/x%20y.jpg after
        /// the host, the bucket is b and the object is "dir/x y.jpg" once unescaped.
        /// </summary>
        private static readonly Regex UriPattern = new(@"https:\/\/storage\.googleapis\.com\/([^\/]+)\/(.+)", RegexOptions.Compiled);

        public async Task<Result> Handle(Command request, CancellationToken ct)
        {
            var storageClient = await googleStorageClient.CreateAsync(request.PublisherId);

            foreach (var image in request.Properties.Images)
            {
                var match = UriPattern.Match(image.Locator);
                if (!match.Success)
                {
                    continue;
                }

                using var stream = new MemoryStream();
                await storageClient.DownloadObjectAsync(match.Groups[1].Value, Uri.UnescapeDataString(match.Groups[2].Value), stream, cancellationToken: ct);

                var qrText = Decode(stream.ToArray());
                // A code with no recognised type does not stop the loop, so later images are still
                // tried.
                var type = qrText is null ? null : GetScanType(qrText);
                if (type is not null)
                {
                    return new Result(true, type, qrText);
                }
            }

            return new Result(false, null, null);
        }

        private static string? Decode(byte[] image)
        {
            using var bitmap = SKBitmap.Decode(image);
            if (bitmap is null)
            {
                return null;
            }

            // Converted to BGRA so the byte layout matches the BGRA32 format given to the
            // luminance source.
            using var bgra = bitmap.Copy(SKColorType.Bgra8888);
            var source = new RGBLuminanceSource(bgra.Bytes, bgra.Width, bgra.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            // Looks only for QR codes, with the slower, more thorough search; Decode returns null
            // when none is found.
            var reader = new BarcodeReaderGeneric { Options = { PossibleFormats = new[] { BarcodeFormat.QR_CODE }, TryHarder = true } };
            return reader.Decode(source)?.Text;
        }

        /// <summary>Uzbek and Kazakh codes are links to their tax services; a Russian one is a query string.</summary>
        private static ScanType? GetScanType(string qrText)
        {
            // Any absolute URI is judged by host alone. A .uz host is Uzbek, a .kz host is Kazakh,
            // and any other host is unknown without trying the Russian parser.
            if (Uri.TryCreate(qrText, UriKind.Absolute, out var uri))
            {
                return uri.Host.EndsWith(".uz") ? ScanType.Uzbekistan
                    : uri.Host.EndsWith(".kz") ? ScanType.Kazakhstan
                    : null;
            }

            try
            {
                // The parser signals a malformed code by throwing, so any exception means the code
                // is not Russian.
                ReceiptCredentials.FromQrString(qrText);
                return ScanType.RussianFnsAgregated;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
