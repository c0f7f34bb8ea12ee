// Stand-in for the maker's shared library (Core): a Russian FNS receipt QR code
// ("t=20200924T1837&s=349.93&fn=9287440300090728&i=77133&fp=1482926127&n=1").
using System.Globalization;
using System.Web;

namespace Core.Contracts.Receipt;

public class ReceiptCredentials
{
    private static readonly string[] DateFormats = { "yyyyMMdd'T'HHmm", "yyyyMMdd'T'HHmmss" };

    public string FiscalDriveNumber { get; init; }
    public string FiscalDocumentNumber { get; init; }
    public string FiscalSign { get; init; }
    public DateTime DateTime { get; init; }
    public decimal TotalSum { get; init; }

    // The code's n (1 a sale, 2 its refund, ...); a code without n is taken as 1.
    private string _operationType = "1";

    /// <summary>Throws when a field is missing or malformed.</summary>
    public static ReceiptCredentials FromQrString(string qrString)
    {
        var query = HttpUtility.ParseQueryString(qrString);
        string Required(string key) =>
            string.IsNullOrWhiteSpace(query[key]) ? throw new FormatException($"'{key}' is missing.") : query[key]!;

        return new ReceiptCredentials
        {
            DateTime = DateTime.ParseExact(Required("t"), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None),
            TotalSum = decimal.Parse(Required("s"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture),
            FiscalDriveNumber = long.Parse(Required("fn")).ToString(),
            FiscalDocumentNumber = long.Parse(Required("i")).ToString(),
            FiscalSign = long.Parse(Required("fp")).ToString(),
            _operationType = query["n"] ?? "1",
        };
    }

    public string ToQrString() =>
        $"t={DateTime.ToString(DateTime.Second == 0 ? DateFormats[0] : DateFormats[1], CultureInfo.InvariantCulture)}" +
        $"&s={TotalSum.ToString("0.00", CultureInfo.InvariantCulture)}&fn={FiscalDriveNumber}&i={FiscalDocumentNumber}&fp={FiscalSign}&n={_operationType}";
}
