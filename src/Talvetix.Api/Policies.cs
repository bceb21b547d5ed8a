/// <summary>
/// String constants whose values equal their own field names.
/// </summary>
public static class Policies
{
    public const string CanEdit = "CanEdit";
    public const string CanApprove = "CanApprove";
    public const string Admin = "Admin";
}
