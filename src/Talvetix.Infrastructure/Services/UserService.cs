/*
 * Lists, creates, updates and deletes user accounts through the EF context, using the signed-in
 * user's id to stop admins removing, disabling or demoting themselves. SaveAsync first validates
 * the name and normalises the email, then checks that no other user has it. It then either builds
 * a new user, for which a strong password is required, or loads the existing one. Both paths share
 * one block that copies the request fields and saves once, and the returned DTO is built from the
 * saved entity.
 */
using Microsoft.EntityFrameworkCore;
using Talvetix.Application.Abstractions;
using Talvetix.Application.DTOs;
using Talvetix.Domain;
using Talvetix.Domain.Entities;
using Talvetix.Infrastructure.Persistence;
using Talvetix.Infrastructure.Security;

namespace Talvetix.Infrastructure.Services;

public class UserService
{
    private readonly AppDbContext db; private readonly ICurrentUser current;
    public UserService(AppDbContext db, ICurrentUser current) { this.db = db; this.current = current; }

    /// <summary>
    /// Sorted by full name, and projected to DTOs in the query, so password hashes are never
    /// loaded.
    /// </summary>
    public async Task<List<UserDto>> ListAsync(CancellationToken ct) =>
        await db.Users.OrderBy(u => u.FullName).Select(u => new UserDto(u.Id, u.FullName, u.Email, u.Mobile, u.Role, u.Designation, u.IsActive, u.LastLoginAt, u.CreatedAt)).ToListAsync(ct);

    public async Task<UserDto> SaveAsync(int? id, SaveUserRequest req, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.FullName)) throw new AppException("Name is required.", 400);
        var email = (req.Email ?? "").Trim().ToLowerInvariant();
        if (!email.Contains('@')) throw new AppException("A valid email is required.", 400);
        // A null id is compared as 0, so on create any row with this email conflicts, while on
        // edit the user's own row is skipped.
        if (await db.Users.AnyAsync(u => u.Email == email && u.Id != (id ?? 0), ct))
            throw AppException.Conflict("Another user already uses this email.");

        User user;
        if (id == null)
        {
            // New users must supply a password; the null-forgiving Hash call relies on
            // EnsureStrong having rejected a missing one.
            Passwords.EnsureStrong(req.Password);
            user = new User { PasswordHash = Passwords.Hash(req.Password!) };
            db.Users.Add(user);
        }
        else
        {
            user = await db.Users.FirstOrDefaultAsync(u => u.Id == id, ct) ?? throw AppException.NotFound("User");
            // Safety net: an admin cannot lock themselves out.
            if (user.Id == current.UserId && (!req.IsActive || req.Role != UserRole.Admin) && user.Role == UserRole.Admin)
                throw new AppException("You cannot disable or demote your own admin account.", 400);
            // On edit, a blank password keeps the current hash.
            if (!string.IsNullOrWhiteSpace(req.Password))
            {
                Passwords.EnsureStrong(req.Password); user.PasswordHash = Passwords.Hash(req.Password);
            }
        }

        user.FullName = req.FullName.Trim();
        user.Email = email;
        user.Mobile = req.Mobile?.Trim();
        user.Role = req.Role;
        user.Designation = req.Designation?.Trim();
        user.IsActive = req.IsActive;
        await db.SaveChangesAsync(ct);
        return new UserDto(user.Id, user.FullName, user.Email, user.Mobile, user.Role, user.Designation, user.IsActive, user.LastLoginAt, user.CreatedAt);
    }

    public async Task DeleteAsync(int id, CancellationToken ct)
    {
        // Checked before the lookup, so deleting yourself is refused whether or not the id exists.
        if (id == current.UserId) throw new AppException("You cannot delete your own account.", 400);
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == id, ct) ?? throw AppException.NotFound("User");
        db.Users.Remove(user);
        await db.SaveChangesAsync(ct);
    }
}
