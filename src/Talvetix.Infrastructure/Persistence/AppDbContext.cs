/*
 * The EF Core model. Every foreign key restricts deletes, so removing a referenced master fails
 * with the foreign-key error that the services turn into "in_use"; only the parts that belong to
 * a parent (order lines, BOM items, offer lines, hydro-test settings and instruments, refresh
 * tokens) go with it. Saving stamps CreatedAt and CreatedBy on new rows.
 */
using Microsoft.EntityFrameworkCore;
using Talvetix.Domain.Entities;
using Talvetix.Infrastructure.Security;

namespace Talvetix.Infrastructure.Persistence;

public class AppDbContext(DbContextOptions<AppDbContext> options, ICurrentUser current) : DbContext(options)
{
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<MaterialGrade> MaterialGrades => Set<MaterialGrade>();
    public DbSet<ValveSize> ValveSizes => Set<ValveSize>();
    public DbSet<PressureClass> PressureClasses => Set<PressureClass>();
    public DbSet<QualityEngineer> QualityEngineers => Set<QualityEngineer>();
    public DbSet<TpiMember> TpiMembers => Set<TpiMember>();
    public DbSet<Instrument> Instruments => Set<Instrument>();
    public DbSet<RemarkTemplate> RemarkTemplates => Set<RemarkTemplate>();
    public DbSet<Part> Parts => Set<Part>();
    public DbSet<Bom> Boms => Set<Bom>();
    public DbSet<BomItem> BomItems => Set<BomItem>();
    public DbSet<SalesOrder> SalesOrders => Set<SalesOrder>();
    public DbSet<SalesOrderLine> SalesOrderLines => Set<SalesOrderLine>();
    public DbSet<HeatEntry> HeatEntries => Set<HeatEntry>();
    public DbSet<ValveFgEntry> ValveFgEntries => Set<ValveFgEntry>();
    public DbSet<HydroTestSpec> HydroTestSpecs => Set<HydroTestSpec>();
    public DbSet<HydroTestInstrument> HydroTestInstruments => Set<HydroTestInstrument>();
    public DbSet<OfferList> OfferLists => Set<OfferList>();
    public DbSet<OfferListLine> OfferListLines => Set<OfferListLine>();
    public DbSet<DataSheetUpload> DataSheetUploads => Set<DataSheetUpload>();
    public DbSet<CompanySetting> CompanySettings => Set<CompanySetting>();
    public DbSet<User> Users => Set<User>();
    public DbSet<RefreshToken> RefreshTokens => Set<RefreshToken>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Customer>().HasIndex(x => x.Code).IsUnique();
        b.Entity<Supplier>().HasIndex(x => x.Code).IsUnique();
        b.Entity<MaterialGrade>().HasIndex(x => x.Name).IsUnique();
        b.Entity<ValveSize>().HasIndex(x => x.Name).IsUnique();
        b.Entity<PressureClass>().HasIndex(x => x.Name).IsUnique();
        b.Entity<Instrument>().HasIndex(x => x.SerialNo).IsUnique();
        b.Entity<Part>().HasIndex(x => x.Code).IsUnique();
        b.Entity<Part>().HasOne<RemarkTemplate>().WithMany().HasForeignKey(x => x.DefaultRemarkTemplateId);
        b.Entity<Bom>().HasIndex(x => x.Code).IsUnique();
        b.Entity<SalesOrder>().HasIndex(x => x.SoNumber).IsUnique();
        b.Entity<SalesOrderLine>().HasIndex(x => new { x.SalesOrderId, x.SlNo }).IsUnique();
        b.Entity<SalesOrderLine>().HasOne(x => x.HydroTest).WithOne().HasForeignKey<HydroTestSpec>(x => x.SalesOrderLineId);
        b.Entity<HydroTestInstrument>().HasOne<Instrument>().WithMany().HasForeignKey(x => x.InstrumentId);
        b.Entity<ValveFgEntry>().HasIndex(x => x.ValveSerialNo).IsUnique();
        b.Entity<OfferList>().HasOne<RemarkTemplate>().WithMany().HasForeignKey(x => x.RemarkTemplateId);
        b.Entity<User>().HasIndex(x => x.Email).IsUnique();
        b.Entity<RefreshToken>().HasIndex(x => x.TokenHash).IsUnique();

        foreach (var p in b.Model.GetEntityTypes().SelectMany(t => t.GetProperties()).Where(p => p.ClrType == typeof(decimal)))
        { p.SetPrecision(18); p.SetScale(4); }

        // (dependent, parent) pairs whose rows go with the parent; every other key restricts.
        var owned = new[]
        {
            (typeof(SalesOrderLine), typeof(SalesOrder)), (typeof(BomItem), typeof(Bom)), (typeof(OfferListLine), typeof(OfferList)),
            (typeof(HydroTestSpec), typeof(SalesOrderLine)), (typeof(HydroTestInstrument), typeof(HydroTestSpec)), (typeof(RefreshToken), typeof(User)),
        };
        foreach (var fk in b.Model.GetEntityTypes().SelectMany(t => t.GetForeignKeys()))
            fk.DeleteBehavior = owned.Contains((fk.DeclaringEntityType.ClrType, fk.PrincipalEntityType.ClrType))
                ? DeleteBehavior.Cascade : DeleteBehavior.Restrict;
    }

    public override Task<int> SaveChangesAsync(CancellationToken ct = default)
    {
        foreach (var e in ChangeTracker.Entries<BaseEntity>().Where(e => e.State == EntityState.Added))
        {
            if (e.Entity.CreatedAt == default) e.Entity.CreatedAt = DateTime.UtcNow;
            e.Entity.CreatedBy ??= current.UserId;
        }
        return base.SaveChangesAsync(ct);
    }
}
