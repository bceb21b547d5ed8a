/*
 * Reads and writes bills of materials through the database context given to the constructor.
 * Listing and fetching load each BOM with its items and their parts without tracking, count the
 * sales order lines that point at it, and hand both to ToDto. SaveAsync checks the request before
 * any query, then adds a new BOM or replaces the items of a loaded one, clears other defaults,
 * saves, and reloads the result through GetAsync. DeleteAsync checks for referencing order lines
 * before it removes anything.
 */
using Talvetix.Application.Abstractions;
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Domain.Entities;
using Talvetix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Talvetix.Infrastructure.Services;

public class BomService(AppDbContext db)
{
    public async Task<List<BomDto>> ListAsync(bool includeInactive, CancellationToken ct)
    {
        // Sorting descending on the flag puts default BOMs first, then sorts by name.
        var boms = await db.Boms.AsNoTracking()
            .Include(x => x.Items).ThenInclude(i => i.Part)
            .Where(b => includeInactive || b.IsActive)
            .OrderByDescending(b => b.IsDefault)
            .ThenBy(b => b.Name)
            .ToListAsync(ct);

        // Usage is counted by one grouped query, so a BOM with no order lines is missing from the
        // dictionary and GetValueOrDefault gives it 0.
        var usage = await db.SalesOrderLines.Where(l => l.BomId != null)
            .GroupBy(l => l.BomId!.Value)
            .Select(g => new { BomId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.BomId, x => x.Count, ct);

        return boms.Select(b => ToDto(b, usage.GetValueOrDefault(b.Id))).ToList();
    }

    public async Task<BomDto> GetAsync(int id, CancellationToken ct)
    {
        var b = await db.Boms.AsNoTracking()
            .Include(x => x.Items).ThenInclude(i => i.Part)
            .FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw AppException.NotFound("BOM");
        var usage = await db.SalesOrderLines.CountAsync(l => l.BomId == id, ct);
        return ToDto(b, usage);
    }

    public async Task<BomDto> SaveAsync(int? id, SaveBomRequest r, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(r.Code) || string.IsNullOrWhiteSpace(r.Name))
            throw new AppException("Code and name are required.");
        if (r.Items == null || r.Items.Count == 0)
            throw new AppException("Add at least one part to the BOM.");
        // Duplicates must be rejected here because the part lookup below compares distinct matches
        // with the id count; for example, ids [5, 5] would find one part against two ids.
        if (r.Items.GroupBy(i => i.PartId).Any(g => g.Count() > 1))
            throw new AppException("A part can appear only once in a BOM.");
        if (r.Items.Any(i => i.QtyPerValve <= 0))
            throw new AppException("Quantity per valve must be greater than zero.");

        // validate parts
        var partIds = r.Items.Select(i => i.PartId).ToList();
        var parts = await db.Parts.Where(p => partIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        // With duplicates already excluded, a count mismatch means at least one id matched no
        // part.
        if (parts.Count != partIds.Count) throw new AppException("One of the parts no longer exists.");

        // dependency check: prerequisite must be part of the same BOM
        foreach (var p in parts.Values.Where(p => p.PrerequisitePartId.HasValue))
        {
            // Each part's direct prerequisite must be among the submitted ids; the prerequisite is
            // loaded only to name it in the error.
            if (!partIds.Contains(p.PrerequisitePartId!.Value))
            {
                var pre = await db.Parts.AsNoTracking().FirstAsync(x => x.Id == p.PrerequisitePartId, ct);
                throw new AppException($"'{p.Name}' needs '{pre.Name}' in the same BOM.");
            }
        }

        Bom bom;
        if (id is null)
        {
            bom = new Bom();
            db.Boms.Add(bom);
        }
        else
        {
            bom = await db.Boms.Include(b => b.Items).FirstOrDefaultAsync(b => b.Id == id, ct)
                ?? throw AppException.NotFound("BOM");
            // Old items are deleted and rebuilt from the request, so item ids change on every
            // save.
            db.BomItems.RemoveRange(bom.Items);
            bom.Items = new List<BomItem>();
        }

        bom.Code = r.Code.Trim().ToUpperInvariant();
        bom.Name = r.Name.Trim();
        bom.ValveType = r.ValveType?.Trim();
        bom.Description = r.Description?.Trim();
        bom.IsActive = r.IsActive;
        bom.IsDefault = r.IsDefault;

        // A sort order of zero or less falls back to position times ten; for example, the third
        // item becomes 30.
        bom.Items = r.Items.Select((i, idx) => new BomItem
        {
            PartId = i.PartId,
            QtyPerValve = i.QtyPerValve,
            RequiredForHydro = i.RequiredForHydro,
            SortOrder = i.SortOrder > 0 ? i.SortOrder : (idx + 1) * 10
        }).ToList();

        // only one default
        // The clearing and the save share one transaction, so a failed save keeps the old default.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        if (r.IsDefault)
        {
            // For a new BOM the filter compares with 0, so every stored default is cleared. The
            // update runs in the database at once, before SaveChangesAsync.
            await db.Boms.Where(b => b.Id != (id ?? 0) && b.IsDefault)
                .ExecuteUpdateAsync(s => s.SetProperty(b => b.IsDefault, false), ct);
        }

        // A unique violation from the database becomes a conflict error. Because codes are
        // uppercased first, "abc" and "ABC" collide.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateException ex) when (DbErrors.IsUniqueViolation(ex))
        { throw AppException.Conflict("A BOM with this code already exists."); }
        await tx.CommitAsync(ct);

        // SaveChangesAsync sets the id of a new BOM, and the reload adds part names and usage.
        return await GetAsync(bom.Id, ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct)
    {
        if (await db.SalesOrderLines.AnyAsync(l => l.BomId == id, ct))
            throw AppException.Conflict("This BOM is used by sales order lines. Mark it inactive instead.", "in_use");
        var b = await db.Boms.FirstOrDefaultAsync(b => b.Id == id, ct) ?? throw AppException.NotFound("BOM");
        db.Boms.Remove(b);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Items are returned in SortOrder. An item without a loaded part gets an empty name and code
    /// and the RawMaterial category.
    /// </summary>
    private static BomDto ToDto(Bom b, int usage) => new(
        b.Id, b.Code, b.Name, b.ValveType, b.Description, b.IsDefault, b.IsActive, usage,
        b.Items.OrderBy(i => i.SortOrder).Select(i => new BomItemDto(
            i.Id, i.PartId, i.Part?.Name ?? "", i.Part?.Code ?? "", i.Part?.Category ?? PartCategory.RawMaterial,
            i.QtyPerValve, i.RequiredForHydro, i.SortOrder)).ToList());
}
