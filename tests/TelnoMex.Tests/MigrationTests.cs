/*
 * Runs each database provider's migrations against an empty database and proves the result works
 * end to end. SeedAndSellAsync migrates, seeds through SetupService and bills two units of the
 * first item through SaleService. It then reads back the stock, the bill lines and the admin user
 * on a second context. The SQLite test points it at a fresh temp file, and the PostgreSQL test at
 * the server named in the environment after dropping that database. A third test stops at the
 * initial migration, inserts a row, then applies the rest to show that existing rows survive.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using TelnoMex.Core.Data;
using TelnoMex.Core.Domain;
using TelnoMex.Core.Services;
using Xunit;

namespace TelnoMex.Tests;

/// <summary>Each provider's migrations build a working shop from an empty database.</summary>
public class MigrationTests
{
    static AppConfig SqliteAt(string file) => new() { SqlitePath = file };
    /// <summary>
    /// Each call makes a new temp directory, so every test starts with no database file.
    /// </summary>
    static string TempDb() => Path.Combine(Directory.CreateTempSubdirectory("telnomex-db-").FullName, "shop.db");

    /// <summary>Migrates, seeds a barcode shop with samples and sells two of the first item.</summary>
    static async Task SeedAndSellAsync(AppConfig cfg)
    {
        await DbFactory.MigrateAsync(cfg);
        await using var db = DbFactory.Create(cfg);
        await SetupService.SeedAsync(db, new SetupRequest { AdminPassword = "admin1" });
        var item = await db.Items.OrderBy(i => i.Id).FirstAsync();
        var sale = await SaleService.CreateAsync(db, new SaleInput
        {
            Lines = [new SaleLineInput { ItemId = item.Id, Qty = 2, Rate = item.SalePrice }],
        }, new Actor(1, "admin", UserRole.Admin, "Counter 1"));

        // A fresh context reads from the database rather than from entities tracked by db, so the
        // asserts see what was saved.
        await using var check = DbFactory.Create(cfg);
        Assert.StartsWith("INV-", sale.BillNo);
        // 18 is the first item's starting 20 less the 2 sold.
        Assert.Equal(18m, (await check.Items.FindAsync(item.Id))!.Stock);
        Assert.Equal(item.SalePrice * 2, (await check.Sales.Include(s => s.Lines).SingleAsync()).Lines.Sum(l => l.Total));
        Assert.True(await check.Users.AnyAsync(u => u.Username == "admin"));
    }

    [Fact]
    public Task A_fresh_sqlite_database_takes_a_shop_and_a_bill() => SeedAndSellAsync(SqliteAt(TempDb()));

    [Fact]
    public async Task A_fresh_postgres_database_takes_a_shop_and_a_bill()
    {
        Assert.False(string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("QUPOS_POSTGRES")),
            "QUPOS_POSTGRES must point at a PostgreSQL server (bash .ci/run starts one).");
        var cfg = new AppConfig();
        cfg.ApplyEnvironment();
        Assert.True(cfg.IsPostgres);
        // Dropping the database first makes the migrations run from nothing.
        await using (var db = DbFactory.Create(cfg)) await db.Database.EnsureDeletedAsync();
        await SeedAndSellAsync(cfg);
    }

    [Fact]
    public async Task A_database_left_at_initial_is_brought_up_to_date_with_its_rows()
    {
        var cfg = SqliteAt(TempDb());
        await using (var db = DbFactory.Create(cfg))
        {
            // The database stops at the initial migration, and the raw insert names only the
            // columns that exist at that stage. The later migrations must carry the row forward
            // and fill Points with 0.
            await db.GetService<IMigrator>().MigrateAsync("20261102181405_Initial");
            await db.Database.ExecuteSqlRawAsync(
                "INSERT INTO Customers (Name, Balance, IsActive, CreatedAt) VALUES ({0}, {1}, 1, {2})", "Ravi", 250.0, DateTime.Now);
        }

        await DbFactory.MigrateAsync(cfg);

        await using var after = DbFactory.Create(cfg);
        Assert.Empty(await after.Database.GetPendingMigrationsAsync());
        var ravi = await after.Customers.SingleAsync();
        Assert.Equal(("Ravi", 250m, 0), (ravi.Name, ravi.Balance, ravi.Points));
        Audit.Log(after, new Actor(1, "admin", UserRole.Admin), "Checked");
        await after.SaveChangesAsync();
        Assert.Equal(1, await after.AuditLogs.CountAsync());
    }
}
