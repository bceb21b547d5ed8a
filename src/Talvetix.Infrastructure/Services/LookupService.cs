/*
 * The reference lists the entry forms pick from, active records only, in one call.
 */
using Microsoft.EntityFrameworkCore;
using Talvetix.Application.DTOs;
using Talvetix.Infrastructure.Persistence;

namespace Talvetix.Infrastructure.Services;

public class LookupService(AppDbContext db, PartService parts)
{
    public async Task<LookupsDto> GetAsync(CancellationToken ct) => new(
        await db.Customers.Where(x => x.IsActive).OrderBy(x => x.Name).Select(x => new LookupItem(x.Id, x.Name, x.Code, null)).ToListAsync(ct),
        await db.Suppliers.Where(x => x.IsActive).OrderBy(x => x.Name).Select(x => new LookupItem(x.Id, x.Name, x.Code, null)).ToListAsync(ct),
        await parts.ListAsync(false, ct),
        await db.Boms.Where(x => x.IsActive).OrderByDescending(x => x.IsDefault).ThenBy(x => x.Name).Select(x => new LookupItem(x.Id, x.Name, x.Code, null)).ToListAsync(ct),
        await db.MaterialGrades.Where(x => x.IsActive).OrderBy(x => x.Name).Select(x => new LookupItem(x.Id, x.Name, null, null)).ToListAsync(ct),
        await db.ValveSizes.Where(x => x.IsActive).OrderBy(x => x.SortOrder).Select(x => new LookupItem(x.Id, x.Name, null, null)).ToListAsync(ct),
        await db.PressureClasses.Where(x => x.IsActive).OrderBy(x => x.SortOrder).Select(x => new LookupItem(x.Id, x.Name, null, null)).ToListAsync(ct),
        await db.QualityEngineers.Where(x => x.IsActive).OrderBy(x => x.Name).Select(x => new LookupItem(x.Id, x.Name, null, x.Designation)).ToListAsync(ct),
        await db.TpiMembers.Where(x => x.IsActive).OrderBy(x => x.Name).Select(x => new LookupItem(x.Id, x.Name, null, x.Agency)).ToListAsync(ct),
        await db.RemarkTemplates.Where(x => x.IsActive).OrderBy(x => x.Category).ThenBy(x => x.SortOrder)
            .Select(x => new RemarkTemplateLookup(x.Id, x.Category, x.Title, x.Lines)).ToListAsync(ct),
        await db.Instruments.Where(x => x.IsActive).OrderBy(x => x.Kind).ThenBy(x => x.SerialNo)
            .Select(x => new InstrumentLookup(x.Id, x.Kind, x.SerialNo, x.Range ?? "", x.DueDate)).ToListAsync(ct));
}
