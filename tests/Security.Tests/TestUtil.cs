/*
 * Helpers for the security tests build throwaway working folders under the system temp path,
 * seeded with the console's shipped files, a migrated SQLite database and in-memory settings.
 * StartFolder, MigratedDb and Settings all take the same folder, so a test creates it first and
 * passes it on. Tests then run console code in-process with Capture, or launch the built console
 * with StartConsole and poll with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DorleNix;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using PelsaLia;
using Xunit;

// The tests change the current folder and App's static settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    static class TestUtil
    {
        /// <summary>
        /// Static initializers run in textual order, so RepoRoot is set before ConsoleFolder uses
        /// it.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string ConsoleFolder = Path.Combine(RepoRoot, "Elratra/src/Elratra");

        static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // If no ancestor holds Security.slnx, dir eventually becomes null and dir.FullName
            // throws NullReferenceException.
            while (!File.Exists(Path.Combine(dir.FullName, "Security.slnx")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        public static string TempDir()
        {
            // A new GUID in "N" form gives every call its own folder, so tests never share files.
            string dir = Path.Combine(Path.GetTempPath(), "security-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A new start folder holding the files the web console ships beside its code.
        /// </summary>
        public static string StartFolder()
        {
            string dir = TempDir();
            foreach (string name in new[] { "appsettings.json", "nlog.config", "cities.txt", "elratra.geoip", "Policies/groups.txt", "Policies/tarpolicy.sh", "Sensors/tarconfig.sh" })
            {
                // File.Copy creates no folders, so Policies and Sensors are made first; it also
                // throws on an existing target, which a fresh folder never has.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name)));
                File.Copy(Path.Combine(ConsoleFolder, name), Path.Combine(dir, name));
            }
            return dir;
        }

        public static AppDbContext MigratedDb(string folder)
        {
            // The database file sits inside folder, so each test folder gets its own database with
            // the schema applied.
            var db = AppDbContextFactory.Create(options => options.UseSqlite("Data Source=" + Path.Combine(folder, "elratra.db")));
            db.Database.Migrate();
            return db;
        }

        public static AppSettings Settings(string folder, Dictionary<string, string> more = null)
        {
            // The caller's dictionary is copied, not changed, and DataDirectory is set last,
            // overriding any value in more.
            var values = new Dictionary<string, string>(more ?? new Dictionary<string, string>()) { ["DataDirectory"] = folder };
            return new AppSettings(new ConfigurationBuilder().AddInMemoryCollection(values).Build());
        }

        public static Sensor AddSensor(AppDbContext db, string name)
        {
            var policy = new Policy { Name = "policy", TimestampUpdated = 1 };
            db.Policies.Add(policy);
            // Saving first gives the policy its Id, which the sensor's Policy field then
            // references.
            db.SaveChanges();
            var sensor = new Sensor { Name = name, IP = "127.0.0.1", Port = 9, Policy = policy.Id, TimestampModified = 1 };
            db.Sensors.Add(sensor);
            db.SaveChanges();
            return sensor;
        }

        /// <summary>
        /// Starts the built web console in folder, as `dotnet Elratra.dll args`.
        /// </summary>
        public static Process StartConsole(string folder, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            // Elratra.dll comes from the test output folder, while folder is only the working
            // directory.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Elratra.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            return Process.Start(start);
        }

        /// <summary>
        /// Runs action with the console output captured, and returns that output.
        /// </summary>
        public static string Capture(Action action)
        {
            TextWriter old = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // The writer is restored in finally, even when action throws.
                Console.SetOut(old);
            }
            return output.ToString();
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            // WaitFor polls every 200 ms, about 100 checks over the default 20 seconds.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException();
                }
                Thread.Sleep(200);
            }
        }
    }
}
