/*
 * Runs the program from the command line: it parses options, loads appsettings.json and
 * environment variables into static settings, and then prints the version, seeds a new
 * installation, migrates the database, or runs the full web server. Before a full run it scans the
 * database for the oldest stored record to choose the start time given to the license. It then
 * builds the web host, creates the sensor host, background tasks and auto-action executor, and
 * starts them. Startup and its WebSocket handlers read the static properties, so Main must set
 * them first; the finally block shuts down whatever was created.
 */
using System;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CommandLine;
using PelsaLia;
using DorleNix;
using Background;
using FennoTia;

using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

using Microsoft.EntityFrameworkCore;

using NLog;
using NLog.Web;

namespace Elratra
{
    public static class App
    {
        /// <summary>
        /// Build time as seconds since the Unix epoch; the license start is never later than this
        /// value.
        /// </summary>
        static readonly DateTimeOffset _buildTime = DateTimeOffset.FromUnixTimeSeconds(1646888562);
        static readonly Version _version = new Version("1.7.2");

        static IConfigurationRoot _configuration;
        static string _contentRoot;
        static AppSettings _settings;
        /// <summary>
        /// Assigned only on a full run and stays null after a version, init or update run, which
        /// the finally block handles with null-conditional calls.
        /// </summary>
        static SensorHost _sensorHost;
        static BackgroundTasks _bg;
        static AutoActionExecutor _autoActionExecutor;
        static FennoTia.License _license;
        public static DateTimeOffset BuildTime { get { return _buildTime; } }
        public static Version Version { get { return _version; } }
        public static IConfigurationRoot Configuration { get { return _configuration; } }
        public static AppSettings Settings { get { return _settings; } }
        public static string ContentRoot { get { return _contentRoot; } }
        public static SensorHost SensorHost { get { return _sensorHost; } }
        public static  FennoTia.License License { get { return _license; } }

        public static void Main(string[] args)
        {
            try
            {
                //Version option
                CommandLine.Parser parser = new CommandLine.Parser(with => {
                    // Help and version handling are off and no help writer is set, so the parser
                    // writes nothing itself; only the Version flag below decides whether version
                    // text is shown.
                    with.HelpWriter = null;
                    with.AutoHelp = false;
                    with.AutoVersion = false;
                });
                // WithParsed runs only on success, so if parsing fails this default instance is
                // kept and the program goes on to a normal server run.
                ElratraOptions options = new ElratraOptions();
                parser.ParseArguments<ElratraOptions>(args).WithParsed<ElratraOptions>(o => {
                    options = o;
                });
                if (options.Version)
                {
                    Console.WriteLine("Version: {0}", _version.ToString());
                    return;
                }

                //Load configuration and settings
                _contentRoot = Directory.GetCurrentDirectory();
                // Environment variables are added after the JSON file, so a variable with the same
                // key overrides it; the file is optional, so without it only environment values
                // remain.
                var builder = new ConfigurationBuilder()
                    .SetBasePath(_contentRoot)
                    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                    .AddEnvironmentVariables();
                _configuration = builder.Build();
                // Every later path, directory and connection string is read through this App
                // section.
                _settings = new AppSettings(_configuration.GetSection("App"));

                //Init license time
                var existFile = File.Exists(_settings.GetDatabasePath());
                // existFile is checked before any migration creates the database, so it shows
                // whether the database file existed at start. licTemp starts at the current UTC
                // time and the record scan below can only lower it.
                var licTemp = DateTimeOffset.UtcNow; //time when enterprise has been already to activete webserver first time

                //Init enterprise
                if (options.Init)
                {
                    //init DB for new present server
                    if (!existFile && !File.Exists(_settings.GetLicenseFile()))
                    {
                        // On a fresh install, with neither database nor license file present, the
                        // license file is written from a manifest resource of the entry assembly:
                        // its whole text is decrypted with FennoTia.Crypt.DecryptWithPassword and
                        // the result is saved as is. An existing license file is never overwritten
                        // here.
                        var assembly = Assembly.GetEntryAssembly();
                        using (var resourceStream = assembly.GetManifestResourceStream("welvalia.ttf"))
                        using (var textStreamReader = new StreamReader(resourceStream))
                        {
                            var content = textStreamReader.ReadToEnd();
                            string buildIn = FennoTia.Crypt.DecryptWithPassword(content, "LICENSE_PASSWORD_PLACEHOLDER");
                            File.WriteAllText(_settings.GetLicenseFile(), buildIn);
                        }
                    }

                    // Init then applies all migrations, which creates the SQLite database if
                    // needed, and returns without starting the web server.
                    using (var initContext = AppDbContextFactory.Create(dbOptions =>
                    {
                        dbOptions.UseSqlite(_settings.GetConnectionString());
                    }))
                    {
                        initContext.Database.Migrate();
                    }
                    return;  //no run web server
                }

                //Detect old licence usage in DB
                using (AppDbContext db = AppDbContextFactory.Create(dbOptions =>
                {
                    dbOptions.UseSqlite(_settings.GetConnectionString());
                }))
                {
                    // Migrate runs on every start, so the schema is up to date before the tables
                    // are read.
                    db.Database.Migrate();
                    // Each table gives the timestamp of its first row as the query returns it,
                    // with no ordering applied; stored values are Unix microseconds. Example: if
                    // that policy row was created before now, licTemp drops to that moment, and
                    // the sensor and threat rows can only lower it further.
                    if (db.Policies.Count() > 0)
                    {
                        DateTimeOffset t = Timestamp.FromUnixTimeMicroseconds(db.Policies.First().TimestampCreated);
                        if (t < licTemp)
                        {
                            licTemp = t;
                        }
                    }
                    if (db.Sensors.Count() > 0)
                    {
                        DateTimeOffset t = Timestamp.FromUnixTimeMicroseconds(db.Sensors.First().TimestampCreated);
                        if (t < licTemp)
                        {
                            licTemp = t;
                        }
                    }
                    if (db.Threats.Count() > 0)
                    {
                        DateTimeOffset t = Timestamp.FromUnixTimeMicroseconds(db.Threats.First().Timestamp);
                        if (t < licTemp)
                        {
                            licTemp = t;
                        }
                    }
                }

                //Subcommand option
                if (options.Update)
                {
                    // Update stops after the migration above, so it only upgrades the database
                    // schema.
                    return;
                }

                //Config loggers
                NLog.Common.InternalLogger.LogLevel = NLog.LogLevel.Trace;
                // NLog's own internal messages are written at Trace level to nlog.log in the logs
                // directory, so problems while loading nlog.config are recorded there.
                NLog.Common.InternalLogger.LogFile =  _settings.GetLogsPath() + "/nlog.log";
                var logger = NLog.Web.NLogBuilder.ConfigureNLog(_contentRoot + "/nlog.config").GetCurrentClassLogger();
                // These are set after nlog.config is loaded, so they fill the connectionString and
                // logsDir variables of that loaded configuration.
                LogManager.Configuration.Variables["connectionString"] = _settings.GetConnectionString();
                LogManager.Configuration.Variables["logsDir"] = _settings.GetLogsPath();

                //Geoip
                string geoipFilename = Path.Combine(_settings.DataDirectory, "elratra.geoip");
                // GeoIP data is loaded only on Linux; on other platforms GeoIP.Init is never
                // called.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    GeoIP.Init(geoipFilename);
                }

                //Web host
                var host = WebHost.CreateDefaultBuilder(args)
                    .UseStartup<Startup>()
                    .ConfigureLogging((hostContext, loggingBuilder) => {
                        // ClearProviders removes the default logging providers, so together with
                        // UseNLog all output goes through NLog at Debug level and above.
                        loggingBuilder.ClearProviders();
                        loggingBuilder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Debug);
                    }).UseNLog()
                    .Build();

                //Config custom services
                var loggerFactory = (ILoggerFactory)host.Services.GetService(typeof(ILoggerFactory));
                var loggerApp = loggerFactory.CreateLogger("Main");
                loggerApp.LogInformation("build host");
                // The license start is the earlier of the oldest stored record and the build time.
                // Example: on a fresh database licTemp is the current time, which is later than
                // _buildTime, so the build time is used; if a sensor row is older than the build,
                // its time is used instead.
                _license = new FennoTia.License( licTemp < _buildTime ? licTemp : _buildTime, _version, _settings.GetLicenseFile());
                // SensorHost must be set before host.Run, because the WebSocket middleware in
                // Startup reads App.SensorHost when each request arrives.
                _sensorHost = new SensorHost(_license, _configuration.GetSection("App"), loggerFactory);
                _bg = new BackgroundTasks(Settings, loggerFactory);
                _autoActionExecutor = new AutoActionExecutor(Settings, loggerFactory);

                // On Windows the sensor host is created but not started; only the background
                // tasks, the auto-action executor and the web host run. host.Run blocks until the
                // host shuts down.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    _bg.Start();
                    _autoActionExecutor.Start();
                    host.Run();
                }
                else
                {
                    loggerApp.LogInformation("start sensors");
                    _sensorHost.Start();
                    loggerApp.LogInformation("start background");
                    _bg.Start();
                    loggerApp.LogInformation("start autotask");
                    _autoActionExecutor.Start();
                    loggerApp.LogInformation("start host");
                    host.Run();

                    // Reached only after host.Run returns at shutdown; the services are then
                    // finished in the finally block.
                    loggerApp.LogInformation("finish host");
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a database or license error, is printed to the console
                // and sets exit code 1.
                Console.WriteLine(e.ToString());
                Environment.ExitCode = 1;
            }
            finally
            {
                // Services are finished in the reverse order of their start. Each call is skipped
                // if its object was never created, as after a Version, Init or Update run or an
                // early exception.
                _autoActionExecutor?.Finish();
                _bg?.Finish();
                _sensorHost?.Finish();
            }
        }
    }
}
