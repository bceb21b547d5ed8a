using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

/// <summary>Part read response.</summary>
public record PartDto(
    int Id,
    string Code,
    string Name,
    string? ShortName,
    PartCategory Category,
    int? PrerequisitePartId,
    string? PrerequisitePartName,
    FgRole FgRole,
    bool RequiresMpi,
    bool RequiresRt,
    bool RequiresHtb,
    int SortOrder,
    int? DefaultRemarkTemplateId,
    string? Description,
    bool IsActive
);

/// <summary>Request to create or update a part.</summary>
public record SavePartRequest(
    string Code,
    string Name,
    string? ShortName,
    PartCategory Category,
    int? PrerequisitePartId,
    FgRole FgRole,
    bool RequiresMpi,
    bool RequiresRt,
    bool RequiresHtb,
    int SortOrder,
    int? DefaultRemarkTemplateId,
    string? Description,
    bool IsActive
);
