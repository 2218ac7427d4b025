using PriveLio.Contracts.V1;

namespace PriveLio.Application.Licensing;

/// <summary>Maps a grant and the clock to a <see cref="LicenceState"/>.</summary>
public static class LicencePolicy
{
    /// <summary>Decides the current state. A null grant means nothing was ever activated here.</summary>
    public static LicenceState Evaluate(GrantPayload? grant, DateTime now)
    {
        if (grant is null)
        {
            return LicenceState.NotActivated;
        }

        if (!string.Equals(grant.Status, "active", StringComparison.Ordinal))
        {
            return LicenceState.Suspended;
        }

        if (grant.IsPerpetual)
        {
            return LicenceState.Active;
        }

        if (now < grant.ExpiresAtUtc)
        {
            return LicenceState.Active;
        }

        if (now < grant.ExpiresAtUtc.AddDays(grant.GraceDays))
        {
            return LicenceState.Grace;
        }

        return LicenceState.Restricted;
    }

    /// <summary>Whether selling and posting are permitted in a state.</summary>
    public static bool CanPost(LicenceState state) => state is LicenceState.Active or LicenceState.Grace;

    /// <summary>The cloud window's plain words; null without a cloud addon.</summary>
    public static string? CloudAddonDetail(GrantPayload? grant, DateTime now, PriveLio.Domain.Common.IClock clock) => grant?.CloudAddonAt(now) switch
    {
        CloudAddonState.Active => $"{CloudPlanWords(grant!)}: syncing to PriveLio Cloud until {clock.CalendarDate(grant!.CloudUntilUtc!.Value):dd-MM-yyyy}.",
        CloudAddonState.Grace => $"The cloud plan ended on {clock.CalendarDate(grant!.CloudUntilUtc!.Value):dd-MM-yyyy}; syncing continues until {clock.CalendarDate(grant.CloudSyncUntilUtc!.Value):dd-MM-yyyy}. "
            + "Renew it under Plan & billing in PriveLio Cloud to keep syncing.",
        CloudAddonState.Ended => $"The cloud plan ended on {clock.CalendarDate(grant!.CloudUntilUtc!.Value):dd-MM-yyyy}: syncing stopped; this PC keeps selling under its "
            + "desktop licence. Sales and changes stay on this PC and are sent once the cloud plan is renewed under Plan & billing in PriveLio Cloud.",
        _ => null,
    };

    /// <summary>The Care contract's plain words ("Support and updates until ..." /
    /// "Care ended on ..."), or null when the grant carries no Care date. Care never curtails the
    /// software: the words only say what the system stops offering.</summary>
    public static string? CareDetail(GrantPayload? grant, DateTime now, PriveLio.Domain.Common.IClock clock)
    {
        if (grant?.CareUntilUtc is not { } until)
        {
            return null;
        }

        return now < until
            ? $"Support and updates until {clock.CalendarDate(until):dd-MM-yyyy}."
            : $"Care ended on {clock.CalendarDate(until):dd-MM-yyyy}. PriveLio keeps working; renew Care for new features and support.";
    }

    /// <summary>The cloud plan's own title, falling back to "Cloud plan" when the grant names none,
    /// with a clarifier when the PC's ongoing access is the perpetual desktop licence.</summary>
    private static string CloudPlanWords(GrantPayload grant)
    {
        if (grant.CloudPlanName is not { Length: > 0 } name)
        {
            return "Cloud plan";
        }

        return LicenceNames.PlanTitle(name) + (grant.IsPerpetual ? " on top of the desktop licence" : string.Empty);
    }

    /// <summary>The effective "now" for every licence decision: the latest of the real clock, the
    /// recorded high-water mark and the grant's issue instant, so turning the clock back never
    /// reopens a lapsed window.</summary>
    public static DateTime EffectiveNow(DateTime clockNow, DateTime? highWater, GrantPayload? grant)
    {
        var now = clockNow;
        if (highWater is { } floor && floor > now)
        {
            now = floor;
        }

        if (grant is not null && grant.IssuedAtUtc > now)
        {
            now = grant.IssuedAtUtc;
        }

        return now;
    }
}
