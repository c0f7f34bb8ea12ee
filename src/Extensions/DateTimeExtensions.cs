using System.Globalization;

namespace PublisherBackend.Scans.Extensions;

public static class DateTimeExtensions
{
    /// <summary>The date and time as "yyyy-MM-ddTHH:mm:ss", with no zone suffix.</summary>
    public static string ToDateWithoutUtcString(this DateTime dateTime) =>
        dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
}
