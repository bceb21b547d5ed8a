/*
 * Positional records carry a heat-entry save request and its result, a status change, and one
 * sheet line that holds both its recorded entries and the stock heats it can draw from.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

/// <summary>
/// Only the line, part and quantity are non-nullable; every reference number, grade, supplier,
/// source entry and date may be null.
/// </summary>
public record SaveHeatEntryRequest(
    int SalesOrderLineId, int PartId,
    string? HeatNo, string? MpiNo, string? RtNo, string? HtbNo, string? ItpClass,
    decimal Qty, string? MaterialGrade, int? SupplierId, int? SourceHeatEntryId,
    string? Remarks, DateOnly? EntryDate);

public record SaveHeatEntryResult(HeatEntryDto Entry, bool Merged = false, string? Message = null);

/// <summary>
/// ProcessDate and Remarks are nullable, so a status change can be sent with only the new status.
/// </summary>
public record UpdateHeatStatusRequest(HeatStatus Status, DateOnly? ProcessDate, string? Remarks);

/// <summary>One heat-sheet line with its existing heat rows.
/// SourceEntries: the material-stock heats this line can draw from.</summary>
public record HeatSheetLine(int LineId, int SlNo, int? PoSlNo, string? Description, string? MaterialGrade, string? Size,
                            decimal RequiredQty, decimal EnteredQty,
                            List<HeatEntryDto> Entries, List<HeatEntryDto> SourceEntries);
