using System.Globalization;

namespace CydeVan;

/// <summary>PDF date strings, D:YYYYMMDDHHmmSSOHH'mm' (ISO 32000-1, 7.9.4).</summary>
public static class PdfDate
{
    public static string Format(DateTimeOffset date)
    {
        string text = "D:" + date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        var offset = date.Offset;
        if (offset == TimeSpan.Zero) return text + "Z";
        char sign = offset < TimeSpan.Zero ? '-' : '+';
        offset = offset.Duration();
        return text + $"{sign}{offset.Hours:00}'{offset.Minutes:00}'";
    }

    /// <summary>
    /// Reads a date leniently: the "D:" prefix, all fields after the year, the time zone and the
    /// apostrophes may be missing. A date without a time zone is taken as UTC. Null when unreadable.
    /// </summary>
    public static DateTimeOffset? Parse(string? text)
    {
        if (text is null) return null;
        var s = text.Trim();
        if (s.StartsWith("D:", StringComparison.Ordinal)) s = s[2..];
        int pos = 0;
        int Field(int digits, int missing)
        {
            if (pos + digits > s.Length || s.AsSpan(pos, digits).ContainsAnyExceptInRange('0', '9')) return missing;
            int value = int.Parse(s.AsSpan(pos, digits), CultureInfo.InvariantCulture);
            pos += digits;
            return value;
        }
        int year = Field(4, -1);
        if (year < 0) return null;
        int month = Field(2, 1), day = Field(2, 1), hour = Field(2, 0), minute = Field(2, 0), second = Field(2, 0);
        // Fractions of a second (not in the standard, but written by some producers) are skipped.
        if (pos < s.Length && s[pos] == '.')
            for (pos++; pos < s.Length && char.IsAsciiDigit(s[pos]); pos++) { }
        var offset = TimeSpan.Zero;
        if (pos < s.Length && s[pos] is '+' or '-')
        {
            int sign = s[pos++] == '-' ? -1 : 1;
            int offsetHours = Field(2, 0);
            if (pos < s.Length && s[pos] == '\'') pos++;
            int offsetMinutes = Field(2, 0);
            if (offsetHours <= 14 && offsetMinutes < 60)
                offset = TimeSpan.FromMinutes(sign * (offsetHours * 60 + offsetMinutes));
        }
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(Math.Max(1, year), month)
            || hour > 23 || minute > 59 || second > 59 || year < 1)
            return null;
        return new DateTimeOffset(year, month, day, hour, minute, second, offset);
    }
}
