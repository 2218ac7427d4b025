namespace PriveLio.Domain.Identity;

/// <summary>Staff members ("users" in the spec). Tenant scoped.</summary>
public sealed class Staff
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;   // the hash, never the raw password
    public StaffRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    public int FailedAttempts { get; set; }
    public DateTime? LockedUntilUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>The SECONDARY credential (approval PIN hash): null = none set.</summary>
    public string? PinHash { get; set; }
    public DateTime? PinSetAtUtc { get; set; }
    public int PinFailedAttempts { get; set; }
    public int PinLockouts { get; set; }
    public DateTime? PinLockedUntilUtc { get; set; }
    public DateTime? PasswordChangedAtUtc { get; set; }
    /// <summary>Forces a password change on next successful login.</summary>
    public bool MustChangePassword { get; set; }
    public bool OnlyAllowedPcs { get; set; }
    public int Version { get; set; } = 1;
}

/// <summary>Create-only history of replaced credentials.</summary>
public sealed class StaffCredentialHistory
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid StaffId { get; set; }
    /// <summary>Which credential was replaced: <c>"Pin"</c> or <c>"Password"</c>.</summary>
    public string Kind { get; set; } = string.Empty;
    public DateTime ReplacedAtUtc { get; set; }
    /// <summary>The hash that WAS current until this row.</summary>
    public string Hash { get; set; } = string.Empty;
}
