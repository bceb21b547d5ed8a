/*
 * An immutable record that hands the company settings out of the application layer. It holds no
 * logic, so every value arrives already worked out by whatever builds it.
 */
namespace Talvetix.Application.DTOs;

public record CompanySettingDto(
    string CompanyName, string ShortName, string Address, string Phone, string Email,
    string QaSignatureCaption, string CustomerSignatureCaption, string DefaultEndClient,
    int FyStartMonth, string RmoPrefix, string HydroPrefix, int SerialDigits,
    string DefaultTestOrientation);
