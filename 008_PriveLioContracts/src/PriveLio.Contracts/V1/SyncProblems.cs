namespace PriveLio.Contracts.V1;

/// <summary>
/// Shopkeeper wording for the sync / pairing problems PriveLio Cloud reports, so a queue of waiting
/// records can show a reason instead of a flat cross, and so a person is told the one thing they
/// can still do. A detail it does not recognise is handed back unchanged, so the caller keeps the
/// cloud's own text.
///
/// Matching is by the problem's code or message words found anywhere in the single error string
/// that reaches this device.
/// </summary>
public static class SyncProblems
{
    /// <param name="error">The stored single-line error, e.g. "sync.offline_account: Your account is offline ...".</param>
    public static string? Explain(string? error)
    {
        if (string.IsNullOrWhiteSpace(error)) return null;
        string haystack = error;

        if (Has(haystack, "sync.stale_epoch"))
            return "PriveLio Cloud says another PC now holds this branch (it was restored or handed over). This PC's records are kept here; ask the PriveLio team before pairing again.";

        if (Has(haystack, "sync.sequence_conflict"))
            return "Another PC sent records for this branch with the same numbers: two store PCs are running for one branch. Keep one and call the PriveLio team.";

        if (Has(haystack, "sync.hash_mismatch") || Has(haystack, "sync.event_id_reused"))
            return "A record changed after it was written, so PriveLio Cloud would not take it. It is kept on this PC; quote its number to the PriveLio team.";

        if (Has(haystack, "sync.wrong_owner") || Has(haystack, "sync.wrong_branch"))
            return "PriveLio Cloud has this PC paired with another branch or business. Unpair it and pair it again with a code from the right account.";

        if (Has(haystack, "auth.device_required"))
            return "PriveLio Cloud no longer knows this PC's pairing (it was revoked in the portal). Pair again with a new code; nothing waiting here is lost.";

        if (Has(haystack, "sync.offline_edition") || Has(haystack, "sync.cloud_addon_expired"))
            return "The plan does not include syncing to PriveLio Cloud now. Selling goes on; records wait here and are sent once the cloud plan is renewed.";

        if (Has(haystack, "did not answer") || Has(haystack, "cloud.unreachable") || Has(haystack, "not fetched; they are fetched"))
            return "PriveLio Cloud could not be reached (no internet, or the cloud is busy). Nothing is lost: records wait on this PC and are sent by themselves when it answers.";

        if (Has(haystack, "refused by the cloud"))
            return "Some records were refused by PriveLio Cloud. They are kept on this PC with the reason; the rest keep syncing.";

        return error;
    }

    // Case-insensitive.
    private static bool Has(string text, string part) => text.Contains(part, StringComparison.OrdinalIgnoreCase);
}
