/*
 * Handles sales orders through the EF Core context: paged search, detail, create/update, delete
 * and two kinds of progress figures. ListAsync fetches one page of orders and then asks
 * ProgressPctAsync for just those ids. SaveAsync checks the request, changes the tracked order and
 * its lines, saves, and then calls GetAsync so the caller gets back the stored state. Progress is
 * measured in part quantities: an order quantity is multiplied by BOM quantity-per-valve and
 * compared against heat-entry quantities.
 */
using Talvetix.Application.Abstractions;
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Domain.Entities;
using Talvetix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Talvetix.Infrastructure.Services;

public class SalesOrderService(AppDbContext db)
{
    public async Task<PagedResult<SalesOrderListItem>> ListAsync(string? search, SalesOrderStatus? status, int? customerId,
        int page, int pageSize, CancellationToken ct)
    {
        var q = db.SalesOrders.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term produced by Like.Term is matched against lowercased order number, customer
            // name, PO number, project title and any line description; null PO or title count as
            // empty text.
            var s = Like.Term(search);
            q = q.Where(x =>
                x.SoNumber.ToLower().Contains(s) ||
                x.Customer.Name.ToLower().Contains(s) ||
                (x.CustomerPoNo ?? "").ToLower().Contains(s) ||
                (x.ProjectTitle ?? "").ToLower().Contains(s) ||
                x.Lines.Any(l => l.Description.ToLower().Contains(s)));
        }
        if (status.HasValue) q = q.Where(x => x.Status == status);
        if (customerId.HasValue) q = q.Where(x => x.CustomerId == customerId);

        // The total is counted before paging, so it covers every matching order and not just the
        // page returned.
        var total = await q.CountAsync(ct);
        // Page is zero-based and a negative page counts as 0. For example, page 2 with pageSize 50
        // skips 100 rows, and a pageSize of 500 is cut to 200.
        pageSize = Math.Clamp(pageSize, 1, 200);
        // Newest orders come first. TotalQty casts to a nullable type so an order with no lines
        // sums to 0 instead of failing. Offers counts every offer list for the order except
        // cancelled ones.
        var rows = await q.OrderByDescending(x => x.CreatedAt)
            .Skip(Math.Max(0, page) * pageSize).Take(pageSize)
            .Select(x => new
            {
                x.Id, x.SoNumber, CustomerName = x.Customer.Name, x.CustomerPoNo, x.DocDate, x.ProjectTitle, x.EndClient,
                LineCount = x.Lines.Count,
                TotalQty = x.Lines.Sum(l => (decimal?)l.OrderQty) ?? 0,
                x.Status, x.Source, x.CreatedAt,
                Offers = db.OfferLists.Count(o => o.SalesOrderId == x.Id && o.Status != OfferStatus.Cancelled),
            }).ToListAsync(ct);

        // Progress per sales order: approved heat-number qty against ordered part qty.
        var progress = await ProgressPctAsync(rows.Select(r => r.Id).ToList(), ct);
        // An order with no lines has no entry in the progress map, so it shows 0.
        var items = rows.Select(r => new SalesOrderListItem(r.Id, r.SoNumber, r.CustomerName, r.CustomerPoNo, r.DocDate, r.ProjectTitle,
            r.EndClient, r.LineCount, r.TotalQty, r.Status, r.Source, progress.GetValueOrDefault(r.Id), r.Offers, r.CreatedAt)).ToList();
        return new PagedResult<SalesOrderListItem>(items, total);
    }

    /// <summary>Progress (0-100) for the given sales orders: approved heat-number qty against the ordered
    /// part qty (order qty × the total qty per valve of the line's BOM), capped per line. An order
    /// with no BOM quantity reports 0.</summary>
    public async Task<Dictionary<int, int>> ProgressPctAsync(List<int> salesOrderIds, CancellationToken ct)
    {
        // BomQty is the total of QtyPerValve over every item of the line's BOM. A line with no BOM
        // gets 0 and so adds nothing to either side of the ratio.
        var lines = await db.SalesOrderLines.AsNoTracking()
            .Where(l => salesOrderIds.Contains(l.SalesOrderId))
            .Select(l => new { l.Id, l.SalesOrderId, l.OrderQty, BomQty = l.Bom == null ? 0m : l.Bom!.Items.Sum(i => i.QtyPerValve) })
            .ToListAsync(ct);
        var lineIds = lines.Select(l => l.Id).ToList();

        // Only heat entries with Completed status count toward progress, and their quantities are
        // summed per line.
        var done = await db.HeatEntries.AsNoTracking()
            .Where(h => lineIds.Contains(h.SalesOrderLineId) && h.Status == HeatStatus.Completed)
            .GroupBy(h => h.SalesOrderLineId)
            .Select(g => new { g.Key, Qty = g.Sum(h => h.Qty) })
            .ToDictionaryAsync(x => x.Key, x => x.Qty, ct);

        return lines.GroupBy(l => l.SalesOrderId)
            .ToDictionary(g => g.Key, g =>
            {
                var total = g.Sum(l => l.OrderQty * l.BomQty);
                // The cap is applied per line, so extra approved quantity on one line cannot make up
                // for a shortfall on another. Example: line A is 10 × 3 = 30 with 35 approved, which
                // counts as 30. Line B is 5 × 2 = 10 with 4 approved. That gives 34 of 40, which
                // rounds to 85.
                var doneTotal = g.Sum(l => Math.Min(done.GetValueOrDefault(l.Id), l.OrderQty * l.BomQty));
                // When the ordered total is zero or less the result is 0, which avoids dividing by
                // zero.
                return total <= 0 ? 0 : (int)Math.Round(doneTotal * 100m / total);
            });
    }

    /// <summary>
    /// Throws NotFound for an unknown id. Lines are returned sorted by SlNo.
    /// </summary>
    public async Task<SalesOrderDto> GetAsync(int id, CancellationToken ct)
    {
        var so = await db.SalesOrders.AsNoTracking()
            .Include(x => x.Customer)
            .Include(x => x.Lines).ThenInclude(l => l.Bom)
            .FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw AppException.NotFound("Sales order");

        var lineIds = so.Lines.Select(l => l.Id).ToList();
        // These are counts of heat entries of any status, not quantity sums. The finished-goods
        // query below counts rows the same way.
        var heat = await db.HeatEntries.AsNoTracking()
            .Where(h => lineIds.Contains(h.SalesOrderLineId))
            .GroupBy(h => h.SalesOrderLineId)
            .Select(g => new { g.Key, C = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.C, ct);
        var fg = await db.ValveFgEntries.AsNoTracking()
            .Where(h => lineIds.Contains(h.SalesOrderLineId))
            .GroupBy(h => h.SalesOrderLineId)
            .Select(g => new { g.Key, C = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.C, ct);

        // A missing customer is shown as an empty name.
        return new SalesOrderDto(so.Id, so.SoNumber, so.CustomerId, so.Customer?.Name ?? "", so.CustomerPoNo, so.DocDate, so.InspectionLotNo, so.SaDummyPoNo, so.ProjectTitle,
            so.ItpNo, so.ItpClause, so.EndClient, so.Remarks, so.Status, so.Source, so.CreatedAt,
            so.Lines.OrderBy(l => l.SlNo).Select(l => new SalesOrderLineDto(l.Id, l.SlNo, l.PoSlNo, l.Description, l.GadRefNo,
                l.DataSheetNo, l.TagNo, l.Size, l.PressureClass, l.MaterialGrade, l.OrderQty, l.BomId, l.Bom?.Name,
                heat.GetValueOrDefault(l.Id), fg.GetValueOrDefault(l.Id))).ToList());
    }

    /// <summary>
    /// A null id creates a new order; any other id updates that order.
    /// </summary>
    public async Task<SalesOrderDto> SaveAsync(int? id, SaveSalesOrderRequest r, CancellationToken ct)
    {
        var soNo = (r.SoNumber ?? "").Trim();
        if (soNo.Length == 0) throw new AppException("Sales order number is required.");

        if (!await db.Customers.AnyAsync(c => c.Id == r.CustomerId, ct)) throw new AppException("Select a customer.");
        // The number is checked after trimming. When updating, the order's own row is left out of
        // the duplicate check.
        if (await db.SalesOrders.AnyAsync(s => s.SoNumber == soNo && s.Id != (id ?? 0), ct))
            throw AppException.Conflict($"Sales order {soNo} already exists.");

        var lines = r.Lines ?? [];
        if (lines.Count == 0) throw new AppException("Add at least one line item.");
        // All validation runs before any entity is added or changed.
        if (lines.GroupBy(l => l.SlNo).Any(g => g.Count() > 1)) throw new AppException("Sales order SL.NO must be unique.");
        if (lines.Any(l => l.SlNo <= 0)) throw new AppException("Sales order SL.NO must be a positive number.");
        if (lines.Any(l => l.OrderQty <= 0)) throw new AppException("Order quantity must be greater than zero.");
        if (lines.Any(l => string.IsNullOrWhiteSpace(l.Description)))
            throw new AppException("Every line needs a part description / valve catalogue.");

        // Default BOM, linked to lines when none is picked.
        var defaultBomId = await db.Boms.Where(b => b.IsDefault && b.IsActive).Select(b => (int?)b.Id).FirstOrDefaultAsync(ct);

        // defaultBomId is null when there is no BOM that is both default and active.
        SalesOrder so;
        if (id == null)
        {
            // An order created here is always marked as a Manual source.
            so = new SalesOrder { Source = SalesOrderSource.Manual };
            db.SalesOrders.Add(so);
        }
        else
        {
            // Lines are loaded so that request lines can be matched by Id and any lines missing
            // from the request can be found.
            so = await db.SalesOrders.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw AppException.NotFound("Sales order");

            // Lines left out of the request are removed, unless they are already in use.
            var keep = lines.Where(l => l.Id.HasValue).Select(l => l.Id!.Value).ToHashSet();
            foreach (var removed in so.Lines.Where(l => !keep.Contains(l.Id)).ToList())
            {
                // A left-out line with a heat entry, a finished-goods entry or an offer list stops
                // the whole save. The exception is thrown before SaveChangesAsync, so lines
                // already marked for removal are not saved.
                if (await db.HeatEntries.AnyAsync(h => h.SalesOrderLineId == removed.Id, ct)
                    || await db.ValveFgEntries.AnyAsync(v => v.SalesOrderLineId == removed.Id, ct)
                    || await db.OfferLists.AnyAsync(o => o.SalesOrderLineId == removed.Id, ct))
                    throw AppException.Conflict($"Line {removed.SlNo} already has heat numbers or offers and cannot be removed.");
                db.SalesOrderLines.Remove(removed);
            }
        }

        so.SoNumber = soNo;
        so.CustomerId = r.CustomerId;
        so.CustomerPoNo = r.CustomerPoNo?.Trim();
        so.DocDate = r.DocDate;
        so.InspectionLotNo = r.InspectionLotNo?.Trim();
        so.SaDummyPoNo = r.SaDummyPoNo?.Trim();
        so.ProjectTitle = r.ProjectTitle?.Trim();
        so.ItpNo = r.ItpNo?.Trim();
        so.ItpClause = r.ItpClause?.Trim();
        so.EndClient = r.EndClient?.Trim();
        so.Remarks = r.Remarks?.Trim();
        so.Status = r.Status;

        foreach (var l in lines)
        {
            // A request Id that does not match a line of this order is treated as a new line.
            var line = l.Id == null ? null : so.Lines.FirstOrDefault(x => x.Id == l.Id);
            if (line == null)
            {
                line = new SalesOrderLine();
                so.Lines.Add(line);
            }
            else
            {
                var heat = await db.HeatEntries.Where(h => h.SalesOrderLineId == line.Id)
                    .GroupBy(h => h.PartId).Select(g => new { PartId = g.Key, Qty = g.Sum(h => h.Qty) }).ToListAsync(ct);
                // Each part's per-valve factor is its own QtyPerValve on the BOM. It is 1 when the
                // line has no BOM or the part is not on it.
                var bomQty = line.BomId == null ? new Dictionary<int, decimal>()
                    : await db.BomItems.Where(i => i.BomId == line.BomId).ToDictionaryAsync(i => i.PartId, i => i.QtyPerValve, ct);
                // Example: if OrderQty is cut to 4 and the part's factor is 2, the limit is 8. A
                // part with heat entries totalling 10 then rejects the change.
                var over = heat.FirstOrDefault(h => h.Qty > l.OrderQty * bomQty.GetValueOrDefault(h.PartId, 1m));
                if (over != null)
                    throw AppException.Conflict($"Line {line.SlNo}: heat numbers for {over.Qty:0.##} are already entered, so the quantity cannot go below that.");
            }
            line.SlNo = l.SlNo;
            line.PoSlNo = l.PoSlNo;
            line.Description = l.Description.Trim();
            line.GadRefNo = l.GadRefNo?.Trim();
            line.DataSheetNo = l.DataSheetNo?.Trim();
            line.TagNo = l.TagNo?.Trim();
            // When Size is left empty, it is worked out from the description.
            line.Size = string.IsNullOrWhiteSpace(l.Size) ? ValveText.SizeFromDescription(l.Description) : l.Size.Trim();
            line.PressureClass = l.PressureClass?.Trim();
            line.MaterialGrade = l.MaterialGrade?.Trim();
            line.OrderQty = l.OrderQty;
            // A BOM given in the request is used first, then the line's current BOM, then the
            // default. So a BOM is never cleared through this path.
            line.BomId = l.BomId ?? line.BomId ?? defaultBomId;
        }

        // A unique-index violation reported by the database is turned into the same Conflict the
        // earlier checks give.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateException ex) when (DbErrors.IsUniqueViolation(ex))
        { throw AppException.Conflict("Sales order number or line SL.NO already exists."); }
        // The order is reloaded so that the result holds the new ids and the current heat and
        // finished-goods counts.
        return await GetAsync(so.Id, ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct)
    {
        var so = await db.SalesOrders.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct)
                 ?? throw AppException.NotFound("Sales order");
        var lineIds = so.Lines.Select(l => l.Id).ToList();
        // Offer lists of any status block deletion, including cancelled ones that ListAsync does
        // not count. The "in_use" code goes with the Conflict.
        if (await db.HeatEntries.AnyAsync(h => lineIds.Contains(h.SalesOrderLineId), ct)
            || await db.ValveFgEntries.AnyAsync(h => lineIds.Contains(h.SalesOrderLineId), ct)
            || await db.OfferLists.AnyAsync(o => o.SalesOrderId == id, ct))
            throw AppException.Conflict("This sales order already has heat numbers or offer lists. Close it instead of deleting.", "in_use");
        db.SalesOrders.Remove(so);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Per BOM-part progress across a sales order's lines: ordered qty (order qty × the part's
    /// qty per valve on the line's BOM) and the heat-number qty entered for it, in total and per status.
    /// A part with no ordered qty and no heat numbers is left out.</summary>
    public async Task<List<PartProgressDto>> PartProgressAsync(int id, CancellationToken ct)
    {
        // Items is null for a line with no BOM, and such a line adds no ordered quantity.
        var lines = await db.SalesOrderLines.AsNoTracking()
            .Where(l => l.SalesOrderId == id)
            .Select(l => new
            {
                l.Id, l.OrderQty,
                Items = l.Bom == null ? null : l.Bom!.Items.Select(i => new { i.PartId, i.QtyPerValve }).ToList()
            }).ToListAsync(ct);
        var lineIds = lines.Select(l => l.Id).ToList();

        // Only parts in the RawMaterial category are reported, in SortOrder. Heat entries for parts
        // outside this category never show up.
        var parts = await db.Parts.AsNoTracking()
            .Where(p => p.Category == PartCategory.RawMaterial).OrderBy(p => p.SortOrder).ToListAsync(ct);

        // All statuses are loaded once and split per part in memory.
        var heat = await db.HeatEntries.AsNoTracking()
            .Where(h => lineIds.Contains(h.SalesOrderLineId))
            .Select(h => new { h.PartId, h.Status, h.Qty })
            .ToListAsync(ct);

        var result = new List<PartProgressDto>();
        foreach (var p in parts)
        {
            // Ordered qty = order qty × the BOM's qty-per-valve of this part, on the line's BOM.
            var ordered = lines.Sum(l => l.Items == null ? 0m
                : l.Items.Where(i => i.PartId == p.Id).Sum(i => i.QtyPerValve * l.OrderQty));
            var entries = heat.Where(e => e.PartId == p.Id).ToList();
            if (ordered == 0 && entries.Count == 0) continue;   // part not in any BOM and nothing received yet

            // The total adds up every entry for the part, and the four status sums split it by
            // status.
            result.Add(new PartProgressDto(p.Id, p.Name, p.ShortName, ordered,
                entries.Sum(e => e.Qty),
                entries.Where(e => e.Status == HeatStatus.NotStarted).Sum(e => e.Qty),
                entries.Where(e => e.Status == HeatStatus.Offered).Sum(e => e.Qty),
                entries.Where(e => e.Status == HeatStatus.Completed).Sum(e => e.Qty),
                entries.Where(e => e.Status == HeatStatus.Rejected).Sum(e => e.Qty)));
        }
        return result;
    }
}
