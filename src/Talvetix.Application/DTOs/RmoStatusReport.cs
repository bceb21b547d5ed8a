/*
 * Report shape: a list of parts plus order-line rows, each row mapping int keys to status cells.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

public record ReportPart(int Id, string Name, string ShortName, bool RequiresMpi);

public record StatusCell(string HeatNo, string MpiNo, HeatStatus? Status, DateOnly? ProcessDate);

/// <summary>
/// Record equality compares Cells by reference, not by its entries.
/// </summary>
public record RmoStatusRow(
    int SalesOrderId,
    string SoNumber,
    int SlNo,
    int? PoSlNo,
    string Description,
    decimal OrderQty,
    Dictionary<int, StatusCell> Cells);

public record RmoStatusReport(List<ReportPart> Parts, List<RmoStatusRow> Rows);
