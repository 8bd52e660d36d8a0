/*
 * Parses RFC 822 style date-time text (optional weekday, day, month name, year, time and zone)
 * into a DateTimeOffset without throwing for malformed input. The public TryParse calls a private
 * overload that matches the whole string against one regex. It then converts each named group with
 * a small helper in a fixed order: weekday, date, month, year, hour, minute, second, zone. Most
 * range checks are left to the DateTimeOffset constructor, whose ArgumentException counts as
 * failure. A weekday that is given must agree with the built date, and each failure stores an
 * exception and returns false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Selrolia.WindowsPhone.Infrastructure
{
    public class Rfc822DateTimeOffset
    {
        /// <summary>
        /// With IgnorePatternWhitespace, the line breaks and indentation inside the pattern are
        /// ignored. Across the whole string it accepts an optional capitalized three-letter weekday
        /// plus comma, a one- or two-digit date, a capitalized three-letter month, a two- or
        /// four-digit year, HH:mm with optional :ss, and a zone. The zone is two or three capitals,
        /// a single capital other than J, or a sign plus four digits, and the parts are separated
        /// by whitespace.
        /// </summary>
        private static Regex rfc822Pattern = new Regex(
            "^(?:(?<day>[A-Z][a-z]{2}),\\s*)?\r\n" +
            "              (?<date>\\d{1,2})\\s+\r\n" +
            "              (?<month>[A-Z][a-z]{2})\\s+\r\n" +
            "              (?<year>\\d{2}|\\d{4})\\s+\r\n" +
            "              (?<hour>\\d{2})\\:\r\n" +
            "              (?<minute>\\d{2})\r\n" +
            "              (?:\\:(?<second>\\d{2}))?\\s+\r\n" +
            "              (?<zone>[A-Z]{2,3}|[A-I]|[K-Z]|[\\+\\-]\\d{4})$",
            RegexOptions.IgnorePatternWhitespace);

        /// <summary>
        /// Ordered Sunday first to match the DayOfWeek enum values, so a found index casts straight
        /// to DayOfWeek.
        /// </summary>
        private static readonly string[] DaysOfWeek = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };

        /// <summary>
        /// The zero-based index plus one is the month number.
        /// </summary>
        private static readonly string[] MonthNames = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };

        /// <summary>
        /// Named zones are tried before military letters and numeric offsets; lookups ignore case,
        /// though the regex already admits only capitals.
        /// </summary>
        private static Dictionary<string, TimeSpan> WellKnownZones = new Dictionary<string, TimeSpan>(StringComparer.OrdinalIgnoreCase)
        {
            { "UT", TimeSpan.Zero },
            { "GMT", TimeSpan.Zero },
            { "EST", TimeSpan.FromHours(-5d) },
            { "EDT", TimeSpan.FromHours(-4d) },
            { "CST", TimeSpan.FromHours(-6d) },
            { "CDT", TimeSpan.FromHours(-5d) },
            { "MST", TimeSpan.FromHours(-7d) },
            { "MDT", TimeSpan.FromHours(-6d) },
            { "PST", TimeSpan.FromHours(-8d) },
            { "PDT", TimeSpan.FromHours(-7d) }
        };

        /// <summary>
        /// Discards the failure reason and reports only success; output is DateTimeOffset.MinValue
        /// whenever this returns false.
        /// </summary>
        public static bool TryParse(string value, out DateTimeOffset output)
        {
            Exception exception;
            return TryParse(value, out exception, out output);
        }

        private static bool TryParse(string value, out Exception exception, out DateTimeOffset output)
        {
            // Assigned first because out parameters must be set on every return path, including
            // each early failure below.
            output = DateTimeOffset.MinValue;
            exception = null;

            // Regex.Match throws ArgumentNullException for a null value, so null input surfaces as
            // an exception rather than false.
            var match = rfc822Pattern.Match(value);
            if (!match.Success)
            {
                exception = new FormatException("Input does not match RFC822 date format");
                return false;
            }

            bool hasDayOfWeek = false;
            DayOfWeek dayOfWeek = DayOfWeek.Sunday;
            int day, month, year, hour, minute;
            int second = 0;

            if (match.Groups["day"].Success)
            {
                hasDayOfWeek = true;
                if (!TryParseDayOfWeek(match.Groups["day"], out dayOfWeek))
                {
                    exception = new FormatException("Invalid day");
                    return false;
                }
            }

            if (!TryParseDate(match.Groups["date"], out day))
            {
                exception = new FormatException("Invalid date element");
                return false;
            }

            if (!TryParseMonth(match.Groups["month"], out month))
            {
                exception = new FormatException("Invalid month element");
                return false;
            }

            if (!TryParseYear(match.Groups["year"], out year))
            {
                exception = new FormatException("Invalid year element");
                return false;
            }

            if (!TryParseHour(match.Groups["hour"], out hour))
            {
                exception = new FormatException("Invalid hour element");
                return false;
            }

            if (!TryParseMinute(match.Groups["minute"], out minute))
            {
                exception = new FormatException("Invalid minute element");
                return false;
            }

            // The result is ignored on purpose: an absent seconds group yields zero, and a present
            // one is always two digits that parse.
            TryParseSecond(match.Groups["second"], out second);

            TimeSpan zone;
            if (!TryParseZone(match.Groups["zone"], out zone))
            {
                exception = new FormatException("Invalid zone element");
                return false;
            }

            // The constructor checks what the helpers don't: day against month length (31 in
            // February), minute or second above 59, years outside 1–9999, and offsets beyond 14
            // hours such as +1500. Its ArgumentException, which covers
            // ArgumentOutOfRangeException, becomes a false result.
            DateTimeOffset result;
            try
            {
                result = new DateTimeOffset(year, month, day, hour, minute, second, zone);
            }
            catch (ArgumentException ex)
            {
                exception = ex;
                return false;
            }

            // Checked only after construction because the real weekday comes from the built date;
            // "Mon" on a date that falls on a Tuesday fails here.
            if (hasDayOfWeek && result.DayOfWeek != dayOfWeek)
            {
                exception = new ArgumentOutOfRangeException("Day of week is not correct");
                return false;
            }

            output = result;
            return true;
        }

        private static bool TryParseDate(Group group, out int day)
        {
            return int.TryParse(group.Value, out day);
        }

        private static bool TryParseMonth(Group group, out int month)
        {
            // Lower-casing has no effect on the match because IndexOfString ignores case; "Jan"
            // gives index 0 and month 1.
            int index = IndexOfString(MonthNames, group.Value.ToLowerInvariant());
            if (index != -1)
            {
                month = index + 1;
                return true;
            }

            month = 0;
            return false;
        }

        private static bool TryParseYear(Group group, out int year)
        {
            int parsed;
            if (!int.TryParse(group.Value, out parsed))
            {
                year = 0;
                return false;
            }

            // Two-digit years are widened by the current culture's calendar, so the chosen century
            // follows that calendar's TwoDigitYearMax; four-digit years pass through unchanged.
            if (group.Value.Length == 2)
            {
                try
                {
                    year = DateTimeFormatInfo.CurrentInfo.Calendar.ToFourDigitYear(parsed);
                    return true;
                }
                catch (ArgumentOutOfRangeException)
                {
                    year = 0;
                    return false;
                }
            }

            year = parsed;
            return true;
        }

        private static bool TryParseHour(Group group, out int hour)
        {
            if (int.TryParse(group.Value, out hour))
            {
                // The regex allows 00–99, and the modulo folds these into 0–23 on the same date:
                // "24" becomes 0 and "25" becomes 1.
                hour = hour % 24;
                return true;
            }

            return false;
        }

        private static bool TryParseMinute(Group group, out int minute)
        {
            return int.TryParse(group.Value, out minute);
        }

        private static bool TryParseSecond(Group group, out int second)
        {
            if (group.Success)
                return int.TryParse(group.Value, out second);

            second = 0;
            return false;
        }

        private static bool TryParseZone(Group group, out TimeSpan zone)
        {
            if (group.Success)
            {
                string value = group.Value;

                if (WellKnownZones.TryGetValue(value, out zone))
                    return true;

                if (value.Length == 1)
                {
                    if (value[0] < 'J')
                    {
                        zone = TimeSpan.FromHours((value[0] - 'A' + 1) * -1);
                        return true;
                    }

                    if (value[0] < 'N')
                    {
                        zone = TimeSpan.FromHours((value[0] - 'A') * -1);
                        return true;
                    }

                    zone = value[0] == 'Z' ? TimeSpan.Zero : TimeSpan.FromHours(value[0] - 'N' + 1);
                    return true;
                }

                if (value[0] == '-' || value[0] == '+')
                {
                    int sign = value[0] == '-' ? -1 : 1;
                    string offset = value.Substring(1);
                    int hours, minutes;

                    // The regex fixes four digits, so the first two are hours and the last two
                    // minutes: "+0530" gives 330 minutes and "-0800" gives -480; hours are not
                    // bounded here.
                    if (!int.TryParse(offset.Substring(0, 2), out hours) || !int.TryParse(offset.Substring(2), out minutes))
                        return false;

                    if (minutes > 59)
                        return false;

                    zone = TimeSpan.FromMinutes(sign * (hours * 60 + minutes));
                    return true;
                }
            }

            // Reached for an unmatched group and for two- or three-letter names missing from
            // WellKnownZones.
            zone = TimeSpan.Zero;
            return false;
        }

        private static bool TryParseDayOfWeek(Group group, out DayOfWeek dayOfWeek)
        {
            if (group.Success)
            {
                int index = IndexOfString(DaysOfWeek, group.Value);
                if (index != -1)
                {
                    dayOfWeek = (DayOfWeek)index;
                    return true;
                }
            }

            dayOfWeek = DayOfWeek.Sunday;
            return false;
        }

        /// <summary>
        /// Linear search with an ordinal, case-insensitive comparison; returns -1 when nothing
        /// matches.
        /// </summary>
        private static int IndexOfString(string[] values, string value)
        {
            for (int i = 0; i < values.Length; i++)
            {
                if (string.Compare(values[i], value, StringComparison.OrdinalIgnoreCase) == 0)
                    return i;
            }

            return -1;
        }
    }
}
