using Talvetix.Domain;

namespace Talvetix.Application.DTOs;

/// <summary>Request to create or update a user.</summary>
public record SaveUserRequest(
    string FullName,
    string Email,
    string Mobile,
    UserRole Role,
    string? Designation,
    bool IsActive,
    string? Password
);
