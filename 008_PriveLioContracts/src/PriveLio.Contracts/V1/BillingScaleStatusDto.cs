/*
 * Carries one immutable status snapshot of a billing scale: state, last error, timestamps of
 * recent activity, item, key and record counts, and problem strings.
 */
using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>
/// The timestamps and LastCollectRecords are nullable and may be absent, while the other counts
/// always hold a value.
/// </summary>
public sealed record BillingScaleStatusDto(
    string State,
    string StateText,
    DateTime? LastContactAtUtc,
    string LastError,
    DateTime? LastErrorAtUtc,
    DateTime? LastCollectAtUtc,
    int? LastCollectRecords,
    DateTime? LastClearedAtUtc,
    DateTime? LastItemsAtUtc,
    int ItemsOnScale,
    int ItemsWaiting,
    int ItemsFailed,
    DateTime? LastKeysAtUtc,
    bool KeysWaiting,
    int FlaggedKeys,
    DateTime? LastClockAtUtc,
    int RecordsWaiting,
    int RecordsToReview,
    int PriceDifferences,
    IReadOnlyList<string> Problems);
