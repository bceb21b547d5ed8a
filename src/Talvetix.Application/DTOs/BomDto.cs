/*
 * Immutable record shapes for bills of materials: BomDto with BomItemDto lines for reading,
 * SaveBomRequest with SaveBomItem lines for saving, and LookupItem id-name pairs.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

public record BomItemDto(
    int      Id,
    int      PartId,
    string   PartName,
    string   PartCode,
    PartCategory Category,
    decimal  QtyPerValve,
    bool     RequiredForHydro,
    int      SortOrder);

public record BomDto(
    int    Id,
    string Code,
    string Name,
    string ValveType,
    string Description,
    bool   IsDefault,
    bool   IsActive,
    int    LineCount,
    List<BomItemDto> Items);

/// <summary>
/// A save line names its part only by PartId; part name, code and category appear only in the read
/// shape BomItemDto.
/// </summary>
public record SaveBomItem(
    int PartId,
    decimal QtyPerValve,
    bool RequiredForHydro,
    int SortOrder);

public record SaveBomRequest(
    string Code,
    string Name,
    string ValveType,
    string Description,
    bool IsDefault,
    bool IsActive,
    List<SaveBomItem> Items);

public record LookupItem(int Id, string Name, string? Code = null, string? Extra = null);
