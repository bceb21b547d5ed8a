/*
 * Manages inspection offer lists: listing and loading them, previewing which heat entries or
 * finished valves a sales order line can offer, and creating, correcting, cancelling, recording
 * results and counting prints. A create or correct call runs BuildAsync inside a database
 * transaction. BuildAsync validates the selection, derives order, offered and pending quantities,
 * copies snapshot fields onto new lines and sets each selected entry to Offered before the caller
 * saves. Cancelling returns Offered entries to NotStarted, and recording results moves entries to
 * Completed, Rejected or back to Offered. The preview path reuses BlockReason and the raw-material
 * gap check, but reports gaps as warnings where BuildAsync treats them as errors.
 */
using Talvetix.Application.Abstractions;
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Domain.Entities;
using Talvetix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Talvetix.Infrastructure.Services;

/// <summary>
/// Holds no state beyond the two services passed to the constructor, so every call reads current
/// data from the database.
/// </summary>
public class OfferService
{
    private readonly AppDbContext _db;
    private readonly SettingsService _settings;

    /// <summary>
    /// Keeps the database context in _db and the settings service in _settings; prefixes, serial
    /// digits and company header captions all come from _settings.GetEntityAsync.
    /// </summary>
    public OfferService(AppDbContext db, SettingsService settings)
    {
        _db = db;
        _settings = settings;
    }

    /// <summary>
    /// Filters are combined with AND. An explicit status takes priority over includeCancelled, so
    /// asking for Cancelled returns cancelled offers even when includeCancelled is false.
    /// </summary>
    public async Task<PagedResult<OfferListItem>> ListAsync(OfferType? type, OfferStatus? status, int? salesOrderId, DateOnly? from, DateOnly? to, string? search, bool includeCancelled, int page, int pageSize, CancellationToken ct)
    {
        IQueryable<OfferList> query = _db.OfferLists.AsNoTracking();
        if (type.HasValue) query = query.Where(o => o.Type == type.Value);
        if (status.HasValue) query = query.Where(o => o.Status == status.Value);
        else if (!includeCancelled) query = query.Where(o => o.Status != OfferStatus.Cancelled);
        if (salesOrderId.HasValue) query = query.Where(o => o.SalesOrderId == salesOrderId);
        if (from.HasValue) query = query.Where(o => o.OfferDate >= from);
        if (to.HasValue) query = query.Where(o => o.OfferDate <= to);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search matches the offer number, SO number or customer name, or any line's heat,
            // MPI or valve serial; null line fields are turned into empty strings before lowering.
            var q = Like.Term(search);
            query = query.Where(o => o.OfferNo.ToLower().Contains(q) || o.SalesOrder.SoNumber.ToLower().Contains(q) || o.SalesOrder.Customer.Name.ToLower().Contains(q)
                || o.Lines.Any(l => (l.HeatNo ?? "").ToLower().Contains(q) || (l.MpiNo ?? "").ToLower().Contains(q) || (l.ValveSerialNo ?? "").ToLower().Contains(q)));
        }
        // The total is counted on the filtered query before paging, so it reflects every match and
        // not just the current page.
        var total = await query.CountAsync(ct);
        // Pages are zero-based and a negative page acts as page 0; for example, page 2 with
        // pageSize 50 skips 100 rows and takes 50.
        pageSize = Math.Clamp(pageSize, 1, 200);
        // Newest offer date comes first, and offers on the same date are ordered by creation time,
        // newest first.
        var items = await Project(query.OrderByDescending(o => o.OfferDate).ThenByDescending(o => o.CreatedAt)
            .Skip(Math.Max(0, page) * pageSize).Take(pageSize))
            .ToListAsync(ct);
        return new PagedResult<OfferListItem>(items, total);
    }

    /// <summary>
    /// Runs as a server-side projection; the pending, approved and rejected counts become
    /// subqueries. A null part means a valve offer, shown as VALVE FG, because BuildAsync sets
    /// PartId only for raw material.
    /// </summary>
    internal static IQueryable<OfferListItem> Project(IQueryable<OfferList> q) => q.Select(o => new OfferListItem(
        o.Id,
        o.OfferNo,
        o.Revision,
        o.Type,
        o.OfferDate,
        o.SalesOrderId,
        o.SalesOrder.SoNumber,
        o.SalesOrderLine.SlNo,
        o.SalesOrderLine.PoSlNo,
        o.Part == null ? "VALVE FG" : o.Part.Name,
        o.SalesOrder.Customer.Name,
        o.OfferingQty,
        o.Lines.Count,
        o.Lines.Count(l => l.Result == OfferLineResult.Pending),
        o.Lines.Count(l => l.Result == OfferLineResult.Approved),
        o.Lines.Count(l => l.Result == OfferLineResult.Rejected),
        o.Status,
        o.WithAnnexure,
        o.QualityEngineer == null ? null : o.QualityEngineer.Name,
        o.TpiMember == null ? null : o.TpiMember.Name,
        o.PrintCount,
        o.CreatedAt));

    public async Task<OfferDto> GetAsync(int id, CancellationToken ct)
    {
        // Loaded without tracking because it is read-only; every write method ends by calling
        // this, so callers get the saved state reread from the database.
        var o = await _db.OfferLists.AsNoTracking()
            .Include(x => x.SalesOrder).ThenInclude(s => s.Customer)
            .Include(x => x.SalesOrderLine).ThenInclude(l => l.HydroTest!).ThenInclude(h => h.Instruments)
            .Include(x => x.Part)
            .Include(x => x.QualityEngineer)
            .Include(x => x.TpiMember)
            .Include(x => x.Lines).ThenInclude(l => l.HeatEntry)
            .FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw AppException.NotFound("Offer list");

        var cfg = await _settings.GetEntityAsync(ct);
        // Lists every row sharing this offer number, including cancelled ones and this one,
        // ordered by revision 0, 1, 2 and so on, which gives the correction history.
        var revisions = await _db.OfferLists.AsNoTracking()
            .Where(x => x.OfferNo == o.OfferNo).OrderBy(x => x.Revision)
            .Select(x => new OfferRevisionDto(x.Id, x.Revision, x.Status, x.OfferDate, x.CancelReason, x.CancelledAt, x.CreatedAt))
            .ToListAsync(ct);

        // The template title and the creator's name are each looked up only when their id is set;
        // otherwise they stay null.
        string? template = o.RemarkTemplateId is null ? null : await _db.RemarkTemplates.AsNoTracking()
            .Where(t => t.Id == o.RemarkTemplateId).Select(t => t.Title).FirstOrDefaultAsync(ct);
        string? by = o.CreatedBy is null ? null : await _db.Users.AsNoTracking()
            .Where(u => u.Id == o.CreatedBy).Select(u => u.FullName).FirstOrDefaultAsync(ct);
        // The ITP class and material grade come from the first line whose heat entry has a
        // non-blank value. Valve lines carry no heat entry, so for valves the grade falls back to
        // the sales order line's grade and the ITP class is null.
        var itpClass = o.Lines.Select(l => l.HeatEntry?.ItpClass).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c));
        var line = o.SalesOrderLine;
        var so = o.SalesOrder;

        // Hydro test details are attached only for valve offers, and the company header is built
        // from current settings rather than stored on the offer.
        return new OfferDto(
            o.Id, o.OfferNo, o.Revision, o.Type, o.SequenceNo, o.OfferDate, o.Status, o.WithAnnexure, o.CancelReason, o.PrintCount, o.LastPrintedAt, o.CreatedAt, by,
            so.Id, so.SoNumber, so.Customer?.Name ?? "", so.CustomerPoNo, so.InspectionLotNo, so.SaDummyPoNo, so.ProjectTitle, so.ItpNo, so.ItpClause, so.EndClient,
            line.Id, line.SlNo, line.PoSlNo, line.Description, line.GadRefNo, line.DataSheetNo, line.TagNo, line.Size, line.PressureClass,
            o.Lines.Select(l => l.HeatEntry?.MaterialGrade).FirstOrDefault(g => !string.IsNullOrWhiteSpace(g)) ?? line.MaterialGrade,
            itpClass,
            o.PartId, o.Part?.Name ?? (o.Type == OfferType.Valve ? "VALVE FG" : null),
            o.OrderQty, o.AlreadyOfferedQty, o.OfferingQty, o.PendingQty,
            o.RemarkTemplateId, template, o.RemarksText,
            o.QualityEngineerId, o.QualityEngineer?.Name, o.QualityEngineer?.Designation,
            o.TpiMemberId, o.TpiMember?.Name,
            o.Lines.OrderBy(l => l.SlNo).Select(ToLineDto).ToList(),
            o.Type == OfferType.Valve && line.HydroTest is not null ? ValveFgService.ToDto(line.HydroTest) : null,
            revisions,
            new CompanyHeaderDto(cfg.CompanyName, cfg.ShortName, cfg.Address, cfg.QaSignatureCaption, cfg.CustomerSignatureCaption));
    }

    /// <summary>
    /// The heat, MPI, supplier and valve fields are the snapshot copied onto the line at build
    /// time, not live values read from the entry.
    /// </summary>
    private static OfferLineDto ToLineDto(OfferListLine l) => new(
        l.Id, l.SlNo, l.HeatEntryId, l.ValveFgEntryId, l.HeatNo, l.MpiNo, l.RtNo, l.HtbNo, l.SupplierName, l.ValveSerialNo, l.ValveTagNo,
        l.CoverHeatNo, l.CoverMpiNo, l.StemHeatNo, l.Qty, l.Result, l.ResultDate, l.ResultRemarks);

    public async Task<List<PendingResultDto>> PendingResultsAsync(CancellationToken ct)
    {
        // Uses the server's local date, the same basis RecordResultsAsync uses for default result
        // dates.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Returns pending lines of Open offers, oldest offer first and then by offer number and
        // line, capped at 500 rows.
        var rows = await _db.OfferListLines.AsNoTracking()
            .Where(l => l.Result == OfferLineResult.Pending && l.OfferList.Status == OfferStatus.Open)
            .OrderBy(l => l.OfferList.OfferDate).ThenBy(l => l.OfferList.OfferNo).ThenBy(l => l.SlNo)
            .Select(l => new
            {
                l.OfferListId, l.OfferList.OfferNo, l.OfferList.Type, l.OfferList.OfferDate, l.OfferList.SalesOrder.SoNumber, l.OfferList.SalesOrderLine.SlNo,
                Part = l.OfferList.Part == null ? "VALVE FG" : l.OfferList.Part.Name,
                l.Id, l.HeatNo, l.MpiNo, l.ValveSerialNo, l.Qty
            })
            .Take(500)
            .ToListAsync(ct);
        // Age is in whole days since the offer date and is clamped to 0 for future-dated offers;
        // an offer made 10 days ago gives 10.
        return rows.Select(r => new PendingResultDto(
            r.OfferListId, r.OfferNo, r.Type, r.OfferDate, r.SoNumber, r.SlNo, r.Part, r.Id, r.HeatNo, r.MpiNo, r.ValveSerialNo, r.Qty,
            Math.Max(0, today.DayNumber - r.OfferDate.DayNumber))).ToList();
    }

    /// <summary>
    /// Builds the picker for a new or edited offer on one sales order line. When excludeOfferId is
    /// set, the existing offer number is shown and that offer's own entries count as NotStarted.
    /// Otherwise the number is only a preview, because BuildAsync allocates the sequence again when
    /// saving.
    /// </summary>
    public async Task<OfferContextDto> ContextAsync(OfferType type, int lineId, int? partId, int? excludeOfferId, CancellationToken ct)
    {
        var line = await _db.SalesOrderLines.AsNoTracking()
            .Include(l => l.SalesOrder).ThenInclude(s => s.Customer)
            .Include(l => l.Bom!).ThenInclude(b => b.Items).ThenInclude(i => i.Part)
            .Include(l => l.HydroTest)
            .FirstOrDefaultAsync(l => l.Id == lineId, ct) ?? throw AppException.NotFound("Sales order line");

        var cfg = await _settings.GetEntityAsync(ct);
        var warnings = new List<string>();
        var nextNo = excludeOfferId is null ? await NextNumberAsync(line, type, cfg, ct)
            : await _db.OfferLists.Where(o => o.Id == excludeOfferId).Select(o => o.OfferNo).FirstAsync(ct);

        if (type == OfferType.RawMaterial)
        {
            // Raw material is offered per part, so a part id is required on this path.
            if (partId is null) throw new AppException("Select the part offered.");
            var part = await _db.Parts.AsNoTracking().Include(p => p.PrerequisitePart).FirstOrDefaultAsync(p => p.Id == partId, ct)
                ?? throw AppException.NotFound("Part");

            // REAL heat numbers of this line for the part — never BOM placeholders.
            var entries = await _db.HeatEntries.AsNoTracking().Include(h => h.Supplier).Include(h => h.SourceHeatEntry)
                .Where(h => h.SalesOrderLineId == lineId && h.PartId == partId).OrderBy(h => h.CreatedAt).ToListAsync(ct);

            // Keys already sitting on an Open offer (lets the UI block duplicates even
            // before the server-side check at save time).
            var released = await ReleasedByAsync(excludeOfferId, ct);
            var dupKeys = await ActiveOfferedKeysAsync(lineId, part.Id, excludeOfferId, ct);

            // The offered quantity counts entries that are Offered or Completed, leaving out those
            // held by the edited offer. For example, entries of 5 (Completed), 3 (Offered, on this
            // offer) and 2 (NotStarted) give 5.
            var required = HeatEntryService.RequiredQty(line, part.Id);
            var offered = entries.Where(e => !released.Contains(e.Id) && e.Status is HeatStatus.Offered or HeatStatus.Completed).Sum(e => e.Qty);
            var candidates = entries.Select(e =>
            {
                // An entry held by the edited offer is shown as NotStarted so it can be picked
                // again; at save time CorrectAsync resets it the same way before building.
                var status = released.Contains(e.Id) ? HeatStatus.NotStarted : e.Status;
                var reason = BlockReason(e, status, part, dupKeys);
                return new OfferCandidate(e.Id, e.HeatNo, e.MpiNo, e.RtNo, e.HtbNo, e.Supplier?.Code ?? e.Supplier?.Name, e.Qty, status, reason is null, reason, null, null, e.ItpClass);
            }).ToList();

            // Warnings are informational and block nothing; only the per-candidate reasons prevent
            // selection.
            if (entries.Count == 0) warnings.Add($"No heat numbers are entered for {part.Name} on line {line.SlNo}.");
            if (part.PrerequisitePartId is not null) warnings.Add($"{part.Name} can be offered only after {part.PrerequisitePart?.Name} is approved.");

            return new OfferContextDto(type, line.SalesOrderId, line.SalesOrder.SoNumber, line.SalesOrder.Customer?.Name ?? "", line.Id, line.SlNo, line.PoSlNo, line.Description,
                part.Id, part.Name, nextNo, required, offered, candidates, warnings, part.DefaultRemarkTemplateId);
        }

        // Valve FG
        var valves = await _db.ValveFgEntries.AsNoTracking()
            .Include(v => v.BodyHeatEntry).Include(v => v.CoverHeatEntry).Include(v => v.StemHeatEntry).Include(v => v.PlugHeatEntry)
            .Where(v => v.SalesOrderLineId == lineId).OrderBy(v => v.ValveSerialNo).ToListAsync(ct);

        // With valves set, the released ids are ValveFgEntryId values rather than heat entry ids.
        var releasedV = await ReleasedByAsync(excludeOfferId, ct, valves: true);
        var alreadyV = valves.Where(v => !releasedV.Contains(v.Id) && v.Status is HeatStatus.Offered or HeatStatus.Completed).Sum(v => v.Qty);
        // Nothing is being offered yet here, so the gap check uses max(alreadyV, 1) units and its
        // messages become warnings only.
        var gaps = await RawMaterialGapsAsync(line, alreadyV, ct);
        if (gaps.Count > 0) warnings.AddRange(gaps.Select(g => g.Message));
        if (line.HydroTest is null) warnings.Add("Hydro test requirement (pressures, durations, instruments) is not filled for this line yet.");
        if (valves.Count == 0) warnings.Add($"No Valve FG serial numbers are entered for line {line.SlNo}.");

        var valveCandidates = valves.Select(v =>
        {
            var status = releasedV.Contains(v.Id) ? HeatStatus.NotStarted : v.Status;
            // The first failing check wins, in this order: already offered, body heat missing,
            // body not approved, cover not approved, stem not approved. A missing cover or stem
            // heat does not block.
            string? reason = status != HeatStatus.NotStarted ? $"Already offered (status: {Label(status)})"
                : v.BodyHeatEntry is null ? "Body heat number not selected"
                : v.BodyHeatEntry.Status != HeatStatus.Completed ? "Body heat number not approved"
                : v.CoverHeatEntry is not null && v.CoverHeatEntry.Status != HeatStatus.Completed ? "Cover heat number not approved"
                : v.StemHeatEntry is not null && v.StemHeatEntry.Status != HeatStatus.Completed ? "Stem heat number not approved"
                : null;
            // The last argument packs the cover and stem heat numbers into one display string,
            // using - for missing values.
            return new OfferCandidate(v.Id, v.BodyHeatEntry?.HeatNo, v.BodyHeatEntry?.MpiNo, v.BodyHeatEntry?.RtNo, null, null, v.Qty, status, reason is null, reason, v.ValveSerialNo, v.ValveTagNo,
                $"Cover {v.CoverHeatEntry?.HeatNo ?? "-"} / {v.CoverHeatEntry?.MpiNo ?? "-"} · Stem {v.StemHeatEntry?.HeatNo ?? "-"}");
        }).ToList();

        return new OfferContextDto(type, line.SalesOrderId, line.SalesOrder.SoNumber, line.SalesOrder.Customer?.Name ?? "", line.Id, line.SlNo, line.PoSlNo, line.Description,
            null, "VALVE FG", nextNo, line.OrderQty, alreadyV, valveCandidates, warnings, null);
    }

    /// <summary>
    /// Checks run in order and the first reason found is returned: already offered, duplicate heat
    /// and MPI key, then, for parts with a prerequisite, a linked source heat that exists and is
    /// Completed. Null means selectable. The status is passed separately so callers can override it
    /// for entries held by an edited offer.
    /// </summary>
    private static string? BlockReason(HeatEntry e, HeatStatus status, Part part, HashSet<string> dupKeys)
    {
        if (status != HeatStatus.NotStarted) return $"Already offered (status: {Label(status)})";
        if (dupKeys.Contains(Key(e.HeatNo, e.MpiNo))) return "Duplicate: an offer list already exists for this heat + MPI/DP number";
        if (part.PrerequisitePartId is not null)
        {
            if (e.SourceHeatEntry is null) return $"Not linked to a {part.PrerequisitePart?.Name ?? "previous stage"} heat number";
            if (e.SourceHeatEntry.Status != HeatStatus.Completed) return $"{part.PrerequisitePart?.Name ?? "Previous stage"} is not approved yet";
        }
        return null;
    }

    /// <summary>
    /// Builds a key that ignores case and surrounding spaces: (" h12 ", "m5") gives H12|M5. A null
    /// side contributes nothing, so ("H12", null) gives H12|.
    /// </summary>
    private static string Key(string? heat, string? mpi) => heat?.Trim().ToUpperInvariant() + "|" + mpi?.Trim().ToUpperInvariant();
    /// <summary>
    /// Offered is shown as In process, and any value other than the three named maps to Rejected.
    /// </summary>
    private static string Label(HeatStatus s) => s switch { HeatStatus.NotStarted => "Not started", HeatStatus.Offered => "In process", HeatStatus.Completed => "Completed", _ => "Rejected" };

    /// <summary>Valve approval requires accepted RAW MATERIAL of that unit.</summary>
    private record RmGap(string Message);
    /// <summary>
    /// Compares approved (Completed) raw material per part on this line with what the valve units
    /// need. Only BOM items flagged RequiredForHydro whose part is raw material are counted.
    /// </summary>
    private async Task<List<RmGap>> RawMaterialGapsAsync(SalesOrderLine line, decimal valvesAlreadyOffered, CancellationToken ct, decimal offering = 0m)
    {
        var messages = new List<RmGap>();
        var bomItems = line.Bom?.Items.Where(i => i.RequiredForHydro && i.Part != null && i.Part.Category == PartCategory.RawMaterial).ToList();
        var approved = await _db.HeatEntries.AsNoTracking().Where(h => h.SalesOrderLineId == line.Id && h.Status == HeatStatus.Completed)
            .GroupBy(h => h.PartId).Select(g => new { PartId = g.Key, Qty = g.Sum(h => h.Qty) }).ToDictionaryAsync(x => x.PartId, x => x.Qty, ct);
        // Without such BOM items, the only check is that at least one raw material entry of the
        // line is approved.
        if (bomItems is null || bomItems.Count == 0)
        {
            if (approved.Count == 0) messages.Add(new RmGap("No raw material of this line is approved yet."));
            return messages;
        }
        // Every valve being offered consumes RM, so the units counted include the ones offered now.
        var units = Math.Max(valvesAlreadyOffered + offering, offering > 0 ? offering : 1m);
        // For example, 4 valves already offered plus 2 being offered give 6 units; with
        // QtyPerValve 2 the need is 12, so 10 approved produces a gap message. With nothing being
        // offered, units is at least 1.
        foreach (var item in bomItems)
        {
            var need = units * item.QtyPerValve;
            // A part with no Completed heat entries on this line counts as 0 approved.
            var have = approved.GetValueOrDefault(item.PartId);
            if (have < need) messages.Add(new RmGap($"{item.Part!.Name}: {have:0.##} approved, {need:0.##} needed for {units:0.##} valve(s)."));
        }
        return messages;
    }

    /// <summary>Keys (HeatNo|MpiNo) already on an OPEN offer for this line + part — a heat + MPI may only be offered once.</summary>
    private async Task<HashSet<string>> ActiveOfferedKeysAsync(int lineId, int partId, int? excludeOfferId, CancellationToken ct)
    {
        // Counts offers in every status except Cancelled, so a key on a Closed offer still blocks.
        // Lines of the excluded offer are left out.
        var rows = await _db.OfferListLines.AsNoTracking()
            .Where(l => l.OfferList.SalesOrderLineId == lineId && l.OfferList.PartId == partId && l.OfferList.Status != OfferStatus.Cancelled
                        && l.OfferListId != (excludeOfferId ?? 0))
            .Select(l => new { l.HeatNo, l.MpiNo })
            .ToListAsync(ct);
        return rows.Select(r => Key(r.HeatNo, r.MpiNo)).ToHashSet();
    }

    /// <summary>On edit, lines that belong to the offer being edited hold their entries.</summary>
    private async Task<HashSet<int>> ReleasedByAsync(int? offerId, CancellationToken ct, bool valves = false)
    {
        // With no offer being edited, nothing is released.
        if (offerId is null) return [];
        var ids = await _db.OfferListLines.AsNoTracking().Where(l => l.OfferListId == offerId)
            .Select(l => valves ? l.ValveFgEntryId : l.HeatEntryId).ToListAsync(ct);
        // Lines without the requested link (heat or valve) are dropped.
        return ids.Where(i => i.HasValue).Select(i => i!.Value).ToHashSet();
    }

    /// <summary>
    /// Computes a number for display without reserving it.
    /// </summary>
    private async Task<string> NextNumberAsync(SalesOrderLine line, OfferType type, CompanySetting cfg, CancellationToken ct)
    {
        var seq = await NextSequenceAsync(line.Id, type, ct);
        return FormatNo(line, type, seq, cfg);
    }

    /// <summary>MAX of the per-line per-type sequence, so numbers are never reused.</summary>
    private async Task<int> NextSequenceAsync(int lineId, OfferType type, CancellationToken ct)
    {
        // Cancelled offers keep their sequence, so sequences 1, 2 and a cancelled 3 lead to 4. The
        // count is kept separately for each line and type, and the first offer gets 1.
        var last = await _db.OfferLists.Where(o => o.SalesOrderLineId == lineId && o.Type == type)
            .MaxAsync(o => (int?)o.SequenceNo, ct);
        return (last ?? 0) + 1;
    }

    private static string FormatNo(SalesOrderLine line, OfferType type, int seq, CompanySetting cfg) =>
        $"{line.SalesOrder.SoNumber}-{line.SlNo}-{(type == OfferType.RawMaterial ? cfg.RmoPrefix : cfg.HydroPrefix)}{seq.ToString().PadLeft(cfg.SerialDigits, '0')}";

    // ------------------------------------------------------------------ create / correct / cancel

    public async Task<OfferDto> CreateAsync(CreateOfferRequest r, CancellationToken ct)
    {
        // BuildAsync and the save run inside one transaction. If BuildAsync throws, the
        // transaction is disposed without committing and nothing is written.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var offer = await BuildAsync(r.Type, r.SalesOrderLineId, r.PartId, r.OfferDate, r.EntryIds, r.WithAnnexure, r.RemarkTemplateId, r.RemarksText, r.QualityEngineerId, r.TpiMemberId, null, ct);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return await GetAsync(offer.Id, ct);
    }

    public async Task<OfferDto> CorrectAsync(int id, CorrectOfferRequest r, CancellationToken ct)
    {
        // The reason is checked before anything is loaded.
        if (string.IsNullOrWhiteSpace(r.Reason)) throw new AppException("Enter the reason for the correction.");
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var old = await LoadForChangeAsync(id, ct);
        // Release the old selection and cancel it BEFORE building, so the same HT number check passes
        // and every open check that filters by status already ignores this offer.
        CancelInternal(old, "Corrected: " + r.Reason.Trim());
        // This flush matters because BuildAsync's untracked queries read statuses from the
        // database. The uncommitted transaction still rolls it back if the build fails.
        await _db.SaveChangesAsync(ct);
        // Type, line and part come from the old offer, so a correction cannot change them. Passing
        // old makes the new row reuse its number and sequence with Revision + 1.
        var offer = await BuildAsync(old.Type, old.SalesOrderLineId, old.PartId, r.OfferDate, r.EntryIds, r.WithAnnexure, r.RemarkTemplateId, r.RemarksText, r.QualityEngineerId, r.TpiMemberId, old, ct);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return await GetAsync(offer.Id, ct);
    }

    public async Task<OfferDto> CancelAsync(int id, CancelOfferRequest r, CancellationToken ct)
    {
        // No explicit transaction is used here; a single SaveChanges writes the header and the
        // entry statuses together.
        if (string.IsNullOrWhiteSpace(r.Reason)) throw new AppException("Enter the reason for cancelling.");
        var offer = await LoadForChangeAsync(id, ct);
        CancelInternal(offer, r.Reason.Trim());
        await _db.SaveChangesAsync(ct);
        return await GetAsync(id, ct);
    }

    /// <summary>
    /// Loads an offer for cancelling or correcting. An offer with recorded results cannot be
    /// changed until those results are cleared.
    /// </summary>
    private async Task<OfferList> LoadForChangeAsync(int id, CancellationToken ct)
    {
        // Heat and valve entries are loaded with tracking so that the status resets done in
        // CancelInternal are saved.
        var offer = await _db.OfferLists.Include(o => o.Lines).ThenInclude(l => l.HeatEntry).Include(o => o.Lines).ThenInclude(l => l.ValveFgEntry)
                        .FirstOrDefaultAsync(o => o.Id == id, ct) ?? throw AppException.NotFound("Offer list");
        if (offer.Status == OfferStatus.Cancelled) throw AppException.Conflict("This offer list is already cancelled.");
        // Results must first be set back to Pending through RecordResultsAsync.
        if (offer.Lines.Any(l => l.Result != OfferLineResult.Pending)) throw AppException.Conflict("Inspection results are already recorded on this offer list. Clear them before cancelling or correcting.");
        return offer;
    }

    /// <summary>Cancels an open offer and gives every heat number / valve it references back to "not started".</summary>
    private void CancelInternal(OfferList offer, string reason)
    {
        // Does not save, so callers must call SaveChanges. The reason is cut to 480 characters.
        offer.Status = OfferStatus.Cancelled;
        offer.CancelReason = reason.Length > 480 ? reason[..480] : reason;
        offer.CancelledAt = DateTime.UtcNow;
        foreach (var line in offer.Lines)
        {
            // Only entries still Offered are reset; Completed or Rejected entries keep their
            // status.
            if (line.HeatEntry is not null && line.HeatEntry.Status == HeatStatus.Offered) line.HeatEntry.Status = HeatStatus.NotStarted;
            if (line.ValveFgEntry is not null && line.ValveFgEntry.Status == HeatStatus.Offered) line.ValveFgEntry.Status = HeatStatus.NotStarted;
        }
    }

    private async Task<OfferList> BuildAsync(OfferType type, int lineId, int? partId, DateOnly offerDate, List<int> entryIds, bool withAnnexure,
        int? remarkTemplateId, string? remarksText, int? qaId, int? tpiId, OfferList? replaces, CancellationToken ct)
    {
        // Duplicate ids are removed first, so the count comparison after loading detects only ids
        // that do not exist.
        var ids = (entryIds ?? []).Distinct().ToList();
        if (ids.Count == 0) throw new AppException("Select at least one heat number / valve to offer.");
        // The offer date must be set and at most 60 days after the server's current date; past
        // dates are accepted.
        if (offerDate == default) throw new AppException("Select the offer date.");
        if (offerDate > DateOnly.FromDateTime(DateTime.Today).AddDays(60)) throw new AppException("The offer date is too far in the future.");

        // The quality engineer is mandatory and must exist, while the TPI member is optional but
        // must exist if given.
        if (qaId is null) throw new AppException("Select the FCD quality engineer.");
        if (!await _db.QualityEngineers.AnyAsync(q => q.Id == qaId, ct)) throw AppException.NotFound("Quality engineer");
        if (tpiId is not null && !await _db.TpiMembers.AnyAsync(t => t.Id == tpiId, ct)) throw AppException.NotFound("TPI member");

        var line = await _db.SalesOrderLines.Include(l => l.SalesOrder).Include(l => l.Bom!).ThenInclude(b => b.Items).ThenInclude(i => i.Part)
                      .FirstOrDefaultAsync(l => l.Id == lineId, ct) ?? throw AppException.NotFound("Sales order line");
        // A closed sales order refuses new offers and corrections alike.
        if (line.SalesOrder.Status == SalesOrderStatus.Closed) throw AppException.Conflict("This sales order is closed.");

        var cfg = await _settings.GetEntityAsync(ct);
        // The stored text always shadows the templates: once selected, it can still be edited.
        if (remarkTemplateId is not null && string.IsNullOrWhiteSpace(remarksText))
        {
            // The template is copied only when no text was typed; the stored text is the title, a
            // newline, then the template lines.
            remarksText = await _db.RemarkTemplates.Where(t => t.Id == remarkTemplateId).Select(t => t.Title + "\n" + t.Lines).FirstOrDefaultAsync(ct);
        }
        // A correction keeps the old sequence and number. A new offer takes MAX+1 for this line
        // and type, computed now and not taken from the preview.
        var seq = replaces?.SequenceNo ?? await NextSequenceAsync(line.Id, type, ct);
        var offer = new OfferList
        {
            Type = type,
            SalesOrderId = line.SalesOrderId, SalesOrderLineId = line.Id,
            SequenceNo = seq, Revision = replaces is null ? 0 : replaces.Revision + 1, OfferNo = replaces?.OfferNo ?? FormatNo(line, type, seq, cfg),
            OfferDate = offerDate,
            WithAnnexure = withAnnexure,
            RemarkTemplateId = remarkTemplateId, RemarksText = remarksText?.Trim(),
            QualityEngineerId = qaId,
            TpiMemberId = tpiId,
            Status = OfferStatus.Open
        };

        if (type == OfferType.RawMaterial)
        {
            if (partId is null) throw new AppException("Select the part offered.");
            var part = await _db.Parts.Include(p => p.PrerequisitePart).FirstOrDefaultAsync(p => p.Id == partId, ct)
                ?? throw AppException.NotFound("Part");
            // Non-raw-material parts cannot be offered on this path; finished valves go through
            // the valve branch.
            if (part.Category != PartCategory.RawMaterial) throw new AppException("Finished valves are offered through the Hydro offer list.");
            offer.PartId = part.Id;

            var entries = await _db.HeatEntries.Include(h => h.Supplier).Include(h => h.SourceHeatEntry)
                .Where(h => ids.Contains(h.Id)).ToListAsync(ct);
            if (entries.Count != ids.Count) throw AppException.NotFound("One of the heat numbers");

            // Keys come from other non-cancelled offers of this line and part; the replaced offer
            // is excluded, and it has already been cancelled.
            var dupKeys = await ActiveOfferedKeysAsync(line.Id, part.Id, replaces?.Id, ct);
            var errors = new List<string>();
            // All problems are collected so that one Conflict lists every blocked heat together.
            foreach (var e in entries)
            {
                if (e.SalesOrderLineId != line.Id || e.PartId != part.Id) { errors.Add($"Heat {e.HeatNo} belongs to another line or part."); continue; }
                var reason = BlockReason(e, e.Status, part, dupKeys);
                if (reason is not null) errors.Add($"Heat {e.HeatNo} / {e.MpiNo ?? "-"}: {reason}.");
            }
            // Two different entries with the same heat and MPI key in one selection are also
            // refused.
            foreach (var dup in entries.GroupBy(e => Key(e.HeatNo, e.MpiNo)).Where(g => g.Count() > 1))
                errors.Add($"Heat {dup.First().HeatNo} / {dup.First().MpiNo} is selected twice.");
            if (errors.Count > 0) throw AppException.Conflict(string.Join("\n", errors), "offer_blocked");

            var required = HeatEntryService.RequiredQty(line, part.Id);
            var sameLine = await _db.HeatEntries.AsNoTracking().Where(h => h.SalesOrderLineId == line.Id && h.PartId == part.Id).ToListAsync(ct);
            offer.OrderQty = required;
            // For example, required 10, other entries already Offered or Completed totalling 4,
            // and a selection of 3 give AlreadyOffered 4, Offering 3 and Pending 3. Pending never
            // drops below 0.
            offer.AlreadyOfferedQty = sameLine.Where(h => h.Status is HeatStatus.Offered or HeatStatus.Completed && !ids.Contains(h.Id)).Sum(h => h.Qty);
            offer.OfferingQty = entries.Sum(e => e.Qty);
            offer.PendingQty = Math.Max(0, offer.OrderQty - offer.AlreadyOfferedQty - offer.OfferingQty);

            var no = 0;
            // Lines are numbered 1, 2 and so on in entry creation order, each copying the heat
            // fields as a snapshot.
            foreach (var e in entries.OrderBy(e => e.CreatedAt))
            {
                offer.Lines.Add(new OfferListLine
                {
                    SlNo = ++no, HeatEntryId = e.Id, HeatNo = e.HeatNo, MpiNo = e.MpiNo, RtNo = e.RtNo, HtbNo = e.HtbNo,
                    SupplierName = e.Supplier?.Code ?? e.Supplier?.Name, Qty = e.Qty
                });
                // The entry is tracked, so its new status is saved together with the offer.
                e.Status = HeatStatus.Offered;
            }
        }
        else
        {
            var valves = await _db.ValveFgEntries.Include(v => v.BodyHeatEntry).Include(v => v.CoverHeatEntry).Include(v => v.StemHeatEntry).Include(v => v.PlugHeatEntry)
                .Where(v => ids.Contains(v.Id)).ToListAsync(ct);
            if (valves.Count != ids.Count) throw AppException.NotFound("One of the valves");

            var errors = new List<string>();
            // Status and body checks stop at the first failure, while cover and stem approval are
            // checked independently, so one valve can produce several errors.
            foreach (var v in valves)
            {
                if (v.SalesOrderLineId != line.Id) { errors.Add($"Valve {v.ValveSerialNo} belongs to another line."); continue; }
                if (v.Status != HeatStatus.NotStarted) errors.Add($"Valve {v.ValveSerialNo} is already offered (status: {Label(v.Status)}).");
                else if (v.BodyHeatEntry is null) errors.Add($"Valve {v.ValveSerialNo}: body heat number not selected.");
                else if (v.BodyHeatEntry.Status != HeatStatus.Completed) errors.Add($"Valve {v.ValveSerialNo}: body heat {v.BodyHeatEntry.HeatNo} is not approved.");
                if (v.CoverHeatEntry is not null && v.CoverHeatEntry.Status != HeatStatus.Completed) errors.Add($"Valve {v.ValveSerialNo}: cover heat {v.CoverHeatEntry.HeatNo} is not approved.");
                if (v.StemHeatEntry is not null && v.StemHeatEntry.Status != HeatStatus.Completed) errors.Add($"Valve {v.ValveSerialNo}: stem heat {v.StemHeatEntry.HeatNo} is not approved.");
            }

            // Counts other valves of the line that are Offered or Completed, excluding the current
            // selection.
            var valvesAlreadyOffered = (await _db.ValveFgEntries.AsNoTracking().Where(v => v.SalesOrderLineId == line.Id).ToListAsync(ct))
                .Where(v => v.Status is HeatStatus.Offered or HeatStatus.Completed && !ids.Contains(v.Id)).Sum(v => v.Qty);
            var offering = valves.Sum(v => v.Qty);
            // The raw-material check counts the valves being offered as well, and any shortage
            // becomes a blocking error here.
            var gaps = await RawMaterialGapsAsync(line, valvesAlreadyOffered, ct, offering: offering);
            if (gaps.Count > 0) errors.Add("Raw materials are not approved: " + string.Join(" ", gaps.Select(g => g.Message)));

            if (errors.Count > 0) throw AppException.Conflict(string.Join("\n", errors), "offer_blocked");

            offer.OrderQty = line.OrderQty;
            offer.AlreadyOfferedQty = valvesAlreadyOffered;
            offer.OfferingQty = offering;
            offer.PendingQty = Math.Max(0, offer.OrderQty - valvesAlreadyOffered - offer.OfferingQty);

            var no = 0;
            // Lines follow valve serial order and copy the body heat as the line's heat, plus the
            // cover and stem references.
            foreach (var v in valves.OrderBy(v => v.ValveSerialNo))
            {
                offer.Lines.Add(new OfferListLine
                {
                    SlNo = ++no, ValveFgEntryId = v.Id, ValveSerialNo = v.ValveSerialNo, ValveTagNo = v.ValveTagNo,
                    HeatNo = v.BodyHeatEntry?.HeatNo, MpiNo = v.BodyHeatEntry?.MpiNo, RtNo = v.BodyHeatEntry?.RtNo,
                    CoverHeatNo = v.CoverHeatEntry?.HeatNo, CoverMpiNo = v.CoverHeatEntry?.MpiNo, StemHeatNo = v.StemHeatEntry?.HeatNo,
                    Qty = v.Qty
                });
                v.Status = HeatStatus.Offered;
            }
        }

        // The offer is only added to the context; the caller saves and commits it.
        _db.OfferLists.Add(offer);
        return offer;
    }

    // ------------------------------------------------------------------ results & print

    public async Task<OfferDto> RecordResultsAsync(int id, RecordResultsRequest r, CancellationToken ct)
    {
        // Results can be recorded on Open or Closed offers but not on cancelled ones.
        var offer = await _db.OfferLists.Include(o => o.Lines).ThenInclude(l => l.HeatEntry).Include(o => o.Lines).ThenInclude(l => l.ValveFgEntry)
                        .FirstOrDefaultAsync(o => o.Id == id, ct) ?? throw AppException.NotFound("Offer list");
        if (offer.Status == OfferStatus.Cancelled) throw AppException.Conflict("This offer list is cancelled.");
        var today = DateOnly.FromDateTime(DateTime.Today);
        // A null result list changes no line but still recomputes the header status, and a line
        // set back to Pending reopens a Closed offer.
        foreach (var item in r.Results ?? [])
        {
            var line = offer.Lines.FirstOrDefault(l => l.Id == item.LineId) ?? throw AppException.NotFound("Offer line");
            // The date check applies only when a date is supplied; decided lines without a date
            // get today's date.
            if (item.Result != OfferLineResult.Pending && item.ResultDate is { } result && result < offer.OfferDate)
                throw new AppException($"Result date for line {line.SlNo} cannot be before the offer date.");

            // Clearing an APPROVED line (raw material) is only possible if that heat was not
            // already used in the next stage — otherwise the entry would flip back to Offered
            // underneath a later offer. Reject that instead of leaving a broken "approved" link.
            if (item.Result == OfferLineResult.Pending && line.Result != OfferLineResult.Pending
                && line.HeatEntryId is not null && line.Result == OfferLineResult.Approved)
            {
                // A heat counts as used when another heat entry sourced from it, or a valve
                // referencing it as body, cover, stem or plug, has left NotStarted.
                var used = await _db.HeatEntries.AnyAsync(h => h.SourceHeatEntryId == line.HeatEntryId && h.Status != HeatStatus.NotStarted, ct)
                           || await _db.ValveFgEntries.AnyAsync(v => v.Status != HeatStatus.NotStarted && (v.BodyHeatEntryId == line.HeatEntryId || v.CoverHeatEntryId == line.HeatEntryId || v.StemHeatEntryId == line.HeatEntryId || v.PlugHeatEntryId == line.HeatEntryId), ct);
                if (used) throw AppException.Conflict($"Heat {line.HeatNo} is already used in the next stage, so its approval cannot be undone.");
            }

            line.Result = item.Result;
            // Setting a line back to Pending clears its result date.
            line.ResultDate = item.Result == OfferLineResult.Pending ? null : (item.ResultDate ?? today);
            line.ResultRemarks = item.Remarks?.Trim();

            // Approved maps to Completed, Rejected to Rejected, and Pending back to Offered. The
            // entry's process date follows the line's result date.
            var status = item.Result switch { OfferLineResult.Approved => HeatStatus.Completed, OfferLineResult.Rejected => HeatStatus.Rejected, _ => HeatStatus.Offered };
            if (line.HeatEntry is not null) { line.HeatEntry.Status = status; line.HeatEntry.ProcessDate = line.ResultDate; }
            if (line.ValveFgEntry is not null) { line.ValveFgEntry.Status = status; line.ValveFgEntry.ProcessDate = line.ResultDate; }
        }
        // Header status stays Open until EVERY line is decided, then becomes Closed.
        offer.Status = offer.Lines.All(l => l.Result != OfferLineResult.Pending) ? OfferStatus.Closed : OfferStatus.Open;
        // Line results, entry statuses and the header status are written in one SaveChanges.
        await _db.SaveChangesAsync(ct);
        return await GetAsync(id, ct);
    }

    public async Task<OfferDto> PrintAsync(int id, CancellationToken ct)
    {
        var offer = await _db.OfferLists.FirstOrDefaultAsync(o => o.Id == id, ct) ?? throw AppException.NotFound("Offer list");
        // Each call increments the count, and the print time is stored in UTC.
        offer.PrintCount++;
        offer.LastPrintedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return await GetAsync(id, ct);
    }
}
