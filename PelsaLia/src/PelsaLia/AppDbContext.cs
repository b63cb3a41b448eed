/*
 * Entity Framework context that adds the console's tables to the Identity schema for
 * ApplicationUser: policies, sensors, threats, filters, geo settings, auto actions and log
 * entries.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace PelsaLia
{
    public class AppDbContext : IdentityDbContext<ApplicationUser>
    {
        public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
        {
        }

        public DbSet<Policy> Policies { get; set; }
        public DbSet<Sensor> Sensors { get; set; }
        public DbSet<Threat> Threats { get; set; }
        public DbSet<Filter> Filters { get; set; }
        public DbSet<GeoSettings> GeoSettings { get; set; }
        public DbSet<AutoAction> AutoActions { get; set; }
        public DbSet<Log> Log { get; set; }
    }
}
