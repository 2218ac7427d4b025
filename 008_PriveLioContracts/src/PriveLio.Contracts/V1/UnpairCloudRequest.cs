namespace PriveLio.Contracts.V1;

/// <summary>
/// Body of the desktop's lost-cloud-password <i>Unpair</i>. <c>Confirm</c> is the
/// literal keyword <c>UNPAIR</c> — the cashier types it in the confirm dialog so a
/// mis-click can't wipe pairing. (The cloud admin's <i>Factory reset</i> is the
/// other, wider action; both land on the same drill back to “Enter cloud URL”.)
/// </summary>
public sealed record UnpairCloudRequest(string Confirm);

/// <summary>
/// Result of the unpair/reset. The desktop wipes LOCALLY first (so it works
/// offline / when the cloud is limited), <b>then</b> best-effort tells the cloud so
/// its dashboard forgets the branch; <see cref="CloudTold"/> reports whether that
/// second step landed. <see cref="Status"/> is the now-unconfigured view — the same
/// shape the Cloud Sync panel renders — so the UI can move straight to the URL
/// screen with no extra GET.
/// </summary>
public sealed record UnpairResultDto(bool CloudTold, string Message, CloudStatusDto Status);

/// <summary>
/// Optional body for the dead-letter retry. When <paramref name="EventIds"/> is
/// null / empty the cloud retries ALL dead-lettered actions; otherwise it retries
/// just the listed ids (per-row “Retry” buttons).
/// </summary>
public sealed record RetryDeadLettersRequest(IReadOnlyList<Guid>? EventIds = null);
