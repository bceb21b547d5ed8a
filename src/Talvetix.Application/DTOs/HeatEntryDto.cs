/*
 * Carries one heat entry as an immutable positional record, with the sales order line, part,
 * supplier, offer and source-heat details alongside the heat's own fields, so one object holds all
 * of them.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

/// <summary>
/// Being a record, two instances with equal field values compare equal. OfferNo and SoNumber are
/// non-nullable strings while OfferId may be null, and SourceStatus is a nullable HeatStatus.
/// </summary>
public record HeatEntryDto(
    int                 Id,
    int                 SalesOrderLineId,
    int                 LineSlNo,
    int?                PoSlNo,
    string?             LineDescription,
    int                 PartId,
    string              PartName,
    string              HeatNo,
    string?             MpiNo,
    string?             RtNo,
    string?             HtbNo,
    string?             ItpClass,
    decimal             Qty,
    string?             MaterialGrade,
    int?                SupplierId,
    string?             SupplierCode,
    string?             SupplierName,
    HeatStatus          Status,
    DateOnly?           ProcessDate,
    int?                SourceHeatEntryId,
    HeatStatus?         SourceStatus,
    string              FinancialYear,
    string?             Remarks,
    string              OfferNo,
    int?                OfferId,
    string              SoNumber
);
