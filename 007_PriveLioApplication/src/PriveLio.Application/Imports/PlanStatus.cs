namespace PriveLio.Application.Imports;

/// <summary>
/// Where a previewed import row stands.
/// </summary>
public enum PlanStatus
{
    New,
    Exists,
    Error
}
