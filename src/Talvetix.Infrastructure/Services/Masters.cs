/*
 * Create, list, get and delete for master records, with a generic service for simple masters and a
 * dedicated service for parts. Each save validates input first, then creates or loads a tracked
 * row and copies trimmed values onto it before calling SaveChangesAsync. The database error on
 * save or delete is wrapped in a DbUpdateException, and DbErrors classifies it for PostgreSQL or
 * SQL Server so it can be rethrown as a conflict. Deletes that hit existing references become
 * conflicts with the "in_use" code.
 */
using System.Linq.Expressions;
using System.Reflection;
using Talvetix.Application.Abstractions;
using Talvetix.Application.DTOs;
using Talvetix.Domain.Entities;
using Talvetix.Domain;
using Talvetix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace Talvetix.Infrastructure.Services;

/// <summary>Normalises a search term (trimmed, lower case).</summary>
internal static class Like
{
    public static string Term(string search) => search.Trim().ToLowerInvariant();
}

/// <summary>SQL-error classification by engine, so the master services can turn a
/// constraint violation into a conflict error on either database dialect.</summary>
internal static class DbErrors
{
    /// <summary>
    /// Reads the provider exception inside the DbUpdateException: SQL Server 2601 and 2627 are the
    /// duplicate-key errors. Any other inner exception, or none, gives false, so the catch filter
    /// lets the original exception propagate.
    /// </summary>
    public static bool IsUniqueViolation(DbUpdateException ex) => ex.InnerException switch
    {
        PostgresException pg => pg.SqlState == PostgresErrorCodes.UniqueViolation,
        SqlException ms => ms.Number is 2601 or 2627,
        _ => false,
    };

    public static bool IsForeignKeyViolation(DbUpdateException ex) => ex.InnerException switch
    {
        PostgresException pg => pg.SqlState == PostgresErrorCodes.ForeignKeyViolation,
        SqlException ms => ms.Number == 547,
        _ => false,
    };
}

/// <summary>
/// Generic CRUD for the simple master entities. The payload is the entity's own scalar properties;
/// text values are trimmed, and Name/Code/Title/Serial no are required where the entity has them.
/// A missing record throws a not-found error.
/// </summary>
public class SimpleMasterService<T> where T : MasterEntity, new()
{
    /// <summary>
    /// Built once for each entity type T. It holds the writable columns copied on save: value
    /// types, strings and nullables. Navigation and collection properties, Id and anything declared
    /// on BaseEntity are excluded, so those keep their stored values.
    /// </summary>
    private static readonly PropertyInfo[] Editable = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanWrite
                    && p.DeclaringType != typeof(BaseEntity)
                    && p.Name != nameof(BaseEntity.Id)
                    && (p.PropertyType.IsValueType || p.PropertyType == typeof(string)
                        || Nullable.GetUnderlyingType(p.PropertyType) != null))
        .ToArray();

    /// <summary>
    /// The string columns that ListAsync searches.
    /// </summary>
    private static readonly PropertyInfo[] TextProps = Editable.Where(p => p.PropertyType == typeof(string)).ToArray();

    private AppDbContext _db;
    public SimpleMasterService(AppDbContext db) => _db = db;

    public async Task<List<T>> ListAsync(string? search, bool includeInactive, CancellationToken ct)
    {
        // Loads the whole table, then filters, searches and sorts in memory, since the predicates
        // use reflection.
        IEnumerable<T> q = await _db.Set<T>().AsNoTracking().ToListAsync(ct);
        if (!includeInactive) q = q.Where(x => x.IsActive);
        if (!string.IsNullOrWhiteSpace(search))
        {
            string s = search.Trim();
            // A row matches when any of its string properties contains the trimmed term, ignoring
            // case; null values never match. For example, " ab " matches Code "XAB1".
            q = q.Where(x => TextProps.Any(p => (p.GetValue(x) as string)?.Contains(s, StringComparison.OrdinalIgnoreCase) == true));
        }
        var sortProp = typeof(T).GetProperty("SortOrder");
        var nameProp = typeof(T).GetProperty("Name") ?? typeof(T).GetProperty("Title") ?? typeof(T).GetProperty("SerialNo");
        // Sorts by SortOrder, then by the first of Name, Title or SerialNo that exists. The
        // unboxing cast requires SortOrder to be an int. If none of the name properties exist,
        // every secondary key is null.
        return (sortProp != null
            ? q.OrderBy(x => (int)sortProp.GetValue(x)!).ThenBy(x => nameProp?.GetValue(x) as string)
            : q.OrderBy(x => nameProp?.GetValue(x) as string)).ToList();
    }

    /// <summary>
    /// The result is untracked, so edits to it are not saved.
    /// </summary>
    public async Task<T> GetAsync(int id, CancellationToken ct) =>
        await _db.Set<T>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw AppException.NotFound(typeof(T).Name);

    /// <summary>Create or update. Values are taken from the request body via reflection over the
    /// entity's own writable properties, so adding a column to the entity needs no service change.</summary>
    public async Task<T> SaveAsync(int? id, T input, CancellationToken ct)
    {
        // Runs before any row is created or loaded, so invalid input leaves the context unchanged.
        Validate(input);
        T row;
        if (id is null) { row = new T(); _db.Set<T>().Add(row); }
        else row = await _db.Set<T>().FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw AppException.NotFound(typeof(T).Name);
        // Copies every editable property, including nulls and defaults. A field the caller left
        // unset therefore overwrites the stored value.
        foreach (var p in Editable)
        {
            object? v = p.GetValue(input);
            if (v is string s) v = s.Trim();
            p.SetValue(row, v);
        }
        // Only unique violations become conflicts. Other save errors propagate unchanged.
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException ex) when (DbErrors.IsUniqueViolation(ex))
        { throw AppException.Conflict("A record with the same code / name already exists."); }
        return row;
    }

    public async Task DeleteAsync(int id, CancellationToken ct)
    {
        T row = await _db.Set<T>().FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw AppException.NotFound(typeof(T).Name);
        _db.Set<T>().Remove(row);
        // The database's foreign-key error is what signals that the record is still referenced.
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException ex) when (DbErrors.IsForeignKeyViolation(ex))
        { throw AppException.Conflict("This record is already used, so it cannot be deleted. Mark it inactive instead.", "in_use"); }
    }

    /// <summary>Enforce the masters that key off a name/code/title/serial-no.</summary>
    private static void Validate(T input)
    {
        // A key is checked only when T has a string property of that name. Blank or
        // whitespace-only values fail.
        foreach (var key in new[] { "Name", "Code", "Title", "SerialNo" })
        {
            var p = typeof(T).GetProperty(key);
            if (p?.PropertyType == typeof(string) && string.IsNullOrWhiteSpace(p.GetValue(input) as string))
                throw new AppException((key == "SerialNo" ? "Serial no" : key) + " is required.");
        }
    }
}

public class PartService
{
    private AppDbContext _db;
    public PartService(AppDbContext db) => _db = db;

    /// <summary>
    /// Includes the prerequisite so ToDto can fill its name. The active filter runs in SQL, and
    /// mapping runs after the rows are loaded.
    /// </summary>
    public async Task<List<PartDto>> ListAsync(bool includeInactive, CancellationToken ct) =>
        (await _db.Parts.AsNoTracking()
            .Include(p => p.PrerequisitePart)
            .Where(p => includeInactive || p.IsActive)
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Name)
            .ToListAsync(ct))
        .Select(ToDto).ToList();

    public async Task<PartDto> SaveAsync(int? id, SavePartRequest r, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(r.Code) || string.IsNullOrWhiteSpace(r.Name))
            throw new AppException("Code and name are required.");

        Part part;
        if (id is null) { part = new Part(); _db.Parts.Add(part); }
        else part = await _db.Parts.FirstOrDefaultAsync(p => p.Id == id, ct) ?? throw AppException.NotFound("Part");

        if (r.PrerequisitePartId is not null)
        {
            // For a new part id is null, so this check cannot fire.
            if (r.PrerequisitePartId == id) throw new AppException("A part cannot be its own prerequisite.");
            var pre = await _db.Parts.AsNoTracking().FirstOrDefaultAsync(p => p.Id == r.PrerequisitePartId, ct)
                      ?? throw AppException.NotFound("Prerequisite part");
            // Rejects a two-part loop. For example, editing part 5 to require part 7 fails when
            // part 7 already requires part 5.
            if (pre.PrerequisitePartId == id && id is not null) throw new AppException("Prerequisites cannot loop.");
        }
        // Allows at most one other active part per non-None FgRole; an inactive part feeds no
        // column, so it is not checked. On update, id excludes the part itself. For a new part,
        // it compares against 0.
        if (r.FgRole != FgRole.None && r.IsActive && await _db.Parts
                .AnyAsync(p => p.FgRole == r.FgRole && p.Id != (id ?? 0) && p.IsActive, ct))
            throw AppException.Conflict($"Another active part already feeds the Valve FG '{r.FgRole}' column.");

        // Codes are stored trimmed and upper case, so " ab-1" becomes "AB-1". The unique check
        // then sees the normalised value.
        part.Code = r.Code.Trim().ToUpperInvariant();
        part.Name = r.Name.Trim();
        // A blank short name falls back to the trimmed name.
        part.ShortName = string.IsNullOrWhiteSpace(r.ShortName) ? r.Name.Trim() : r.ShortName.Trim();
        part.Category = r.Category;
        part.PrerequisitePartId = r.PrerequisitePartId;
        part.FgRole = r.FgRole;
        part.RequiresMpi = r.RequiresMpi;
        part.RequiresRt = r.RequiresRt;
        part.RequiresHtb = r.RequiresHtb;
        part.SortOrder = r.SortOrder;
        part.DefaultRemarkTemplateId = r.DefaultRemarkTemplateId;
        part.Description = r.Description?.Trim();
        part.IsActive = r.IsActive;

        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException ex) when (DbErrors.IsUniqueViolation(ex))
        { throw AppException.Conflict("A part with this code already exists."); }

        // Loads the prerequisite navigation after saving, so the returned DTO carries its name.
        await _db.Entry(part).Reference(p => p.PrerequisitePart).LoadAsync(ct);
        return ToDto(part);
    }

    public async Task DeleteAsync(int id, CancellationToken ct)
    {
        var part = await _db.Parts.FirstOrDefaultAsync(p => p.Id == id, ct) ?? throw AppException.NotFound("Part");
        // References from heat entries, BOM items and other parts are checked before removing, so
        // the conflict names all three uses.
        if (await _db.HeatEntries.AnyAsync(h => h.PartId == id, ct)
            || await _db.BomItems.AnyAsync(b => b.PartId == id, ct)
            || await _db.Parts.AnyAsync(p => p.PrerequisitePartId == id, ct))
            throw AppException.Conflict("This part is used in a BOM, a heat entry or as a prerequisite. Mark it inactive instead.", "in_use");
        _db.Parts.Remove(part);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A prerequisite that was not loaded or not set yields a null name.
    /// </summary>
    public static PartDto ToDto(Part p) => new(p.Id, p.Code, p.Name, p.ShortName, p.Category, p.PrerequisitePartId,
        p.PrerequisitePart?.Name, p.FgRole, p.RequiresMpi, p.RequiresRt, p.RequiresHtb, p.SortOrder, p.DefaultRemarkTemplateId, p.Description, p.IsActive);
}
