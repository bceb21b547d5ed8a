/*
 * Holds one offer's listing fields as a positional record, which gives it value equality; the
 * offer type and status enums come from the Talvetix.Domain namespace.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

/// <summary>
/// PoSlNo is the only nullable member; OfferDate is a DateOnly without a time, while CreatedAt is a
/// full DateTime.
/// </summary>
public record OfferListItem(
    int Id,
    string OfferNo,
    int Revision,
    OfferType Type,
    DateOnly OfferDate,
    int SalesOrderId,
    string SoNumber,
    int LineSlNo,
    int? PoSlNo,
    string PartName,
    string CustomerName,
    decimal OfferingQty,
    int LineCount,
    int Pending,
    int Approved,
    int Rejected,
    OfferStatus Status,
    bool WithAnnexure,
    string QualityEngineerName,
    string TpiMemberName,
    int PrintCount,
    DateTime CreatedAt);
