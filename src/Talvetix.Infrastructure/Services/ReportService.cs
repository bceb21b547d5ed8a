/*
 * Builds read-only report projections from the EF Core context for the status grid, heat details,
 * part progress, finished valves and the offer register. Each method filters a root set (sales
 * order lines, heat entries, valve FG entries or offer lists), caps it with Take, and projects in
 * the database. It then groups and shapes the result in memory into DTOs. Heat details and valve
 * FG run a second query over offer list lines for the ids just loaded, skip cancelled offers, and
 * join them in memory. The methods share only the injected context and need no call order.
 */
using Microsoft.EntityFrameworkCore;
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Domain.Entities;
using Talvetix.Infrastructure.Persistence;

namespace Talvetix.Infrastructure.Services;

/// <summary>
/// Queries backing the reporting module.
/// </summary>
public class ReportService
{
    private readonly AppDbContext _db;

    public ReportService(AppDbContext db) => _db = db;

    /// <summary>
    /// Status grid: the active valve part columns plus, for each SO line, one row per
    /// recorded occurrence — the nth heat entered for a part (oldest first) fills that
    /// part's cell on the nth row. A line with no heats still shows one empty row.
    /// </summary>
    public async Task<RmoStatusReport> RmoStatusAsync(int? salesOrderId, int? customerId, CancellationToken ct = default)
    {
        // These active valve parts become the grid columns. Heats for any other part are loaded
        // but never placed in a cell, because the cell loop only walks this list.
        var parts = await _db.Parts.AsNoTracking()
            .Where(p => p.IsActive && p.Category == PartCategory.RawMaterial)
            .OrderBy(p => p.SortOrder)
            .Select(p => new ReportPart(p.Id, p.Name, p.ShortName, p.RequiresMpi))
            .ToListAsync(ct);

        var lines = _db.SalesOrderLines.AsNoTracking();
        if (salesOrderId.HasValue) lines = lines.Where(l => l.SalesOrderId == salesOrderId.Value);
        if (customerId.HasValue) lines = lines.Where(l => l.SalesOrder!.CustomerId == customerId.Value);
        // The cap is applied after ordering, so once it bites, the lines of the oldest sales
        // orders are the ones dropped.
        var lineRows = await lines.OrderByDescending(l => l.SalesOrder!.CreatedAt).ThenBy(l => l.SlNo)
            .Take(salesOrderId.HasValue ? 2000 : 400)   // one SO at a time can be bigger than a portfolio page
            .Select(l => new { l.Id, l.SalesOrderId, l.SalesOrder!.SoNumber, l.SlNo, l.PoSlNo, l.Description, l.OrderQty })
            .ToListAsync(ct);
        var lineIds = lineRows.Select(l => l.Id).ToList();

        // Ordering by CreatedAt makes each part's heats oldest first, which the Skip(n) below
        // relies on to put the nth heat on the nth row.
        var heats = await _db.HeatEntries.AsNoTracking()
            .Where(h => lineIds.Contains(h.SalesOrderLineId))
            .OrderBy(h => h.CreatedAt)
            .Select(h => new { h.SalesOrderLineId, h.PartId, h.HeatNo, h.MpiNo, h.Status, h.ProcessDate })
            .ToListAsync(ct);

        var rows = new List<RmoStatusRow>();
        foreach (var l in lineRows)
        {
            var lineHeats = heats.Where(e => e.SalesOrderLineId == l.Id).ToList();
            // Row count is the largest number of heats any one part has on this line. For example,
            // body with 3 heats and stem with 1 gives 3 rows: row 0 holds body #1 and the stem,
            // and rows 1–2 hold body only. A line with no heats gets 0 from DefaultIfEmpty, which
            // Math.Max raises to 1.
            var maxEntries = Math.Max(1, lineHeats.GroupBy(e => e.PartId).Select(g => g.Count()).DefaultIfEmpty(0).Max());

            for (var n = 0; n < maxEntries; n++)
            {
                var cells = new Dictionary<int, StatusCell>();
                foreach (var p in parts)
                {
                    // When a part has fewer than n+1 heats, nothing is added, so that part's key
                    // is absent from the row's dictionary rather than mapped to an empty cell.
                    var h = lineHeats.Where(x => x.PartId == p.Id).Skip(n).FirstOrDefault();
                    if (h != null) cells[p.Id] = new StatusCell(h.HeatNo, h.MpiNo, h.Status, h.ProcessDate);
                }
                rows.Add(new RmoStatusRow(l.SalesOrderId, l.SoNumber, l.SlNo, l.PoSlNo, l.Description, l.OrderQty, cells));
            }
        }

        return new RmoStatusReport(parts, rows);
    }

    /// <summary>
    /// Filters heat entries and loads at most 5000. It merges entries that share SO, line, part,
    /// heat, MPI and status into one row, and attaches the non-cancelled offer numbers that used any
    /// of them.
    /// </summary>
    public async Task<List<HeatDetailRow>> HeatDetailAsync(int? salesOrderId, int? partId, HeatStatus? status,
        string? search, CancellationToken ct = default)
    {
        var q = _db.HeatEntries.AsNoTracking();
        if (salesOrderId.HasValue) q = q.Where(h => h.SalesOrderLine!.SalesOrderId == salesOrderId.Value);
        if (partId.HasValue) q = q.Where(h => h.PartId == partId.Value);
        if (status.HasValue) q = q.Where(h => h.Status == status.Value);
        // A null, empty or whitespace-only search applies no text filter.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = Like.Term(search);
            q = q.Where(h => h.HeatNo.ToLower().Contains(s) || (h.MpiNo ?? "").ToLower().Contains(s));
        }

        // No sort is applied before the cap; ordering happens in memory after grouping.
        var raw = await q.Take(5000).Select(h => new
        {
            h.Id,
            SoNumber = h.SalesOrderLine!.SalesOrder!.SoNumber,
            h.SalesOrderLine.SlNo,
            h.SalesOrderLine.PoSlNo,
            PartName = h.Part!.Name,
            PartSort = h.Part!.SortOrder,
            h.HeatNo,
            h.MpiNo,
            h.RtNo,
            h.Qty,
            Supplier = h.Supplier == null ? null : h.Supplier.Code,
            h.MaterialGrade,
            h.Status,
            h.ProcessDate,
        }).ToListAsync(ct);

        // The offers each heat was put on — cancelled offers left out.
        var ids = raw.Select(r => r.Id).ToList();
        // Only lines with a HeatEntryId among the loaded heats count, and lines whose offer is
        // cancelled are excluded.
        var offers = await _db.OfferListLines.AsNoTracking()
            .Where(l => l.HeatEntryId != null && ids.Contains(l.HeatEntryId.Value) && l.OfferList!.Status != OfferStatus.Cancelled)
            .Select(l => new { HeatId = l.HeatEntryId!.Value, l.OfferList!.OfferNo })
            .ToListAsync(ct);

        // Qty is summed, ProcessDate takes the latest, and the count reports how many entries
        // merged. RtNo, supplier and grade come from the first entry. For example, two entries
        // with the same heat, MPI and status and Qty 5 and 3 become one row with Qty 8 and count
        // 2.
        return raw.GroupBy(e => new { e.SoNumber, e.SlNo, e.PoSlNo, e.PartName, e.PartSort, e.HeatNo, e.MpiNo, e.Status })
            .OrderBy(g => g.Key.SoNumber).ThenBy(g => g.Key.SlNo).ThenBy(g => g.Key.PartSort).ThenBy(g => g.Key.HeatNo)
            .Select(g =>
            {
                var gIds = g.Select(x => x.Id).ToHashSet();
                // An offer reached through several merged entries is listed once. With no offers
                // the column is null instead of an empty string.
                var offerNos = offers.Where(o => gIds.Contains(o.HeatId)).Select(o => o.OfferNo).Distinct().ToList();
                var first = g.First();
                return new HeatDetailRow(
                    g.Key.SoNumber, g.Key.SlNo, g.Key.PoSlNo, g.Key.PartName, g.Key.HeatNo, g.Key.MpiNo, first.RtNo,
                    g.Sum(x => x.Qty), first.Supplier, first.MaterialGrade, g.Key.Status, g.Max(x => x.ProcessDate),
                    offerNos.Count == 0 ? null : string.Join(", ", offerNos), g.Count());
            })
            .ToList();
    }

    /// <summary>
    /// Reports planned quantity per valve part against recorded heat quantities by status, with one
    /// row per SO number and part.
    /// </summary>
    public async Task<List<PartSummaryRow>> PartSummaryAsync(int? salesOrderId, CancellationToken ct = default)
    {
        var lines = _db.SalesOrderLines.AsNoTracking();
        if (salesOrderId.HasValue) lines = lines.Where(l => l.SalesOrderId == salesOrderId.Value);

        // Pull each line with its BOM so the plan per part is priced from the part list
        // stored on that line; a line without a BOM counts one per valve.
        var lineRows = await lines.Select(l => new
        {
            l.Id,
            l.SalesOrderId,
            SoNumber = l.SalesOrder!.SoNumber,
            l.OrderQty,
            Items = l.Bom == null
                ? null
                : l.Bom.Items.Select(i => new { i.PartId, i.QtyPerValve }).ToList(),
        }).OrderByDescending(l => l.SoNumber).ThenBy(l => l.Id).Take(3001).ToListAsync(ct);
        // Past the cap of 3000 lines the last SO number read may be cut short, so its lines are
        // left out and every SO number that remains is summed whole.
        if (lineRows.Count > 3000) { var cut = lineRows[^1].SoNumber; lineRows.RemoveAll(l => l.SoNumber == cut); }
        var lineIds = lineRows.Select(l => l.Id).ToList();

        // Unlike the status grid, inactive valve parts are included, so history on retired parts
        // still shows.
        var parts = await _db.Parts.AsNoTracking().Where(p => p.Category == PartCategory.RawMaterial).OrderBy(p => p.SortOrder).ToListAsync(ct);
        var heats = await _db.HeatEntries.AsNoTracking()
            .Where(h => lineIds.Contains(h.SalesOrderLineId))
            .Select(h => new { h.SalesOrderLineId, h.PartId, h.Status, h.Qty }).ToListAsync(ct);

        // One row per SO NUMBER. Both the per-part plan and the progress are summed across every
        // line under it, so completed / in process / not started / rejected read as the whole
        // customer order.
        var rows = new List<PartSummaryRow>();
        // Groups are ordered by SO number as text, descending.
        foreach (var grp in lineRows.GroupBy(l => l.SoNumber).OrderByDescending(g => g.Key))
        {
            var lIds = grp.Select(l => l.Id).ToHashSet();
            foreach (var p in parts)
            {
                // A line of 10 valves whose BOM lists the part at 2 per valve plans 20. A BOM
                // without the part plans 0. A line with no BOM plans 10 for every part. The
                // group's lines are then summed.
                var req = grp.Sum(l => l.Items != null
                    ? l.Items.Where(i => i.PartId == p.Id).Sum(i => i.QtyPerValve * l.OrderQty)
                    : l.OrderQty);
                var mine = heats.Where(e => e.PartId == p.Id && lIds.Contains(e.SalesOrderLineId)).ToList();
                // A part with nothing planned and nothing recorded under this SO number gets no
                // row.
                if (req == 0 && mine.Count == 0) continue;

                // Sums Qty for one status over this part's heats in the group.
                decimal Sum(HeatStatus s) => mine.Where(e => e.Status == s).Sum(e => e.Qty);

                var completed = Sum(HeatStatus.Completed);
                var inProcess = Sum(HeatStatus.Offered);
                var notStarted = Sum(HeatStatus.NotStarted);
                var rejected = Sum(HeatStatus.Rejected);
                // The last value subtracts every recorded heat quantity, whatever its status, and
                // is floored at zero. For example, plan 20 with 12 recorded gives 8, and plan 20
                // with 25 recorded gives 0.
                rows.Add(new PartSummaryRow(grp.Key, p.Id, p.Name, req, completed, inProcess, notStarted, rejected,
                    // What the order still asks for once everything recorded against it is
                    // set aside — so a customer order drawn on by rejected heats doesn't read as
                    // fully covered and hide the gap.
                    Math.Max(0, req - mine.Sum(e => e.Qty))));
            }
        }
        return rows;
    }

    /// <summary>Valve FG entries, flat (one row per serialised unit), filterable. Carries the offer each valve was last put on, derived from the offer lines — blank when it has not been offered yet.</summary>
    public async Task<List<ValveFgDto>> ValveFgAsync(int? salesOrderId, HeatStatus? status, CancellationToken ct = default)
    {
        // Full entities with the line, the order and the four heat entries are loaded, since
        // ValveFgService.ToDto builds the DTO from them.
        var q = _db.ValveFgEntries.AsNoTracking()
            .Include(v => v.SalesOrderLine).ThenInclude(l => l!.SalesOrder)
            .Include(v => v.BodyHeatEntry).Include(v => v.CoverHeatEntry)
            .Include(v => v.StemHeatEntry).Include(v => v.PlugHeatEntry)
            .AsQueryable();
        if (salesOrderId.HasValue) q = q.Where(v => v.SalesOrderLine!.SalesOrderId == salesOrderId.Value);
        if (status.HasValue) q = q.Where(v => v.Status == status.Value);

        // Ordered by SO number, line and serial before the cap, so the cap keeps the first 5000 in
        // that order.
        var items = await q.OrderBy(v => v.SalesOrderLine!.SalesOrder!.SoNumber).ThenBy(v => v.SalesOrderLine!.SlNo).ThenBy(v => v.ValveSerialNo).Take(5000).ToListAsync(ct);

        // Each FG entry's offers, cancelled ones left out — same rule as Heat Details; read in line order, so the last one is kept.
        var ids = items.Select(v => v.Id).ToList();
        // Keyed by FG entry id, so each valve gets at most one offer.
        var offers = (await _db.OfferListLines.AsNoTracking()
            .Where(l => l.ValveFgEntryId != null && ids.Contains(l.ValveFgEntryId.Value) && l.OfferList!.Status != OfferStatus.Cancelled)
            .OrderBy(l => l.Id)
            .Select(l => new { FgId = l.ValveFgEntryId!.Value, l.OfferList!.OfferNo, l.OfferListId })
            .ToListAsync(ct))
            .GroupBy(x => x.FgId).ToDictionary(g => g.Key, g => g.Last());

        return items.Select(v =>
        {
            // A valve with no non-cancelled offer line yields null, and ToDto receives null for
            // both offer number and offer id.
            var offer = offers.GetValueOrDefault(v.Id);
            return ValveFgService.ToDto(v, offer?.OfferNo, offer?.OfferListId);
        }).ToList();
    }

    /// <summary>
    /// Offer register: every offer issued, newest first. Offering quantity is as stored on
    /// the offer; Approved / Rejected / Pending count how the TPI recorded each line.
    /// </summary>
    public async Task<List<OfferRegisterRow>> OfferRegisterAsync(DateOnly? from, DateOnly? to, OfferType? type, OfferStatus? status, int? salesOrderId, CancellationToken ct = default)
    {
        // Every filter is optional and they combine with AND.
        var q = _db.OfferLists.AsNoTracking();
        // Both date bounds are inclusive.
        if (from.HasValue) q = q.Where(o => o.OfferDate >= from.Value);
        if (to.HasValue) q = q.Where(o => o.OfferDate <= to.Value);
        if (type.HasValue) q = q.Where(o => o.Type == type.Value);
        if (status.HasValue) q = q.Where(o => o.Status == status.Value);
        if (salesOrderId.HasValue) q = q.Where(o => o.SalesOrderId == salesOrderId.Value);

        // Revisions of the same offer number sit together in ascending revision order within a
        // date. The approved, rejected and pending counts are computed per offer inside the query.
        var rows = await q.OrderByDescending(o => o.OfferDate).ThenBy(o => o.OfferNo).ThenBy(o => o.Revision).Take(5000)
            .Select(o => new
            {
                o.Id, o.OfferNo, o.Revision, o.Type, o.OfferDate,
                SoNumber = o.SalesOrder!.SoNumber,
                o.SalesOrderLine!.SlNo,
                Part = o.Part == null ? "VALVE FG" : o.Part.Name,
                Customer = o.SalesOrder!.Customer!.Name,
                o.OfferingQty,
                Approved = o.Lines.Count(l => l.Result == OfferLineResult.Approved),
                Rejected = o.Lines.Count(l => l.Result == OfferLineResult.Rejected),
                Pending = o.Lines.Count(l => l.Result == OfferLineResult.Pending),
                o.Status,
                Qa = o.QualityEngineer == null ? null : o.QualityEngineer.Name,
                Tpi = o.TpiMember == null ? null : o.TpiMember.Name,
                Heats = o.Lines.OrderBy(l => l.SlNo)
                    .Select(l => o.Type == OfferType.Valve ? l.ValveSerialNo : l.HeatNo + "/" + l.MpiNo)
                    .ToList(),
            })
            .ToListAsync(ct);

        // Identifiers are joined in offer-line order: valve serial numbers for valve FG offers,
        // otherwise "heat/MPI" pairs.
        return rows.Select(r => new OfferRegisterRow(
            r.Id, r.OfferNo, r.Revision, r.Type, r.OfferDate, r.SoNumber, r.SlNo, r.Part, r.Customer,
            r.OfferingQty, r.Approved, r.Rejected, r.Pending, r.Status, r.Qa, r.Tpi,
            string.Join(", ", r.Heats))).ToList();
    }
}
