/*
 * Lets protobuf-net store a DateTimeOffset as a DateTime and a TimeSpan offset, with implicit
 * conversions in both directions.
 */
using System;
using ProtoBuf;

namespace Selrolia.WindowsPhone.Persistance
{
    [ProtoContract]
    public class DateTimeOffsetSurrogate
    {

        [ProtoMember(1)]
        public DateTime DateTime { get; set; }

        [ProtoMember(2)]
        public TimeSpan Offset { get; set; }

        public static implicit operator DateTimeOffset(DateTimeOffsetSurrogate value)
        {
            // A null surrogate converts to DateTimeOffset.MinValue.
            return value == null ? DateTimeOffset.MinValue : new DateTimeOffset(value.DateTime, value.Offset);
        }
        public static implicit operator DateTimeOffsetSurrogate(DateTimeOffset value)
        {
            // MaxValue becomes null, which converts back as MinValue, so MaxValue does not survive
            // a round trip.
            if (value == DateTimeOffset.MaxValue) return null;
            return new DateTimeOffsetSurrogate { DateTime = value.DateTime, Offset = value.Offset };
        }

    }
}
