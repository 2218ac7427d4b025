/*
 * Carries out one settings-inheritance change from the cloud for one settings section. HandleAsync
 * parses the payload and loads this tenant's link row for that section. It then removes the row,
 * marks it as the branch's own, follows the business, marks the change as a conflict, or leaves
 * everything as it is. When it follows, it writes the business's values through the writer and
 * hashes the copy read back. ApplyOverAsync and KeepLocalAsync settle a conflict later, either by
 * following or by keeping this branch's own values. Set only adds or edits the tracked link row
 * and never saves anything itself.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using PriveLio.Application.Sync;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;

namespace PriveLio.Application.Settings;

/// <summary>
/// Carries out what the owner chose for one section of the business:
/// <list type="bullet">
/// <item><c>none</c> — the business no longer shares the section, so the link is removed;</item>
/// <item><c>own</c> — keep this branch's own copy (the business keeps the one it shared);</item>
/// <item><c>follow</c> — follow the business and take the values the payload carries. When the
/// payload names the version it was built on and this PC has moved on with other values, nothing
/// is applied and the change is marked as a conflict.</item>
/// </list>
/// </summary>
public sealed class SettingsInheritanceHandler(
    IStoreDb db,
    SettingsInheritanceService inheritance,
    SharedSectionWriter writer,
    IClock clock) : IInboundChangeHandler
{
    /// <summary>
    /// The kind string this handler reports through Kind.
    /// </summary>
    public const string ChangeKind = "settings.inherit";

    public string Kind => ChangeKind;

    /// <summary>
    /// The permission name exposed through the interface; this class does not check it anywhere.
    /// </summary>
    public string ResolvePermission => "store.configure";

    public async Task HandleAsync(InboundChange change, Actor cloud, CancellationToken ct)
    {
        // Parse throws a DomainException for a bad payload, so Subject and Summary are set only
        // once the payload has been read.
        var p = Parse(change);
        change.Subject = p.Section.Title;
        change.Summary = Summary(p);

        await inheritance.RefreshAsync(ct);
        // SingleOrDefaultAsync throws if more than one row matches, so there is at most one link
        // per tenant and section.
        var link = await db.SettingsLinks.SingleOrDefaultAsync(l => l.TenantId == cloud.TenantId && l.Section == p.Section.Key, ct);

        switch (p.Mode)
        {
            case "none":
                if (link is not null) db.SettingsLinks.Remove(link);
                change.Status = InboundChangeStatus.Applied;
                return;
            case "own":
                // The existing revision and hash are kept. With no link, a new row is added with
                // revision 0 and a null hash.
                Set(link, cloud, p.Section.Key, "own", link?.Revision ?? 0, link?.AppliedHash, "cloud", change.RequestedBy);
                change.Status = InboundChangeStatus.Applied;
                return;
        }

        // An edit made by the business reaches only a branch that follows it.
        if (p.Reason is not "edit" || link?.State == "follows")
        {
            // Reached for every reason other than "edit", and for an edit only when the section
            // already follows the business.
            var source = await SettingsInheritanceService.SourceAsync(db, ct);
            var current = p.Section.Read(source);
            // True when every incoming key exists on this PC with an equal value. An empty Values
            // also gives true, because All holds on an empty set.
            var same = p.Values.All(v => current.TryGetValue(v.Key, out var c) && Equal(c, v.Value));
            // A conflict needs all four conditions. For example, with baseVersion 3, differing
            // values and this PC at version 5, nothing is applied; with this PC at version 3, the
            // values are applied.
            if (p.Reason is not "edit" &&
                p.BaseVersion is { } baseVersion &&
                !same &&
                p.Section.Version(source.Settings) != baseVersion)
            {
                change.Status = InboundChangeStatus.Conflict;
                change.Detail = $"Changed on this PC after the cloud saw it: the owner asked this branch to follow the business's {p.Section.Title} on version {baseVersion}, "
                    + $"this PC has version {p.Section.Version(source.Settings)}. This PC has {p.Section.Describe(p.Values.Keys.ToDictionary(k => k, k => current.GetValueOrDefault(k)))}. "
                    + "Nothing was applied. Choose whether to follow the business or keep this branch's own.";
                // Stores the whole current section as JSON, not just the incoming keys, so the
                // values this PC had can be shown later.
                change.LocalSnapshotJson = SharedSections.ToJson(current).ToJsonString();
                return;
            }
            // When same is true the write is skipped, but the link is still set to follows with
            // the new revision.
            await FollowAsync(cloud, p, link, same, change.RequestedBy, ct);
            change.Status = InboundChangeStatus.Applied;
            return;
        }

        // Reached only for an edit when there is no link or the link does not follow the business.
        change.Status = InboundChangeStatus.ResolvedLocal;
        change.Detail = link is null
            ? $"{p.Section.Title} does not follow the business on this store PC: it was left as it is."
            : $"This branch keeps its own {p.Section.Title}: {Why(link)}. "
              + "It was left as it is; the owner can ask it to follow the business again from PriveLio Cloud.";
    }

    /// <summary>
    /// Applies the business's <paramref name="change"/> over what this PC has, and keeps the
    /// section following the business.
    /// </summary>
    public async Task ApplyOverAsync(InboundChange change, Actor actor, CancellationToken ct)
    {
        var p = Parse(change);
        var link = await db.SettingsLinks.SingleOrDefaultAsync(l => l.TenantId == actor.TenantId && l.Section == p.Section.Key, ct);
        var current = p.Section.Read(await SettingsInheritanceService.SourceAsync(db, ct));
        // Works out same the way HandleAsync does, but without the base-version check, and records
        // the staff member as the one who made the change.
        await FollowAsync(actor, p, link, p.Values.All(v => current.TryGetValue(v.Key, out var c) && Equal(c, v.Value)), actor.StaffName, ct);
    }

    /// <summary>
    /// Leaves this PC's values as they are and switches the section to this branch's own settings.
    /// </summary>
    public async Task KeepLocalAsync(InboundChange change, Actor actor, CancellationToken ct)
    {
        var p = Parse(change);
        var link = await db.SettingsLinks.SingleOrDefaultAsync(l => l.TenantId == actor.TenantId && l.Section == p.Section.Key, ct);
        // The reason "switched" is worded by Why as the branch-only choice made on this PC.
        Set(link, actor, p.Section.Key, "own", link?.Revision ?? 0, link?.AppliedHash, "switched", actor.StaffName);
    }

    private async Task FollowAsync(Actor actor, Payload p, SettingsLink? link, bool same, string by, CancellationToken ct)
    {
        if (!same)
        {
            // Write the business's values, then read back what this PC now has — the copy that
            // the link will hash.
            await writer.SaveAsync(actor, p.Section, p.Values, ct);
        }
        // Reads the section back after writing, so the stored hash comes from the values this PC
        // actually holds.
        var source = await SettingsInheritanceService.SourceAsync(db, ct);
        var applied = p.Section.Read(source);
        // Queries again when no link was passed in, so a row that exists by now is updated instead
        // of a second one being added.
        link ??= await db.SettingsLinks.SingleOrDefaultAsync(l => l.TenantId == actor.TenantId && l.Section == p.Section.Key, ct);
        Set(link, actor, p.Section.Key, "follows", p.Revision, SharedSections.Hash(applied), "cloud", by);
    }

    /// <summary>
    /// Adds a new row when link is null; otherwise it overwrites every tracked field in place.
    /// </summary>
    private void Set(SettingsLink? link, Actor actor, string section, string state, int revision, string? hash, string reason, string by)
    {
        if (link is null)
        {
            link = new SettingsLink { TenantId = actor.TenantId, Section = section };
            db.SettingsLinks.Add(link);
        }
        link.State = state;
        link.Revision = revision;
        link.AppliedHash = hash;
        link.Reason = reason;
        link.ChangedAtUtc = clock.UtcNow;
        link.ChangedBy = by;
    }

    // ---- Parsing and the wording -------------------------------------------------

    private static string Why(SettingsLink link) => link.Reason switch
    {
        "local_edit" => "changed on this PC by " + (link.ChangedBy ?? "someone") + " on " + Pakistan(link.ChangedAtUtc),
        "switched" => (link.ChangedBy ?? "the owner") + " chose This branch only on this PC on " + Pakistan(link.ChangedAtUtc),
        _ => "chosen in PriveLio Cloud on " + Pakistan(link.ChangedAtUtc)
    };

    /// <summary>
    /// Treats the stored time as UTC and converts it to the Karachi zone. It prints day, short
    /// month, year and 12-hour time with AM or PM, using the invariant culture.
    /// </summary>
    private static string Pakistan(DateTime utc)
    => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), SystemClock.Karachi)
        .ToString("d MMM yyyy, h:mm tt", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Text for the change's Summary. Every mode other than none and own is worded as following.
    /// </summary>
    private static string Summary(Payload p) => p.Mode switch
    {
        "none" => $"{p.Section.Title} is no longer shared by the business: this branch's own",
        "own" => $"this branch keeps its own {p.Section.Title} (the business shares it)",
        _ => $"follow the business (revision {p.Revision}): {p.Section.Describe(p.Values)}"
    };

    /// <summary>
    /// Decimals are compared with ==, so 1.0 and 1.00 match. Other values use object.Equals, so two
    /// nulls match and a null never matches a non-null.
    /// </summary>
    private static bool Equal(object? a, object? b)
    => a is decimal x && b is decimal y ? x == y : Equals(a, b);

    private static Payload Parse(InboundChange change)
    {
        JsonObject root;
        // Both malformed JSON and JSON that is not an object end up as the same
        // cloud_change.unreadable error.
        try { root = JsonNode.Parse(change.PayloadJson) as JsonObject ?? throw new JsonException("not an object"); }
        catch (JsonException) { throw new DomainException("cloud_change.unreadable", "The change from the cloud could not be read."); }
        // A section that is missing or not a string becomes null before the lookup.
        var section = (root["section"] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;
        var sharedSection = SharedSections.Find(section)
            ?? throw new DomainException("cloud_change.unknown_section", $"This version of PriveLio cannot take the settings section '{section}' from PriveLio Cloud. Update the store PC, then ask again.");
        var mode = (root["mode"] as JsonValue)?.TryGetValue<string>(out var m) == true ? m : null;
        if (mode is not ("follow" or "own" or "none"))
        {
            throw new DomainException("cloud_change.unreadable", "The change from the cloud does not say whether this branch follows the business.");
        }
        // Defaults when absent: reason "follow", revision 0, and a null baseVersion, which turns
        // off the conflict check.
        var reason = (root["reason"] as JsonValue)?.TryGetValue<string>(out var r) == true ? r : "follow";
        var revision = (root["revision"] as JsonValue)?.TryGetValue<int>(out var v) == true ? v : 0;
        var baseVersion = (root["baseVersion"] as JsonValue)?.TryGetValue<int>(out var bv) == true ? bv : (int?)null;
        // A values object is required only for follow; the other modes carry an empty dictionary.
        var values = mode == "follow"
            ? SharedSections.Parse(sharedSection, root["values"] as JsonObject ?? throw new DomainException("cloud_change.empty", $"The change from the cloud has no settings of {sharedSection.Title}."))
            : new Dictionary<string, object?>();
        return new Payload(sharedSection, mode, reason, revision, baseVersion, values);
    }

    private sealed record Payload(SharedSection Section, string Mode, string Reason, int Revision, int? BaseVersion, Dictionary<string, object?> Values);
}
