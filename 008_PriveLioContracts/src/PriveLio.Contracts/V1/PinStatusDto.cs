using System;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Current PIN posture for the authenticated staff member. <see cref="HasPin"/>
/// is here so the POS Approval sheet can disable per-staff PIN entry when the
/// staff has never set one (and surface a hint pointing to Settings → PIN).
/// </summary>
public sealed record PinStatusDto(bool HasPin, DateTime? SetAtUtc, DateTime? LockedUntilUtc);
