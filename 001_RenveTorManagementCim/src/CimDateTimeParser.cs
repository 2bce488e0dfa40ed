/*
 * Converts a DMTF datetime string into a DateTime by reading fixed-width digit fields and then
 * applying the signed minute offset from the last four characters.
 */
using System.Globalization;

namespace RenveTor.Management.Cim;

/// <summary>
/// Parse des DATETIME WMI/CIM au format DMTF : yyyyMMddHHmmss.ffffff±UUU
/// (UUU en minutes depuis UTC).
/// </summary>
public static class CimDateTimeParser
{
    public static DateTime? ParseDmtfDateTime(string value)
    {
        // Any string shorter than the full 25-character form gives null rather than an exception.
        if (value.Length < 25)
        {
            return null;
        }

        int year = int.Parse(value.AsSpan(0, 4), CultureInfo.InvariantCulture);
        int month = int.Parse(value.AsSpan(4, 2), CultureInfo.InvariantCulture);
        int day = int.Parse(value.AsSpan(6, 2), CultureInfo.InvariantCulture);
        int hour = int.Parse(value.AsSpan(8, 2), CultureInfo.InvariantCulture);
        int minute = int.Parse(value.AsSpan(10, 2), CultureInfo.InvariantCulture);
        int second = int.Parse(value.AsSpan(12, 2), CultureInfo.InvariantCulture);
        // The fraction is read from index 15, past the dot at index 14; microseconds become ticks
        // at 10 per microsecond, so 123456 adds 1234560 ticks.
        int micro = int.Parse(value.AsSpan(15, 6), CultureInfo.InvariantCulture);
        char sign = value[21];
        int offsetMinutes = int.Parse(value.AsSpan(22, 3), CultureInfo.InvariantCulture);

        var local = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified)
            .AddTicks(micro * 10L);

        // With "+060", a local 10:30 gives a UTC DateTime of 09:30; with "-300" it gives 15:30.
        // Any other character at index 21 leaves the value unconverted and marks it Local.
        switch (sign)
        {
            case '+':
            case '-':
            {
                var offset = TimeSpan.FromMinutes(sign == '-' ? -offsetMinutes : offsetMinutes);
                return new DateTimeOffset(local, offset).UtcDateTime;
            }
            default:
                return DateTime.SpecifyKind(local, DateTimeKind.Local);
        }
    }
}
