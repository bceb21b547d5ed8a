/*
 * Immutable positional records for sign-in exchanges; AuthResponse nests a CurrentUserDto, so one
 * reply carries both tokens, their expiry and the signed-in user's details.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

public record LoginRequest(string Email, string Password);

public record RefreshRequest(string RefreshToken);

public record CurrentUserDto(
    int Id,
    string FullName,
    string Email,
    string? Mobile,
    UserRole Role,
    string? Designation);

public record AuthResponse(
    string AccessToken,
    string RefreshToken,
    DateTime ExpiresAt,
    CurrentUserDto User);

public record ChangePasswordRequest(string CurrentPassword, string NewPassword);

/// <summary>
/// Email and Role are not part of this request, so a profile update built from it cannot change
/// them.
/// </summary>
public record UpdateProfileRequest(string FullName, string? Mobile, string? Designation);
