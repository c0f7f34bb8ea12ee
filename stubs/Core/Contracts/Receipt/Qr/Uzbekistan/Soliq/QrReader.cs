// Stand-in for the maker's shared library (Core): an Uzbek soliq receipt QR code
// ("https://ofd.soliq.uz/epi?t=EZ000000000001&r=1234&c=20220101120000&s=461961720001").
using System.Globalization;
using System.Web;

namespace Core.Contracts.Receipt.Qr.Uzbekistan.Soliq;

public sealed record QrData(string T, string R, DateTime C, string S);

public sealed class QrReader(string qrText)
{
    /// <summary>Throws when the text is no URL or a field is missing or malformed.</summary>
    public QrData Read()
    {
        var query = HttpUtility.ParseQueryString(new Uri(qrText).Query);
        string Required(string key) =>
            string.IsNullOrWhiteSpace(query[key]) ? throw new FormatException($"'{key}' is missing.") : query[key]!;

        return new QrData(Required("t"), Required("r"),
            DateTime.ParseExact(Required("c"), "yyyyMMddHHmmss", CultureInfo.InvariantCulture), Required("s"));
    }
}
