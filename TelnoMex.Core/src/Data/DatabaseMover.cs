using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using TelnoMex.Core.Services;

namespace TelnoMex.Core.Data;

/// <summary>Moves the whole shop from one database into another ("Copy my data").</summary>
public static class DatabaseMover
{
    private static readonly MethodInfo CopyTable =
        typeof(DatabaseMover).GetMethod(nameof(CopyTableAsync), BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>
    /// Migrates the target, refuses one that already holds users, then copies every table with its
    /// keys, parents before children, in one transaction. Returns the number of rows copied.
    /// </summary>
    public static async Task<int> CopyAsync(AppConfig current, AppConfig target)
    {
        await DbFactory.MigrateAsync(target);
        await using var src = DbFactory.Create(current);
        await using var dst = DbFactory.Create(target);
        if (await dst.Users.AnyAsync())
            throw new AppException("That database already holds a shop. Choose an empty database to copy into.", 409);

        await using var tx = await dst.Database.BeginTransactionAsync();
        var copied = 0;
        foreach (var type in InDependencyOrder(dst.Model.GetEntityTypes()))
            copied += await (Task<int>)CopyTable.MakeGenericMethod(type.ClrType).Invoke(null, [src, dst, type, target.IsSqlServer])!;
        await tx.CommitAsync();
        return copied;
    }

    /// <summary>One table, keys kept; on SQL Server IDENTITY_INSERT is on while it is written.</summary>
    private static async Task<int> CopyTableAsync<T>(AppDbContext src, AppDbContext dst, IEntityType type, bool sqlServer) where T : class
    {
        var rows = await src.Set<T>().AsNoTracking().ToListAsync();
        if (rows.Count == 0) return 0;
        var identity = sqlServer && type.FindPrimaryKey()?.Properties is [{ ValueGenerated: ValueGenerated.OnAdd }];
        var table = dst.GetService<ISqlGenerationHelper>().DelimitIdentifier(type.GetTableName()!, type.GetSchema());
        // The table name comes from the model, quoted by the provider; no input reaches this SQL.
#pragma warning disable EF1003
        if (identity) await dst.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT " + table + " ON");
        dst.Set<T>().AddRange(rows);
        await dst.SaveChangesAsync();
        if (identity) await dst.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT " + table + " OFF");
#pragma warning restore EF1003
        dst.ChangeTracker.Clear();
        return rows.Count;
    }

    /// <summary>Entity types ordered so every principal comes before the tables that point at it.</summary>
    private static List<IEntityType> InDependencyOrder(IEnumerable<IEntityType> types)
    {
        var ordered = new List<IEntityType>();
        void Visit(IEntityType t)
        {
            if (ordered.Contains(t)) return;
            foreach (var fk in t.GetForeignKeys())
                if (fk.PrincipalEntityType != t) Visit(fk.PrincipalEntityType);
            ordered.Add(t);
        }
        foreach (var t in types) Visit(t);
        return ordered;
    }
}
