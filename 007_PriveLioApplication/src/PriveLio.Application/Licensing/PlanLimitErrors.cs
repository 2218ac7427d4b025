using PriveLio.Domain.Common;

namespace PriveLio.Application.Licensing;

/// <summary>The single wording for "this PC is at its plan's cap": one code per limit, stable so
/// screens can recognise it, and one message so every entry point tells the same story.</summary>
public static class PlanLimitErrors
{
    /// <summary>Builds the domain error for a reached plan cap.</summary>
    public static DomainException Reached(string code, int limit, string one, string many, string what)
        => new(code,
            $"Your PriveLio plan allows {limit} {(limit == 1 ? one : many)}{what}. Choose a bigger plan under "
            + "Plan & billing in PriveLio Cloud, then check the licence again under Sync & FBR.",
            new Dictionary<string, object> { ["limit"] = limit });
}
