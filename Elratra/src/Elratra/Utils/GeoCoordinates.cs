/*
 * Holds a longitude and latitude pair as integers, set by the constructor.
 */
namespace Elratra.Utils
{
    public class GeoCoordinates
    {
        public int longitude;
        public int latitude;

        public GeoCoordinates(int lon, int lat)
        {
            longitude = lon;
            latitude = lat;
        }
    }
}
