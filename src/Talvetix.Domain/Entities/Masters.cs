/*
 * The base classes and the master (reference) entities.
 */
namespace Talvetix.Domain.Entities;

public abstract class BaseEntity
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public int? CreatedBy { get; set; }
}

public abstract class MasterEntity : BaseEntity
{
    public bool IsActive { get; set; } = true;
}

public class Customer : MasterEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Country { get; set; }
}

public class Supplier : MasterEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}

public class MaterialGrade : MasterEntity
{
    public string Name { get; set; } = "";
}

public class ValveSize : MasterEntity
{
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
}

public class PressureClass : MasterEntity
{
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
}

public class QualityEngineer : MasterEntity
{
    public string Name { get; set; } = "";
    public string? Designation { get; set; }
}

public class TpiMember : MasterEntity
{
    public string Name { get; set; } = "";
    public string? Agency { get; set; }
}

public class Instrument : MasterEntity
{
    public InstrumentKind Kind { get; set; }
    public string SerialNo { get; set; } = "";
    public string? Range { get; set; }
    public DateOnly? DueDate { get; set; }
    public string? Make { get; set; }
}

public class RemarkTemplate : MasterEntity
{
    public RemarkCategory Category { get; set; }
    public string Title { get; set; } = "";
    public string Lines { get; set; } = "";
    public int SortOrder { get; set; }
}

public class Part : MasterEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string ShortName { get; set; } = "";
    public PartCategory Category { get; set; }
    public int? PrerequisitePartId { get; set; }
    public Part? PrerequisitePart { get; set; }
    public FgRole FgRole { get; set; }
    public bool RequiresMpi { get; set; }
    public bool RequiresRt { get; set; }
    public bool RequiresHtb { get; set; }
    public int SortOrder { get; set; }
    public int? DefaultRemarkTemplateId { get; set; }
    public string? Description { get; set; }
}

public class Bom : MasterEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ValveType { get; set; }
    public string? Description { get; set; }
    public bool IsDefault { get; set; }
    public List<BomItem> Items { get; set; } = new();
}

public class BomItem : BaseEntity
{
    public int BomId { get; set; }
    public int PartId { get; set; }
    public Part? Part { get; set; }
    public decimal QtyPerValve { get; set; }
    public bool RequiredForHydro { get; set; }
    public int SortOrder { get; set; }
}

public class CompanySetting : BaseEntity
{
    public string CompanyName { get; set; } = "Valve Works";
    public string ShortName { get; set; } = "VW";
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string QaSignatureCaption { get; set; } = "QA / QC";
    public string CustomerSignatureCaption { get; set; } = "Customer / TPI";
    public string DefaultEndClient { get; set; } = "";
    public int FyStartMonth { get; set; } = 4;
    public string RmoPrefix { get; set; } = "R";
    public string HydroPrefix { get; set; } = "H";
    public int SerialDigits { get; set; } = 3;
    public string DefaultTestOrientation { get; set; } = "Horizontal";
}

public class User : BaseEntity
{
    public string FullName { get; set; } = "";
    public string Email { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string? Mobile { get; set; }
    public UserRole Role { get; set; }
    public string? Designation { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? LastLoginAt { get; set; }
}

public class RefreshToken : BaseEntity
{
    public int UserId { get; set; }
    public User? User { get; set; }
    public string TokenHash { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
}

public class DataSheetUpload : BaseEntity
{
    public string FileName { get; set; } = "";
    public int RowsTotal { get; set; }
    public int RowsImported { get; set; }
    public int SalesOrdersCreated { get; set; }
    public int SalesOrdersUpdated { get; set; }
    public string? Messages { get; set; }
}
