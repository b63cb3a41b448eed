namespace PelsaLia
{
    /// <summary>
    /// Where the protected site is; coordinates are integers, as GeoIPInfo holds them.
    /// </summary>
    public class GeoSettings
    {
        public int Id { get; set; }
        public string GeoCountry { get; set; }
        public string GeoCity { get; set; }
        public int GeoLatitude { get; set; }
        public int GeoLongitude { get; set; }
    }
}
