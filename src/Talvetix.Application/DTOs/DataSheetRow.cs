/*
 * Describes one imported order data sheet row.
 */
namespace Talvetix.Application.DTOs;

/// <summary>
/// DocDate stays raw text, not a parsed date.
/// </summary>
public record DataSheetRow(int RowNo, string SoNumber, string CustomerName, int SlNo, string Description,
    decimal OrderQty, string DocDate, string? PoNumber, int? PoSlNo, string Action, string? Error);
