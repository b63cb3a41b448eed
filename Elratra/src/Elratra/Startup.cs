/*
 * Configures the ASP.NET Core web application: it registers the SQLite database context, Identity,
 * MVC with Newtonsoft JSON, data protection keys and the city coordinate table, then builds the
 * request pipeline. A custom middleware hands each WebSocket request to one of three monitor
 * classes, together with App.SensorHost and the sid query value. All other requests go on to MVC,
 * which has a few short routes to Settings pages. Configure then seeds the database synchronously
 * with roles, an admin user, default filters and a default geo location. Settings come from the
 * static App class, so Main must load them before the host is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using PelsaLia;
using DorleNix;
using Background;
using Elratra.Infrastructure;
using Elratra.Utils; //db geo city coordinates
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;  //Db
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Microsoft.AspNetCore.Http;
using Elratra.Services;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;

namespace Elratra
{
	public class Startup
	{
        /// <summary>
        /// Every value stored is 0, so this works as a concurrent set of the network-monitor
        /// sockets that are open right now.
        /// </summary>
        ConcurrentDictionary<WebSocket, byte> networkMonitorConnections;

		public Startup(IConfiguration configuration)
		{
			this.Configuration = configuration;
		}

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
		{
            // Registers the same AppSettings instance that Main loaded, which is how Configure
            // receives it as a parameter.
            services.AddSingleton<AppSettings>(App.Settings);

            // Both the context and its options are scoped, so each request or created scope gets
            // its own database context.
            services.AddDbContext<AppDbContext>(options =>
            {
                options.UseSqlite(App.Settings.GetConnectionString());
            }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

            // Identity keeps users and roles in AppDbContext, and the default token providers
            // supply tokens such as those for password reset.
            services.AddIdentity<ApplicationUser, IdentityRole>()
                .AddEntityFrameworkStores<AppDbContext>()
                .AddDefaultTokenProviders();

            services.AddControllers().AddNewtonsoftJson();
			// Endpoint routing is disabled so that the UseMvc route table in Configure is used.
			services.AddMvc(option => option.EnableEndpointRouting = false);

            services.AddScoped<ActionLoggerFilter>();

            // Data protection keys are stored in the data directory, so authentication cookies and
            // protected tokens stay valid across restarts.
            services.AddDataProtection().PersistKeysToFileSystem(new System.IO.DirectoryInfo(App.Settings.DataDirectory));

            // The coordinate file is read once here, and the single instance is shared.
            services.AddSingleton<CountriesCities>(new CountriesCities(App.Settings.GetCitiesCoordinatesFileName()));

            // One AuthMessageSender class serves both sender interfaces, with a new instance for
            // each resolution.
            services.AddTransient<IEmailSender, AuthMessageSender>();
            services.AddTransient<ISmsSender, AuthMessageSender>();
		}

        public void Configure(IApplicationBuilder app, IHostingEnvironment env, ILoggerFactory loggerFactory, AppSettings conf)
        {
            // Created before any request can reach the WebSocket middleware that uses it.
            networkMonitorConnections = new ConcurrentDictionary<WebSocket, byte>();

            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
                app.UseDatabaseErrorPage();
            }
            else
            {
                app.UseExceptionHandler("/Home/Error");
            }

            // Order matters: static files are served before authentication runs, and UseWebSockets
            // must come before the custom middleware so that WebSocket requests are recognized.
            app.UseStaticFiles();
            app.UseAuthentication();
            app.UseWebSockets();
            app.Use(async (http, next)=> {
                if (http.WebSockets.IsWebSocketRequest)
                {
                    // Every WebSocket request is accepted first. A path other than the three
                    // monitor paths, or a request without sid, is then closed with
                    // InternalServerError.
                    WebSocket ws = await http.WebSockets.AcceptWebSocketAsync();
                    // sid must parse as an unsigned integer, or uint.Parse throws. RunAsync is
                    // awaited, so the request stays open as long as the monitor runs, and the
                    // socket leaves the set only after RunAsync returns.
                    if (http.Request.Path == "/ws/NetworkMonitor" && http.Request.Query.ContainsKey("sid"))
                    {
                        networkMonitorConnections.TryAdd(ws, 0);
                        NetworkActivityMonitor monitor = new NetworkActivityMonitor(ws, App.SensorHost, uint.Parse(http.Request.Query["sid"]));
                        await monitor.RunAsync();
                        networkMonitorConnections.TryRemove(ws, out _);
                    }
                    else if (http.Request.Path == "/ws/RamUsing" && http.Request.Query.ContainsKey("sid"))
                    {
                        RamUsingMonitor monitor = new RamUsingMonitor(ws, App.SensorHost, uint.Parse(http.Request.Query["sid"]));
                        await monitor.RunAsync();
                    }
                    else if (http.Request.Path == "/ws/CpuUsing" && http.Request.Query.ContainsKey("sid"))
                    {
                        CpuUsingMonitor monitor = new CpuUsingMonitor(ws, App.SensorHost, uint.Parse(http.Request.Query["sid"]));
                        await monitor.RunAsync();
                    }
                    else
                    {
                        await ws.CloseAsync(WebSocketCloseStatus.InternalServerError, "", CancellationToken.None);
                    }
                }
                else
                {
                    // Requests that are not WebSocket requests go on to MVC.
                    await next();
                }
            });

            app.UseMvc(routes =>
            {
                // These short paths map to actions of the Settings controller. Anything else uses
                // the default route, so /Foo/Bar/5 goes to controller Foo, action Bar, id 5, and /
                // goes to Home/Index.
                routes.MapRoute(name: "settingsAutomation", template: "Automation", defaults: new { controller = "Settings", action = "Automation" });
                routes.MapRoute(name: "settingsNotifications", template: "Notifications", defaults: new { controller = "Settings", action = "Notifications" });
                routes.MapRoute(name: "settingsSystemLog", template: "Log", defaults: new { controller = "Settings", action = "Log" });
                routes.MapRoute(name: "settingsThemes", template: "Themes", defaults: new { controller = "Settings", action = "Themes" });
                routes.MapRoute(name: "settingsLicense", template: "License", defaults: new { controller = "Settings", action = "License" });

                routes.MapRoute(
                    name: "default",
                    template: "{controller=Home}/{action=Index}/{id?}");
            });

            System.Console.WriteLine("Configure");

            // Configure blocks until seeding finishes, and a failure during seeding is thrown out
            // of Configure.
            InitializeDatabase(app).GetAwaiter().GetResult();
		}

		#region Database
		private async Task InitializeDatabase(IApplicationBuilder app)
		{
            // A scope is created because AppDbContext and the Identity managers are registered as
            // scoped services; they are disposed together with the scope.
            using (var serviceScope = app.ApplicationServices.CreateScope())
            {
                AppDbContext dbContext = serviceScope.ServiceProvider.GetService<AppDbContext>();

				var dbUserStore = serviceScope.ServiceProvider.GetService<UserStore<ApplicationUser>>();
				var userManager = serviceScope.ServiceProvider.GetService<UserManager<ApplicationUser>>();
				var roleManager = serviceScope.ServiceProvider.GetService<RoleManager<IdentityRole>>();

				// A role is created only if it is missing, so repeated starts add nothing.
				List<IdentityRole> roles = new List<IdentityRole> { new IdentityRole { Name = "superadmin", NormalizedName = "SUPERADMIN" }, new IdentityRole { Name = "admin", NormalizedName = "ADMIN" }, new IdentityRole { Name = "viewer", NormalizedName = "VIEWER" } };
				foreach (IdentityRole role in roles)
				{
					var roleExist = await roleManager.RoleExistsAsync(role.Name);
					if (!roleExist)
					{
						await roleManager.CreateAsync(role);
					}
				}

				// The admin user is created only when no user named admin exists, so a later
				// change to AdminPassword in settings does not affect an existing admin.
				var admin = await userManager.FindByNameAsync("admin");
				if (admin == null)
				{
					ApplicationUser adminUser = new ApplicationUser
					{
						UserName = "admin",
						NormalizedUserName = "ADMIN",
						EmailConfirmed = true,
						SecurityStamp = Guid.NewGuid().ToString("D")
					};
					PasswordHasher<ApplicationUser> pass = new PasswordHasher<ApplicationUser>();
					// The hash is set before CreateAsync, which is called without a password, so
					// this is the hash that gets stored.
					adminUser.PasswordHash = pass.HashPassword(adminUser, App.Settings.AdminPassword);
					var result = await userManager.CreateAsync(adminUser);
					if (result.Succeeded)
					{
						// Roles are assigned only if creating the user succeeded.
						await userManager.AddToRolesAsync(adminUser, new string[] { "superadmin", "admin", "viewer" });
					}
				}

                //Add filters
                List<Filter> filters = new List<Filter> {
                    new Filter() {
                        // Filter values are JSON arrays of terms: type 0 terms hold a condition
                        // such as group=... or geo.continent=..., and type 1 terms join them with
                        // or. Timestamps are Unix seconds taken from local time.
                        Name = "Port scanning and brute forcing",
                        Value = "[{\"type\": 0, \"value\": \"group=INDICATOR-SCAN\"}]",
                        Timestamp = (UInt64)(new DateTimeOffset(DateTime.Now)).ToUnixTimeSeconds(),
                        Description = "Use this filter to find port scans and brute force attempts"
                    },
                    new Filter() {
                        Name = "Database threats",
                        Value = "[{\"type\":0,\"value\":\"group=ORACLE\"},{\"type\":1,\"value\":\"or\"},{\"type\":0,\"value\":\"group=MYSQL\"},{\"type\":1,\"value\":\"or\"},{\"type\":0,\"value\":\"group=SERVER-MSSQL\"},{\"type\":1,\"value\":\"or\"},{\"type\":0,\"value\":\"group=SERVER-MYSQL\"},{\"type\":1,\"value\":\"or\"},{\"type\":0,\"value\":\"group=SERVER-ORACLE\"}]",
                        Timestamp = (UInt64)(new DateTimeOffset(DateTime.Now)).ToUnixTimeSeconds(),
                        Description = "Use this filter to find attempts to break into databases"
                    },
                    new Filter() {
                        Name = "Potential attampts to use SMB vulnerabilities",
                        Value = "[{\"type\":0,\"value\":\"name=\\\"SMB remote code execution\\\"\"}]",
                        Timestamp = (UInt64)(new DateTimeOffset(DateTime.Now)).ToUnixTimeSeconds(),
                        Description = "SMB protocol implementation vulnerabilities are used in many ransomwares with auto propogation ability (WannaCry, Petya, etc)"
                    },
                    new Filter() {
                        Name = "Threats from Asia",
                        Value = "[{\"type\": 0, \"value\": \"geo.continent=Asia\"}]",
                        Timestamp = (UInt64)(new DateTimeOffset(DateTime.Now)).ToUnixTimeSeconds(),
                        Description = "Use this filter to find threats when attackers are from Asia continent"
                    }
			};
				// Defaults are inserted only when the Filters table is empty. Removing some
				// filters keeps them removed, while removing all of them brings the defaults back
				// on the next start.
				if (!dbContext.Filters.Any())
				{
                    foreach (Filter filter in filters)
                    {
                        dbContext.Filters.Add(filter);
                    }
                    await dbContext.SaveChangesAsync();
                }

                //init geosetings
                if (!dbContext.GeoSettings.Any())
                {
                    // A default location is added only when no geo settings exist; its coordinates
                    // are stored as integers.
                    dbContext.GeoSettings.Add(new GeoSettings() { GeoCountry = "US", GeoCity = "San Francisco", GeoLatitude = 37774929, GeoLongitude = -122419416 });
                    await dbContext.SaveChangesAsync();
                }
            }
        }
        #endregion
    }
}
