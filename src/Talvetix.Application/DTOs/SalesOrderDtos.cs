/*
 * Two immutable records carry data: a sales order header with customer, status, source, creation
 * time and its lines, and the fields for saving one order line.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

/// <summary>
/// Record equality compares Lines by list reference, not by the lines it holds.
/// </summary>
public record SalesOrderDto(
    int Id, string SoNumber, int CustomerId, string CustomerName,
    string? CustomerPoNo, DateOnly? DocDate, string? InspectionLotNo,
    string? SaDummyPoNo, string? ProjectTitle, string? ItpNo,
    string? ItpClause, string? EndClient, string? Remarks,
    SalesOrderStatus Status, SalesOrderSource Source,
    DateTime CreatedAt,
    List<SalesOrderLineDto> Lines);

/// <summary>
/// OrderQty is a decimal, so fractional quantities keep their exact value.
/// </summary>
public record SaveSalesOrderLine(
    int? Id,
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
    int? BomId
);
