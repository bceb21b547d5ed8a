/*
 * Sales orders with their part progress, and the Excel data sheet: template, preview, import,
 * upload history and the upload checks.
 */
using System.Net;
using System.Net.Http.Json;
using ClosedXML.Excel;
using Talvetix.Application.Abstractions;
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using static Talvetix.Tests.ApiFixture;

namespace Talvetix.Tests;

/// <summary>
/// Drives sales orders and the Excel data sheet as the QA and entry users. The order test builds a
/// two-line order with NewOrder and posts heat entries against it. This shows how entered
/// quantities feed the part progress and block edits and deletion, until the entries are removed
/// and the order can go. The data-sheet tests write workbooks in memory with ClosedXML and post
/// them as multipart uploads. They check row errors in the preview, the order made by the import,
/// the upload history, and the messages for files that are refused.
/// </summary>
[Collection("api")]
public class OrderTests(ApiFixture api)
{
    /// <summary>
    /// Rebuilds a save request from an existing order: number, customer, date and status are kept,
    /// the PO number becomes PO-1, the project is filled in, and the lines are replaced by the
    /// given ones.
    /// </summary>
    private static SaveSalesOrderRequest Edit(SalesOrderDto so, params SaveSalesOrderLine[] lines) => new(so.SoNumber, so.CustomerId,
        "PO-1", so.DocDate, null, null, "Test project", null, null, null, null, so.Status, lines.ToList());

    /// <summary>
    /// Copies a line with its id, so the save edits that line instead of adding one, and sets a new
    /// order quantity.
    /// </summary>
    private static SaveSalesOrderLine Line(SalesOrderLineDto l, decimal qty) =>
        new(l.Id, l.SlNo, l.PoSlNo, l.Description, null, null, l.TagNo, l.Size, null, null, qty, l.BomId);

    [Fact]
    public async Task Sales_order_is_created_listed_edited_with_progress_and_deleted()
    {
        var qa = await api.As(Qa);
        // Two lines on the default BOM, with 3 and 2 valves, so the order totals 5.
        var so = await api.NewOrder(3, 2);
        Assert.Equal((SalesOrderSource.Manual, 2), (so.Source, so.Lines.Count));
        var listed = await Read<PagedResult<SalesOrderListItem>>(await qa.GetAsync($"/api/sales-orders?search={so.SoNumber}"));
        // The search by the unique number returns just this order, with a total quantity of 3 + 2
        // = 5.
        Assert.Equal((1, 5m), (listed.Total, listed.Items.Single().TotalQty));

        // Twenty stud/nut pieces are entered on the first line, which has 3 valves.
        var heat = await Read<SaveHeatEntryResult>(await qa.PostAsJsonAsync("/api/heat-entries", new SaveHeatEntryRequest(so.Lines[0].Id,
            await api.PartId("STUD-NUT"), "HS1", null, null, null, null, 20, null, null, null, null, null)));
        var progress = await Read<List<PartProgressDto>>(await qa.GetAsync($"/api/sales-orders/{so.Id}/progress"));
        // The count of 9 rests on the seeded parts and default BOM.
        Assert.Equal(9, progress.Count);
        // Stud/nut needs 40 for 5 valves, which is 8 per valve. Of those, 20 are entered and 20
        // are not started; Cover needs 5, one per valve.
        Assert.Equal((40m, 20m, 20m), progress.Where(p => p.PartName == "Stud, Nut").Select(p => (p.RequiredQty, p.EnteredQty, p.NotStarted)).Single());
        Assert.Equal(5m, progress.Single(p => p.PartName == "Cover").RequiredQty);

        // At 8 per valve, cutting the first line to 2 valves would need only 16 stud/nut pieces,
        // below the 20 entered, and the save is expected to fail as a conflict.
        await Fails(await qa.PutAsJsonAsync($"/api/sales-orders/{so.Id}", Edit(so, Line(so.Lines[0], 2), Line(so.Lines[1], 2))), HttpStatusCode.Conflict);
        // Two covers on the second line, which has 2 valves, so that line now carries an entry of
        // its own.
        var cover = await Read<SaveHeatEntryResult>(await qa.PostAsJsonAsync("/api/heat-entries", new SaveHeatEntryRequest(so.Lines[1].Id,
            await api.PartId("COVER"), "HC1", api.Unique("MC"), null, null, null, 2, null, null, null, null, null)));
        // With 2 covers entered, cutting the second line to 1 valve is refused as well.
        await Fails(await qa.PutAsJsonAsync($"/api/sales-orders/{so.Id}", Edit(so, Line(so.Lines[0], 3), Line(so.Lines[1], 1))), HttpStatusCode.Conflict);
        Assert.Equal(HttpStatusCode.NoContent, (await qa.DeleteAsync($"/api/heat-entries/{cover.Entry.Id}")).StatusCode);
        // This request leaves out the first line, which still holds its stud/nut entry, and the
        // save is a conflict.
        await Fails(await qa.PutAsJsonAsync($"/api/sales-orders/{so.Id}", Edit(so, Line(so.Lines[1], 2))), HttpStatusCode.Conflict);
        // Posting the same request as a new order reuses the existing order number and is a
        // conflict.
        await Fails(await qa.PostAsJsonAsync("/api/sales-orders", Edit(so, Line(so.Lines[1], 2) with { Id = null })), HttpStatusCode.Conflict);
        // A zero quantity is a bad request; it does not remove the line.
        await Fails(await qa.PutAsJsonAsync($"/api/sales-orders/{so.Id}", Edit(so, Line(so.Lines[0], 3), Line(so.Lines[1], 0))), HttpStatusCode.BadRequest);
        // The second line, now free of entries, is dropped and the first is raised to 4, which
        // succeeds. The response carries PO-1 from Edit.
        var edited = await Read<SalesOrderDto>(await qa.PutAsJsonAsync($"/api/sales-orders/{so.Id}", Edit(so, Line(so.Lines[0], 4))));
        Assert.Equal(("PO-1", 4m), (edited.CustomerPoNo, edited.Lines.Single().OrderQty));

        // The remaining stud/nut entry keeps the order in use. Deleting that entry first is what
        // allows the order to be deleted.
        await Fails(await qa.DeleteAsync($"/api/sales-orders/{so.Id}"), HttpStatusCode.Conflict, "in_use");
        Assert.Equal(HttpStatusCode.NoContent, (await qa.DeleteAsync($"/api/heat-entries/{heat.Entry.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await qa.DeleteAsync($"/api/sales-orders/{so.Id}")).StatusCode);
        await Fails(await qa.GetAsync($"/api/sales-orders/{so.Id}"), HttpStatusCode.NotFound);
    }

    /// <summary>
    /// Wraps the bytes as the multipart field named "file", under the given file name.
    /// </summary>
    private static MultipartFormDataContent Upload(byte[] bytes, string name) =>
        new() { { new ByteArrayContent(bytes), "file", name } };

    [Fact]
    public async Task Data_sheet_template_preview_import_and_history()
    {
        var entry = await api.As(Entry);
        // The downloaded template must open as a workbook whose first sheet has "SD Doc." at row
        // 3, column 1.
        using (var template = new XLWorkbook(new MemoryStream(await (await entry.GetAsync("/api/data-sheet/template")).Content.ReadAsByteArrayAsync())))
            Assert.Equal("SD Doc.", template.Worksheet(1).Cell(3, 1).GetString());

        // A unique number makes this a new order on the first import, which is why the preview
        // reports "New sales order".
        var soNumber = api.Unique("8800");
        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("Orders");
        // The header row plus three rows for one order: a valid line, a line with an order
        // quantity of zero, and a repeat of SL.NO 10 whose date has month 31.
        object[][] rows =
        [
            ["SD Doc.", "Sold To Party Name", "SL.NO", "Description", "Order Qty", "Doc. Date", "PO Number", "PO.SL.NO"],
            [soNumber, "New Sheet Customer", 10, "4\" PLUG VALVE", 3, "05.08.2026", "PO-77", 1],
            [soNumber, "New Sheet Customer", 20, "2\" PLUG VALVE", 0, "05.08.2026", "PO-77", 2],
            [soNumber, "New Sheet Customer", 10, "4\" PLUG VALVE", 1, "31.31.2026", "PO-77", 1],
        ];
        // ClosedXML cells are 1-based, so the header lands in row 1 and the data in rows 2 to 4.
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++) ws.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        var stream = new MemoryStream();
        workbook.SaveAs(stream);

        var preview = await Read<DataSheetPreview>(await entry.PostAsync("/api/data-sheet/preview", Upload(stream.ToArray(), "orders.xlsx")));
        // One order, one valid row and two error rows; the header is not counted.
        Assert.Equal((1, 1, 2), (preview.SalesOrders, preview.ValidRows, preview.ErrorRows));
        Assert.Equal("New sales order", preview.Rows[0].Action);
        // Preview rows follow the sheet order, and each error names the failing column or the
        // cause.
        Assert.Contains("Order Qty", preview.Rows[1].Error);
        Assert.Contains("not a date", preview.Rows[2].Error);

        // The same bytes go to import. Only the valid row is written, and the two rejected rows
        // come back as two messages.
        var import = await Read<DataSheetImportResult>(await entry.PostAsync("/api/data-sheet/import", Upload(stream.ToArray(), "orders.xlsx")));
        Assert.Equal((1, 0, 1, 2), (import.SalesOrdersCreated, import.SalesOrdersUpdated, import.LinesImported, import.Messages.Count));
        var so = await Read<SalesOrderDto>(await entry.GetAsync($"/api/sales-orders/{import.SalesOrderIds.Single()}"));
        // The order takes customer, PO number and date from the sheet, and "05.08.2026" is read
        // day first as 5 August.
        Assert.Equal((SalesOrderSource.DataSheet, "New Sheet Customer", "PO-77", new DateOnly(2026, 8, 5)), (so.Source, so.CustomerName, so.CustomerPoNo, so.DocDate));
        // The size "4\"" is taken from the start of the description "4\" PLUG VALVE".
        Assert.Equal(("4\"", 3m), (so.Lines.Single().Size, so.Lines.Single().OrderQty));

        var again = await Read<DataSheetPreview>(await entry.PostAsync("/api/data-sheet/preview", Upload(stream.ToArray(), "orders.xlsx")));
        // The same file now matches the imported line, so the preview action for that row turns
        // into "Update line".
        Assert.Equal("Update line", again.Rows[0].Action);
        var upload = (await Read<List<DataSheetUploadDto>>(await entry.GetAsync("/api/data-sheet/uploads"))).First(u => u.Id == import.UploadId);
        // The upload record counts the 3 data rows and the 1 row imported, and gives the entry
        // user by display name.
        Assert.Equal(("orders.xlsx", 3, 1, "Data Entry Desk"), (upload.FileName, upload.RowsTotal, upload.RowsImported, upload.UploadedBy));
    }

    [Fact]
    public async Task Data_sheet_refuses_other_files()
    {
        var entry = await api.As(Entry);
        // Local helper: each refused upload must be a 400 whose body contains the given message.
        async Task Refused(string url, byte[] bytes, string name, string message)
        {
            var response = await entry.PostAsync(url, Upload(bytes, name));
            await Fails(response, HttpStatusCode.BadRequest);
            Assert.Contains(message, await response.Content.ReadAsStringAsync());
        }
        // The .xls name is refused with a message asking for an .xlsx file.
        await Refused("/api/data-sheet/preview", [1, 2, 3], "orders.xls", "Upload an .xlsx file");
        // An empty upload is treated as no file chosen.
        await Refused("/api/data-sheet/import", [], "orders.xlsx", "Choose the Data Sheet");
        // Bytes that do not form a workbook are refused as unreadable.
        await Refused("/api/data-sheet/import", [1, 2, 3], "orders.xlsx", "Could not read the file");

        using var workbook = new XLWorkbook();
        workbook.AddWorksheet("Empty").Cell(1, 1).Value = "No header here";
        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        // The upper-case .XLSM name gets past the name check, and the file is then refused because
        // no sheet has the Data Sheet header.
        await Refused("/api/data-sheet/preview", stream.ToArray(), "orders.XLSM", "No sheet in this file has the Data Sheet header");
    }
}
