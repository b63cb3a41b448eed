using System.Collections.Generic;
using System.IO;

namespace Elratra.Utils
{
    /// <summary>
    /// Country -> city -> coordinates, read from a text file with one city per line, its fields
    /// separated by tabs: country, city, latitude, longitude (integers, as GeoSettings holds them).
    /// </summary>
    public class CountriesCities : Dictionary<string, Dictionary<string, GeoCoordinates>>
    {
        public CountriesCities(string file)
        {
            foreach (string line in File.ReadLines(file))
            {
                string[] f = line.Split('\t');
                if (f.Length < 4)
                {
                    continue;
                }
                if (!TryGetValue(f[0], out var cities))
                {
                    this[f[0]] = cities = new Dictionary<string, GeoCoordinates>();
                }
                cities[f[1]] = new GeoCoordinates(int.Parse(f[3]), int.Parse(f[2]));
            }
        }
    }
}
