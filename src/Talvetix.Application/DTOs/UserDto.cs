/*
 * Immutable user listing record that adds active status, creation time and an optional last-login
 * time to the fields CurrentUserDto carries.
 */
using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

public record UserDto(
    int Id,
    string FullName,
    string Email,
    string? Mobile,
    UserRole Role,
    string? Designation,
    bool IsActive,
    DateTime? LastLoginAt,
    DateTime CreatedAt);
