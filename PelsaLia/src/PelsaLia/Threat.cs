/*
 * Maps one row of the Events0 table to flat properties covering the packet's endpoints, the
 * matched signature, its priority and geolocation. Display attributes supply column labels, and
 * the only derived member, PriorityStr, turns the numeric Priority into a word and is kept out of
 * JSON output.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

// This class represents a single Threat.
// A Threat is generated when a packet matches a Rule in a Sensor.
namespace PelsaLia
{
    [Table("Events0")]
    public class Threat
    {
        [Display(Name = "Id")]
        public int Id { get; set; }
        [Display(Name = "Sensor Id")]
        public uint SensorId { get; set; }
        /// <summary>
        /// Held as an unsigned 64-bit count, the same type Timestamp.FromUnixTimeMicroseconds
        /// takes.
        /// </summary>
        [Display(Name = "Timestamp")]
        public ulong Timestamp { get; set; }
        [Display(Name = "MAC src")]
        public string MacSrc { get; set; }
        [Display(Name = "IP src")]
        public string IpSrc { get; set; }
        [Display(Name = "Port src")]
        public int PortSrc { get; set; }
        [Display(Name = "MAC dst")]
        public string MacDst { get; set; }
        [Display(Name = "IP dst")]
        public string IpDst { get; set; }
        [Display(Name = "Port dst")]
        public int PortDst { get; set; }
        [Display(Name = "Protocols")]
        public string Protocols { get; set; }
        public int IsIncoming { get; set; }
        [Display(Name = "Generator Id")]
        public int GeneratorId { get; set; }
        [Display(Name = "Signature Id")]
        public int SignatureId { get; set; }
        [Display(Name = "Signature Revision")]
        public int SignatureRevision { get; set; }
        [Display(Name = "Class")]
        public string Class { get; set; }
        [Display(Name = "Message")]
        public string Message { get; set; }
        /// <summary>
        /// Raw numeric priority; only 1 to 4 have names in PriorityStr, and any other value,
        /// including 0, reads as unknown.
        /// </summary>
        public int Priority { get; set; }
        /// <summary>
        /// Computed on each read with no setter, so JsonIgnore leaves only the numeric Priority in
        /// serialized output.
        /// </summary>
        [JsonIgnore]
        [Display(Name = "Priority")]
        public string PriorityStr
        {
            get
            {
                // Example: Priority 2 gives "medium", while 5 or -1 falls through to the default.
                switch (this.Priority)
                {
                    case 1: return "high";
                    case 2: return "medium";
                    case 3: return "low";
                    case 4: return "very low";
                    default: return "unknown";
                }
            }
        }
        public long GeoId { get; set; }
        [Display(Name = "Geo: Continent")]
        public string GeoContinent { get; set; }
        [Display(Name = "Geo: Country")]
        public string GeoCountry { get; set; }
        [Display(Name = "Geo: Sub1")]
        public string GeoSub1 { get; set; }
        [Display(Name = "Geo: Sub2")]
        public string GeoSub2 { get; set; }
        [Display(Name = "Geo: City")]
        public string GeoCity { get; set; }
        /// <summary>
        /// Stored as int, so these hold whole numbers only; no conversion to degrees appears in
        /// this class.
        /// </summary>
        [Display(Name = "Geo: Latitude")]
        public int GeoLatitude { get; set; }
        [Display(Name = "Geo: Longitude")]
        public int GeoLongitude { get; set; }
    }
}
