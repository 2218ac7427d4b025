/*
 * Immutable records describing a scale's key layout and the requests that change it; the layout
 * reports a Version, and both change requests carry an ExpectedVersion alongside their key data.
 */
using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

public sealed record BillingScaleKeyDto(
    int Key,
    Guid? ProductId,
    int? Plu,
    string? Name,
    string? UrduName,
    decimal? Price,
    string? UnitCode,
    string? Problem);

/// <summary>
/// The trailing shop and confirmation members default to null, so callers may omit them.
/// </summary>
public sealed record BillingScaleKeysDto(
    Guid ScaleId,
    string ScaleName,
    int KeyCount,
    int KeyColumns,
    IReadOnlyList<BillingScaleKeyDto> Keys,
    int Version,
    DateTime? SentAtUtc,
    bool Waiting,
    string? ShopName = null,
    DateTime? ConfirmedAtUtc = null,
    string? ConfirmedBy = null);

/// <summary>
/// A null ProductId is allowed here.
/// </summary>
public sealed record BillingScaleKeyInput(int Key, Guid? ProductId);

public sealed record SaveBillingScaleKeysRequest(
    IReadOnlyList<BillingScaleKeyInput> Keys,
    int ExpectedVersion);

public sealed record FillBillingScaleKeysRequest(string How, int ExpectedVersion);
