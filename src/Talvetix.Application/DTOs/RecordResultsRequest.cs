/*
 * Batches results keyed by offer line id, each with an optional date and remarks.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

public record RecordResultsRequest(List<OfferResultItem> Results);
public record OfferResultItem(int LineId, OfferLineResult Result, DateOnly? ResultDate, string? Remarks);
