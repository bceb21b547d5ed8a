/*
 * Flattens an offer together with values from its sales order, order line, part, remark template
 * and assigned people into one positional record, with nested DTO lists for offer lines and
 * revisions and optional hydro-test and company data.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

/// <summary>
/// Record equality compares each property, but the two List properties compare by reference, so
/// copies holding equal items in separate lists are unequal; the lists also stay mutable even
/// though the record's properties are init-only.
/// </summary>
public record OfferDto(
    int Id,
    string OfferNo,
    int Revision,
    OfferType Type,
    int SequenceNo,
    DateOnly OfferDate,
    OfferStatus Status,
    bool WithAnnexure,
    string? CancelReason,
    int PrintCount,
    DateTime? LastPrintedAt,
    DateTime CreatedAt,
    string? CreatedByName,

    int SalesOrderId,
    string SoNumber,
    string CustomerName,
    string? CustomerPoNo,
    string? InspectionLotNo,
    string? SaDummyPoNo,
    string? ProjectTitle,
    string ItpNo,
    string? ItpClause,
    string? EndClient,

    int SalesOrderLineId,
    int LineSlNo,
    int? PoSlNo,
    string Description,
    string? GadRefNo,
    string? DataSheetNo,
    string? TagNo,
    string? Size,
    string? PressureClass,
    string? MaterialGrade,
    string? ItpClass,
    int? PartId,
    string? PartName,

    decimal OrderQty,
    decimal AlreadyOfferedQty,
    decimal OfferingQty,
    decimal PendingQty,

    int? RemarkTemplateId,
    string? RemarkTitle,
    string? RemarksText,

    int? QualityEngineerId,
    string? QualityEngineerName,
    string? QualityEngineerDesignation,
    int? TpiMemberId,
    string? TpiMemberName,

    List<OfferLineDto> Lines,
    HydroTestSpecDto? HydroTest,
    List<OfferRevisionDto> Revisions,
    CompanyHeaderDto? Company
);
