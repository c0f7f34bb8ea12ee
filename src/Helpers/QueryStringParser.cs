/*
 * Parses query string values of the form "from|to" into date periods, one parser dropping time
 * zones and one keeping offsets. Both return null for an empty collection and report any malformed
 * value as a validation failure on the given property name.
 */
using FluentValidation;
using FluentValidation.Results;
using Core.Extensions;
using PublisherBackend.Scans.Get.GetScans;

namespace PublisherBackend.Scans.Helpers;

public static class QueryStringParser
{
    public static List<DatePeriod>? ParseDatePeriodsNoTz(ICollection<string> query, string propertyName)
    {
        // When NotEmpty reports false for the collection, null is returned rather than an empty
        // list.
        if (!query.NotEmpty())
        {
            return null;
        }

        try
        {
            return query
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.Split('|'))
                .Select(x =>
                {
                    // Only the first 19 characters are parsed, so any fraction or offset after the
                    // seconds is dropped. A string shorter than 19 characters throws here and
                    // becomes a validation failure.
                    var fromDateString = x[0].Substring(0, 19);
                    var toDateString = x[1].Substring(0, 19);

                    return new DatePeriod(DateTime.Parse(fromDateString), DateTime.Parse(toDateString));
                })
                .ToList();
        }
        catch (Exception)
        {
            // Any parse, index or length exception becomes the same single "invalid" failure for
            // the property.
            throw new ValidationException(new List<ValidationFailure>
            {
                new(propertyName, "invalid")
            });
        }
    }

    public static List<DateOffsetPeriod>? ParseDatePeriodsWithTz(ICollection<string> query, string propertyName)
    {
        if (!query.NotEmpty())
        {
            return null;
        }

        try
        {
            return query
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.Split('|'))
                .Select(x => new DateOffsetPeriod(DateTimeOffset.Parse(x[0]), DateTimeOffset.Parse(x[1])))
                .ToList();
        }
        catch (Exception)
        {
            throw new ValidationException(new List<ValidationFailure>
            {
                new(propertyName, "invalid")
            });
        }
    }
}
