/*
 * Carries replacement offer values plus a reason; unlike creation, every field has no default and
 * must be passed.
 */
namespace Talvetix.Application.DTOs;

public record CorrectOfferRequest(
    DateOnly OfferDate,
    List<int> EntryIds,
    bool WithAnnexure,
    int? RemarkTemplateId,
    string? RemarksText,
    int? QualityEngineerId,
    int? TpiMemberId,
    string Reason);
