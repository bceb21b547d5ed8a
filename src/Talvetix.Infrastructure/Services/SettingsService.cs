/*
 * Keeps one company-settings row that the rest of the code reads and edits. GetEntityAsync returns
 * the lowest-Id row, and inserts a default row when the table is empty, so reads and saves always
 * have a row. SaveAsync checks the ranges first and then overwrites every field on that tracked
 * row with trimmed values. It fills in default serial prefixes, rejects clashing ones, and saves
 * once.
 */
using Microsoft.EntityFrameworkCore;
using Talvetix.Application.Abstractions;
using Talvetix.Application.DTOs;
using Talvetix.Domain.Entities;
using Talvetix.Infrastructure.Persistence;

namespace Talvetix.Infrastructure.Services;

public class SettingsService
{
    private readonly AppDbContext db;
    public SettingsService(AppDbContext db) { this.db = db; }

    public async Task<CompanySetting> GetEntityAsync(CancellationToken ct)
    {
        // Ordering by Id means the same row is chosen if more than one exists.
        var s = await db.CompanySettings.OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
        // Even a plain read inserts and commits this default row on first use.
        if (s == null) { s = new CompanySetting(); db.CompanySettings.Add(s); await db.SaveChangesAsync(ct); }
        return s;
    }

    public async Task<CompanySettingDto> GetAsync(CancellationToken ct) => ToDto(await GetEntityAsync(ct));

    public async Task<CompanySettingDto> SaveAsync(CompanySettingDto d, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(d.CompanyName)) throw new AppException("Company name is required.", 400);
        // Example: 0 and 13 are rejected; 4 is stored.
        if (d.FyStartMonth is < 1 or > 12) throw new AppException("Financial year start month must be 1-12.", 400);
        if (d.SerialDigits is < 2 or > 6) throw new AppException("Serial digits must be between 2 and 6.", 400);

        var s = await GetEntityAsync(ct);
        s.CompanyName = d.CompanyName.Trim();
        // Null captions and names become empty strings, while Address, Phone and Email stay null.
        s.ShortName = d.ShortName?.Trim() ?? "";
        s.Address = d.Address?.Trim();
        s.Phone = d.Phone?.Trim();
        s.Email = d.Email?.Trim();
        s.QaSignatureCaption = d.QaSignatureCaption?.Trim() ?? "";
        s.CustomerSignatureCaption = d.CustomerSignatureCaption?.Trim() ?? "";
        s.DefaultEndClient = d.DefaultEndClient?.Trim() ?? "";
        s.FyStartMonth = d.FyStartMonth;
        // A blank prefix falls back to "R"; " r " is stored as "R".
        s.RmoPrefix = string.IsNullOrWhiteSpace(d.RmoPrefix) ? "R" : d.RmoPrefix.Trim().ToUpperInvariant();
        s.HydroPrefix = string.IsNullOrWhiteSpace(d.HydroPrefix) ? "H" : d.HydroPrefix.Trim().ToUpperInvariant();
        // Compared after defaulting and uppercasing, so a blank RMO prefix and a Hydro prefix of
        // "r" clash. The throw comes before SaveChangesAsync, so this call commits nothing.
        if (s.RmoPrefix == s.HydroPrefix) throw new AppException("RMO and Hydro prefixes must be different.", 400);
        s.SerialDigits = d.SerialDigits;
        s.DefaultTestOrientation = d.DefaultTestOrientation?.Trim() ?? "";
        await db.SaveChangesAsync(ct);
        return ToDto(s);
    }

    public static CompanySettingDto ToDto(CompanySetting s) => new(
        s.CompanyName, s.ShortName, s.Address, s.Phone, s.Email, s.QaSignatureCaption,
        s.CustomerSignatureCaption, s.DefaultEndClient, s.FyStartMonth, s.RmoPrefix,
        s.HydroPrefix, s.SerialDigits, s.DefaultTestOrientation);
}
