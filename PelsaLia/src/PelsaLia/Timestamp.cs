using System;

namespace PelsaLia
{
    public static class Timestamp
    {
        /// <summary> Convert Unix time (usec) to DateTimeOffset </summary>
        /// <remarks> Only millisecond resolution is kept in this translation, so we lose accuracy.</remarks>
        public static DateTimeOffset FromUnixTimeMicroseconds(ulong usec)
        {
            // The cast to long happens before dividing, so values above long.MaxValue wrap
            // negative. Integer division truncates: 1,234,567 µs becomes 1,234 ms.
            return DateTimeOffset.FromUnixTimeMilliseconds((long)usec / 1000);
        }

        /// <summary> Convert a DateTimeOffset to Unix time (usec) </summary>
        public static ulong ToUnixTimeMicroseconds(this DateTimeOffset dto)
        {
            // Multiplying whole milliseconds by 1000 always ends in 000 µs. Dates before 1970 give
            // a negative product, which wraps to a huge ulong.
            return (ulong)(dto.ToUnixTimeMilliseconds() * 1000);
        }
    }
}
