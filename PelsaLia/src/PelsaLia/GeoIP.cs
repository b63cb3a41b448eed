using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace PelsaLia
{
    /// <summary>
    /// Looks up where an address is, from a text file of address ranges loaded by Init.
    /// </summary>
    public static class GeoIP
    {
        private static List<(UInt128 First, UInt128 Last, GeoIPInfo Info)> _ranges = new List<(UInt128, UInt128, GeoIPInfo)>();

        /// <summary>
        /// Loads the file, replacing what was loaded before. Each line is one inclusive range of
        /// IPv4 or IPv6 addresses, its fields separated by tabs: first address, last address, id,
        /// continent, country, sub1, sub2, city, latitude, longitude. Empty lines and lines
        /// starting with # are skipped; ranges must not overlap.
        /// </summary>
        public static void Init(string file)
        {
            var ranges = new List<(UInt128 First, UInt128 Last, GeoIPInfo Info)>();
            foreach (string line in File.ReadLines(file))
            {
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                string[] f = line.Split('\t');
                ranges.Add((ToNumber(IPAddress.Parse(f[0])), ToNumber(IPAddress.Parse(f[1])), new GeoIPInfo
                {
                    Id = long.Parse(f[2]),
                    Continent = f[3],
                    Country = f[4],
                    Sub1 = f[5],
                    Sub2 = f[6],
                    City = f[7],
                    Latitude = int.Parse(f[8]),
                    Longitude = int.Parse(f[9])
                }));
            }
            ranges.Sort((a, b) => a.First.CompareTo(b.First));
            _ranges = ranges;
        }

        /// <summary>
        /// Returns the range holding the address, or an empty GeoIPInfo when none does or before
        /// Init.
        /// </summary>
        public static GeoIPInfo Find(IPAddress address)
        {
            var ranges = _ranges;
            UInt128 number = ToNumber(address);

            // Binary search for the last range that starts at or before the address.
            int low = 0, high = ranges.Count - 1, found = -1;
            while (low <= high)
            {
                int middle = (low + high) / 2;
                if (ranges[middle].First <= number)
                {
                    found = middle;
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }

            return found >= 0 && number <= ranges[found].Last ? ranges[found].Info : new GeoIPInfo();
        }

        /// <summary>
        /// IPv4 addresses count as their IPv4-mapped IPv6 form, so both kinds share one order.
        /// </summary>
        private static UInt128 ToNumber(IPAddress address)
        {
            return BinaryPrimitives.ReadUInt128BigEndian(address.MapToIPv6().GetAddressBytes());
        }
    }
}
