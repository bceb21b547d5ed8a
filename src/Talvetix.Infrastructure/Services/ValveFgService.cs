/*
 * Manages the finished-valve register and each sales-order line's pressure-test settings through
 * one database context. Valve entries are listed with their material heats and any offer-list
 * number, saved one at a time, or generated in bulk. Every save is checked against the line's
 * order quantity, a unique serial and heat entries that are approved, belong to the same line and
 * have the right part role. Entries can be edited or deleted only while their status is still
 * NotStarted. The hydro test settings are read or saved as one record per line, and its instrument
 * rows are replaced as a whole on each save.
 */
using Talvetix.Application.Abstractions;
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Domain.Entities;
using Talvetix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Talvetix.Infrastructure.Services;

/// <summary>The Valve FG — the list of finished valves that go for hydro and painting.</summary>
public class ValveFgService
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Used only to supply the default test orientation when a line has no saved hydro test
    /// settings yet.
    /// </summary>
    private readonly SettingsService _settings;

    public ValveFgService(AppDbContext db, SettingsService settings)
    {
        _db = db;
        _settings = settings;
    }

    /// <summary>
    /// Untracked base query with the sales order and all four heat entries loaded, so ToDto can
    /// read heat numbers and the order number; ListAsync and the re-read after a save share it.
    /// </summary>
    private IQueryable<ValveFgEntry> Query() => _db.ValveFgEntries.AsNoTracking()
        .Include(v => v.SalesOrderLine).ThenInclude(l => l.SalesOrder)
        .Include(v => v.BodyHeatEntry).Include(v => v.CoverHeatEntry).Include(v => v.StemHeatEntry).Include(v => v.PlugHeatEntry);

    /// <summary>The Valve FG register, by sales order, line and serial number, with its hydro-offer location where it has one.</summary>
    public async Task<List<ValveFgDto>> ListAsync(int? salesOrderId, int? lineId, HeatStatus? status, string? search, CancellationToken ct)
    {
        var q = Query();
        if (salesOrderId != null) q = q.Where(v => v.SalesOrderLine.SalesOrderId == salesOrderId);
        if (lineId != null) q = q.Where(v => v.SalesOrderLineId == lineId);
        if (status != null) q = q.Where(v => v.Status == status);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The prepared term is matched against the lowercased serial, the tag (treated as
            // empty when null) and the sales order number.
            var s = Like.Term(search);
            q = q.Where(v => v.ValveSerialNo.ToLower().Contains(s) || (v.ValveTagNo ?? "").ToLower().Contains(s)
                             || v.SalesOrderLine.SalesOrder.SoNumber.ToLower().Contains(s));
        }

        // Results are capped at 1000 rows after sorting by order number, line number and serial.
        var list = await q.OrderBy(v => v.SalesOrderLine.SalesOrder.SoNumber).ThenBy(v => v.SalesOrderLine.SlNo)
            .ThenBy(v => v.ValveSerialNo).Take(1000).ToListAsync(ct);

        // Offer location: the latest offer list each valve unit is on (cancelled lists don't count).
        var ids = list.Select(v => v.Id).ToList();
        // One query for all listed ids; offer lines on cancelled lists are dropped, and when a
        // valve has several remaining offer lines the one on the latest offer list is kept.
        var offers = (await _db.OfferListLines.AsNoTracking()
            .Where(l => l.ValveFgEntryId != null && ids.Contains(l.ValveFgEntryId.Value) && l.OfferList.Status != OfferStatus.Cancelled)
            .OrderBy(l => l.OfferListId)
            .Select(l => new { Id = l.ValveFgEntryId!.Value, l.OfferList.OfferNo, l.OfferListId })
            .ToListAsync(ct))
            .GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.Last());

        return list.Select(v =>
        {
            // Valves on no offer list get null offer number and id.
            offers.TryGetValue(v.Id, out var offer);
            return ToDto(v, offer?.OfferNo, offer?.OfferListId);
        }).ToList();
    }

    /// <summary>
    /// Missing navigations give line number 0 and empty description and order number; the plug heat
    /// and MPI numbers fall back to the typed-in text when no plug heat entry is linked.
    /// </summary>
    internal static ValveFgDto ToDto(ValveFgEntry v, string? offerNo, int? offerId) => new(
        v.Id, v.SalesOrderLineId, v.SalesOrderLine?.SlNo ?? 0, v.SalesOrderLine?.PoSlNo, v.SalesOrderLine?.Description ?? "",
        v.ValveSerialNo, v.ValveTagNo,
        v.BodyHeatEntryId, v.BodyHeatEntry?.HeatNo, v.BodyHeatEntry?.MpiNo, v.BodyHeatEntry?.RtNo,
        v.CoverHeatEntryId, v.CoverHeatEntry?.HeatNo, v.CoverHeatEntry?.MpiNo,
        v.StemHeatEntryId, v.StemHeatEntry?.HeatNo,
        v.PlugHeatEntryId, v.PlugHeatEntry?.HeatNo ?? v.PlugHeatNo, v.PlugHeatEntry?.MpiNo ?? v.PlugMpiNo,
        v.PaintProcedureNo, v.PaintSystem, v.PackingProcedure, v.PackingListNo,
        v.Qty, v.Status, v.ProcessDate, v.Remarks, offerNo, offerId, v.SalesOrderLine?.SalesOrder?.SoNumber ?? "");

    /// <summary>The approved heat numbers a given valve line's roles may use, per role — drives the dropdowns.</summary>
    public async Task<ValveFgOptions> OptionsAsync(int lineId, CancellationToken ct)
    {
        // One query loads every approved heat of the line whose part has a role other than None; Pick
        // then splits it per role in memory.
        var entries = await _db.HeatEntries.AsNoTracking()
            .Include(x => x.Part).Where(x => x.SalesOrderLineId == lineId && x.Status == HeatStatus.Completed && x.Part.FgRole != FgRole.None)
            .OrderBy(x => x.HeatNo).ToListAsync(ct);

        List<HeatOption> Pick(FgRole role) => entries.Where(e => e.Part.FgRole == role)
            .Select(e => new HeatOption(e.Id, e.HeatNo, e.MpiNo, e.RtNo, e.Part.Name, e.Qty)).ToList();

        return new ValveFgOptions(Pick(FgRole.Body), Pick(FgRole.Cover), Pick(FgRole.Stem), Pick(FgRole.Plug));
    }

    /// <summary>
    /// Add one valve unit to the list — one body/cover/stem/plug of the chosen heat numbers. Each is validated:
    /// its part must be the Valve FG's own role for that field, and its heat
    /// number must be approved for this line. The serial number is unique and case-insensitive.
    /// Total Qty for the line is capped at the line's order quantity.
    /// </summary>
    public async Task<ValveFgDto> SaveAsync(int? id, SaveValveFgRequest r, CancellationToken ct)
    {
        // An edited entry keeps its own line, so the checks below run against that line.
        var lineId = id == null ? r.SalesOrderLineId
            : await _db.ValveFgEntries.Where(v => v.Id == id).Select(v => (int?)v.SalesOrderLineId).FirstOrDefaultAsync(ct) ?? r.SalesOrderLineId;
        var line = await _db.SalesOrderLines.AsNoTracking().FirstOrDefaultAsync(l => l.Id == lineId, ct)
                   ?? throw AppException.NotFound("Sales order line");
        // Serials are trimmed and uppercased before the uniqueness check, so "vf-1" and "VF-1 "
        // count as the same serial.
        var serial = (r.ValveSerialNo ?? "").Trim().ToUpperInvariant();
        if (serial.Length == 0) throw new AppException("Valve serial number is required.");
        if (r.Qty <= 0) throw new AppException("Quantity must be greater than zero.");

        // The entry being edited is excluded so saving it unchanged does not conflict with itself;
        // on create id becomes 0.
        if (await _db.ValveFgEntries.AnyAsync(v => v.ValveSerialNo == serial && v.Id != (id ?? 0), ct))
            throw AppException.Conflict($"Valve serial number {serial} already exists.");

        // check the Qty cap — Editing can't exceed the line's order qty
        ValveFgEntry entry;
        if (id == null)
        {
            // On create every existing entry of the line counts; for example order quantity 10
            // with 8 entered rejects a new Qty of 3 because 8 + 3 = 11 > 10.
            var entered = await _db.ValveFgEntries.Where(v => v.SalesOrderLineId == line.Id).SumAsync(v => (decimal?)v.Qty, ct) ?? 0;
            if (entered + r.Qty > line.OrderQty)
                throw AppException.Conflict($"Line {line.SlNo} has only {line.OrderQty:0.##} valves; {entered:0.##} already entered.", "qty_exceeded");
            entry = new ValveFgEntry { SalesOrderLineId = line.Id };
            _db.ValveFgEntries.Add(entry);
        }
        else
        {
            entry = await _db.ValveFgEntries.FirstOrDefaultAsync(v => v.Id == id, ct)
                    ?? throw AppException.NotFound("Valve FG entry");
            // Only entries still in the NotStarted state may change.
            if (entry.Status != HeatStatus.NotStarted)
                throw AppException.Conflict("This valve is already offered for the hydro test. Cancel or correct the offer list to change it.");
            // On edit the entry's own old Qty is left out of the sum, so it can be resaved with
            // the same or a smaller quantity.
            var other = await _db.ValveFgEntries.Where(v => v.SalesOrderLineId == line.Id && v.Id != id).SumAsync(v => (decimal?)v.Qty, ct) ?? 0;
            if (other + r.Qty > line.OrderQty)
                throw AppException.Conflict($"Line {line.SlNo} has only {line.OrderQty:0.##} valves.", "qty_exceeded");
        }

        // These checks run before any field is assigned and before SaveChangesAsync, so a rejected
        // heat stores nothing; a null id skips its check.
        await CheckHeatAsync(r.BodyHeatEntryId, FgRole.Body, line.Id, ct);
        await CheckHeatAsync(r.CoverHeatEntryId, FgRole.Cover, line.Id, ct);
        await CheckHeatAsync(r.StemHeatEntryId, FgRole.Stem, line.Id, ct);
        await CheckHeatAsync(r.PlugHeatEntryId, FgRole.Plug, line.Id, ct);

        entry.ValveSerialNo = serial;
        entry.ValveTagNo = r.ValveTagNo?.Trim();
        entry.BodyHeatEntryId = r.BodyHeatEntryId;
        entry.CoverHeatEntryId = r.CoverHeatEntryId;
        entry.StemHeatEntryId = r.StemHeatEntryId;
        entry.PlugHeatEntryId = r.PlugHeatEntryId;
        // plug heat number is optional; store its text only when a heat number wasn't selected, so there can
        // never be two conflicting sources
        entry.PlugHeatNo = r.PlugHeatEntryId == null ? r.PlugHeatNo?.Trim().ToUpperInvariant() : null;
        entry.PlugMpiNo = r.PlugHeatEntryId == null ? r.PlugMpiNo?.Trim().ToUpperInvariant() : null;
        entry.PaintProcedureNo = r.PaintProcedureNo?.Trim();
        entry.PaintSystem = r.PaintSystem?.Trim();
        entry.PackingProcedure = r.PackingProcedure?.Trim();
        entry.PackingListNo = r.PackingListNo?.Trim();
        entry.Qty = r.Qty;
        entry.Remarks = r.Remarks?.Trim();
        await _db.SaveChangesAsync(ct);

        // re-read with includes for the projection
        var saved = await Query().FirstAsync(v => v.Id == entry.Id, ct);
        return ToDto(saved, offerNo: null, offerId: null);
    }

    /// <summary>Validate one heat reference — approved, for the right line, and the right role.</summary>
    private async Task CheckHeatAsync(int? heatEntryId, FgRole role, int lineId, CancellationToken ct)
    {
        if (heatEntryId == null) return;
        // Checks run in order: the heat exists, belongs to this line, has a part with the matching
        // role, and is approved; the first failure throws.
        var e = await _db.HeatEntries.AsNoTracking().Include(x => x.Part).FirstOrDefaultAsync(x => x.Id == heatEntryId, ct)
                ?? throw AppException.NotFound($"{role} heat number");
        if (e.SalesOrderLineId != lineId) throw new AppException($"The {role.ToString().ToLower()} heat number belongs to another line.");
        if (e.Part == null || e.Part.FgRole != role) throw new AppException($"{e.Part?.Name} cannot be used as the valve {role.ToString().ToLower()}.");
        if (e.Status != HeatStatus.Completed) throw AppException.Conflict($"Heat {e.HeatNo} ({e.Part?.Name}) is not approved yet. Only approved heat numbers can be used for the Valve FG.", "not_approved");
    }

    /// <summary>Creates numbered valve units for a line, up to the line's remaining order quantity.</summary>
    public async Task<int> GenerateAsync(GenerateValveFgRequest r, CancellationToken ct)
    {
        var line = await _db.SalesOrderLines.AsNoTracking().FirstOrDefaultAsync(l => l.Id == r.SalesOrderLineId, ct)
                   ?? throw AppException.NotFound("Sales order line");

        var entered = await _db.ValveFgEntries.Where(v => v.SalesOrderLineId == line.Id).SumAsync(v => (decimal?)v.Qty, ct) ?? 0;
        // Only whole units remain: order quantity 10 with 7.5 entered gives Floor(2.5) = 2.
        var remaining = (int)Math.Floor(line.OrderQty - entered);
        // A request count of zero or less means "all remaining"; a larger count is clipped, so
        // with 2 remaining a request for 5 creates 2.
        var count = Math.Min(r.Count <= 0 ? remaining : r.Count, remaining);
        if (count <= 0) throw AppException.Conflict($"Line {line.SlNo} already has all {line.OrderQty:0.##} valves.");

        var created = 0;
        var serial = r.StartSerial;
        int? tag = r.StartTag;
        for (var i = 0; i < count; i++)
        {
            string no;
            do
            {
                // Serial numbers that are taken are skipped: prefix "vf-" starting at 100 tries
                // "VF-100", then "VF-101" if 100 exists in the database or among units already
                // added in this batch.
                no = $"{r.SerialPrefix?.Trim()}{serial++}".ToUpperInvariant();
            } while (await _db.ValveFgEntries.AnyAsync(v => v.ValveSerialNo == no, ct)
                     || _db.ValveFgEntries.Local.Any(v => v.ValveSerialNo == no));

            // Each generated unit has Qty 1 and no heats; when no start tag is given every unit
            // gets the line's own tag number, otherwise the tag prefix plus a running number.
            _db.ValveFgEntries.Add(new ValveFgEntry
            {
                SalesOrderLineId = line.Id,
                ValveSerialNo = no,
                ValveTagNo = tag != null ? $"{r.TagPrefix?.Trim()}{tag++}" : line.TagNo,
                Qty = 1,
            });
            created++;
        }
        // All units are written in one SaveChangesAsync, so the return value equals the number of
        // units created.
        await _db.SaveChangesAsync(ct);
        return created;
    }

    /// <summary>Deleting is allowed only before the valve is offered — an offer reference would otherwise dangle.</summary>
    public async Task DeleteAsync(int id, CancellationToken ct)
    {
        var entry = await _db.ValveFgEntries.FirstOrDefaultAsync(v => v.Id == id, ct)
                    ?? throw AppException.NotFound("Valve FG entry");
        // An entry counts as offered if its status has moved past NotStarted or any offer line points
        // to it, including lines on cancelled lists.
        var offered = entry.Status != HeatStatus.NotStarted
                      || await _db.OfferListLines.AnyAsync(l => l.ValveFgEntryId == id, ct);
        if (offered) throw AppException.Conflict("Only valves that were never offered can be deleted.");
        _db.ValveFgEntries.Remove(entry);
        await _db.SaveChangesAsync(ct);
    }

    // --- the hydro test specification ---------------------------------------------

    public async Task<HydroTestSpecDto> GetHydroAsync(int lineId, CancellationToken ct)
    {
        // At most one settings record per line is expected; instruments are loaded so ToDto can
        // list them.
        var spec = await _db.HydroTestSpecs.AsNoTracking().Include(h => h.Instruments)
            .FirstOrDefaultAsync(h => h.SalesOrderLineId == lineId, ct);
        if (spec == null)
        {
            // With no saved record the line must still exist; a blank result is returned without
            // writing anything.
            if (!await _db.SalesOrderLines.AnyAsync(l => l.Id == lineId, ct)) throw AppException.NotFound("Sales order line");
            var settings = await _settings.GetEntityAsync(ct);
            // The fourteen pressure and duration fields are null and the settings' default
            // orientation fills the VDS orientation slot.
            return new HydroTestSpecDto(lineId, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                settings.DefaultTestOrientation, null, new List<HydroInstrumentDto>());
        }
        return ToDto(spec);
    }

    public async Task<HydroTestSpecDto> SaveHydroAsync(int lineId, HydroTestSpecDto d, CancellationToken ct)
    {
        if (!await _db.SalesOrderLines.AnyAsync(l => l.Id == lineId, ct)) throw AppException.NotFound("Sales order line");
        // Tracked, unlike the read, so the changes below are saved; a missing record is created on
        // first save.
        var spec = await _db.HydroTestSpecs.Include(h => h.Instruments).FirstOrDefaultAsync(h => h.SalesOrderLineId == lineId, ct);
        if (spec == null)
        {
            spec = new HydroTestSpec { SalesOrderLineId = lineId };
            _db.HydroTestSpecs.Add(spec);
        }

        // Every field is overwritten from the request, so a null or omitted value clears what was
        // stored.
        spec.ShellCycle1Pressure = d.ShellCycle1Pressure?.Trim(); spec.ShellCycle1Duration = d.ShellCycle1Duration?.Trim();
        spec.ShellCycle2Pressure = d.ShellCycle2Pressure?.Trim(); spec.ShellCycle2Duration = d.ShellCycle2Duration?.Trim();
        spec.SeatPressure = d.SeatPressure?.Trim(); spec.SeatDuration = d.SeatDuration?.Trim();
        spec.ActuatorPressure = d.ActuatorPressure?.Trim(); spec.ActuatorDuration = d.ActuatorDuration?.Trim();
        spec.LpSeatAirPressure = d.LpSeatAirPressure?.Trim(); spec.LpSeatAirDuration = d.LpSeatAirDuration?.Trim();
        spec.HpGasShellPressure = d.HpGasShellPressure?.Trim(); spec.HpGasShellDuration = d.HpGasShellDuration?.Trim();
        spec.HpGasSeatPressure = d.HpGasSeatPressure?.Trim(); spec.HpGasSeatDuration = d.HpGasSeatDuration?.Trim();
        spec.TestOrientationVds = d.TestOrientationVds?.Trim();
        spec.ActualTestOrientation = d.ActualTestOrientation?.Trim();

        // Old instrument rows are deleted and rebuilt from the request: rows with a blank serial
        // are dropped and at most the first 12 are kept.
        _db.HydroTestInstruments.RemoveRange(spec.Instruments);
        spec.Instruments = (d.Instruments ?? new List<HydroInstrumentDto>()).Where(i => !string.IsNullOrWhiteSpace(i.SerialNo)).Take(12).Select(i => new HydroTestInstrument
        {
            Kind = i.Kind, InstrumentId = i.InstrumentId, SerialNo = i.SerialNo.Trim(), Range = i.Range?.Trim(), DueDate = i.DueDate,
        }).ToList();

        await _db.SaveChangesAsync(ct);
        // Mapped from the saved entity, so the result shows the trimmed values and the filtered
        // instruments.
        return ToDto(spec);
    }

    /// <summary>
    /// Instruments are ordered by kind and then by id, so rows of the same kind keep their
    /// insertion order.
    /// </summary>
    internal static HydroTestSpecDto ToDto(HydroTestSpec s) => new(
        s.SalesOrderLineId, s.ShellCycle1Pressure, s.ShellCycle1Duration, s.ShellCycle2Pressure, s.ShellCycle2Duration,
        s.SeatPressure, s.SeatDuration, s.ActuatorPressure, s.ActuatorDuration, s.LpSeatAirPressure, s.LpSeatAirDuration,
        s.HpGasShellPressure, s.HpGasShellDuration, s.HpGasSeatPressure, s.HpGasSeatDuration, s.TestOrientationVds, s.ActualTestOrientation,
        s.Instruments.OrderBy(i => i.Kind).ThenBy(i => i.Id).Select(i => new HydroInstrumentDto(i.Kind, i.InstrumentId, i.SerialNo, i.Range, i.DueDate)).ToList());
}
