/*
 * Immutable positional records carry offer lines and offer revisions, typed with result and status
 * enums from the domain namespace.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

/// <summary>
/// Both entry ids are nullable, so either link may be absent.
/// </summary>
public record OfferLineDto(
    int Id,
    int SlNo,
    int? HeatEntryId,
    int? ValveFgEntryId,
    string? HeatNo,
    string? MpiNo,
    string? RtNo,
    string? HtbNo,
    string? SupplierName,
    string? ValveSerialNo,
    string? ValveTagNo,
    string? CoverHeatNo,
    string? CoverMpiNo,
    string? StemHeatNo,
    decimal Qty,
    OfferLineResult Result,
    DateOnly? ResultDate,
    string? ResultRemarks);

/// <summary>
/// OfferDate holds only a date, while the timestamps carry time.
/// </summary>
public record OfferRevisionDto(
    int Id,
    int Revision,
    OfferStatus Status,
    DateOnly OfferDate,
    string? CancelReason,
    DateTime? CancelledAt,
    DateTime CreatedAt);
