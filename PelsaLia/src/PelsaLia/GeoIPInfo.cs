namespace PelsaLia
{
    /// <summary>
    /// Location of an address range; text fields are never null, so they bind as SQL parameters.
    /// </summary>
    public class GeoIPInfo
    {
        public long Id;
        public string Continent = "";
        public string Country = "";
        public string Sub1 = "";
        public string Sub2 = "";
        public string City = "";
        public int Latitude;
        public int Longitude;
    }
}
