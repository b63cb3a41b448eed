/*
 * Loads a GeoIP cache file from a fixed path, then looks up one hard-coded address and prints its
 * country.
 */
using System;
using PelsaLia;

namespace p
{
  class Program
  {
    static void Main(string[] args)
    {
      Console.WriteLine("hello from elratra.data!");
			PelsaLia.GeoIP.Init("/home/user/Projects/elratra/elratra-geoip.cache");
			var ip = System.Net.IPAddress.Parse("192.168.1.145");
			var loc = PelsaLia.GeoIP.Find(ip);
			Console.WriteLine("Country: {0}",loc.Country);
    }
  }
}
