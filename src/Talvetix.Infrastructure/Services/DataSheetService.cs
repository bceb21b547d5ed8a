/*
 * Turns an uploaded sales-order workbook into sales orders, lines and customers, and produces the
 * blank workbook users fill in. Parse finds the header row by its titles, reads each data row into
 * a ParsedRow, and marks bad or duplicate rows with an error text. PreviewAsync and ImportAsync
 * both start from that list. The preview only reads the database to label each row. The import
 * writes an upload record, then each sales-order group with its lines and any new customers, all
 * inside one transaction, and HistoryAsync reads those upload records back.
 */
using ClosedXML.Excel;
using Talvetix.Application.Abstractions;
using Talvetix.Application.DTOs;
using Talvetix.Domain.Entities;
using Talvetix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Talvetix.Infrastructure.Services;

public class DataSheetService
{
    private readonly AppDbContext _db;

    /// <summary>
    /// The template puts a title on row 1, headers on row 3 and examples from row 4. Parse does not
    /// rely on these numbers, because FindHeader searches the first 15 rows for the titles.
    /// </summary>
    private const int HeaderRow = 3;
    private const int DataRow = 4;

    /// <summary>The standard Excel layout: one header row, one line per row. The order here IS the column order of the template.</summary>
    private static readonly string[] Headers =
    [ "SD Doc.", "Sold To Party Name", "SL.NO", "Description", "Order Qty", "Doc. Date", "PO Number", "PO.SL.NO" ];

    public DataSheetService(AppDbContext db) => _db = db;

    /// <summary>A sheet in the standard layout, with a couple of example lines so the columns are obvious.</summary>
    public byte[] Template()
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("Data Sheet");

        ws.Cell(1, 1).Value = "Excel Master Sheet :";
        ws.Cell(1, 1).Style.Font.Bold = true;

        // Each title normalizes to one of FindHeader's keys, e.g. "PO.SL.NO" becomes "poslno", so
        // a filled-in template is read back with all eight columns recognized.
        for (var i = 0; i < Headers.Length; i++)
        {
            var cell = ws.Cell(HeaderRow, i + 1);
            cell.Value = Headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEBF7");
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }

        // Values keep their own types, so SD Doc., SL.NO and quantities become numbers, while
        // dates stay text in dd.mm.yyyy form, which ReadDate accepts.
        object[][] examples =
        {
            [627187, "SAMPLE TRADING CO", 10, "15 F51-6 SHELL LOCKABLE WREN ASSY W10100", 109, "02.07.2026", "269776-Rev1", 10],
            [627187, "SAMPLE TRADING CO", 20, "WRENCH/LA ASSY DN80 F51_52 304/304L", 12, "02.07.2026", "269776-Rev1", 20],
        };
        for (var r = 0; r < examples.Length; r++)
            for (var c = 0; c < examples[r].Length; c++)
                ws.Cell(DataRow + r, c + 1).Value = XLCellValue.FromObject(examples[r][c]);

        // Widths are fitted after the examples are written so they size to them; the workbook is
        // then saved to memory and returned as .xlsx bytes.
        ws.Columns().AdjustToContents();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>Parses the workbook and tells the user what would happen — without writing anything.</summary>
    public async Task<DataSheetPreview> PreviewAsync(Stream file, string fileName, CancellationToken ct)
    {
        // Parse throws AppException when the file cannot be opened or no sheet has the header, so
        // a preview fails the same way an import would.
        var rows = Parse(file);
        // Rows with an empty SD Doc. are left out of the order count; Parse has already marked
        // them with an error.
        var soNumbers = rows.Select(r => r.SoNumber).Distinct().Where(s => s != "").ToList();

        // One query loads every sales order named in the file with its line numbers, keyed by
        // SoNumber, so labelling rows needs no further database trips.
        var existing = await _db.SalesOrders.AsNoTracking()
            .Where(s => soNumbers.Contains(s.SoNumber))
            .Select(s => new { s.SoNumber, Lines = s.Lines.Select(l => l.SlNo).ToList() })
            .ToDictionaryAsync(x => x.SoNumber, x => x.Lines, ct);

        var preview = rows.Select(r => new DataSheetRow(
            r.RowNo, r.SoNumber, r.CustomerName, r.SlNo, r.Description, r.OrderQty, r.DocDateText,
            r.PoNumber, r.PoSlNo,
            r.Error is not null ? "Skip"
                : existing.TryGetValue(r.SoNumber, out var lines) ? (lines.Contains(r.SlNo) ? "Update line" : "New line")
                : "New sales order",
            r.Error)).ToList();

        // Counts passed are distinct sales orders, valid rows and rows with errors, followed by
        // every row.
        return new DataSheetPreview(fileName, soNumbers.Count,
            preview.Count(r => r.Error is null), preview.Count(r => r.Error is not null), preview);
    }

    /// <summary>Creates/updates the sales orders. Same file uploaded again brings nothing in twice.</summary>
    public async Task<DataSheetImportResult> ImportAsync(Stream file, string fileName, CancellationToken ct)
    {
        var rows = Parse(file);
        // Rows with errors are skipped but do not stop the import; it fails only when no row is
        // valid.
        var valid = rows.Where(r => r.Error is null).ToList();
        if (valid.Count == 0)
            throw new AppException("The file has no valid rows. Check that it follows the Data Sheet template.");

        // Error rows become the first messages; heat-number notices are appended to the same list
        // later.
        var messages = rows.Where(r => r.Error is not null).Select(r => $"Row {r.RowNo}: {r.Error}").ToList();

        // New lines get the id of the default active BOM, or null when there is none.
        var defaultBom = await _db.Boms.Where(b => b.IsDefault && b.IsActive).Select(b => (int?)b.Id).FirstOrDefaultAsync(ct);
        var settings = await _db.CompanySettings.AsNoTracking().FirstOrDefaultAsync(ct);

        // Everything from here is committed together, so an exception before CommitAsync leaves no
        // upload record, order or customer behind.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // Saved immediately so upload.Id exists before new sales orders are linked to it through
        // DataSheetUploadId.
        var upload = new DataSheetUpload { FileName = fileName, RowsTotal = rows.Count };
        _db.DataSheetUploads.Add(upload);
        await _db.SaveChangesAsync(ct);

        var created = 0; var updated = 0; var imported = 0;
        var soIds = new List<int>();

        // Rows are handled one sales order at a time; customer, PO number and document date come
        // from the group's first row.
        foreach (var group in valid.GroupBy(r => r.SoNumber))
        {
            var first = group.First();
            var customer = await FindOrCreateCustomerAsync(first.CustomerName, ct);

            // Lines are loaded with the order so each row can be matched to an existing line by
            // SL.NO.
            var so = await _db.SalesOrders.Include(s => s.Lines).FirstOrDefaultAsync(s => s.SoNumber == group.Key, ct);
            if (so is null)
            {
                so = new SalesOrder
                {
                    SoNumber = group.Key,
                    Source = Domain.SalesOrderSource.DataSheet,
                    DataSheetUploadId = upload.Id,
                    EndClient = settings?.DefaultEndClient,
                };
                _db.SalesOrders.Add(so);
                created++;
            }
            else updated++;

            so.Customer = customer;
            // An empty PO number or date in the sheet keeps the stored value rather than clearing
            // it.
            so.CustomerPoNo = first.PoNumber ?? so.CustomerPoNo;
            so.DocDate = first.DocDate ?? so.DocDate;

            foreach (var r in group)
            {
                var line = so.Lines.FirstOrDefault(l => l.SlNo == r.SlNo);
                if (line is null)
                {
                    line = new SalesOrderLine { SlNo = r.SlNo, BomId = defaultBom };
                    so.Lines.Add(line);
                }
                else if (line.Id != 0)
                {
                    // Production may already have started against this line. Lowering its quantity would
                    // desynchronise it from the heat numbers and from what has been assigned, so the quantity stays.
                    var heats = await _db.HeatEntries.Where(h => h.SalesOrderLineId == line.Id).SumAsync(h => (decimal?)h.Qty, ct) ?? 0;
                    // Only lines already in the database (Id not 0) reach this check. Example: a
                    // stored quantity of 100 with heat entries summing to 40 and a sheet value of
                    // 80 keeps 100, still updates description and PO SL.NO, and counts the row as
                    // imported. Raising the quantity, or changing a line without heats, goes
                    // through normally.
                    if (heats > 0 && r.OrderQty < line.OrderQty)
                    {
                        messages.Add($"Row {r.RowNo}: SO {r.SoNumber} line {r.SlNo} already has heat numbers; quantity kept at {line.OrderQty:0.##}.");
                        line.Description = r.Description;
                        line.PoSlNo = r.PoSlNo ?? line.PoSlNo;
                        imported++;
                        continue;
                    }
                }

                line.Description = r.Description;
                line.OrderQty = r.OrderQty;
                line.PoSlNo = r.PoSlNo ?? line.PoSlNo;
                // Fill the size from the description once
                line.Size ??= ValveText.SizeFromDescription(r.Description);
                imported++;
            }

            // Saving per order also writes any customer created for it and gives a new order the
            // Id added to soIds.
            await _db.SaveChangesAsync(ct);
            soIds.Add(so.Id);
        }

        // imported counts every row written, including rows whose quantity was kept.
        upload.RowsImported = imported;
        upload.SalesOrdersCreated = created;
        upload.SalesOrdersUpdated = updated;
        // The stored text is the messages joined by newlines and passed through Truncate(3900);
        // the returned result still carries the full list.
        upload.Messages = messages.Count == 0 ? null : string.Join("\n", messages).Truncate(3900);
        await _db.SaveChangesAsync(ct);

        await tx.CommitAsync(ct);
        return new DataSheetImportResult(upload.Id, created, updated, imported, messages, soIds);
    }

    public async Task<List<DataSheetUploadDto>> HistoryAsync(CancellationToken ct)
    {
        // Names come from a dictionary of all users; an upload with no CreatedBy, or with an id
        // not found there, gets a null name.
        var users = await _db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.FullName, ct);
        // Only the 50 newest uploads by CreatedAt are returned.
        var list = await _db.DataSheetUploads.AsNoTracking().OrderByDescending(u => u.CreatedAt).Take(50).ToListAsync(ct);
        return list.Select(u => new DataSheetUploadDto(u.Id, u.FileName, u.RowsTotal, u.RowsImported,
            u.SalesOrdersCreated, u.SalesOrdersUpdated, u.Messages, u.CreatedAt,
            u.CreatedBy is { } b ? users.GetValueOrDefault(b) : null)).ToList();
    }

    /// <summary>Customers are keyed by name through the data sheet (they have no code there).</summary>
    private async Task<Customer> FindOrCreateCustomerAsync(string name, CancellationToken ct)
    {
        var trimmed = name.Trim();
        // The Local cache is searched first, ignoring case, so two orders naming the same unsaved
        // new customer share one record. Otherwise the database is queried by the trimmed name.
        var existing = _db.Customers.Local.FirstOrDefault(c => string.Equals(c.Name, trimmed, StringComparison.OrdinalIgnoreCase))
            ?? await _db.Customers.FirstOrDefaultAsync(c => c.Name == trimmed, ct);
        if (existing is not null) return existing;

        // Find a free code — the sheet does not give one, and customers added earlier in this import are not saved yet
        var n = await _db.Customers.CountAsync(ct) + _db.Customers.Local.Count(x => x.Id == 0) + 1;
        string code;
        do code = $"C{n++:0000}";
        while (await _db.Customers.AnyAsync(x => x.Code == code, ct));

        var c = new Customer { Code = code, Name = trimmed };
        _db.Customers.Add(c);
        return c; // saved with the rest of the import
    }

    /// <summary>
    /// Reads the sheet. Works out where the header row is (some workbooks start with a title or a company logo),
    /// and copes with files that have several sheets — the first one in the standard layout wins.
    /// </summary>
    private static List<ParsedRow> Parse(Stream file)
    {
        XLWorkbook workbook;
        // Any failure to open the stream is reported as the same AppException, whatever its cause.
        try { workbook = new XLWorkbook(file); }
        catch { throw new AppException("Could not read the file. Upload the Data Sheet as an .xlsx file."); }

        using (workbook)
        {
            // Sheets are tried in workbook order; the first with a recognizable header supplies
            // all the rows, and later sheets are not read.
            foreach (var ws in workbook.Worksheets)
            {
                var (headerRow, cols) = FindHeader(ws);
                if (headerRow == 0) continue;

                var rows = new List<ParsedRow>();
                // A sheet with no used rows falls back to the header row itself, so the loop below
                // does not run.
                var last = ws.LastRowUsed()?.RowNumber() ?? headerRow;

                for (var r = headerRow + 1; r <= last; r++)
                {
                    // A column absent from the header reads as an empty string, so a sheet without
                    // a customer column still parses, but every row then reports "Sold To Party
                    // Name is empty".
                    string Text(string key) => cols.TryGetValue(key, out var c) ? ws.Cell(r, c).GetFormattedString().Trim() : "";

                    var so = Text("so");
                    var description = Text("desc");
                    if (so == "" && description == "") continue; // a blank line separating blocks — not an error

                    // Errors are collected rather than stopping at the first, so one row can
                    // report several joined with "; "; a failed SL.NO or quantity parse leaves 0
                    // in the row.
                    var errors = new List<string>();
                    if (so == "") errors.Add("SD Doc. (sales order) is empty");
                    var customer = Text("customer");
                    if (customer == "") errors.Add("Sold To Party Name is empty");

                    var slText = Text("sl");
                    if (!int.TryParse(slText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var sl) || sl <= 0)
                        errors.Add("SL.NO is not a number");
                    if (description == "") errors.Add("Description is empty");

                    var qtyText = Text("qty");
                    if (!decimal.TryParse(qtyText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var qty) || qty <= 0)
                        errors.Add("Order Qty must be greater than zero");

                    // An unreadable PO.SL.NO becomes null without raising an error.
                    int? poSl = int.TryParse(Text("posl"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : null;

                    // Doc. Date is read by hand — Excel may store it as a date, as text, or as a serial number
                    var docText = Text("date");
                    // docText is the formatted cell text used in messages, while docDate comes
                    // from the stored cell value; only a non-empty cell that ReadDate rejects is
                    // an error, and a blank date is allowed.
                    var docDate = cols.TryGetValue("date", out var dc) ? ReadDate(ws.Cell(r, dc)) : null;
                    if (docText != "" && docDate is null) errors.Add($"Doc. Date '{docText}' is not a date (use dd.mm.yyyy)");

                    var po = Text("po");
                    // DocDateText is the parsed date rewritten as dd.MM.yyyy, otherwise the raw
                    // text, or null when the cell is blank.
                    rows.Add(new ParsedRow(r, so, customer, sl, description, qty, docDate,
                        docDate?.ToString("dd.MM.yyyy") ?? (docText == "" ? null : docText), po == "" ? null : po, poSl,
                        errors.Count == 0 ? null : string.Join("; ", errors)));
                }

                // The same sales order line twice in one file is almost always a copy-paste mistake —
                // silently keeping one of them would lose data, so it is flagged rather than guessed at.
                foreach (var dup in rows.Where(x => x.Error is null)
                             .GroupBy(x => (x.SoNumber, x.SlNo)).Where(g => g.Count() > 1).SelectMany(g => g.Skip(1)).ToList())
                    rows[rows.IndexOf(dup)] = dup with { Error = "Duplicate SD Doc. + SL.NO in the file" };

                // Duplicate marking only looks at rows without other errors: the first occurrence
                // of each SD Doc. + SL.NO stays valid, later ones are marked, and RowNo makes
                // every record unequal so IndexOf replaces the right one.
                return rows;
            }
        }

        // Reached when no sheet has the required titles within its first 15 rows, including a
        // workbook with no sheets.
        throw new AppException("No sheet in this file has the Data Sheet header row (SD Doc., Sold To Party Name, SL.NO, Description, Order Qty …).");
    }

    /// <summary>
    /// Finds the header row by its column titles rather than assuming it is row 1 — these files may come
    /// with a title and sometimes a logo above the table. Returns the row number and the column index
    /// of each standard column.
    /// </summary>
    private static (int Row, Dictionary<string, int> Cols) FindHeader(IXLWorksheet ws)
    {
        // Only the first 15 rows are searched, or fewer if the sheet ends sooner.
        for (var r = 1; r <= Math.Min(15, ws.LastRowUsed()?.RowNumber() ?? 0); r++)
        {
            var cols = new Dictionary<string, int>();
            var last = ws.Row(r).LastCellUsed()?.Address.ColumnNumber ?? 0;
            for (var c = 1; c <= last; c++)
            {
                // Example: "Sold To Party Name" normalizes to "soldtopartyname" and matches the
                // customer key by prefix; TryAdd keeps the leftmost column when two titles map to
                // the same key.
                var t = Normalize(ws.Cell(r, c).GetString());
                if (t.Length == 0) continue;

                if (t.StartsWith("sddoc") || t == "salesorder" || t == "salesorderno" || t == "sono") cols.TryAdd("so", c);
                else if (t.StartsWith("soldto") || t == "customer" || t == "customername") cols.TryAdd("customer", c);
                else if (t == "slno" || t == "itemno" || t == "item" || t == "soslno") cols.TryAdd("sl", c);
                else if (t.StartsWith("description") || t.StartsWith("materialdescription")) cols.TryAdd("desc", c);
                else if (t == "orderqty" || t == "qty" || t == "quantity" || t == "orderquantity") cols.TryAdd("qty", c);
                else if (t == "docdate" || t == "documentdate" || t == "date") cols.TryAdd("date", c);
                else if (t == "ponumber" || t == "pono" || t == "customerpo" || t == "customerpono") cols.TryAdd("po", c);
                else if (t == "poslno" || t == "poitem" || t == "poitemno") cols.TryAdd("posl", c);
            }

            // Only SD Doc., SL.NO, Description and Order Qty must be present for a row to count as
            // the header; the other columns are optional.
            if (cols.ContainsKey("so") && cols.ContainsKey("sl") && cols.ContainsKey("desc") && cols.ContainsKey("qty"))
                return (r, cols);
        }

        // Row 0 tells Parse to move on to the next sheet.
        return (0, new());
    }

    /// <summary>Letters and digits only, lower-case — "PO Number" and "PO_Number" and "po number" all match.</summary>
    private static string Normalize(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Excel stores dates three different ways depending on how the column was typed — accept all of them.
    /// Serial numbers are read against the 1900 date system.
    /// </summary>
    private static DateOnly? ReadDate(IXLCell cell)
    {
        if (cell.IsEmpty()) return null;

        // A cell typed as a date is taken as it is, dropping the time of day.
        if (cell.DataType == XLDataType.DateTime)
            return DateOnly.FromDateTime(cell.GetDateTime());

        if (cell.DataType == XLDataType.Number)
        {
            // Under the 1900 date system this window covers roughly the years 1954 to 2119; a
            // number outside it returns null, which Parse reports as an error because the cell
            // text is not empty.
            var serial = cell.GetDouble();
            // Guard against a stray number in the column being read as a date two centuries out
            if (serial > 20000 && serial < 80000) return DateOnly.FromDateTime(DateTime.FromOADate(serial));
            return null;
        }

        // Text must match one of the listed formats exactly, using the invariant culture and day
        // before month, so "02.07.2026" is 2 July 2026 and "07/02/2026" is 7 February.
        var text = cell.GetString().Trim();
        string[] formats = ["dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "yyyy-MM-dd", "dd.MM.yy", "dd-MMM-yyyy", "dd-MMM-yy"];
        return DateOnly.TryParseExact(text, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d
            : null;
    }

    /// <summary>
    /// Error is null for a valid row; a row whose SL.NO or Order Qty failed to parse still holds 0
    /// there, so only error-free rows carry usable values.
    /// </summary>
    private record ParsedRow(int RowNo, string SoNumber, string CustomerName, int SlNo, string Description,
        decimal OrderQty, DateOnly? DocDate, string? DocDateText, string? PoNumber, int? PoSlNo, string? Error);
}
