/*
 * Adapts the shared AppDbContext model to SQLite, SQL Server and PostgreSQL through one sealed
 * subclass each. Each subclass tweaks only type conventions or extensions. A matching design-time
 * factory builds each context with a fixed local connection, so EF Core tooling can create it
 * without the application's startup. Options are typed to each subclass, so the three contexts can
 * be registered side by side.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace TelnoMex.Core.Data
{
    public sealed class SqliteAppDbContext : AppDbContext
    {
        public SqliteAppDbContext(DbContextOptions<SqliteAppDbContext> options) : base(options) { }

        /// <summary>
        /// Calling the base first keeps the shared conventions; the SQLite-only rule is added on
        /// top of them.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder c)
        {
            base.ConfigureConventions(c);
            // The SQLite provider cannot compare or aggregate decimal columns in SQL, so storing
            // them as double lets such queries run, at double's precision.
            c.Properties<decimal>().HaveConversion<double>();
        }
    }

    public sealed class SqlServerAppDbContext : AppDbContext
    {
        public SqlServerAppDbContext(DbContextOptions<SqlServerAppDbContext> options) : base(options) { }
    }

    public sealed class PostgresAppDbContext : AppDbContext
    {
        public PostgresAppDbContext(DbContextOptions<PostgresAppDbContext> options) : base(options) { }

        public static void UseLegacyTimestamps()
        {
            // This is a process-wide switch that Npgsql reads, so it has to be set before Npgsql
            // is first used; it maps DateTime to timestamp without time zone whatever its Kind.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        protected override void OnModelCreating(ModelBuilder b)
        {
            base.OnModelCreating(b);
            // Registers the extension so that migrations create it before any citext column.
            b.HasPostgresExtension("citext");
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder c)
        {
            base.ConfigureConventions(c);
            // Every string property defaults to case-insensitive text, so equality and ordering in
            // queries ignore case.
            c.Properties<string>().HaveColumnType("citext");
            c.Properties<DateTime>().HaveColumnType("timestamp without time zone");
        }
    }

    public sealed class SqliteDesignFactory : IDesignTimeDbContextFactory<SqliteAppDbContext>
    {
        public SqliteAppDbContext CreateDbContext(string[] args)
        {
            var opts = new DbContextOptionsBuilder<SqliteAppDbContext>()
                .UseSqlite("Data Source=design.db").Options;
            return new SqliteAppDbContext(opts);
        }
    }

    public sealed class PostgresDesignFactory : IDesignTimeDbContextFactory<PostgresAppDbContext>
    {
        public PostgresAppDbContext CreateDbContext(string[] args)
        {
            // Called before the options are built, so the design-time model uses the same
            // timestamp handling as the column types below.
            PostgresAppDbContext.UseLegacyTimestamps();
            var opts = new DbContextOptionsBuilder<PostgresAppDbContext>()
                .UseNpgsql("Host=localhost;Database=qupos_design").Options;
            return new PostgresAppDbContext(opts);
        }
    }

    public sealed class SqlServerDesignFactory : IDesignTimeDbContextFactory<SqlServerAppDbContext>
    {
        public SqlServerAppDbContext CreateDbContext(string[] args)
        {
            var opts = new DbContextOptionsBuilder<SqlServerAppDbContext>()
                .UseSqlServer("Server=.;Database=TelnoMexDesign;Trusted_Connection=True;TrustServerCertificate=True").Options;
            return new SqlServerAppDbContext(opts);
        }
    }
}
