/*
 * Two positional records carry the offer context and its candidates; their properties are
 * init-only, but the Candidates and Warnings lists can still be changed in place.
 */
using System.Collections.Generic;
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

/// <summary>
/// OrderQty and AlreadyOfferedQty are decimals, so fractional quantities pass through unrounded.
/// </summary>
public record OfferContextDto(
    OfferType Type,
    int SalesOrderId, string SoNumber, string CustomerName,
    int SalesOrderLineId, int LineSlNo, int? PoSlNo, string Description,
    int? PartId, string PartName,
    string NextOfferNo, decimal OrderQty, decimal AlreadyOfferedQty,
    List<OfferCandidate> Candidates,
    List<string> Warnings,
    int? DefaultRemarkTemplateId);

/// <summary>
/// CanOffer and BlockReason are separate fields, and nothing in this record ties them together.
/// </summary>
public record OfferCandidate(
    int Id, string HeatNo, string MpiNo, string? RtNo, string? HtbNo,
    string? SupplierName, decimal Qty, HeatStatus Status,
    bool CanOffer, string? BlockReason,
    string? ValveSerialNo, string? ValveTagNo, string? Detail);
