/*
 * The signed-in user of the current request, read from the access token's claims.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Talvetix.Infrastructure.Security;

public interface ICurrentUser
{
    /// <summary>Null when the request carries no signed-in user.</summary>
    int? UserId { get; }
}

public class CurrentUser(IHttpContextAccessor http) : ICurrentUser
{
    public int? UserId =>
        int.TryParse(http.HttpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;
}
