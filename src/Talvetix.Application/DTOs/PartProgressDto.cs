/*
 * Summarises one part's progress by production stage.
 */
namespace Talvetix.Application.DTOs;

/// <summary>
/// Decimal quantities allow fractional amounts.
/// </summary>
public record PartProgressDto(
    int PartId, string PartName, string? ShortName,
    decimal RequiredQty, decimal EnteredQty,
    decimal NotStarted, decimal InProcess, decimal Completed, decimal Rejected);
