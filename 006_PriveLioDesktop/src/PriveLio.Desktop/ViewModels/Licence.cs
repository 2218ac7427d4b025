using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>The licence home's words as plain text: state label, plan and kind, what's paid until when, and the
/// cloud plan that tops up a desktop licence. Each reads the cached status; none asks the cloud.</summary>
public static class LicenceWords
{
    /// <summary>"Free trial", "Active", "Not activated", ....</summary>
    public static string Label(LicenceDto? l) => l?.State switch
    {
        "active" when l.Trial => "Free trial",
        "active" => "Active",
        "grace" => "Grace period",
        "restricted" => "Ran out",
        "suspended" => "Suspended",
        _ => "Not activated",
    };

    /// <summary>The top-card tone: green when keeping up, amber while it still works, red once refusing.</summary>
    public static string Tone(LicenceDto? l) => l?.State switch
    {
        "active" when l.Trial && (l.TrialDaysLeft ?? int.MaxValue) <= 3 => "warning",
        "active" => "success",
        "grace" => "warning",
        "restricted" or "suspended" => "danger",
        _ => "muted",
    };

    /// <summary>Plan name and kind; empty when not activated.</summary>
    public static string Plan(LicenceDto? l)
    {
        if (l?.PlanName is null)
        {
            return string.Empty;
        }

        var kind = l.LicenceKind == "perpetual"
            ? "Lifetime desktop licence"
            : l.Edition == "offline" ? "Offline edition" : "Cloud edition";
        return LicenceNames.PlanTitle(l.PlanName) + " · " + kind;
    }

    /// <summary>What's paid on this PC: a lifetime licence never expires, an instalment licence shows its next due
    /// part, a trial its days left, otherwise the paid-until date.</summary>
    public static string Paid(LicenceDto? l)
    {
        if (l is null)
        {
            return string.Empty;
        }
        if (l.LicenceKind == "perpetual")
        {
            return l.PlanName is null ? "Lifetime desktop licence: never expires" : "Never expires";
        }
        if (l.InstalmentDueUtc is { } due)
        {
            return "Paying in instalments: the next part is due on " + Date(due);
        }
        if (l.Trial && l.PaidUntilUtc is { } trialEnds)
        {
            return l.TrialDaysLeft is { } days
                ? $"Free trial: {days} {(days == 1 ? "day" : "days")} left (until {Date(trialEnds)})"
                : "Paid until " + Date(trialEnds);
        }
        return l.PaidUntilUtc is { } paidUntil ? "Paid until " + Date(paidUntil) : string.Empty;
    }

    /// <summary>The validity and offline line: when the licence ends, and how long the PC keeps working without
    /// contacting the cloud.</summary>
    public static string Dates(LicenceDto? l)
    {
        if (l is null)
        {
            return string.Empty;
        }
        if (l.LicenceKind == "perpetual" && l.State != "suspended")
        {
            return Renewed(l).TrimStart();
        }
        return l.ExpiresAtUtc is { } until && l.GraceEndsAtUtc is { } end
            ? $"Valid to {Date(until)}; keeps working offline until {Date(end)}." + Renewed(l)
            : string.Empty;
    }

    /// <summary>The cloud plan that tops the desktop licence up: "syncing until ..." while it runs, and once it
    /// ends, when syncing stops. Empty when there's no cloud plan.</summary>
    public static string Cloud(LicenceDto? l)
    {
        if (l is null)
        {
            return string.Empty;
        }
        return (l.CloudAddon, l.CloudUntilUtc) switch
        {
            ("active", { } syncUntil) => CloudPlan(l) + ": syncing until " + Date(syncUntil),
            ("grace", { } endedAt) when l.CloudSyncUntilUtc is { } syncUntil =>
                "The cloud plan ended on " + Date(endedAt) + "; syncing continues until " + Date(syncUntil),
            ("ended", { } endedAt) =>
                "The cloud plan ended on " + Date(endedAt) + ": syncing stopped; this PC keeps selling "
                + "under its desktop licence",
            _ => string.Empty,
        };
    }

    /// <summary>The support and updates period on a lifetime licence, or when it ended.</summary>
    public static string Care(LicenceDto? l)
    {
        if (l is null || l.LicenceKind != "perpetual" || l.CareUntilUtc is not { } care)
        {
            return string.Empty;
        }
        return care > DateTime.UtcNow
            ? "Support and updates until " + Date(care)
            : "Care ended on " + Date(care) + ". PriveLio keeps working; renew Care for new features and support.";
    }

    /// <summary>How an instalment licence carries on while a part is unpaid and how it completes. Empty without
    /// an instalment due.</summary>
    public static string Instalment(LicenceDto? l)
    {
        if (l is null || l.InstalmentDueUtc is null)
        {
            return string.Empty;
        }
        return l.State switch
        {
            "grace" when l.GraceEndsAtUtc is { } ends =>
                "Pay the part under Plan & billing in PriveLio Cloud by " + Date(ends)
                + " to keep billing. Reports and exports stay available throughout.",
            "restricted" =>
                "Billing starts again once the part is paid under Plan & billing in PriveLio Cloud and this PC checks "
                + "its licence. Reports, exports and receiving money owed stay available throughout.",
            _ => "When the last part is paid, it becomes a lifetime desktop licence that never expires.",
        };
    }

    /// <summary>The cloud backup plan's state on this PC: copying while it runs, still copying in its grace, and
    /// paused once it ends. Empty without that cloud plan.</summary>
    public static string BackupOnly(LicenceDto? l)
    {
        if (l is null)
        {
            return string.Empty;
        }
        return (l.BackupOnly, l.BackupUntilUtc) switch
        {
            ("active", { } until) =>
                "Cloud Backup Only: backups copied to PriveLio Cloud until " + Date(until),
            ("grace", { } endedAt) when l.BackupUntilUtc is { } _ =>
                "Cloud Backup Only ended on " + Date(endedAt)
                + "; backups are still copied during its grace. Renew it under Plan & billing to keep copying them",
            ("ended", { } endedAt) =>
                $"Cloud Backup Only ended on {Date(endedAt)}: uploads are paused and backups stay on this PC. The copies "
                + $"on PriveLio Cloud can be downloaded until {Date(endedAt.AddDays(30))}; renew it under "
                + "Plan & billing to copy again",
            _ => string.Empty,
        };
    }

    /// <summary>The cloud plan's short name for the prose, or "Cloud plan" without one.</summary>
    private static string CloudPlan(LicenceDto l)
        => (l.CloudPlanName is { Length: > 0 } name ? LicenceNames.PlanTitle(name) : "Cloud plan")
           + (l.LicenceKind == "perpetual" ? " on top of the desktop licence" : string.Empty);

    /// <summary>" Last renewed ...", when the PC last renewed (empty before it has).</summary>
    private static string Renewed(LicenceDto l) => l.CheckedAtUtc is { } at
        ? $" Last renewed {at.ToLocalTime():dd-MM-yyyy h:mm tt}."
        : string.Empty;

    /// <summary>The caps in one line ("Up to 2 counters (tills), 10 staff accounts, 3 branches in the business.").
    /// Empty without a plan.</summary>
    public static string Limits(LicenceDto? l)
    {
        if (l?.PlanName is null)
        {
            return string.Empty;
        }
        List<string> caps = [];
        if (l.MaxCounters is { } counters)
        {
            caps.Add($"{counters} {(counters == 1 ? "counter (till)" : "counters (tills)")}");
        }
        if (l.MaxUsers is { } users)
        {
            caps.Add(l.OwnerSeats is { } owners and > 0
                ? $"{users} staff {(users == 1 ? "login" : "logins")} on this branch"
                  + (l.MaxStaffTotal is { } total && total != users ? $" ({total} for the whole business)" : string.Empty)
                  + " with the owner not counted"
                : $"{users} staff {(users == 1 ? "account" : "accounts")}");
        }
        if (l.MaxBranches is { } branches)
        {
            caps.Add($"{branches} {(branches == 1 ? "branch" : "branches")} in the business");
        }
        return caps.Count == 0 ? "No limits on this PC." : "Up to " + string.Join(", ", caps) + ".";
    }

    /// <summary>Label first, then plan, paid, cloud; the page's one status sentence.</summary>
    public static string StatusLine(LicenceDto? l)
    {
        List<string> parts = [Label(l)];
        if (Plan(l) is { Length: > 0 } plan)
        {
            parts.Add(plan);
        }
        if (Paid(l) is { Length: > 0 } paid)
        {
            parts.Add(paid);
        }
        if (Cloud(l) is { Length: > 0 } cloud)
        {
            parts.Add(cloud);
        }
        return "Licence: " + string.Join(" · ", parts);
    }

    private static string Date(DateTime utc) => utc.ToLocalTime().ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
