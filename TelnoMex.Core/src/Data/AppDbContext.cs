/*
 * Describes the database as one DbSet per entity, plus the rules EF Core applies on top of its
 * conventions. Every decimal gets precision 18 and scale 3, Setting and Counter are keyed by text,
 * and Item, User, Sale and PartyPayment get their indexes and the category relation. A concrete
 * provider subclass passes its options in through the protected constructor.
 */
using Microsoft.EntityFrameworkCore;
using TelnoMex.Core.Domain;

namespace TelnoMex.Core.Data;

/// <summary>
/// The shop's database. Each provider has its own subclass (ProviderDbContexts.cs) so each keeps
/// its own migrations.
/// </summary>
public abstract class AppDbContext : DbContext
{
    protected AppDbContext(DbContextOptions options) : base(options) { }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every read, so the properties hold no state of their
    /// own.
    /// </summary>
    public DbSet<Item> Items => Set<Item>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleLine> SaleLines => Set<SaleLine>();
    public DbSet<SalePayment> SalePayments => Set<SalePayment>();
    public DbSet<ItemSerial> ItemSerials => Set<ItemSerial>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<Purchase> Purchases => Set<Purchase>();
    public DbSet<PurchaseLine> PurchaseLines => Set<PurchaseLine>();
    public DbSet<PartyPayment> PartyPayments => Set<PartyPayment>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<HeldBill> HeldBills => Set<HeldBill>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<Counter> Counters => Set<Counter>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<CashClosing> CashClosings => Set<CashClosing>();
    public DbSet<Quotation> Quotations => Set<Quotation>();
    public DbSet<QuotationLine> QuotationLines => Set<QuotationLine>();

    /// <summary>
    /// Applies to every decimal property of every entity: three digits after the point, and at most
    /// 15 before it.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder c)
    {
        // Three decimals hold weighed quantities (1.250 kg) as well as money.
        c.Properties<decimal>().HavePrecision(18, 3);
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Setting and Counter have no Id; the string Key is the primary key, so a duplicate Key
        // cannot be inserted.
        b.Entity<Setting>().HasKey(s => s.Key);
        b.Entity<Counter>().HasKey(c => c.Key);

        b.Entity<Item>().HasIndex(i => i.Code).IsUnique();
        b.Entity<Item>().HasIndex(i => i.Barcode).IsUnique();
        // Deleting a category leaves its items uncategorised.
        b.Entity<Item>().HasOne(i => i.Category).WithMany().HasForeignKey(i => i.CategoryId).OnDelete(DeleteBehavior.SetNull);
        b.Entity<User>().HasIndex(u => u.Username).IsUnique();

        b.Entity<Sale>().HasIndex(s => s.OriginalSaleId);
        // Status first, then Date, to serve reads that fix a status and range over dates.
        b.Entity<Sale>().HasIndex(s => new { s.Status, s.Date });
        b.Entity<PartyPayment>().HasIndex(p => p.Date);
    }
}
