using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PriveLio.Contracts.V1;

/// <summary>The in-app notification feed — @mart.pos\Code\Services.cs s_notifications /
/// announcements_take, the inbox Settings/Notifications.tsx renders. The store server SERVES it
/// (Mart.Api V1/Settings) because every client talks to it anyway.</summary>
public sealed record NotificationListDto(IReadOnlyList<NotificationDto> Items, int Unread, DateTime CheckedAtUtc);

/// <summary>Mark announcements read — Ids null/absent marks them ALL (Notifications.tsx markAll passes none; a row's own bell / open-link passes its id).</summary>
public sealed record MarkNotificationsReadRequest(IReadOnlyList<string>? Ids);

/// <summary>A seat-limit row in Settings → Business — @mart.pos\ui_web\pages\Settings.tsx AccountPanel
/// Usage. Counters = TILLS (the VAT / counted-screen line), Staff = ADMIN-/CASHIER-created accounts
/// only, both against the plan's own word. StaffTotal/OwnerNotCounted carry the human line — the owner
/// account is free and not counted against the plan, so the store-admin screen must show the owner
/// alongside the seats instead of implying the owner counts against the team allowance.</summary>
public sealed record AccountUsageDto(int Counters, int? MaxCounters, int Staff, int? MaxStaff,
    int Tills, bool TillsAllowed, int? StaffTotal = null, bool OwnerNotCounted = false);

/// <summary>The Settings portal links + pairing state — @mart.pos\ui_web\pages\Settings.tsx
/// loadAccount links (cloud /clients, /portal/billing, /portal/invoices, /pair/start) plus the
/// admin-only portal download card status. Paired = a cloud link is stored.</summary>
public sealed record PortalLinksDto(string CloudUrl, string? Billing, string? Invoices, string? Support, string Download,
    bool Paired);

/// <summary>Settings → Business account card: licence + usage + portal links + software version in ONE
/// round trip. StoreServerVersion is the build truth for the Business -> Software
/// panel + the quiet nav chip. UpdateVersion is the cached latest version, absent while it is not
/// known yet.</summary>
public sealed record AccountDto(LicenceDto Licence, AccountUsageDto Usage, PortalLinksDto Portal,
    string? StoreServerVersion, string? UpdateVersion, DateTime? AnnouncementsCheckedAtUtc);

/// <summary>Settings → Users "set till/card PIN" — proven against the current password.
/// PIN null CLEARS it (the admin's till toggle).</summary>
public sealed record SetPinRequest(
    string CurrentPassword,
    string? Pin);

/// <summary>One row of the bell: an alert the server sees now, or a live announcement. Id changes when the state it shows does.</summary>
public sealed record NotificationDto(string Id, string Key, string Kind, string Icon, string Tone, string Title,
    string? Text, int Count, string? Link, DateTime? AtUtc, bool Unread);
