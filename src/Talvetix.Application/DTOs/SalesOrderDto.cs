using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

/// <summary>List row — one SO in the order register grid.</summary>
public record SalesOrderListItem(
    int Id,
    string SoNumber,
    string CustomerName,
    string? CustomerPoNo,
    DateOnly? DocDate,
    string? ProjectTitle,
    string? EndClient,
    int LineCount,
    decimal TotalQty,
    SalesOrderStatus Status,
    SalesOrderSource Source,
    int ProgressPct,
    int OfferCount,
    DateTime CreatedAt);

/// <summary>
/// One line of a sales order, with the picked BOM name and the per-line traceability counts.
/// </summary>
public record SalesOrderLineDto(
    int Id,
    int SlNo,
    int? PoSlNo,
    string? Description,
    string? GadRefNo,
    string? DataSheetNo,
    string? TagNo,
    string? Size,
    string? PressureClass,
    string? MaterialGrade,
    decimal OrderQty,
    int? BomId,
    string? BomName,
    int HeatEntries,
    int ValveFgEntries);
