/*
 * Carries the forms' reference lists in one record; most lists hold plain LookupItem entries,
 * while parts, remark templates and instruments use richer records.
 */
using Talvetix.Domain;
namespace Talvetix.Application.DTOs;

public record LookupsDto(
    List<LookupItem> Customers,
    List<LookupItem> Suppliers,
    List<PartDto> Parts,
    List<LookupItem> Boms,
    List<LookupItem> MaterialGrades,
    List<LookupItem> Sizes,
    List<LookupItem> Classes,
    List<LookupItem> QualityEngineers,
    List<LookupItem> TpiMembers,
    List<RemarkTemplateLookup> RemarkTemplates,
    List<InstrumentLookup> Instruments);

public record RemarkTemplateLookup(int Id, RemarkCategory Category, string Title, string Lines);

/// <summary>
/// DueDate is nullable, so consumers must handle an instrument with no due date.
/// </summary>
public record InstrumentLookup(int Id, InstrumentKind Kind, string SerialNo, string Range, DateOnly? DueDate);
