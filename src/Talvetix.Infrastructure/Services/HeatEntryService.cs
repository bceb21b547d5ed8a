/*
 * Lists, searches, validates and writes heat-number rows tied to sales order lines through EF
 * Core. Reads go through Query and are mapped by ToDto, and OffersForAsync adds the newest active
 * offer list for each row. SheetAsync groups the rows of a chosen part and its prerequisite part
 * per order line, using RequiredQty for each line's BOM need. SaveAsync validates a request and
 * then either grows a matching row or creates or updates one. CopyFromSourceAsync creates
 * next-stage rows in bulk, DeleteAsync refuses rows still referenced elsewhere, and each write
 * finishes with a single SaveChangesAsync.
 */
using Talvetix.Application.Abstractions;
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Domain.Entities;
using Talvetix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Talvetix.Infrastructure.Services;

/// <summary>
/// Data entry → Heat number sheet. One row = one heat number, with its material test
/// chain (Heat No → MPI/DP → RT No) and HTB number where the part has one, QC status,
/// and — once it is offered — a pointer to the offer list.
///
/// A heat number belongs to one SO item, which covers all valves in the lot. Re-entering the
/// same line + part + heat number adds the quantity to that row instead of creating a duplicate.
///
/// Heat numbers flow in stages: the rows created at data entry are the raw-material stage
/// (<see cref="HeatEntry.PartId"/> = the part the BOM consumes). Later stages carry
/// <see cref="HeatEntry.SourceHeatEntryId"/> to their parent. The "Move" screen (SaveAsync with
/// <c>SourceHeatEntryId</c>) copies the source row one stage on; rejected rows never move on.
/// </summary>
public class HeatEntryService
{
    /// <summary>
    /// Serves two kinds of access: no-tracking reads, and tracked entities that SaveAsync,
    /// DeleteAsync and CopyFromSourceAsync change and save.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Supplies the stored settings whose FyStartMonth decides the financial year a new or re-dated
    /// row belongs to.
    /// </summary>
    private readonly SettingsService _settings;

    public HeatEntryService(AppDbContext db, SettingsService settings)
    {
        _db = db;
        _settings = settings;
    }

    /// <summary>
    /// Base read query that loads the navigation properties ToDto reads. Its rows are untracked and
    /// cannot be saved back, so the write paths load tracked rows separately and then re-read
    /// through here to build the returned DTO.
    /// </summary>
    private IQueryable<HeatEntry> Query() =>
        _db.HeatEntries.AsNoTracking()
            .Include(h => h.Part)
            .Include(h => h.Supplier)
            .Include(h => h.SourceHeatEntry)
            .Include(h => h.SalesOrderLine).ThenInclude(l => l!.SalesOrder);

    /// <summary>
    /// Returns a map from heat row id to offer number and offer id. Rows with no active offer line
    /// are absent, so callers pass null to ToDto. For example, if row 7 is on two non-cancelled
    /// offers, the one created later supplies the number.
    /// </summary>
    private async Task<Dictionary<int, (string offerNo, int offerId)>> OffersForAsync(
        List<int> entryIds, CancellationToken ct)
    {
        // Active (non-cancelled) offer lines referencing these heat rows; when several offer
        // lists claim a row, the newest one wins. Cancelled offers stay in history but don't
        // claim the row.
        var rows = await _db.OfferListLines.AsNoTracking()
            .Where(l => l.HeatEntryId != null && entryIds.Contains(l.HeatEntryId.Value)
                        && l.OfferList.Status != OfferStatus.Cancelled)
            .Select(l => new { EntryId = l.HeatEntryId!.Value, l.OfferList.OfferNo, l.OfferListId, l.OfferList.CreatedAt })
            .ToListAsync(ct);
        // Grouping and choosing the newest happen in memory, after the filtered offer lines are
        // fetched.
        return rows.GroupBy(r => r.EntryId)
            .ToDictionary(g => g.Key,
                g => { var newest = g.OrderByDescending(x => x.CreatedAt).First(); return (newest.OfferNo, newest.OfferListId); });
    }

    /// <summary>
    /// Missing navigation properties fall back to 0, an empty string or null, so rows loaded
    /// without includes still map. Without an offer, OfferNo and OfferId stay null.
    /// </summary>
    internal static HeatEntryDto ToDto(
        HeatEntry h, (string offerNo, int offerId)? offer = null) => new(
        Id: h.Id,
        SalesOrderLineId: h.SalesOrderLineId,
        LineSlNo: h.SalesOrderLine?.SlNo ?? 0,
        PoSlNo: h.SalesOrderLine?.PoSlNo,
        LineDescription: h.SalesOrderLine?.Description ?? "",
        PartId: h.PartId, PartName: h.Part?.Name ?? "",
        HeatNo: h.HeatNo, MpiNo: h.MpiNo, RtNo: h.RtNo, HtbNo: h.HtbNo,
        ItpClass: h.ItpClass, Qty: h.Qty, MaterialGrade: h.MaterialGrade,
        SupplierId: h.SupplierId, SupplierCode: h.Supplier?.Code, SupplierName: h.Supplier?.Name,
        Status: h.Status, ProcessDate: h.ProcessDate,
        SourceHeatEntryId: h.SourceHeatEntryId,
        SourceStatus: h.SourceHeatEntry?.Status,
        FinancialYear: h.FinancialYear,
        Remarks: h.Remarks,
        OfferNo: offer?.offerNo,
        OfferId: offer?.offerId,
        SoNumber: h.SalesOrderLine?.SalesOrder?.SoNumber ?? "");

    public async Task<PagedResult<HeatEntryDto>> ListAsync(
        int? salesOrderId, int? partId, HeatStatus? status, string? search,
        int page, int pageSize, CancellationToken ct)
    {
        var q = Query();
        // Each filter that is given narrows the query further, so all supplied filters must match.
        if (salesOrderId.HasValue) q = q.Where(h => h.SalesOrderLine!.SalesOrderId == salesOrderId);
        if (partId.HasValue) q = q.Where(h => h.PartId == partId);
        if (status.HasValue) q = q.Where(h => h.Status == status);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // A row matches when the term appears in its heat, MPI, RT or SO number. Missing MPI
            // or RT values are coalesced to an empty string so those rows can still match on the
            // other fields.
            var s = Like.Term(search);
            q = q.Where(h =>
                h.HeatNo.ToLower().Contains(s) || (h.MpiNo ?? "").ToLower().Contains(s)
                || (h.RtNo ?? "").ToLower().Contains(s) || h.SalesOrderLine!.SalesOrder!.SoNumber.ToLower().Contains(s));
        }
        // The count is taken before paging, so total covers every filtered row and not just the
        // page.
        var total = await q.CountAsync(ct);
        // The page size is clamped to 1–500, so 0 becomes 1 and 1000 becomes 500. The page index
        // is zero-based: page 2 with size 50 skips 100 rows, and a negative page acts as 0.
        pageSize = Math.Clamp(pageSize, 1, 500);
        var rows = await q.OrderByDescending(h => h.CreatedAt)
            .Skip(Math.Max(0, page) * pageSize).Take(pageSize).ToListAsync(ct);
        // Offers are looked up only for the rows on this page.
        var offers = await OffersForAsync(rows.Select(h => h.Id).ToList(), ct);
        return new PagedResult<HeatEntryDto>(
            rows.Select(h => ToDto(h, offers.TryGetValue(h.Id, out var o) ? o : null)).ToList(), total);
    }

    /// <summary>
    /// The selected lot as an Excel-style grid: one row per SO item (line) with the part's
    /// heat numbers and its <b>preceding</b> stage's heat numbers. An RM part has no preceding
    /// stage, so that list stays empty. Lines whose BOM doesn't use the part are left off.
    /// </summary>
    public async Task<HeatSheetDto> SheetAsync(int salesOrderId, int partId, CancellationToken ct)
    {
        // Lines come with their BOM and its items, because RequiredQty and the line filter below
        // both read them.
        var order = await _db.SalesOrders.AsNoTracking()
            .Include(s => s.Customer)
            .Include(s => s.Lines)!.ThenInclude(l => l.Bom)!.ThenInclude(b => b!.Items)
            .FirstOrDefaultAsync(s => s.Id == salesOrderId, ct)
            ?? throw AppException.NotFound("Sales order");
        // The prerequisite part is included only so its name can go into the sheet header.
        var part = await _db.Parts.AsNoTracking()
            .Include(p => p.PrerequisitePart)
            .FirstOrDefaultAsync(p => p.Id == partId, ct) ?? throw AppException.NotFound("Part");

        var lineIds = order.Lines.Select(l => l.Id).ToList();
        var partIds = new List<int> { partId };
        // The prerequisite stage's rows are fetched in the same query, so one round trip serves
        // both Entries and SourceEntries.
        if (part.PrerequisitePartId is { } preId) partIds.Add(preId);
        // Rows are ordered oldest first, so each line's lists appear in entry order.
        var entries = await Query()
            .Where(e => lineIds.Contains(e.SalesOrderLineId) && partIds.Contains(e.PartId))
            .OrderBy(e => e.CreatedAt)
            .ToListAsync(ct);
        var offers = await OffersForAsync(entries.Select(e => e.Id).ToList(), ct);

        // A line without a BOM is kept, and RequiredQty then gives its order quantity. A line
        // whose BOM lacks the part is dropped.
        var lines = order.Lines
            .Where(l => l.Bom is null || l.Bom.Items.Any(i => i.PartId == partId))
            .OrderBy(l => l.SlNo)
            .Select(l =>
            {
                // Rows of the selected part (the stage being entered).
                var inStage = entries.Where(e => e.SalesOrderLineId == l.Id && e.PartId == partId).ToList();
                // EnteredQty sums only the selected part's rows on this line, for comparison with
                // RequiredQty.
                return new HeatSheetLine(
                    LineId: l.Id, SlNo: l.SlNo, PoSlNo: l.PoSlNo,
                    Description: l.Description, MaterialGrade: l.MaterialGrade, Size: l.Size,
                    RequiredQty: RequiredQty(l, partId),
                    EnteredQty: inStage.Sum(e => e.Qty),
                    Entries: inStage.Select(e => ToDto(e, offers.TryGetValue(e.Id, out var o) ? o : null)).ToList(),
                    SourceEntries: part.PrerequisitePartId is not { } preId
                        ? new List<HeatEntryDto>()
                        : entries.Where(e => e.SalesOrderLineId == l.Id && e.PartId == preId)
                            .Select(e => ToDto(e, offers.TryGetValue(e.Id, out var o) ? o : null)).ToList());
            })
            .ToList();

        // The customer name falls back to an empty string. The previous-stage name is null when
        // the part has no prerequisite.
        return new HeatSheetDto(order.Id, order.SoNumber, order.Customer?.Name ?? "",
            PartService.ToDto(part), part.PrerequisitePart?.Name, lines);
    }

    /// <summary>
    /// Quantity of the part needed on the line: order qty × the chosen BOM's qty-per-valve
    /// (no BOM → the order qty; a part missing from the BOM → 0).
    /// </summary>
    internal static decimal RequiredQty(SalesOrderLine line, int partId)
    {
        // For example, OrderQty 10 with QtyPerValve 2 gives 20, and no BOM gives 10. A result of 0
        // is treated as "no limit" by the quantity checks in SaveAsync and CopyFromSourceAsync.
        if (line.Bom is null) return line.OrderQty;
        var item = line.Bom.Items.FirstOrDefault(i => i.PartId == partId);
        return item is null ? 0 : line.OrderQty * item.QtyPerValve;
    }

    /// <summary>
    /// Loads a tracked line with its order and BOM items, and throws NotFound when the id is
    /// unknown.
    /// </summary>
    private async Task<SalesOrderLine> LoadLineAsync(int lineId, CancellationToken ct) =>
        await _db.SalesOrderLines
            .Include(l => l.SalesOrder)
            .Include(l => l.Bom).ThenInclude(b => b!.Items)
            .FirstOrDefaultAsync(l => l.Id == lineId, ct)
        ?? throw AppException.NotFound("Sales order line");

    /// <summary>
    /// A null id creates a row and a value edits that row. The result carries a true flag and a
    /// message only when the quantity was merged into an existing row.
    /// </summary>
    public async Task<SaveHeatEntryResult> SaveAsync(int? id, SaveHeatEntryRequest r, CancellationToken ct)
    {
        // An edited row keeps its own line and part, so the checks below run against those.
        var own = id == null ? null : await _db.HeatEntries.AsNoTracking().Where(h => h.Id == id)
            .Select(h => new { h.SalesOrderLineId, h.PartId }).FirstOrDefaultAsync(ct);
        var line = await LoadLineAsync(own?.SalesOrderLineId ?? r.SalesOrderLineId, ct);
        var partId = own?.PartId ?? r.PartId;
        var part = await _db.Parts.AsNoTracking().FirstOrDefaultAsync(p => p.Id == partId, ct)
            ?? throw AppException.NotFound("Part");
        // Valve FG parts are refused here before any other check.
        if (part.Category == PartCategory.ValveFg)
            throw new AppException("Valve FG details are entered in the Valve FG screen.");
        var settings = await _settings.GetEntityAsync(ct);

        HeatEntry? existing = null;
        if (id.HasValue)
        {
            existing = await _db.HeatEntries.FirstOrDefaultAsync(h => h.Id == id, ct)
                       ?? throw AppException.NotFound("Heat entry");
            // Only pending rows can be edited. Once a row is offered or has any other status, it
            // changes only through the offer list.
            if (existing.Status != HeatStatus.NotStarted)
                throw AppException.Conflict("This heat number is already offered. Cancel or correct the offer list to change it.");
        }

        // The heat number is trimmed and upper-cased. Clean turns blank or "-" MPI, RT and HTB
        // values into null, which the required-field checks below treat as missing.
        var heatNo = (r.HeatNo ?? "").Trim().ToUpperInvariant();
        var mpi = Clean(r.MpiNo);
        var rt = Clean(r.RtNo);
        var htb = Clean(r.HtbNo);
        var supplierId = r.SupplierId;
        var grade = r.MaterialGrade?.Trim();

        // Stage move: the row comes from the part's prerequisite stage, its identity
        // (heat / MPI) is carried over, and the quantity can't exceed what's left of the
        // source row after earlier moves.
        HeatEntry? source = null;
        // A stage move happens only when the part has a prerequisite and a source is named. A
        // source id sent for a part without a prerequisite is ignored.
        if (part.PrerequisitePartId is not null && r.SourceHeatEntryId is not null)
        {
            source = await _db.HeatEntries.AsNoTracking()
                         .FirstOrDefaultAsync(h => h.Id == r.SourceHeatEntryId, ct)
                     ?? throw AppException.NotFound("Source heat entry");
            if (source.SalesOrderLineId != line.Id || source.PartId != part.PrerequisitePartId)
                throw new AppException("The source heat number belongs to another line or part.");
            if (source.Status == HeatStatus.Rejected)
                throw new AppException("A rejected heat number cannot move to the next stage.");
            // Heat and MPI always come from the source, overriding the request. RT, supplier and
            // grade from the source only fill values the request left empty, and HTB is not
            // copied.
            heatNo = source.HeatNo;
            mpi = source.MpiNo;
            rt ??= source.RtNo;
            supplierId ??= source.SupplierId;
            grade ??= source.MaterialGrade;
            // Adds up what other rows have already moved from this source, leaving out the row
            // being edited so its old quantity isn't counted twice. For example, source 10, moved
            // 6 and a request of 5 gives 11 > 10, which is rejected with "Only 4 … left".
            var takenBefore = await _db.HeatEntries.AsNoTracking()
                .Where(h => h.SourceHeatEntryId == source!.Id && h.Id != (id ?? 0))
                .SumAsync(h => (decimal?)h.Qty, ct) ?? 0;
            if (r.Qty + takenBefore > source.Qty)
                throw new AppException(
                    $"Only {source.Qty - takenBefore:0.##} of heat {source.HeatNo} / {source.MpiNo} is left to move to {part.Name}.");
        }

        // Field-level validation (400).
        if (heatNo.Length == 0) throw new AppException("Heat number is required.");
        // Which of MPI, RT and HTB are required comes from flags on the part, and the check runs
        // after a stage move has filled values in.
        if (part.RequiresMpi && mpi is null) throw new AppException("MPI / DP number is required for this part.");
        if (part.RequiresRt && rt is null) throw new AppException("RT number is required for this part.");
        if (part.RequiresHtb && htb is null) throw new AppException("HTB number is required for this part.");
        // A zero or negative quantity is rejected. This also rules out merges that would shrink or
        // leave a row unchanged.
        if (r.Qty <= 0) throw new AppException("Quantity must be greater than zero.");

        // An MPI/DP number is unique per part and financial year: it may only repeat for the
        // same heat number within the same sales order. An edited row without an entry date keeps
        // its own financial year, so the check runs against that year.
        var fy = r.EntryDate is null && existing is not null ? existing.FinancialYear
            : FinancialYear.Of(r.EntryDate ?? DateOnly.FromDateTime(DateTime.Today), settings.FyStartMonth);
        // A clash is another row of the same part, MPI and financial year that has a different
        // heat or belongs to another sales order. For example, MPI M1 on heat H1 in an order may
        // be entered again with H1 in that order, but entering it with H2 fails with
        // duplicate_mpi.
        if (mpi is not null)
        {
            var clash = await _db.HeatEntries.AsNoTracking()
                .Include(h => h.SalesOrderLine).ThenInclude(l => l!.SalesOrder)
                .Where(h => h.PartId == part.Id && h.MpiNo == mpi
                            && h.FinancialYear == fy && h.Id != (id ?? 0))
                .FirstOrDefaultAsync(h => h.HeatNo != heatNo || h.SalesOrderLine!.SalesOrderId != line.SalesOrderId, ct);
            if (clash is not null)
                throw AppException.Conflict(
                    $"MPI/DP number {mpi} is already used for {part.Name} in FY {fy} "
                    + $"(heat {clash.HeatNo}, SO {clash.SalesOrderLine?.SalesOrder?.SoNumber}). MPI/DP numbers must be unique.",
                    "duplicate_mpi");
        }

        // A line never takes more of a part than the BOM says the order needs.
        var required = RequiredQty(line, part.Id);
        // Other rows of this line and part, excluding the row being edited. They feed both the
        // quantity cap and the same-heat check below.
        var enteredElsewhere = await _db.HeatEntries.AsNoTracking()
            .Where(h => h.SalesOrderLineId == line.Id && h.PartId == part.Id && h.Id != (id ?? 0))
            .Select(h => new { h.Id, h.HeatNo, h.MpiNo, h.Status, h.Qty, h.SourceHeatEntryId })
            .ToListAsync(ct);
        if (required > 0)
        {
            // For example, required 20, 15 already entered and a request of 6 gives 21 > 20, so
            // the request is rejected. The sum includes any row the request would merge into, so a
            // merged total also stays within the cap.
            if (enteredElsewhere.Sum(o => o.Qty) + r.Qty > required)
                throw AppException.Conflict(
                    $"Total quantity for line {line.SlNo} / {part.Name} cannot exceed {required:0.##}. " +
                    $"Already entered: {enteredElsewhere.Sum(o => o.Qty):0.##}.",
                    "qty_exceeded");
        }

        // A match needs an equal heat number and an equal MPI, and two null MPIs count as equal.
        var same = enteredElsewhere.FirstOrDefault(o => o.HeatNo == heatNo && o.MpiNo == mpi);

        if (same is not null)
        {
            // A match that is already offered can't take more quantity, so no second offer list is
            // made for that heat and MPI.
            if (same.Status != HeatStatus.NotStarted)
                throw AppException.Conflict(
                    $"Heat {heatNo} / {mpi} is already offered for this line. A duplicate offer list cannot be generated for the same heat and MPI/DP number.",
                    "duplicate_heat");
            // An edit that would turn one row into a copy of another is refused rather than
            // merged.
            if (id is not null)
                throw AppException.Conflict(
                    $"Heat {heatNo} / {mpi} already exists on this line. Edit that row instead.",
                    "duplicate_heat");
            // Adding mode: the same heat / MPI can be entered again when one heat lot is used
            // across several valves. Grow the row instead of duplicating it; the entered total
            // stays within the BOM need checked above.
            var target = await _db.HeatEntries.FirstAsync(h => h.Id == same.Id, ct);
            // Only the quantity of the matched row changes. The request's other fields are not
            // applied to it.
            target.Qty = target.Qty + r.Qty;
            await _db.SaveChangesAsync(ct);
            // The row is re-read through Query so the returned DTO has its part, supplier and
            // order details.
            var added = await Query().FirstAsync(h => h.Id == target.Id, ct);
            return new SaveHeatEntryResult(ToDto(added), true,
                $"Heat {heatNo} / {mpi} already existed: quantity added (now {target.Qty:0.##}).");
        }

        // A new row takes the line and part from the request. An edited row keeps the line and
        // part it already has.
        HeatEntry entry = existing ?? new HeatEntry { SalesOrderLineId = line.Id, PartId = part.Id };
        entry.HeatNo = heatNo;
        entry.MpiNo = mpi;
        entry.RtNo = rt;
        entry.HtbNo = htb;
        entry.ItpClass = r.ItpClass?.Trim();
        entry.Qty = r.Qty;
        entry.MaterialGrade = grade;
        entry.SupplierId = supplierId;
        // With no new source, an edited row keeps its earlier source link.
        entry.SourceHeatEntryId = source?.Id ?? existing?.SourceHeatEntryId;
        entry.Remarks = r.Remarks?.Trim();
        // fy is already the row's own financial year on an edit without an entry date; otherwise
        // it is that of the entry date (today when none is given).
        entry.FinancialYear = fy;
        // Only new rows need Add, because an edited row is already tracked from its earlier load.
        if (existing is null) _db.HeatEntries.Add(entry);

        await _db.SaveChangesAsync(ct);
        // The row is re-read after saving, so a new row's generated id and its navigation
        // properties are available.
        var saved = await Query().FirstAsync(h => h.Id == entry.Id, ct);
        return new SaveHeatEntryResult(ToDto(saved));
    }

    /// <summary>
    /// The checks run in order and the first failing one throws a Conflict. The row is removed only
    /// when it is pending and nothing refers to it.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken ct)
    {
        var entry = await _db.HeatEntries.FirstOrDefaultAsync(h => h.Id == id, ct)
                    ?? throw AppException.NotFound("Heat entry");
        if (entry.Status != HeatStatus.NotStarted)
            throw AppException.Conflict("Only heat numbers that are not offered yet can be deleted.");
        // Rows of a later stage point to this row through SourceHeatEntryId, so they must be
        // deleted first.
        if (await _db.HeatEntries.AnyAsync(h => h.SourceHeatEntryId == id, ct))
            throw AppException.Conflict("This heat number was already moved to the after-welding stage. Delete that row first.");
        // Any of the four part slots of a Valve FG record can hold this row.
        if (await _db.ValveFgEntries.AnyAsync(
                v => v.BodyHeatEntryId == id || v.CoverHeatEntryId == id || v.StemHeatEntryId == id || v.PlugHeatEntryId == id, ct))
            throw AppException.Conflict("This heat number is used in a Valve FG record.");
        // Unlike OffersForAsync, this check also counts lines on cancelled offers, so a row ever
        // offered can't be deleted.
        if (await _db.OfferListLines.AnyAsync(l => l.HeatEntryId == id, ct))
            throw AppException.Conflict("This heat number appears on an offer list (cancelled offers keep their history).");
        _db.HeatEntries.Remove(entry);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Bulk stage move: copies the heat numbers (heat, MPI, RT, HTB and related fields) of the
    /// part's prerequisite stage to the part, for the whole sales order or for one line when
    /// given. Rejected source rows are skipped; each source row moves only its unmoved balance,
    /// capped at what the BOM still needs on the line; a heat / MPI already on the line at this
    /// stage from another source is not copied again. The part must have a prerequisite part.
    /// Returns the number of rows created.
    /// </summary>
    public async Task<int> CopyFromSourceAsync(CopyFromSourceRequest r, CancellationToken ct)
    {
        var part = await _db.Parts.AsNoTracking().FirstOrDefaultAsync(p => p.Id == r.PartId, ct)
                   ?? throw AppException.NotFound("Part");
        if (part.PrerequisitePartId is null)
            throw new AppException($"{part.Name} has no previous stage to copy from.");

        // Without a line id, every line of the order is processed. With one, only that line is
        // processed, provided it belongs to the order.
        var lines = await _db.SalesOrderLines
            .Include(l => l.Bom).ThenInclude(b => b!.Items)
            .Where(l => l.SalesOrderId == r.SalesOrderId &&
                        (r.SalesOrderLineId == null || l.Id == r.SalesOrderLineId))
            .ToListAsync(ct);
        var lineIds = lines.Select(l => l.Id).ToList();

        // Non-rejected rows of the preceding stage, oldest first.
        var sources = await _db.HeatEntries.AsNoTracking()
            .Where(h => lineIds.Contains(h.SalesOrderLineId) && h.PartId == part.PrerequisitePartId
                        && h.Status != HeatStatus.Rejected)
            .OrderBy(h => h.CreatedAt)
            .ToListAsync(ct);

        // Rows already on this stage; the copies made below join them so later sources see them.
        var existing = await _db.HeatEntries.AsNoTracking()
            .Where(h => lineIds.Contains(h.SalesOrderLineId) && h.PartId == part.Id)
            .ToListAsync(ct);

        // Counts the copies created, and becomes the method's return value.
        var copied = 0;
        foreach (var s in sources)
        {
            // Sources were filtered to these lines, so a matching line is always found.
            var line = lines.First(l => l.Id == s.SalesOrderLineId);

            // Only the source row's unmoved balance may move on, and never more than the BOM
            // still needs on the line.
            var alreadyMoved = existing.Where(c => c.SourceHeatEntryId == s.Id).Sum(c => c.Qty);
            var remaining = s.Qty - alreadyMoved;
            var required = RequiredQty(line, part.Id);
            var enteredOnLine = existing.Where(c => c.SalesOrderLineId == line.Id).Sum(c => c.Qty);
            // For example, source 10, already moved 3, required 12 and 8 entered on the line gives
            // min(7, 4) = 4. A result of 0 or less skips the source.
            if (required > 0) remaining = Math.Min(remaining, required - enteredOnLine);
            if (remaining <= 0) continue;
            // The source is skipped when the same heat and MPI already sit on the line at this
            // stage with a different or no source link.
            if (existing.Any(
                    c => c.SalesOrderLineId == line.Id
                         && c.HeatNo == s.HeatNo && c.MpiNo == s.MpiNo
                         && c.SourceHeatEntryId != s.Id))
                continue;
            // A copy takes the source's financial year instead of one computed from a date.
            // Remarks are not carried over.
            var copy = new HeatEntry
            {
                SalesOrderLineId = s.SalesOrderLineId,
                PartId = part.Id,
                HeatNo = s.HeatNo,
                MpiNo = s.MpiNo,
                RtNo = s.RtNo,
                HtbNo = s.HtbNo,
                ItpClass = s.ItpClass,
                Qty = remaining,
                MaterialGrade = s.MaterialGrade,
                SupplierId = s.SupplierId,
                SourceHeatEntryId = s.Id,
                FinancialYear = s.FinancialYear
            };
            _db.HeatEntries.Add(copy);
            // Adding the copy to the list makes later sources on the same line see the reduced BOM
            // balance.
            existing.Add(copy);
            copied++;
        }

        // All copies are saved together, so none are written if the save fails.
        await _db.SaveChangesAsync(ct);
        return copied;
    }

    /// <summary>
    /// For example, " ab " becomes "AB", while "-", an empty string and whitespace all become null.
    /// </summary>
    private static string? Clean(string? v)
    {
        var t = v?.Trim().ToUpperInvariant();
        return string.IsNullOrEmpty(t) || t == "-" ? null : t;
    }
}
