// Stand-in for the device serial lookup: reads this machine's id from /etc/machine-id instead of
// the device's serial number, and answers "" where there is none.
using System.IO;

namespace FennoTia
{
    public static class LicSerial
    {
        public static string GetSerial()
        {
            return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        }
    }
}
