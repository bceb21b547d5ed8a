/*
 * Declares two immutable positional records for report rows, compared by value; the Domain import
 * supplies HeatStatus.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

/// <summary>
/// PoSlNo and ProcessDate are nullable, and OfferNos holds every offer number in one string.
/// </summary>
public record HeatDetailRow(string SoNumber, int SlNo, int? PoSlNo, string PartName,
    string HeatNo, string MpiNo, string RtNo, decimal Qty, string SupplierName, string MaterialGrade,
    HeatStatus Status, DateOnly? ProcessDate, string OfferNos, int Entries);

/// <summary>
/// Each progress state has its own decimal field beside TotalOrderQty.
/// </summary>
public record PartSummaryRow(string SoNumber, int PartId, string PartName, decimal TotalOrderQty,
    decimal Completed, decimal InProcess, decimal NotStarted, decimal Rejected, decimal NotEntered);
