/*
 * Builds the database and fills it with starting data in a fixed order: SeedAsync creates the
 * schema, adds the company header and users, loads reference lists from an embedded JSON resource,
 * then creates parts and two bills of material, and finally adds optional demo orders. Each stage
 * runs only when its guard table is empty, so a second run skips any stage whose table already
 * holds rows. The parts stage looks up remark templates written by the reference stage. The demo
 * stage needs the default BOM, suppliers, engineers and TPI members from earlier stages, so the
 * call order in SeedAsync matters. Demo orders, heat entries and offers go through the
 * application's sales-order, heat-entry and offer services rather than direct inserts.
 * GrantServiceAccountAsync is a separate entry point that gives a Windows account db_owner rights
 * on SQL Server.
 */
using System.Reflection;
using System.Text.Json;
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Domain.Entities;
using Talvetix.Infrastructure.Security;
using Talvetix.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Talvetix.Infrastructure.Persistence.Seed;

/// Seeds the demo deployment: reference data (from the embedded master-seed), an admin
/// + demo users, a plug-valve Bill of Material and a small batch of sales orders worked
/// through heat entries and offers.
public class DbSeeder
{
    /// <summary>
    /// Every stage writes through this context, and SaveChangesAsync runs between stages so
    /// generated ids exist before later stages query them.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly IConfiguration _config;
    /// <summary>
    /// Used only to open a scope that supplies the services for the demo stage.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<DbSeeder> _log;

    public DbSeeder(AppDbContext db, IConfiguration config, IServiceProvider services, ILogger<DbSeeder> log)
    { _db = db; _config = config; _services = services; _log = log; }

    /// <summary>
    /// Runs each seeding stage behind its own emptiness check and passes ct through to every
    /// database call.
    /// </summary>
    public async Task SeedAsync(CancellationToken ct = default)
    {
        // Creates the database and schema from the model when they are absent and otherwise leaves
        // them alone; it doesn't apply migrations.
        await _db.Database.EnsureCreatedAsync(ct);

        // the company header block
        if (!await _db.CompanySettings.AnyAsync(ct))
        {
            // Only the address is set; every other setting keeps the default from CompanySetting.
            _db.CompanySettings.Add(new CompanySetting
            {
                Address = "Industrial Estate, Example City"
            });
        }

        // an admin always exists
        if (!await _db.Users.AnyAsync(ct))
        {
            // The configured email is trimmed and lower-cased, so surrounding spaces and capitals
            // in the setting never reach the stored value; the fallback applies only when the key
            // is missing.
            var adminEmail = (_config["Seed:AdminEmail"] ?? "admin@demo.example").Trim().ToLowerInvariant();
            // Only the hash of this password is put on the entity.
            var adminPassword = _config["Seed:AdminPassword"] ?? "Admin@1234";
            _db.Users.Add(new User
            {
                FullName = "QA Administrator", Email = adminEmail, PasswordHash = Passwords.Hash(adminPassword),
                Role = UserRole.Admin, Designation = "Admin"
            });
            // GetValue falls back to true when the key is absent, so demo users are added unless
            // Seed:DemoData is explicitly false. They are only added together with the first
            // admin, never to a database that already has users.
            if (_config.GetValue("Seed:DemoData", true))
            {
                _db.Users.Add(new User { FullName = "Demo QA Engineer", Email = "qa@demo.example",
                    PasswordHash = Passwords.Hash("Qa@12345"), Role = UserRole.QaEngineer, Designation = "QA Engineer" });
                _db.Users.Add(new User { FullName = "Data Entry Desk", Email = "entry@demo.example",
                    PasswordHash = Passwords.Hash("Entry@123"), Role = UserRole.DataEntry, Designation = "Planning" });
            }
        }
        // One save commits the company header and the users together, before the master stage
        // checks for suppliers.
        await _db.SaveChangesAsync(ct);

        // master lists
        if (!await _db.Suppliers.AnyAsync(ct)) await SeedMastersAsync(ct);

        // parts + BOMs
        if (!await _db.Parts.AnyAsync(ct)) await SeedPartsAndBomAsync(ct);

        // demo transactions
        var demo = _config.GetValue("Seed:DemoData", true) && !await _db.SalesOrders.AnyAsync(ct);
        // demo is false when the flag is off or when any sales order exists, so demo transactions
        // are added only while the order table is empty.
        if (demo)
        {
            // A failure anywhere in the demo stage is logged as a warning and not rethrown, so the
            // earlier stages stay in place and SeedAsync still returns normally.
            try { await SeedDemoAsync(ct); }
            catch (Exception ex) { _log.LogWarning(ex, "Demo data could not be seeded"); }
        }
    }

    // ───────────────────────── reference data ─────────────────────────

    private record SeedFile(
        List<SeedSupplier> Suppliers, List<SeedEngineer> Engineers, List<string> Tpi,
        List<string> Sizes, List<string> Classes, List<SeedRemark> RmoRemarks, List<SeedRemark> HydroRemarks);
    /// <summary>
    /// One supplier entry in the embedded JSON; its trimmed Code is the key used for de-duplication
    /// in SeedMastersAsync.
    /// </summary>
    private record SeedSupplier(string Code, string Name);
    private record SeedEngineer(string Name, string Designation);
    /// <summary>
    /// A remark template whose text arrives as separate lines, which are later joined with newlines
    /// into one column.
    /// </summary>
    private record SeedRemark(string Title, List<string> Lines);

    /// Database-level permission for an app-pool identity / gMSA (IIS integrated Windows
    /// auth). Only applies to SQL Server with integrated security.
    public async Task GrantServiceAccountAsync(string account, CancellationToken ct = default)
    {
        // Returns at once for any other provider, because the T-SQL below is SQL Server specific.
        if (!_db.Database.IsSqlServer()) return;

        var cs = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(_db.Database.GetConnectionString());
        // With SQL authentication there is no Windows identity to map, so nothing is granted.
        if (!cs.IntegratedSecurity)
        {
            return;
        }
        // Doubling ] escapes the account for a bracketed identifier, so a]b is written as [a]]b].
        var name = account.Replace("]", "]]");
        // Doubling single quotes escapes the same account for the N'...' string literals passed to
        // SUSER_ID, SUSER_SID, USER_ID and IS_ROLEMEMBER.
        var lit = account.Replace("'", "''");
        // The login is created only when the server doesn't know the account yet, so repeated
        // calls don't fail here.
        await _db.Database.ExecuteSqlRawAsync(
            $"IF SUSER_ID(N'{lit}') IS NULL CREATE LOGIN [{name}] FROM WINDOWS;", ct);
        // Creates the database user only when no principal carries the login's SID, then adds it
        // to db_owner only if it isn't already a member. Each step is guarded, so the batch can be
        // run again.
        await _db.Database.ExecuteSqlRawAsync(
            $"IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE sid = SUSER_SID(N'{lit}')) " +
            $"CREATE USER [{name}] FOR LOGIN [{name}];" +
            $"IF USER_ID(N'{lit}') IS NOT NULL AND IS_ROLEMEMBER('db_owner', N'{lit}') = 0 " +
            $"ALTER ROLE db_owner ADD MEMBER [{name}];", ct);
        _log.LogInformation("Granted {Account} access to database {Db}", account, cs.InitialCatalog);
    }

    /// <summary>
    /// Loads the first manifest resource whose name ends in master-seed.json; First throws
    /// InvalidOperationException when no such resource is embedded.
    /// </summary>
    private static SeedFile ReadSeed()
    {
        var asm = Assembly.GetExecutingAssembly();
        var res = asm.GetManifestResourceNames().First(n => n.EndsWith("master-seed.json"));
        using var stream = asm.GetManifestResourceStream(res)!;
        // Case-insensitive matching lets lower-case JSON keys such as suppliers bind to record
        // parameters such as Suppliers.
        return JsonSerializer.Deserialize<SeedFile>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    /// <summary>
    /// Adds every reference list from a single SeedFile and commits them all with one save at the
    /// end.
    /// </summary>
    private async Task SeedMastersAsync(CancellationToken ct)
    {
        var seed = ReadSeed();
        // Entries are grouped by trimmed code and only the first of each group is kept, so 'S1'
        // and ' S1 ' yield one supplier that carries the first entry's name.
        foreach (var s in seed.Suppliers.GroupBy(x => x.Code.Trim()).Select(g => g.First())) // code is unique
            _db.Suppliers.Add(new Supplier { Code = s.Code.Trim(), Name = s.Name.Trim() });

        foreach (var e in seed.Engineers)
            _db.QualityEngineers.Add(new QualityEngineer { Name = e.Name.Trim(), Designation = e.Designation.Trim() });

        // Entries exactly equal to 'Name' are skipped; the check runs before trimming, so ' Name '
        // would still be added. Every TPI member gets the fixed agency 'TPI'.
        foreach (var t in seed.Tpi.Where(x => x != "Name"))
            _db.TpiMembers.Add(new TpiMember { Name = t.Trim(), Agency = "TPI" });

        var order = 0;
        // ++order * 10 gives sort orders 10, 20, 30 and so on in file order. The counter is reset
        // before each list, so every list starts at 10.
        foreach (var s in seed.Sizes) _db.ValveSizes.Add(new ValveSize { Name = s.Trim(), SortOrder = ++order * 10 });
        order = 0;
        foreach (var c in seed.Classes) _db.PressureClasses.Add(new PressureClass { Name = c.Trim(), SortOrder = ++order * 10 });

        order = 0;
        // RMO and hydro templates are numbered separately, so both categories start at 10.
        foreach (var r in seed.RmoRemarks)
            _db.RemarkTemplates.Add(new RemarkTemplate
            { Category = RemarkCategory.Rmo, Title = r.Title.Trim(), Lines = string.Join("\n", r.Lines), SortOrder = ++order * 10 });
        order = 0;
        foreach (var r in seed.HydroRemarks)
            _db.RemarkTemplates.Add(new RemarkTemplate
            { Category = RemarkCategory.Hydro, Title = r.Title.Trim(), Lines = string.Join("\n", r.Lines), SortOrder = ++order * 10 });

        // materials commonly ordered in this product line (editable in Masters)
        foreach (var grade in new[]
        {
            "ASTM A479 TY. 410", "ASTM A479 TY. 420", "ASTM A216 WCB", "ASTM A216 WCC", "ASTM A352 LCC",
            "ASTM A351 CF8M", "ASTM A105", "ASTM A350 LF2", "ASTM A182 F316", "ASTM A182 F51",
            "ASTM A193 B7 / A194 2H", "ASTM A320 L7 / A194 7", "INCONEL 625", "EN19", "SS 304", "SS 316"
        })
            _db.MaterialGrades.Add(new MaterialGrade { Name = grade });

        // the equipment every heat test depends on
        _db.Instruments.AddRange(
            new Instrument { Kind = InstrumentKind.PressureGauge, SerialNo = "PG-1021", Range = "0-400 bar",
                DueDate = DateOnly.FromDateTime(DateTime.Today.AddMonths(5)), Make = "Baumer" },
            new Instrument { Kind = InstrumentKind.PressureGauge, SerialNo = "PG-1022", Range = "0-400 bar",
                DueDate = DateOnly.FromDateTime(DateTime.Today.AddMonths(5)), Make = "Baumer" },
            new Instrument { Kind = InstrumentKind.PressureGauge, SerialNo = "PG-2040", Range = "0-1000 psi",
                DueDate = DateOnly.FromDateTime(DateTime.Today.AddMonths(2)), Make = "Wika" },
            new Instrument { Kind = InstrumentKind.Timer, SerialNo = "SW-0912", Range = "0-60 min",
                DueDate = DateOnly.FromDateTime(DateTime.Today.AddMonths(8)), Make = "Stopwatch" });

        // SeedPartsAndBomAsync reads RemarkTemplates, and those rows only exist in the database
        // after this save.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Creates the parts in two saves so the before-welding parts have ids for the after-welding
    /// parts to point at, then builds two BOMs from the component parts.
    /// </summary>
    private async Task SeedPartsAndBomAsync(CancellationToken ct)
    {
        var remarks = await _db.RemarkTemplates.AsNoTracking().ToListAsync(ct);
        // Returns the id of the first template whose title starts with the prefix, ignoring case,
        // or null when none does. RMO and hydro templates are searched together, in the order the
        // query returned them.
        int? RemarkId(string startsWith) => remarks.FirstOrDefault(r => r.Title.StartsWith(startsWith, StringComparison.OrdinalIgnoreCase))?.Id;

        var bodyBw = new Part { Code = "BODY-BW", Name = "Body - BW", ShortName = "Body-BW", RequiresMpi = true, RequiresRt = true, SortOrder = 10, Description = "Body before weld overlay", DefaultRemarkTemplateId = RemarkId("BODY-CASTINGS-CARBON STEEL-6") };
        var plugBw = new Part { Code = "PLUG-BW", Name = "Plug - BW", ShortName = "Plug-BW", RequiresMpi = true, SortOrder = 30, Description = "Plug before hard facing", DefaultRemarkTemplateId = RemarkId("PLUG-CARBON STEEL-6") };
        // These two parts are saved on their own first because BODY-AW and PLUG-AW need their
        // generated ids as PrerequisitePartId.
        _db.Parts.AddRange(bodyBw, plugBw);
        await _db.SaveChangesAsync(ct);

        var parts = new List<Part>
        {
            new() { Code = "BODY-AW", Name = "Body - AW", ShortName = "Body-AW", PrerequisitePartId = bodyBw.Id, FgRole = FgRole.Body, RequiresMpi = true, SortOrder = 20, Description = "Body after weld overlay (heat & MPI taken from Body - BW)", DefaultRemarkTemplateId = RemarkId("BODY - WELD OVERLAY") },
            new() { Code = "PLUG-AW", Name = "Plug - AW", ShortName = "Plug-AW", PrerequisitePartId = plugBw.Id, FgRole = FgRole.Plug, RequiresMpi = true, SortOrder = 40, Description = "Plug after hard facing (heat & MPI taken from Plug - BW)", DefaultRemarkTemplateId = RemarkId("PLUG - HARD FACING") },
            new() { Code = "COVER", Name = "Cover", ShortName = "Cover", FgRole = FgRole.Cover, RequiresMpi = true, SortOrder = 50, DefaultRemarkTemplateId = RemarkId("COVER-CASTINGS-CARBON STEEL-6") },
            new() { Code = "STEM", Name = "Stem", ShortName = "Stem", FgRole = FgRole.Stem, RequiresMpi = true, SortOrder = 60, DefaultRemarkTemplateId = RemarkId("STEM & EQ") },
            new() { Code = "EQ-RING", Name = "EQ. Ring", ShortName = "EQ.Ring", RequiresMpi = true, SortOrder = 70, DefaultRemarkTemplateId = RemarkId("STEM & EQ") },
            new() { Code = "DIAPHRAGM", Name = "Diaphragm", ShortName = "Diaphragm", RequiresMpi = true, SortOrder = 80, DefaultRemarkTemplateId = RemarkId("DIAPHRAGM") },
            new() { Code = "STUD-NUT", Name = "Stud, Nut", ShortName = "Stud, Nut", RequiresMpi = false, SortOrder = 90, DefaultRemarkTemplateId = RemarkId("STUD & NUT") },
            new() { Code = "VALVE-FG", Name = "Valve FG", ShortName = "Valve FG", Category = PartCategory.ValveFg, RequiresMpi = false, SortOrder = 100,
                Description = "Finished valve — offered for the hydro / pressure test" },
        };
        // VALVE-FG is the only part here in the ValveFg category, so the component query below keeps
        // it out of both BOMs.
        _db.Parts.AddRange(parts);
        await _db.SaveChangesAsync(ct);

        // BOM positions follow the parts' SortOrder values, not their insertion order.
        var components = await _db.Parts.Where(p => p.Category == PartCategory.RawMaterial)
            .OrderBy(p => p.SortOrder).ToListAsync(ct);

        // standard plug-valve BOM: what goes into a body-to-bonnet assembly for testing
        var studQty = new Dictionary<string, decimal> { ["STUD-NUT"] = 8 };
        // The standard BOM takes every component. STUD-NUT gets 8 per valve from studQty, and
        // every other part gets the fallback of 1. IsDefault marks this BOM as the one the demo
        // stage picks.
        _db.Boms.Add(new Bom
        {
            Code = "PLUG-STD", Name = "Plug Valve — Standard", ValveType = "Plug Valve", IsDefault = true,
            Description = "Body, plug (before / after welding), cover, stem, EQ ring, diaphragm and bolting",
            Items = components.Select((p, i) => new BomItem
            {
                PartId = p.Id, QtyPerValve = studQty.GetValueOrDefault(p.Code, 1), RequiredForHydro = true, SortOrder = (i + 1) * 10
            }).ToList()
        });
        // Leaves out every part that has a prerequisite. Where runs before the indexed Select, so
        // sort orders are renumbered 10, 20, 30 without gaps, and the second surviving part gets
        // 20 even though its own SortOrder is 30.
        _db.Boms.Add(new Bom
        {
            Code = "PLUG-NOWELD", Name = "Plug Valve — Without Overlay", ValveType = "Plug Valve",
            Description = "No weld overlay / hard facing stage",
            Items = components.Where(p => p.PrerequisitePartId == null).Select((p, i) => new BomItem
            {
                PartId = p.Id, QtyPerValve = studQty.GetValueOrDefault(p.Code, 1), RequiredForHydro = true, SortOrder = (i + 1) * 10
            }).ToList()
        });
        await _db.SaveChangesAsync(ct);
    }

    // ───────────────────────── demo transactions ─────────────────────────

    private async Task SeedDemoAsync(CancellationToken ct)
    {
        // The services are resolved from a scope created here, which is disposed when the method
        // returns.
        using var scope = _services.CreateScope();
        var so = scope.ServiceProvider.GetRequiredService<SalesOrderService>();
        var heat = scope.ServiceProvider.GetRequiredService<HeatEntryService>();
        var offers = scope.ServiceProvider.GetRequiredService<OfferService>();

        // FirstAsync throws when no BOM is marked default, and SeedAsync catches the exception.
        var bom = await _db.Boms.FirstAsync(b => b.IsDefault, ct);

        var contractor = new Customer { Code = "C0001", Name = "NORTHWIND BUILDERS LLC", Country = "Saudi Arabia" };
        var trader = new Customer { Code = "C0002", Name = "EASTWARD TRADING GROUP", Country = "Japan" };
        var registered = new Customer { Code = "C0003", Name = "DESERT PEAK HOLDINGS", Country = "Saudi Arabia" };
        _db.Customers.AddRange(contractor, trader, registered);
        // Saved first so the customers' generated ids can be passed in the sales-order requests.
        await _db.SaveChangesAsync(ct);

        // ── SO 626125: six lines, mixed sizes / materials ───────────────
        var lines = new[]
        {
            ("8\"HRG233CU(BY-INC6/PL-ST#6)SKYLINE-HARBOR", "626125-04 Rev.1", "VE-077242-20", "600", "ASTM A479 TY. 410", 10m),
            ("8\"HRG233C2(BY-INC6/PL-ST#6)SKYLINE-HARBOR", "626125-04 Rev.2", "VE-077242-22", "300", "ASTM A479 TY. 420", 6m),
            ("4\"HS%233C2(BY-INC6/PL-ST#6)SKYLINE-HARBOR", "626125-04 Rev.3", "VE-077242-26", "600", "ASTM A479 TY. 410", 2m),
            ("2\"HS%333C(BY-INCONEL)SKYLINE-HARBOR-NACE", "626125-04 Rev.4", "VE-077242-30", "900", "ASTM A479 TY. 420", 2m),
            ("2\"HS%333C(BY-INCONEL)SKYLINE-HARBOR-NACE", "626125-04 Rev.5", "VE-077242-38", "1500", "ASTM A479 TY. 410", 4m),
            ("4\"HSG333C(BY-INCONEL)SKYLINE-HARBOR-NACE", "626125-04 Rev.6", "VE-077242-33", "2500", "ASTM A479 TY. 420", 5m),
        };
        // Each tuple fills one line. SlNo and PoSlNo are 10 to 60 from the index, Item3 goes
        // to DataSheetNo, Item4 to PressureClass, and TagNo gets 'Tag No.' plus the position, for example
        // 'Tag No.3' for the third line. The returned order's lines drive the heat entries below.
        var order = await so.SaveAsync(null, new SaveSalesOrderRequest(
            SoNumber: "626125", CustomerId: contractor.Id, CustomerPoNo: "4510009845", DocDate: new DateOnly(2026, 7, 2),
            InspectionLotNo: "107000314048", SaDummyPoNo: "SKY-471-PVA-050022-A02", ProjectTitle: "SKYLINE TRANSFER PIPELINES PACKAGE 5B",
            ItpNo: "ITP-PLUG-626125-01 Rev.2", ItpClause: "4.1, 4.2, 4.3, 4.4, 4.5", EndClient: "HARBOR ENERGY", null,
            Status: SalesOrderStatus.InProgress, Lines: lines.Select((c, i) => new SaveSalesOrderLine(
                Id: null, SlNo: (i + 1) * 10, PoSlNo: (i + 1) * 10, Description: c.Item1,
                GadRefNo: c.Item2, DataSheetNo: c.Item3, TagNo: "Tag No." + (i + 1), Size: null,
                PressureClass: c.Item4, MaterialGrade: c.Item5, OrderQty: c.Item6, BomId: bom.Id)).ToList()), ct);

        // ── SO 627187: a small plug-valve order ────────────
        await so.SaveAsync(null, new SaveSalesOrderRequest(
            SoNumber: "627187", CustomerId: trader.Id, CustomerPoNo: "269776-Rev1", DocDate: new DateOnly(2026, 7, 2),
            InspectionLotNo: null, SaDummyPoNo: null, ProjectTitle: null, ItpNo: null, ItpClause: null,
            EndClient: "HARBOR ENERGY", null, Status: SalesOrderStatus.InProgress, Lines: new List<SaveSalesOrderLine>
            {
                new(null, 10, 10, "15 F51-6 SHELL LOCKABLE WREN ASSY W10100", null, null, null, null, null, null, 109m, bom.Id),
                new(null, 20, 20, "WRENCH/LA ASSY DN80 F51_52 304/304L", null, null, null, null, null, null, 12m, bom.Id),
                new(null, 30, 30, "10 F51-6 SHELL LOCKABLE WREN ASSY W10098", null, null, null, null, null, null, 4m, bom.Id),
            }), ct);

        // ── Component inspection: body / plug heat numbers, with offers ────────
        var partsByCode = await _db.Parts.AsNoTracking().ToDictionaryAsync(p => p.Code, ct);
        // Takes up to six supplier ids in id order. The modulo picks need at least one, and the
        // fixed indexes 2 and 3 need at least four.
        var supplierIdList = await _db.Suppliers.AsNoTracking().OrderBy(s => s.Id).Select(s => s.Id).Take(6).ToListAsync(ct);
        // This and the TPI lookup throw when their table is empty, which ends the demo stage with
        // a logged warning.
        var qa = await _db.QualityEngineers.AsNoTracking().OrderBy(q => q.Id).Select(q => q.Id).FirstAsync(ct);
        var tpi = await _db.TpiMembers.AsNoTracking().OrderBy(q => q.Id).Select(q => q.Id).FirstAsync(ct);
        // A single fixed test date is shared by every heat entry below.
        var heatDate = new DateOnly(2026, 7, 10);

        var bodyIds = new List<(int OrderLineId, int EntryId)>();
        var plugIds = new List<(int OrderLineId, int EntryId)>();
        // n and mtc advance by one per line. The first line gets body heat HT0097 with B5697, plug
        // HT0107 with B5717, cover HT0117 and stem HT0127. The offsets of 10 keep the four heat
        // series apart only while there are at most ten lines.
        var n = 97; var mtc = 5697;
        foreach (var line in order.Lines)
        {
            // Body - BW (full inspection)
            var bodyBw = await heat.SaveAsync(null, new SaveHeatEntryRequest(
                line.Id, partsByCode["BODY-BW"].Id, "HT" + n.ToString("0000"), "B" + mtc,
                RtNo: "RT" + (line.SlNo / 10).ToString("00"), HtbNo: null, ItpClass: "10",
                Qty: line.OrderQty, MaterialGrade: line.MaterialGrade,
                SupplierId: supplierIdList[(line.SlNo / 10) % supplierIdList.Count], SourceHeatEntryId: null, Remarks: null, EntryDate: heatDate), ct);
            // Only the entry id of each pair is read later, when these entries are attached to
            // offers.
            bodyIds.Add((line.Id, bodyBw.Entry.Id));

            // Plug - BW
            var plugBw = await heat.SaveAsync(null, new SaveHeatEntryRequest(
                line.Id, partsByCode["PLUG-BW"].Id, "HT" + (n + 10).ToString("0000"), "B" + (mtc + 20), null, null, "10", line.OrderQty,
                line.MaterialGrade, supplierIdList[(line.SlNo / 10 + 1) % supplierIdList.Count], null, null, EntryDate: heatDate), ct);
            plugIds.Add((line.Id, plugBw.Entry.Id));

            // Cover + Stem (only needed once per size, but cheap to add to all)
            await heat.SaveAsync(null, new SaveHeatEntryRequest(
                line.Id, partsByCode["COVER"].Id, "HT" + (n + 20).ToString("0000"), "M" + (15800 + line.SlNo), null, null, "10",
                line.OrderQty, line.MaterialGrade, supplierIdList[2], null, null, EntryDate: heatDate), ct);
            // Stem entries always use grade ASTM A479 TY. 410 and supplier index 3, whatever grade
            // the line itself has.
            await heat.SaveAsync(null, new SaveHeatEntryRequest(
                line.Id, partsByCode["STEM"].Id, "HT" + (n + 30).ToString("0000"), "M" + (16800 + line.SlNo), null, null, "10",
                line.OrderQty, "ASTM A479 TY. 410", supplierIdList[3], null, null, EntryDate: heatDate), ct);

            // The counters advance only after all four entries of a line are saved, so the four
            // entries of one line share the same n and mtc.
            n++; mtc++;
        }

        // Offers on lines 10 and 20: Body - BW and Plug - BW
        var line10 = order.Lines[0];
        // Indexes 0 and 1 stand for the lines numbered 10 and 20 only if SaveAsync returns the
        // lines in request order.
        var line20 = order.Lines[1];

        // Each offer carries a single heat entry, so its result is recorded against Lines[0]. This
        // offer leaves WithAnnexure false, and the second body offer sets it to true.
        var offerBody = await offers.CreateAsync(new CreateOfferRequest(OfferType.RawMaterial, line10.Id,
            partsByCode["BODY-BW"].Id, new DateOnly(2026, 7, 14), [bodyIds[0].EntryId],
            WithAnnexure: false, RemarkTemplateId: partsByCode["BODY-BW"].DefaultRemarkTemplateId, null,
            QualityEngineerId: qa, TpiMemberId: tpi), ct);
        await offers.RecordResultsAsync(offerBody.Id, new RecordResultsRequest([
            new OfferResultItem(offerBody.Lines[0].Id, OfferLineResult.Approved, new DateOnly(2026, 7, 16), null)]), ct);

        var offerBody2 = await offers.CreateAsync(new CreateOfferRequest(OfferType.RawMaterial, line20.Id,
            partsByCode["BODY-BW"].Id, new DateOnly(2026, 7, 15), [bodyIds[1].EntryId],
            WithAnnexure: true, RemarkTemplateId: partsByCode["BODY-BW"].DefaultRemarkTemplateId, null,
            QualityEngineerId: qa, TpiMemberId: tpi), ct);
        await offers.RecordResultsAsync(offerBody2.Id, new RecordResultsRequest([
            new OfferResultItem(offerBody2.Lines[0].Id, OfferLineResult.Approved, new DateOnly(2026, 7, 17), null)]), ct);

        // The plug offers pass no TPI member, unlike the body offers.
        var offerPlug = await offers.CreateAsync(new CreateOfferRequest(OfferType.RawMaterial, line10.Id,
            partsByCode["PLUG-BW"].Id, new DateOnly(2026, 7, 18), [plugIds[0].EntryId], false,
            partsByCode["PLUG-BW"].DefaultRemarkTemplateId, null, QualityEngineerId: qa, TpiMemberId: null), ct);
        await offers.RecordResultsAsync(offerPlug.Id, new RecordResultsRequest([
            new OfferResultItem(offerPlug.Lines[0].Id, OfferLineResult.Approved, new DateOnly(2026, 7, 20), null)]), ct);

        // a rejection on line 20's plug
        var offerPlug2 = await offers.CreateAsync(new CreateOfferRequest(OfferType.RawMaterial, line20.Id,
            partsByCode["PLUG-BW"].Id, new DateOnly(2026, 7, 21), [plugIds[1].EntryId], false,
            partsByCode["PLUG-BW"].DefaultRemarkTemplateId, null, QualityEngineerId: qa, TpiMemberId: null), ct);
        await offers.RecordResultsAsync(offerPlug2.Id, new RecordResultsRequest([
            new OfferResultItem(offerPlug2.Lines[0].Id, OfferLineResult.Rejected, new DateOnly(2026, 7, 22), "Surface defect on seating area")]), ct);
        // copy-from-source: Body - AW on line 10 takes its heat numbers from Body - BW, then gets offered
        await heat.CopyFromSourceAsync(new CopyFromSourceRequest(order.Id, partsByCode["BODY-AW"].Id, line10.Id), ct);
        var bodyAw = await _db.HeatEntries.AsNoTracking().FirstAsync(h => h.SalesOrderLineId == line10.Id && h.PartId == partsByCode["BODY-AW"].Id, ct);
        // Dated today with no recorded result, so this offer stays open.
        await offers.CreateAsync(new CreateOfferRequest(OfferType.RawMaterial, line10.Id, partsByCode["BODY-AW"].Id,
            DateOnly.FromDateTime(DateTime.Today), [bodyAw.Id], false,
            partsByCode["BODY-AW"].DefaultRemarkTemplateId, null, QualityEngineerId: qa, TpiMemberId: tpi), ct);

        // an in-progress component on line 10 cover — so one serial sits at a non-final stage
        var cover = await _db.HeatEntries.AsNoTracking().FirstAsync(h => h.SalesOrderLineId == line10.Id && h.PartId == partsByCode["COVER"].Id, ct);
        await offers.CreateAsync(new CreateOfferRequest(OfferType.RawMaterial, line10.Id, partsByCode["COVER"].Id,
            DateOnly.FromDateTime(DateTime.Today.AddDays(-2)), [cover.Id], true,
            partsByCode["COVER"].DefaultRemarkTemplateId, null, QualityEngineerId: qa, TpiMemberId: tpi), ct);
    }
}
