/*
 * Runs the sensor host from the ../Elratra working directory. The directory change comes first
 * because appsettings.json (optional, reloaded on change), whose App section goes to SensorHost,
 * and the license path are both relative. Wait follows Start, so "Sensors stopped" prints only
 * once Wait returns.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DorleNix;
using FennoTia;
using System;
using System.IO;

namespace p
{
    class Program
    {
        static void Main(string[] args)
        {
            ILoggerFactory loggerFactory = LoggerFactory.Create(builder =>
                builder.AddConsole());


            Directory.SetCurrentDirectory("../Elratra");

            Console.WriteLine("Sensors running. Curdir: {0}", Directory.GetCurrentDirectory());
            var builder = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json", true, true);

            var config = builder.Build();
            License license = new License(DateTimeOffset.Now, new Version(1, 0, 0), "./welvalia.license");
            SensorHost sensorHost = new SensorHost(license, config.GetSection("App"), loggerFactory);

            sensorHost.Start();
            sensorHost.Wait();

            Console.WriteLine("Sensors stopped");
        }
    }
}
