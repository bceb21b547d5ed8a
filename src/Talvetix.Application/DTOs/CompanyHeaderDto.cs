/*
 * Immutable record of report header text; only the two name fields are required.
 */
namespace Talvetix.Application.DTOs;

public record CompanyHeaderDto(
    string CompanyName,
    string ShortName,
    string? Address,
    string? QaSignatureCaption,
    string? CustomerSignatureCaption);
