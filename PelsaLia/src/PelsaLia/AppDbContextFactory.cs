using System;
using Microsoft.EntityFrameworkCore;

namespace PelsaLia
{
    public static class AppDbContextFactory
    {
        /// <summary>
        /// Creates a context outside dependency injection; the caller picks the provider, e.g.
        /// options => options.UseSqlite(connectionString).
        /// </summary>
        public static AppDbContext Create(Action<DbContextOptionsBuilder> options)
        {
            var builder = new DbContextOptionsBuilder<AppDbContext>();
            options(builder);
            return new AppDbContext(builder.Options);
        }
    }
}
