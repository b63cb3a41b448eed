/*
 * Checks that the migrated schema has the columns that raw SQL elsewhere relies on, and tests the
 * GeoIP range lookup built from a tab-separated file.
 */
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.EntityFrameworkCore;
using PelsaLia;
using Xunit;

namespace Security.Tests
{
    public class DataTests
    {
        [Fact]
        public void Migration_CreatesTheColumnsTheRawSqlOfSensorHostUses()
        {
            using (var db = TestUtil.MigratedDb(TestUtil.TempDir()))
            {
                string[] Columns(string table) => db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM pragma_table_info({0})", table).ToArray();

                // Except leaves only the expected columns a table lacks, so extra columns are
                // allowed but none may be missing.
                Assert.Empty(new[] { "Id", "Name", "IP", "Port", "Interface", "HomeNetwork", "Config", "SidMap", "GenMap", "Options", "LogDir", "LogPattern", "LogPos", "LogTimestamp", "TimestampModified", "TimestampConfigModified", "Policy" }.Except(Columns("Sensors0")));
                Assert.Empty(new[] { "Id", "Origin", "Name", "TimestampUpdated", "TimestampOriginModified" }.Except(Columns("Policies0")));
                Assert.Empty(new[] { "SensorId", "Timestamp", "MacSrc", "MacDst", "IpSrc", "IpDst", "PortSrc", "PortDst", "Protocols", "IsIncoming", "GeneratorId", "SignatureId", "SignatureRevision", "Class", "Message", "Priority", "GeoId", "GeoContinent", "GeoCountry", "GeoSub1", "GeoSub2", "GeoCity", "GeoLatitude", "GeoLongitude" }.Except(Columns("Events0")));
            }
        }

        [Fact]
        public void GeoIP_FindsTheRangeHoldingTheAddressAndEmptyElsewhere()
        {
            string file = Path.Combine(TestUtil.TempDir(), "geo");
            // Lines starting with # are skipped and the ranges need not be sorted; the columns are
            // start, end, id, continent, country, two subdivisions, city, latitude and longitude.
            File.WriteAllText(file,
                "# comment\n" +
                "10.0.2.0\t10.0.2.255\t2\tAsia\tJP\tTokyo\t\tTokyo\t35689487\t139691706\n" +
                "10.0.0.0\t10.0.0.255\t1\tEurope\tDE\tBerlin\t\tBerlin\t52520008\t13404954\n" +
                "2001:db8::\t2001:db8::ff\t3\tOceania\tAU\tNSW\t\tSydney\t-33868820\t151209296\n");
            GeoIP.Init(file);

            GeoIPInfo inside = GeoIP.Find(IPAddress.Parse("10.0.2.255"));
            Assert.Equal((2L, "Asia", "JP", "Tokyo", 35689487, 139691706), (inside.Id, inside.Continent, inside.Country, inside.City, inside.Latitude, inside.Longitude));
            Assert.Equal("DE", GeoIP.Find(IPAddress.Parse("10.0.0.0")).Country);
            Assert.Equal("AU", GeoIP.Find(IPAddress.Parse("2001:db8::10")).Country);

            // Addresses in the gap between ranges, below the first range, just past a range, and
            // past the IPv6 range all give id 0 and empty strings.
            foreach (string address in new[] { "10.0.1.7", "9.255.255.255", "10.0.3.0", "2001:db8::100" })
            {
                GeoIPInfo none = GeoIP.Find(IPAddress.Parse(address));
                Assert.Equal((0L, "", "", "", "", ""), (none.Id, none.Continent, none.Country, none.Sub1, none.Sub2, none.City));
            }
        }
    }
}
