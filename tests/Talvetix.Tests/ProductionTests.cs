/*
 * The shop-floor jobs on a fresh order each: heat entries and their stage moves, the Valve FG
 * register with its hydro-test settings, inspection offers, and the reports on the seeded order,
 * with the quantity rules these rest on.
 */
using System.Net;
using System.Net.Http.Json;
using Talvetix.Application.Abstractions;
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using static Talvetix.Tests.ApiFixture;

namespace Talvetix.Tests;

/// <summary>
/// Runs the production flow on fresh orders from NewOrder. Local helpers post heat entries and
/// offers as the entry user and record offer results as the QA user. A heat entry belongs to one
/// order line and one part. A Body - AW entry is moved from a Body - BW source entry, and
/// ApprovedBody chains this with two approved raw-material offers so valve FG records can name an
/// approved body. The tests push entries, FG serials, hydro-test settings and offers through their
/// quantity and status rules. The last test reads the reports of the seeded order and checks that
/// the part summary is not cut short by a very large order.
/// </summary>
[Collection("api")]
public class ProductionTests(ApiFixture api)
{
    /// <summary>
    /// Posts a heat entry as the entry user, resolving the part by code. Each call gets a fresh MPI
    /// number unless one is passed, so unrelated entries never meet the duplicate-MPI rule.
    /// </summary>
    private async Task<HttpResponseMessage> PostHeat(int lineId, string part, string heatNo, decimal qty, string? mpi = null, int? source = null) =>
        await (await api.As(Entry)).PostAsJsonAsync("/api/heat-entries", new SaveHeatEntryRequest(lineId, await api.PartId(part),
            heatNo, mpi ?? api.Unique("MPI"), "RT1", null, null, qty, null, null, source, null, null));

    /// <summary>
    /// Like PostHeat, but fails the test on any error answer and returns the saved or merged entry.
    /// </summary>
    private async Task<HeatEntryDto> Heat(int lineId, string part, string heatNo, decimal qty, string? mpi = null, int? source = null) =>
        (await Read<SaveHeatEntryResult>(await PostHeat(lineId, part, heatNo, qty, mpi, source))).Entry;

    /// <summary>
    /// Creates an offer dated today with the first seeded quality engineer, over the given heat or
    /// FG ids. The part is null for valve offers, which name no part.
    /// </summary>
    private async Task<HttpResponseMessage> PostOffer(OfferType type, int lineId, string? part, params int[] ids) =>
        await (await api.As(Entry)).PostAsJsonAsync("/api/offers", new CreateOfferRequest(type, lineId,
            part is null ? null : await api.PartId(part), DateOnly.FromDateTime(DateTime.Today), ids.ToList(),
            QualityEngineerId: (await api.Lookups()).QualityEngineers[0].Id));

    /// <summary>
    /// Records the same result and optional date on every line of the offer as the QA user, and
    /// returns the offer after the change.
    /// </summary>
    private async Task<OfferDto> Results(OfferDto offer, OfferLineResult result, DateOnly? date = null) =>
        await Read<OfferDto>(await (await api.As(Qa)).PostAsJsonAsync($"/api/offers/{offer.Id}/results",
            new RecordResultsRequest(offer.Lines.Select(l => new OfferResultItem(l.Id, result, date, null)).ToList())));

    /// <summary>A Body - AW heat of the line, moved from an approved Body - BW heat and approved itself.</summary>
    private async Task<HeatEntryDto> ApprovedBody(SalesOrderDto so, decimal qty)
    {
        // The Body - BW heat is offered and approved first, and only then is the Body - AW heat
        // moved from it and approved in turn.
        var bw = await Heat(so.Lines[0].Id, "BODY-BW", api.Unique("HB"), qty);
        await Results(await Read<OfferDto>(await PostOffer(OfferType.RawMaterial, so.Lines[0].Id, "BODY-BW", bw.Id)), OfferLineResult.Approved);
        // An empty heat number is sent; the copy test shows a moved entry taking its heat number
        // from the source.
        var aw = await Heat(so.Lines[0].Id, "BODY-AW", "", qty, source: bw.Id);
        await Results(await Read<OfferDto>(await PostOffer(OfferType.RawMaterial, so.Lines[0].Id, "BODY-AW", aw.Id)), OfferLineResult.Approved);
        return aw;
    }

    [Fact]
    public async Task Heat_entries_are_saved_listed_sheeted_copied_and_deleted()
    {
        var entry = await api.As(Entry);
        // One line of 2 valves.
        var so = await api.NewOrder(2);
        int lineId = so.Lines[0].Id, bodyAw = await api.PartId("BODY-AW");
        // The heat number is sent in lower case with spaces and comes back trimmed and upper-cased
        // as HT-1.
        var bw = await Heat(lineId, "BODY-BW", " ht-1 ", 2);
        Assert.Equal(("HT-1", HeatStatus.NotStarted, so.SoNumber), (bw.HeatNo, bw.Status, bw.SoNumber));
        Assert.Equal(bw.Id, (await Read<PagedResult<HeatEntryDto>>(await entry.GetAsync($"/api/heat-entries?salesOrderId={so.Id}"))).Items.Single().Id);

        // The sheet for BODY-AW names Body - BW as its prerequisite, asks for 2 (the line's
        // valves), and lists the BW entry as its only source.
        var sheet = await Read<HeatSheetDto>(await entry.GetAsync($"/api/heat-entries/sheet?salesOrderId={so.Id}&partId={bodyAw}"));
        Assert.Equal(("Body - BW", 2m, bw.Id), (sheet.PrerequisiteName, sheet.Lines.Single().RequiredQty, sheet.Lines.Single().SourceEntries.Single().Id));

        var copy = new CopyFromSourceRequest(so.Id, bodyAw, null);
        // The first copy makes one AW entry from the BW entry. Repeating it copies 0, since that
        // source is already copied.
        Assert.Equal(1, (await Read<Dictionary<string, int>>(await entry.PostAsJsonAsync("/api/heat-entries/copy-from-source", copy)))["copied"]);
        Assert.Equal(0, (await Read<Dictionary<string, int>>(await entry.PostAsJsonAsync("/api/heat-entries/copy-from-source", copy)))["copied"]);
        var aw = (await Read<PagedResult<HeatEntryDto>>(await entry.GetAsync($"/api/heat-entries?salesOrderId={so.Id}&partId={bodyAw}"))).Items.Single();
        // The copy takes heat number, MPI number and quantity from its source and points back to
        // it.
        Assert.Equal(("HT-1", bw.MpiNo, 2m, bw.Id), (aw.HeatNo, aw.MpiNo, aw.Qty, aw.SourceHeatEntryId));
        // The same copy aimed at COVER instead of BODY-AW is a bad request.
        await Fails(await entry.PostAsJsonAsync("/api/heat-entries/copy-from-source", copy with { PartId = await api.PartId("COVER") }), HttpStatusCode.BadRequest);

        // The BW entry cannot be deleted while the AW entry points at it. Deleting AW first frees
        // it, and a third delete finds nothing.
        await Fails(await entry.DeleteAsync($"/api/heat-entries/{bw.Id}"), HttpStatusCode.Conflict);
        Assert.Equal(HttpStatusCode.NoContent, (await entry.DeleteAsync($"/api/heat-entries/{aw.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await entry.DeleteAsync($"/api/heat-entries/{bw.Id}")).StatusCode);
        await Fails(await entry.DeleteAsync($"/api/heat-entries/{bw.Id}"), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Heat_entry_rules_cap_merge_move_and_keep_mpi_unique()
    {
        // Two lines of 2 valves each, so the first line needs 2 covers.
        var so = await api.NewOrder(2, 2);
        int line = so.Lines[0].Id, other = so.Lines[1].Id;
        // Three covers exceed the 2 the line needs, so the save fails with qty_exceeded.
        await Fails(await PostHeat(line, "COVER", "C1", 3), HttpStatusCode.Conflict, "qty_exceeded");
        await Fails(await PostHeat(line, "COVER", "C1", 0), HttpStatusCode.BadRequest);
        // An MPI number of only a dash and spaces is refused.
        await Fails(await PostHeat(line, "COVER", "C1", 1, mpi: " - "), HttpStatusCode.BadRequest);
        // A heat entry for VALVE-FG is refused.
        await Fails(await PostHeat(line, "VALVE-FG", "C1", 1), HttpStatusCode.BadRequest);

        var first = await Heat(line, "COVER", "C1", 1, mpi: api.Unique("MC"));
        // The same heat number in another case with the same MPI merges into the first entry,
        // raising it from 1 to 2 rather than adding a row.
        var merged = await Read<SaveHeatEntryResult>(await PostHeat(line, "COVER", "c1", 1, mpi: first.MpiNo));
        Assert.Equal((true, first.Id, 2m), (merged.Merged, merged.Entry.Id, merged.Entry.Qty));
        // Both covers are now entered, so any further cover heat on this line is over the cap.
        await Fails(await PostHeat(line, "COVER", "C2", 1), HttpStatusCode.Conflict, "qty_exceeded");
        // An MPI number already used on one line is refused on another line of the same order.
        await Fails(await PostHeat(other, "COVER", "C9", 1, mpi: first.MpiNo), HttpStatusCode.Conflict, "duplicate_mpi");

        var bw = await Heat(line, "BODY-BW", "B1", 2);
        await Heat(line, "BODY-AW", "", 1, source: bw.Id);
        // One of the BW heat's 2 is already moved, so moving 2 more is more than it holds.
        await Fails(await PostHeat(line, "BODY-AW", "", 2, source: bw.Id), HttpStatusCode.BadRequest);
        // A BW heat of one line cannot feed an AW entry on another line.
        await Fails(await PostHeat(other, "BODY-AW", "", 1, source: bw.Id), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task Valve_fg_options_save_generate_and_hydro_test()
    {
        var entry = await api.As(Entry);
        var so = await api.NewOrder(2);
        var lineId = so.Lines[0].Id;
        // An approved Body - AW heat of 2 for the line.
        var body = await ApprovedBody(so, 2);
        // The cover heat is never offered, so it stays unapproved.
        var cover = await Heat(lineId, "COVER", "CV1", 2);
        var options = await Read<ValveFgOptions>(await entry.GetAsync($"/api/valve-fg/options?lineId={lineId}"));
        Assert.Equal(body.Id, options.Body.Single().Id);
        // Options list only approved heats, so the approved body appears and the cover does not.
        Assert.Empty(options.Cover);

        // Local builder for one FG record on this line, with tag TAG-A, the given body and cover
        // ids and plug heat ph-9.
        SaveValveFgRequest Valve(string serial, int? bodyId, int? coverId = null) =>
            new(lineId, serial, "TAG-A", bodyId, coverId, null, null, "ph-9", null, null, null, null, null, 1, null);
        // Naming the unapproved cover fails with not_approved.
        await Fails(await entry.PostAsJsonAsync("/api/valve-fg", Valve("VF-1", body.Id, cover.Id)), HttpStatusCode.Conflict, "not_approved");
        // The BW source entry of the body is not accepted as the body of an FG record.
        await Fails(await entry.PostAsJsonAsync("/api/valve-fg", Valve("VF-1", body.SourceHeatEntryId)), HttpStatusCode.BadRequest);
        // Serial and plug heat come back trimmed and upper-cased, and the body heat number is read
        // from the body entry.
        var valve = await Read<ValveFgDto>(await entry.PostAsJsonAsync("/api/valve-fg", Valve(" vf-1 ", body.Id)));
        Assert.Equal(("VF-1", body.HeatNo, "PH-9"), (valve.ValveSerialNo, valve.BodyHeatNo, valve.PlugHeatNo));
        // VF-1 is taken, so a second record with that serial is a conflict even with no body.
        await Fails(await entry.PostAsJsonAsync("/api/valve-fg", Valve("VF-1", null)), HttpStatusCode.Conflict);

        // Generation fills the line's one remaining valve; the list shows it as VF-2 with tag T-5.
        var generate = new GenerateValveFgRequest(lineId, "vf-", 1, 0, "T-", 5);
        Assert.Equal(1, (await Read<Dictionary<string, int>>(await entry.PostAsJsonAsync("/api/valve-fg/generate", generate)))["created"]);
        // Running it again finds no valves left on the line and is a conflict.
        await Fails(await entry.PostAsJsonAsync("/api/valve-fg/generate", generate), HttpStatusCode.Conflict);
        await Fails(await entry.PostAsJsonAsync("/api/valve-fg", Valve("VF-9", null)), HttpStatusCode.Conflict, "qty_exceeded");
        var valves = await Read<List<ValveFgDto>>(await entry.GetAsync($"/api/valve-fg?lineId={lineId}"));
        Assert.Equal([("VF-1", "TAG-A"), ("VF-2", "T-5")], valves.Select(v => (v.ValveSerialNo, v.ValveTagNo)));

        // Both FG records are blocked from a valve offer: the generated one with no heats, and
        // VF-1 with only its body.
        await Fails(await PostOffer(OfferType.Valve, lineId, null, valves[1].Id), HttpStatusCode.Conflict, "offer_blocked");
        await Fails(await PostOffer(OfferType.Valve, lineId, null, valve.Id), HttpStatusCode.Conflict, "offer_blocked");
        Assert.Equal(HttpStatusCode.NoContent, (await entry.DeleteAsync($"/api/valve-fg/{valves[1].Id}")).StatusCode);
        // With VF-2 deleted, listing by order finds only VF-1, so the salesOrderId filter reaches
        // the records on the order's lines.
        Assert.Equal(valve.Id, (await Read<List<ValveFgDto>>(await entry.GetAsync($"/api/valve-fg?salesOrderId={so.Id}"))).Single().Id);

        // A line with no saved settings reads as a blank spec: Horizontal orientation and no seat
        // pressure.
        var blank = await Read<HydroTestSpecDto>(await entry.GetAsync($"/api/valve-fg/hydro-test/{lineId}"));
        Assert.Equal(("Horizontal", null), (blank.TestOrientationVds, blank.SeatPressure));
        var instruments = new List<HydroInstrumentDto> { new(InstrumentKind.Timer, null, " SW-1 ", "0-60 min", null), new(InstrumentKind.PressureGauge, null, " ", null, null) };
        // The saved settings are trimmed, and the instrument with a blank serial is dropped,
        // leaving only SW-1.
        await Read<HydroTestSpecDto>(await entry.PutAsJsonAsync($"/api/valve-fg/hydro-test/{lineId}", blank with { SeatPressure = " 110 bar ", Instruments = instruments }));
        var saved = await Read<HydroTestSpecDto>(await entry.GetAsync($"/api/valve-fg/hydro-test/{lineId}"));
        Assert.Equal(("110 bar", "SW-1"), (saved.SeatPressure, saved.Instruments.Single().SerialNo));
        // An unknown line id gives a 404.
        await Fails(await entry.GetAsync("/api/valve-fg/hydro-test/999999"), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Offers_context_create_correct_results_cancel_print_and_pending()
    {
        var qa = await api.As(Qa);
        var so = await api.NewOrder(3);
        var lineId = so.Lines[0].Id;
        // Two Body - BW heats of 1 each, on a line of 3 valves.
        var a = await Heat(lineId, "BODY-BW", "HA", 1);
        var b = await Heat(lineId, "BODY-BW", "HB", 1);
        var context = await Read<OfferContextDto>(await qa.GetAsync($"/api/offers/context?type=0&lineId={lineId}&partId={await api.PartId("BODY-BW")}"));
        // The next offer number is SO number, line SL.NO 10 and R001. The context also shows the
        // line's 3 valves, and both heats can be offered.
        Assert.Equal(($"{so.SoNumber}-10-R001", 3m, 2), (context.NextOfferNo, context.OrderQty, context.Candidates.Count(c => c.CanOffer)));

        var offer = await Read<OfferDto>(await PostOffer(OfferType.RawMaterial, lineId, "BODY-BW", a.Id));
        // Offering heat A puts 1 on offer and leaves 2 of 3 pending.
        Assert.Equal((context.NextOfferNo, OfferStatus.Open, 1m, 2m), (offer.OfferNo, offer.Status, offer.OfferingQty, offer.PendingQty));
        // A heat on an open offer cannot be offered again, not even under another part.
        await Fails(await PostOffer(OfferType.RawMaterial, lineId, "BODY-BW", a.Id), HttpStatusCode.Conflict, "offer_blocked");
        await Fails(await PostOffer(OfferType.RawMaterial, lineId, "BODY-AW", a.Id), HttpStatusCode.Conflict, "offer_blocked");
        // An offered heat is locked, so editing it as the entry user is a conflict.
        await Fails(await (await api.As(Entry)).PutAsJsonAsync($"/api/heat-entries/{a.Id}", new SaveHeatEntryRequest(lineId, a.PartId, "HA", a.MpiNo, "RT1", null, null, 1, null, null, null, null, null)), HttpStatusCode.Conflict);

        // The correction lists both heats but gives a blank reason, which is refused.
        var correction = new CorrectOfferRequest(offer.OfferDate, [a.Id, b.Id], false, null, null, offer.QualityEngineerId, null, " ");
        await Fails(await qa.PostAsJsonAsync($"/api/offers/{offer.Id}/correct", correction), HttpStatusCode.BadRequest);
        // With a reason, the correction keeps the offer number at revision 1 with both heats,
        // leaving 1 of 3 pending. The original offer becomes Cancelled.
        var corrected = await Read<OfferDto>(await qa.PostAsJsonAsync($"/api/offers/{offer.Id}/correct", correction with { Reason = "Add HB" }));
        Assert.Equal((offer.OfferNo, 1, 2, 1m), (corrected.OfferNo, corrected.Revision, corrected.Lines.Count, corrected.PendingQty));
        Assert.Equal(OfferStatus.Cancelled, (await Read<OfferDto>(await qa.GetAsync($"/api/offers/{offer.Id}"))).Status);
        Assert.Contains(await Read<List<PendingResultDto>>(await qa.GetAsync("/api/offers/pending-results")), p => p.OfferId == corrected.Id && p.HeatNo == "HB");

        // A result dated the day before the offer date is refused.
        await Fails(await qa.PostAsJsonAsync($"/api/offers/{corrected.Id}/results", new RecordResultsRequest(
            [new(corrected.Lines[0].Id, OfferLineResult.Approved, corrected.OfferDate.AddDays(-1), null)])), HttpStatusCode.BadRequest);
        // Approving every line closes the offer and marks both heats of the order Completed.
        var closed = await Results(corrected, OfferLineResult.Approved);
        Assert.Equal(OfferStatus.Closed, closed.Status);
        Assert.All((await Read<PagedResult<HeatEntryDto>>(await qa.GetAsync($"/api/heat-entries?salesOrderId={so.Id}"))).Items, h => Assert.Equal(HeatStatus.Completed, h.Status));
        // A closed offer cannot be cancelled.
        await Fails(await qa.PostAsJsonAsync($"/api/offers/{closed.Id}/cancel", new CancelOfferRequest("late")), HttpStatusCode.Conflict);
        Assert.Equal(1, (await Read<OfferDto>(await qa.PostAsync($"/api/offers/{closed.Id}/print", null))).PrintCount);

        var cover = await Heat(lineId, "COVER", "CV", 1);
        var coverOffer = await Read<OfferDto>(await PostOffer(OfferType.RawMaterial, lineId, "COVER", cover.Id));
        // The line's next offer number ends in R002.
        Assert.EndsWith("R002", coverOffer.OfferNo);
        // Cancelling stores the reason and returns the cover heat to NotStarted.
        var cancelled = await Read<OfferDto>(await qa.PostAsJsonAsync($"/api/offers/{coverOffer.Id}/cancel", new CancelOfferRequest("Wrong heat")));
        Assert.Equal((OfferStatus.Cancelled, "Wrong heat"), (cancelled.Status, cancelled.CancelReason));
        Assert.Equal(HeatStatus.NotStarted, (await Read<PagedResult<HeatEntryDto>>(await qa.GetAsync($"/api/heat-entries?salesOrderId={so.Id}&partId={cover.PartId}"))).Items.Single().Status);
        var list = await Read<PagedResult<OfferListItem>>(await qa.GetAsync($"/api/offers?salesOrderId={so.Id}&includeCancelled=true"));
        // Counting cancelled ones, the order has three offers: the original, its correction and
        // the cover offer.
        Assert.Equal(3, list.Total);
    }

    [Fact]
    public async Task Reports_cover_the_seeded_order()
    {
        var entry = await api.As(Entry);
        // The seeded order 626125, whose figures the assertions below rest on.
        var so = (await Read<PagedResult<SalesOrderListItem>>(await entry.GetAsync("/api/sales-orders?search=626125"))).Items.Single();
        int bodyBw = await api.PartId("BODY-BW");

        var rmo = await Read<RmoStatusReport>(await entry.GetAsync($"/api/reports/rmo-status?salesOrderId={so.Id}"));
        Assert.Equal(6, rmo.Rows.Count);
        // Report cells are keyed by part id.
        Assert.Equal(HeatStatus.Completed, rmo.Rows.Single(r => r.SlNo == 10).Cells[bodyBw].Status);

        var detail = await Read<List<HeatDetailRow>>(await entry.GetAsync($"/api/reports/heat-detail?salesOrderId={so.Id}&partId={bodyBw}&status=2"));
        // Under this status filter, the BODY-BW heat details are the two seeded heats, each on an
        // offer ending in R001.
        Assert.Equal(["HT0097", "HT0098"], detail.Select(d => d.HeatNo).Order());
        Assert.All(detail, d => Assert.EndsWith("R001", d.OfferNos));

        var summary = await Read<List<PartSummaryRow>>(await entry.GetAsync($"/api/reports/part-summary?salesOrderId={so.Id}"));
        // An order quantity of 29 splits into 16 completed and 13 not started, with nothing left
        // unentered.
        Assert.Equal((29m, 16m, 13m, 0m), summary.Where(r => r.PartId == bodyBw).Select(r => (r.TotalOrderQty, r.Completed, r.NotStarted, r.NotEntered)).Single());
        Assert.Equal(6m, summary.Single(r => r.PartName == "Plug - BW").Rejected);
        // An SO number that storage order puts past the 3000-line cap is still summed whole.
        var lines = Enumerable.Range(1, 2999).Select(i => new SaveSalesOrderLine(null, i, null, "Bulk valve", null, null, null, null, null, null, 1, null)).ToList();
        var big = await Read<SalesOrderDto>(await (await api.As(Qa)).PostAsJsonAsync("/api/sales-orders", new SaveSalesOrderRequest(api.Unique("99"),
            (await api.Lookups()).Customers[0].Id, null, null, null, null, null, null, null, null, null, SalesOrderStatus.InProgress, lines)));
        var all = await Read<List<PartSummaryRow>>(await entry.GetAsync("/api/reports/part-summary"));
        // The Cover total of 2999, one per line, shows that every line of the big order is summed.
        Assert.Equal(2999m, all.Single(r => r.SoNumber == big.SoNumber && r.PartName == "Cover").TotalOrderQty);
        // The order is removed so no other test sees it.
        Assert.Equal(HttpStatusCode.NoContent, (await (await api.As(Qa)).DeleteAsync($"/api/sales-orders/{big.Id}")).StatusCode);

        Assert.Empty(await Read<List<ValveFgDto>>(await entry.GetAsync($"/api/reports/valve-fg?salesOrderId={so.Id}")));
        var register = await Read<List<OfferRegisterRow>>(await entry.GetAsync($"/api/reports/offer-register?salesOrderId={so.Id}&from=2026-07-15&to=2026-07-18"));
        // Both ends of the date range are included, so offers dated the 15th and the 18th appear.
        Assert.Equal([new DateOnly(2026, 7, 15), new DateOnly(2026, 7, 18)], register.Select(r => r.OfferDate).Order());
        var plugOffer = register.Single(r => r.OfferDate.Day == 18);
        // The offer dated the 18th has 1 line approved and none pending.
        Assert.Equal((1, 0), (plugOffer.Approved, plugOffer.Pending));
    }
}
