/*
 * Serves sign-in under api/auth and passes each call to AuthService: login and refresh are open to
 * anyone, while sign-out and the signed-in user's own profile and password need a valid token.
 */
using Talvetix.Application.DTOs;
using Talvetix.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Talvetix.Api.Controllers;

[ApiController]
[Route("api/auth")]
public class AuthController : ControllerBase
{
    private readonly AuthService _auth;
    public AuthController(AuthService auth) => _auth = auth;

    [HttpPost("login")]
    [AllowAnonymous]
    public Task<AuthResponse> Login(LoginRequest req, CancellationToken ct) => _auth.LoginAsync(req, ct);

    [HttpPost("refresh")]
    [AllowAnonymous]
    public Task<AuthResponse> Refresh(RefreshRequest req, CancellationToken ct) => _auth.RefreshAsync(req, ct);

    [HttpPost("logout")]
    public async Task<IActionResult> Logout(RefreshRequest req, CancellationToken ct)
    {
        await _auth.LogoutAsync(req, ct);
        return NoContent();
    }

    [HttpGet("me")]
    public Task<CurrentUserDto> Me(CancellationToken ct) => _auth.MeAsync(ct);

    [HttpPut("profile")]
    public Task<CurrentUserDto> UpdateProfile(UpdateProfileRequest req, CancellationToken ct) => _auth.UpdateProfileAsync(req, ct);

    [HttpPost("change-password")]
    public async Task<IActionResult> ChangePassword(ChangePasswordRequest req, CancellationToken ct)
    {
        await _auth.ChangePasswordAsync(req, ct);
        return NoContent();
    }
}
