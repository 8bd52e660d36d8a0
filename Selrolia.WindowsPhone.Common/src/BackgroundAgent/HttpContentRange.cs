/*
 * Parses an HTTP Content-Range header value of the form "unit range/length" into its parts. It
 * accepts only the bytes unit and allows * for an unknown range or length.
 */
using System;
using System.Text.RegularExpressions;

namespace Selrolia.WindowsPhone.BackgroundAgent
{
    public class HttpContentRange
    {
        public static HttpContentRange Parse(string value)
        {
            if (string.IsNullOrEmpty(value)) 
                throw new ArgumentException();

            var match = Regex.Match(value, @"^(\w+)\s(\*|\d+\-\d+)/(\*|\d+)$");
            if (!match.Success) 
                throw new FormatException("Value does not match RFC specifications");

            var unit = match.Groups[1].Value;
            var range = match.Groups[2].Value;
            var length = match.Groups[3].Value;

            var output = new HttpContentRange();

            if (unit == "bytes")
                output.Unit = unit;
            else
                throw new NotSupportedException("Range unit not supported: " + unit);

            if (range == "*")
            {
                output.IsRangeSpecified = false;
            }
            else
            {
                var rangeSplit = range.Split('-');
                output.IsRangeSpecified = true;
                // The regex guarantees two digit runs here; a run too large for long makes
                // long.Parse throw OverflowException.
                output.RangeStart = long.Parse(rangeSplit[0]);
                output.RangeEnd = long.Parse(rangeSplit[1]);
            }

            if (length == "*")
            {
                output.IsLengthSpecified = false;
            }
            else
            {
                output.IsLengthSpecified = true;
                output.InstanceLength = long.Parse(length);
            }

            return output;
        }

        public string Unit { get; private set; }
        
        public bool IsRangeSpecified { get; set; }

        public long RangeStart { get; set; }
        public long RangeEnd { get; set; }

        public bool IsLengthSpecified { get; set; }

        public long InstanceLength { get; set; }
    }
}
