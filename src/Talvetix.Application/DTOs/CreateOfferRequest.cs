/*
 * Carries input for a new offer on one sales order line; annexure defaults off and the optional
 * references default to null.
 */
namespace Talvetix.Application.DTOs;

public record CreateOfferRequest(
    Talvetix.Domain.OfferType Type,
    int SalesOrderLineId,
    int? PartId,
    DateOnly OfferDate,
    List<int> EntryIds,
    bool WithAnnexure = false,
    int? RemarkTemplateId = null,
    string? RemarksText = null,
    int? QualityEngineerId = null,
    int? TpiMemberId = null);
