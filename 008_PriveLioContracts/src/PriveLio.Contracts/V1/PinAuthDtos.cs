using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Public, unauthenticated PIN sign-in options. Intentionally omits
/// <c>PinEnabled</c>: callers must rely on the server's documented-by-design
/// response shape so the unauth endpoint exposes nothing else about the master flag
/// or per-staff flags. Clients that need to know whether the master flag is on must
/// authenticate first and read it from the admin settings response.
/// </summary>
/// <param name="Available">
/// True iff the master flag is on and at least one enabled staff has a fully-populated
/// PIN block. Computed once on the server; clients just render the PIN panel from this.
/// </param>
/// <param name="Reason">
/// Stable diagnostic code when <paramref name="Available"/> is false: one of
/// <c>pin_signin_disabled</c>, <c>no_pin_staff</c>, or <c>null</c>. The reason strings
/// are non-enumerated wire constants — clients should treat unknown values as
/// "PIN sign-in unavailable" without surfacing the raw string to users.
/// </param>
/// <param name="Staff">Roster entries appear only when <paramref name="Available"/> is true.</param>
public sealed record PinSignInOptionsDto(
    bool Available,
    string? Reason,
    IReadOnlyList<PinStaffDto> Staff);

/// <summary>
/// One roster entry as the unauthenticated PIN sign-in screen displays it.
/// Stripped of every field POS does not explicitly need — phone, email, and
/// internal IDs other than the chosen staff GUID are excluded per the design §11.3.
/// </summary>
public sealed record PinStaffDto(
    Guid Id,
    string Name,
    string? Initials,
    string? Role,
    bool Locked);

/// <summary>
/// Request body for <c>POST /auth/pin-login</c>. Mirrors <c>OtpLoginRequest</c>:
/// the server mints the same 12h opaque token shape on success, so the cashiroom
/// does not have to know how PIN login terminates.
/// </summary>
/// <param name="DeviceName">
/// Free-form label for the session row (e.g. "P1 pos-a7f9c2e8"). Optional; defaults
/// to the configured device label on the client when absent.
/// </param>
public sealed record PinLoginRequest(
    Guid StaffId,
    string Pin,
    string? DeviceName);

/// <summary>
/// Request body for <c>POST /admin/staff/{id}/pin-sign-in</c>. The path it targets
/// already names the staff member, so the body carries only the toggle.
/// </summary>
public sealed record SetPinSignInRequest(bool Enabled);
