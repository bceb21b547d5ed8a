/*
 * The masters: one simple kind (suppliers) through the shared base controller, parts, BOMs and
 * the lookups, with the not-found, validation and in-use answers of their services.
 */
using System.Net;
using System.Net.Http.Json;
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Domain.Entities;
using static Talvetix.Tests.ApiFixture;

namespace Talvetix.Tests;

/// <summary>
/// Exercises the master-data endpoints, mostly as the QA user. Each test creates its own supplier,
/// part or BOM under a code from Unique, so it can edit and delete that row without touching seeded
/// ones. Seeded rows (supplier S01, parts BODY-AW and BODY-BW, BOM PLUG-STD) serve only to provoke
/// the in-use and default conflicts. Fails checks the status and, where given, the error code in
/// the JSON body. The last test reads the lookups as the entry user and checks that every list the
/// forms need is present.
/// </summary>
[Collection("api")]
public class MasterTests(ApiFixture api)
{
    [Fact]
    public async Task Simple_master_is_created_searched_updated_and_deleted()
    {
        var qa = await api.As(Qa);
        // The counter-made code is new for this run, so the search below by that code must find
        // exactly one supplier, the one just created.
        var code = api.Unique("SUP");
        // The name is sent with leading and trailing spaces, and the assertion expects the service
        // to store it trimmed.
        var created = await Read<Supplier>(await qa.PostAsJsonAsync("/api/masters/suppliers", new Supplier { Code = code, Name = " Omega Forge " }));
        Assert.Equal("Omega Forge", created.Name);
        Assert.Equal(created.Id, (await Read<List<Supplier>>(await qa.GetAsync($"/api/masters/suppliers?search={code}"))).Single().Id);

        // The update also deactivates the supplier, which is why the active-only list that follows
        // must leave it out.
        await Read<Supplier>(await qa.PutAsJsonAsync($"/api/masters/suppliers/{created.Id}", new Supplier { Code = code, Name = "Omega", IsActive = false }));
        Assert.DoesNotContain(await Read<List<Supplier>>(await qa.GetAsync("/api/masters/suppliers?includeInactive=false")), s => s.Id == created.Id);
        // A second supplier with the same code is a conflict, even though the first one is now
        // inactive.
        await Fails(await qa.PostAsJsonAsync("/api/masters/suppliers", new Supplier { Code = code, Name = "Twin" }), HttpStatusCode.Conflict);
        // A code of only whitespace counts as missing and gives a bad request, not a conflict.
        await Fails(await qa.PostAsJsonAsync("/api/masters/suppliers", new Supplier { Code = " ", Name = "No code" }), HttpStatusCode.BadRequest);

        // Delete answers 204 with no body; the GET that follows proves the row is gone and that
        // the error body carries the not_found code.
        Assert.Equal(HttpStatusCode.NoContent, (await qa.DeleteAsync($"/api/masters/suppliers/{created.Id}")).StatusCode);
        await Fails(await qa.GetAsync($"/api/masters/suppliers/{created.Id}"), HttpStatusCode.NotFound, "not_found");

        // S01 comes from the seed, and the test expects it to be referenced, so deleting it must
        // fail with in_use and leave it in place.
        var used = (await api.Lookups()).Suppliers.Single(s => s.Code == "S01");
        await Fails(await qa.DeleteAsync($"/api/masters/suppliers/{used.Id}"), HttpStatusCode.Conflict, "in_use");
    }

    /// <summary>
    /// Builds a raw-material part request that is fixed except for the code, an optional
    /// prerequisite part id and the FG role. The name is derived from the code, so Part("X1") is
    /// named "Part X1".
    /// </summary>
    private static SavePartRequest Part(string code, int? prerequisite = null, FgRole role = FgRole.None) =>
        new(code, "Part " + code, null, PartCategory.RawMaterial, prerequisite, role, true, false, false, 500, null, null, true);

    [Fact]
    public async Task Parts_are_saved_with_their_rules_and_deleted()
    {
        var qa = await api.As(Qa);
        // GLAND is saved first so its id can serve as the prerequisite of GLAND-AW. The response
        // for GLAND-AW then carries the prerequisite's name.
        var gland = await Read<PartDto>(await qa.PostAsJsonAsync("/api/masters/parts", Part(api.Unique("GLAND"))));
        var after = await Read<PartDto>(await qa.PostAsJsonAsync("/api/masters/parts", Part(api.Unique("GLAND-AW"), gland.Id)));
        Assert.Equal(gland.Name, after.PrerequisitePartName);
        Assert.Contains(await Read<List<PartDto>>(await qa.GetAsync("/api/masters/parts")), p => p.Id == after.Id);

        // A part may not name itself as its prerequisite.
        await Fails(await qa.PutAsJsonAsync($"/api/masters/parts/{gland.Id}", Part(gland.Code, gland.Id)), HttpStatusCode.BadRequest);
        // GLAND-AW already depends on GLAND, so making GLAND depend on GLAND-AW would close a
        // loop; the save is refused.
        await Fails(await qa.PutAsJsonAsync($"/api/masters/parts/{gland.Id}", Part(gland.Code, after.Id)), HttpStatusCode.BadRequest);
        // The test expects the Body role to be held already, so a new part that claims it is a
        // conflict.
        await Fails(await qa.PostAsJsonAsync("/api/masters/parts", Part(api.Unique("BODY2"), role: FgRole.Body)), HttpStatusCode.Conflict);
        await Fails(await qa.PostAsJsonAsync("/api/masters/parts", Part(gland.Code)), HttpStatusCode.Conflict);

        // GLAND cannot be deleted while GLAND-AW names it as prerequisite. Once GLAND-AW is
        // deleted the same call succeeds, so these three deletes must run in this order.
        await Fails(await qa.DeleteAsync($"/api/masters/parts/{gland.Id}"), HttpStatusCode.Conflict, "in_use");
        Assert.Equal(HttpStatusCode.NoContent, (await qa.DeleteAsync($"/api/masters/parts/{after.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await qa.DeleteAsync($"/api/masters/parts/{gland.Id}")).StatusCode);
        await Fails(await qa.DeleteAsync($"/api/masters/parts/{await api.PartId("BODY-BW")}"), HttpStatusCode.Conflict, "in_use");
    }

    [Fact]
    public async Task Boms_are_saved_with_their_rules_and_deleted()
    {
        var qa = await api.As(Qa);
        // Seeded part ids are resolved by code through the admin lookups.
        int stem = await api.PartId("STEM"), bodyAw = await api.PartId("BODY-AW"), bodyBw = await api.PartId("BODY-BW");
        // Local builders. Every BOM here is a non-default "Test BOM" for Ball Valve, and an item
        // is a part with a quantity per valve and a sort number.
        SaveBomRequest Bom(string code, params SaveBomItem[] items) => new(code, "Test BOM", "Ball Valve", "", false, true, items.ToList());
        SaveBomItem Item(int part, decimal qty, int sort) => new(part, qty, true, sort);

        var code = api.Unique("BOM");
        var bom = await Read<BomDto>(await qa.PostAsJsonAsync("/api/masters/boms", Bom(code, Item(stem, 2, 10))));
        // The new BOM reports a LineCount of 0, and reading it back gives the single item with its
        // quantity per valve of 2.
        Assert.Equal((0, 2m), (bom.LineCount, (await Read<BomDto>(await qa.GetAsync($"/api/masters/boms/{bom.Id}"))).Items.Single().QtyPerValve));

        // A BOM holding BODY-AW alone is refused, while the edit below that pairs it with BODY-BW
        // succeeds. The lookups test shows BODY-BW is BODY-AW's prerequisite.
        await Fails(await qa.PutAsJsonAsync($"/api/masters/boms/{bom.Id}", Bom(code, Item(bodyAw, 1, 10))), HttpStatusCode.BadRequest);
        // The same part twice in one BOM is refused, even under different sort numbers.
        await Fails(await qa.PutAsJsonAsync($"/api/masters/boms/{bom.Id}", Bom(code, Item(stem, 1, 10), Item(stem, 1, 20))), HttpStatusCode.BadRequest);
        // A quantity per valve of zero is refused.
        await Fails(await qa.PutAsJsonAsync($"/api/masters/boms/{bom.Id}", Bom(code, Item(stem, 0, 10))), HttpStatusCode.BadRequest);
        // Saving replaces the whole item list, so the single stem item becomes the two body items.
        var edited = await Read<BomDto>(await qa.PutAsJsonAsync($"/api/masters/boms/{bom.Id}", Bom(code, Item(bodyBw, 1, 10), Item(bodyAw, 1, 20))));
        Assert.Equal(2, edited.Items.Count);
        // PLUG-STD is the seeded default, so a second default BOM is a conflict. The next
        // assertion checks that PLUG-STD keeps the flag.
        await Fails(await qa.PostAsJsonAsync("/api/masters/boms", Bom(code, Item(stem, 1, 10)) with { IsDefault = true }), HttpStatusCode.Conflict);
        Assert.True((await Read<List<BomDto>>(await qa.GetAsync("/api/masters/boms"))).Single(b => b.Code == "PLUG-STD").IsDefault);

        Assert.Equal(HttpStatusCode.NoContent, (await qa.DeleteAsync($"/api/masters/boms/{bom.Id}")).StatusCode);
        await Fails(await qa.GetAsync($"/api/masters/boms/{bom.Id}"), HttpStatusCode.NotFound);
        // The seeded default BOM is expected to be in use, so deleting it fails with in_use.
        var standard = (await api.Lookups()).Boms.Single(b => b.Code == "PLUG-STD");
        await Fails(await qa.DeleteAsync($"/api/masters/boms/{standard.Id}"), HttpStatusCode.Conflict, "in_use");
    }

    [Fact]
    public async Task Lookups_carry_every_list_of_the_forms()
    {
        // This signs in as the entry user rather than going through api.Lookups, which uses admin,
        // so it also shows the lookups are readable by that role.
        var lookups = await Read<LookupsDto>(await (await api.As(Entry)).GetAsync("/api/lookups"));
        Assert.Contains(lookups.Customers, c => c.Name == "NORTHWIND BUILDERS LLC");
        // Each part in the lookups carries the display name of its prerequisite, not only an id.
        Assert.Contains(lookups.Parts, p => p.Code == "BODY-AW" && p.PrerequisitePartName == "Body - BW");
        Assert.Contains(lookups.MaterialGrades, g => g.Name == "ASTM A216 WCB");
        Assert.Contains(lookups.Classes, c => c.Name == "1500");
        Assert.Contains(lookups.QualityEngineers, q => q.Name == "QA Engineer One");
        Assert.Contains(lookups.TpiMembers, t => t.Name == "TPI Inspector One");
        Assert.Contains(lookups.Instruments, i => i.SerialNo == "SW-0912" && i.Kind == InstrumentKind.Timer);
    }
}
