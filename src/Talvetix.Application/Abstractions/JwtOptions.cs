/*
 * Token signing settings under the Jwt section name, with 60-minute access tokens and 14-day
 * refresh tokens by default.
 */
namespace Talvetix.Application.Abstractions;

public class JwtOptions
{
    public const string SectionName = "Jwt";
    public string Issuer { get; set; } = "Talvetix.QA";
    public string Audience { get; set; } = "Talvetix.QA";
    public string SigningKey { get; set; } = "";
    public int AccessTokenMinutes { get; set; } = 60;
    public int RefreshTokenDays { get; set; } = 14;
}
