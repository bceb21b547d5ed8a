/*
 * Handles sign-in, session tokens and the signed-in user's own account through the request's
 * AppDbContext. Login and refresh both end in IssueAsync, which creates an access token and a new
 * random refresh token, stores only that token's hash, prunes the user's dead tokens and saves.
 * That single save also persists any changes the caller made first, such as LastLoginAt or the
 * revocation of the old refresh token. Profile and password methods act on the user that
 * ICurrentUser identifies.
 */
using Talvetix.Application.Abstractions;
using Talvetix.Application.DTOs;
using Talvetix.Domain.Entities;
using Talvetix.Infrastructure.Persistence;
using Talvetix.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Talvetix.Infrastructure.Services;

public class AuthService
{
    private readonly AppDbContext _db;
    private readonly JwtTokenService _jwt;
    private readonly ICurrentUser _current;
    private readonly JwtOptions _o;

    public AuthService(AppDbContext db, JwtTokenService jwt, IOptions<JwtOptions> options, ICurrentUser current)
    {
        _db = db;
        _jwt = jwt;
        _current = current;
        _o = options.Value;
    }

    public async Task<AuthResponse> LoginAsync(LoginRequest req, CancellationToken ct)
    {
        // The comparison is exact, so a stored email matches only if it is kept in this trimmed
        // lowercase form.
        var email = (req.Email ?? "").Trim().ToLowerInvariant();
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Email == email, ct);
        // An unknown email and a wrong password give the same error, so the reply does not reveal
        // which one failed.
        if (user is null || !Passwords.Verify(req.Password ?? "", user.PasswordHash))
            throw new AppException("Invalid email or password.", 401, "invalid_credentials");
        // This check comes after the password check, so only someone with the correct password
        // learns that the account is disabled.
        if (!user.IsActive)
            throw new AppException("This account is disabled. Please contact the administrator.", 401, "user_inactive");

        // This is not saved here; the SaveChangesAsync inside IssueAsync writes it.
        user.LastLoginAt = DateTime.UtcNow;
        return await IssueAsync(user, ct);
    }

    public async Task<AuthResponse> RefreshAsync(RefreshRequest req, CancellationToken ct)
    {
        // Only hashes are stored, so the presented token is hashed and looked up by that hash; a
        // null token hashes the empty string.
        var hash = JwtTokenService.HashToken(req.RefreshToken ?? "");
        var token = await _db.RefreshTokens.Include(t => t.User).FirstOrDefaultAsync(t => t.TokenHash == hash, ct);
        // A token that was already rotated away has RevokedAt set, so presenting it again fails
        // here.
        if (token is null || token.RevokedAt is not null || token.ExpiresAt < DateTime.UtcNow || token.User is null || !token.User.IsActive)
            throw new AppException("Session expired. Please sign in again.", 401, "invalid_refresh");

        // The cleanup query in IssueAsync filters in the database, which still holds RevokedAt
        // null until the save, so this token is removed on a later sign-in or refresh.
        token.RevokedAt = DateTime.UtcNow;   // rotate
        return await IssueAsync(token.User, ct);
    }

    public async Task LogoutAsync(RefreshRequest req, CancellationToken ct)
    {
        var hash = JwtTokenService.HashToken(req.RefreshToken ?? "");
        var token = await _db.RefreshTokens.FirstOrDefaultAsync(t => t.TokenHash == hash, ct);
        // Unknown or already revoked tokens are ignored without an error, so repeated sign-outs
        // succeed.
        if (token is not null && token.RevokedAt is null)
        {
            token.RevokedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
        }
    }

    public async Task<CurrentUserDto> MeAsync(CancellationToken ct)
    {
        var user = await RequireUserAsync(ct);
        return ToDto(user);
    }

    public async Task<CurrentUserDto> UpdateProfileAsync(UpdateProfileRequest req, CancellationToken ct)
    {
        var user = await RequireUserAsync(ct);
        if (string.IsNullOrWhiteSpace(req.FullName))
            throw new AppException("Name is required.");
        user.FullName = req.FullName.Trim();
        // A null Mobile or Designation clears the stored value.
        user.Mobile = req.Mobile?.Trim();
        user.Designation = req.Designation?.Trim();
        await _db.SaveChangesAsync(ct);
        return ToDto(user);
    }

    public async Task ChangePasswordAsync(ChangePasswordRequest req, CancellationToken ct)
    {
        var user = await RequireUserAsync(ct);
        if (!Passwords.Verify(req.CurrentPassword ?? "", user.PasswordHash))
            throw new AppException("Current password is not correct.");
        Passwords.EnsureStrong(req.NewPassword);
        user.PasswordHash = Passwords.Hash(req.NewPassword);
        await _db.SaveChangesAsync(ct);
    }

    private async Task<User> RequireUserAsync(CancellationToken ct)
    {
        // A missing id and an id with no user row both give the same 401.
        var id = _current.UserId ?? throw new AppException("Not signed in.", 401);
        return await _db.Users.FirstOrDefaultAsync(u => u.Id == id, ct) ?? throw new AppException("Not signed in.", 401);
    }

    private async Task<AuthResponse> IssueAsync(User user, CancellationToken ct)
    {
        var (access, expires) = _jwt.CreateAccessToken(user);
        var refresh = JwtTokenService.NewRefreshToken();
        // Expiry is counted from now; with RefreshTokenDays set to 7, the token is valid for seven
        // days.
        _db.RefreshTokens.Add(new RefreshToken
        {
            UserId = user.Id,
            TokenHash = JwtTokenService.HashToken(refresh),
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddDays(_o.RefreshTokenDays)
        });

        // housekeeping: drop expired / revoked tokens for this user
        var stale = await _db.RefreshTokens.Where(t => t.UserId == user.Id && (t.ExpiresAt < DateTime.UtcNow || t.RevokedAt != null)).ToListAsync(ct);
        // Only this user's expired or revoked rows are removed, and this happens in the same save
        // that inserts the new token.
        _db.RefreshTokens.RemoveRange(stale);
        await _db.SaveChangesAsync(ct);

        // The raw refresh token leaves the server only in this response.
        return new AuthResponse(access, refresh, expires, ToDto(user));
    }

    public static CurrentUserDto ToDto(User u) =>
        new(u.Id, u.FullName, u.Email, u.Mobile, u.Role, u.Designation);
}
