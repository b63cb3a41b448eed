/*
 * Resolves the program's settings from configuration and turns its directory roots into concrete
 * file paths. The constructor binds configuration first. It then fills an empty data or log
 * directory with the working directory, so every path helper afterwards starts from a non-empty
 * root. The database, sensor and policy trees and temp files sit under DataDirectory. The bin
 * variants and the cities file sit under BinDirectory, which is the working directory at
 * construction time. Logs sit under LogDirectory.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IO;

namespace DorleNix
{
    public class AppSettings
    {
        public string BinDirectory { get; private set; }
        public string DataDirectory { get; set; }
        public string LogDirectory { get; set; }
        public string RulesDescriptionPath { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The SMTP server that auto actions send their mail through, and the sender address.
        /// </summary>
        public string SmtpServer { get; set; } = "localhost";
        public int SmtpPort { get; set; } = 25;
        public string SmtpSender { get; set; }
        /// <summary>
        /// The password the web console gives the built-in user admin when it creates that user.
        /// </summary>
        public string AdminPassword { get; set; }

        private Random _rnd;

        public AppSettings(IConfiguration configuration)
        {
            // Bind copies matching configuration keys onto the public settable properties. It has
            // to run before the fallbacks below, which act only on values it left null or empty.
            configuration.Bind(this);

            if(string.IsNullOrEmpty(DataDirectory))
            {
                DataDirectory = Directory.GetCurrentDirectory();
            }
            if (string.IsNullOrEmpty(LogDirectory))
            {
                LogDirectory = Directory.GetCurrentDirectory();
            }

            // Set after Bind and unconditionally, so configuration has no say over the bin root.
            BinDirectory = Directory.GetCurrentDirectory();

            _rnd = new Random(DateTimeOffset.Now.Millisecond);
        }

        public string GetLicenseFile(bool bin = false)
        {
            return String.Format("{0}{1}welvalia.license", bin ? BinDirectory : DataDirectory, string.IsNullOrEmpty(DataDirectory) ? "" : "/");
        }

        public string GetDatabasePath()
        {
            // With DataDirectory "/srv/dn" this gives "/srv/dn/elratra.db", which
            // GetConnectionString wraps as "Data Source=/srv/dn/elratra.db".
            return String.Format("{0}{1}elratra.db", DataDirectory, string.IsNullOrEmpty(DataDirectory) ? "" : "/");
        }

        public string GetConnectionString()
        {
            return String.Format("Data Source={0}", GetDatabasePath());
        }

        public string GetLogsPath()
        {
            return String.Format("{0}{1}logs", LogDirectory, string.IsNullOrEmpty(LogDirectory) ? "" : "/");
        }

        public string GetTempFileName(string name)
        {
            // Prefixes the name with a non-negative number from _rnd. With DataDirectory "/srv/dn"
            // and name "a.tgz" the result looks like "/srv/dn/1234567-a.tgz", so two calls with
            // the same name give different paths unless the numbers repeat.
            return String.Format("{0}{1}{2}-{3}", DataDirectory, string.IsNullOrEmpty(DataDirectory) ? "" : "/", _rnd.Next(), name);
        }

        public string GetCitiesCoordinatesFileName()
        {
            // Path.Combine joins with the platform separator, whereas the String.Format helpers
            // always insert "/".
            return Path.Combine(BinDirectory, "cities.txt");
        }

        public string GetRulesDescriptionPath()
        {
            return Path.Combine(DataDirectory, "sig-desc");
        }

        public string GetGenMessagesDescriptionPath()
        {
            return Path.Combine(DataDirectory, "gen-desc");
        }

        public string GetSensorDirectory(bool bin = false)
        {
            return String.Format("{0}{1}Sensors", (bin ? BinDirectory : DataDirectory), string.IsNullOrEmpty(DataDirectory) ? "" : "/");
        }

        public string GetSensorDirectory(string sensor, bool bin = false)
        {
            return String.Format("{0}{1}Sensors/{2}", (bin ? BinDirectory : DataDirectory), string.IsNullOrEmpty(DataDirectory) ? "" : "/", sensor);
        }

        public string GetSensorFilename(string sensor, string path, bool bin = false)
        {
            // The bin flag only picks the root. For sensor "s1" and path "snort.conf" the
            // data-rooted result is "/srv/dn/Sensors/s1/snort.conf".
            return String.Format("{0}{1}Sensors/{2}/{3}", bin ? BinDirectory : DataDirectory, string.IsNullOrEmpty(DataDirectory) ? "" : "/", sensor, path);
        }

        public string GetPolicyDirectory(bool bin = false)
        {
            return String.Format("{0}{1}Policies", (bin ? BinDirectory : DataDirectory), string.IsNullOrEmpty(DataDirectory) ? "" : "/");
        }

        public string GetPolicyDirectory(string policy, bool bin = false)
        {
            return String.Format("{0}{1}Policies/{2}", (bin ? BinDirectory : DataDirectory), string.IsNullOrEmpty(DataDirectory) ? "" : "/", policy);
        }

        public string GetPolicyFileName(string policy, string path, bool bin = false)
        {
            return String.Format("{0}{1}Policies/{2}/{3}", bin ? BinDirectory : DataDirectory, string.IsNullOrEmpty(DataDirectory) ? "" : "/", policy, path);
        }
    }
}
