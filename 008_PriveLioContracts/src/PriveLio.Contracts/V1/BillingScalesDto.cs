/*
 * Defines the shared vocabulary for billing scales: fixed id strings for scale models, connection
 * modes and record modes, plus a catalogue of model descriptions and the record that carries one
 * configured scale. Callers resolve a model id through the catalogue lookup, which returns null
 * for any id that is not listed, so an unknown model is refused rather than defaulted. The
 * connection and record mode lists let callers check a stored string against the allowed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriveLio.Contracts.V1;

/// <summary>
/// The supported billing scale models.
/// </summary>
public static class BillingScaleModels {
    /// <summary>
    /// Used as the protocol value of the catalogued model rather than as a model id.
    /// </summary>
    public const string DahuaTm = "dahua-tm";
    /// <summary>
    /// Equals the id of the single catalogue entry, so Find with this constant returns that entry.
    /// </summary>
    public const string BpovoTm30F = "bpovo-tm30f";

    /// <summary>The model for an id, or null (unknown ids are refused, never guessed).</summary>
    public static BillingScaleModelDto? Find(string id)
        => All.FirstOrDefault(m => string.Equals(m.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Find scans this list in order. A null id never matches, because Equals against null is
    /// false. Surrounding spaces and letter case are ignored, so " BPOVO-TM30F " still finds the
    /// entry.
    /// </summary>
    public static IReadOnlyList<BillingScaleModelDto> All { get; } = new[] {
        new BillingScaleModelDto("bpovo-tm30f", "BPOVO TM-30F (Shanghai Dahua TM series)", "Shanghai Dahua Scale Factory (sold by BPOVO, Lahore)", DahuaTm,
            4001, 9600, 1, 4000, 25, 3,
            "g", 2, 2,
            2, true, true, 144, 12, "22",
            new ScaleLabelLayoutDto("BPOVO TM-30F labels (check with a real label)", "22", 5, 5, "weight", 3, "kg", false, true),
            new[] { "weightUnit", "priceDecimals", "amountDecimals", "barcodeFlag", "labelLayout", "keyCount" },
            "Read from the vendor's PC software (tmaEN3.0), not yet tried on a real TM-30F: check the units with one test sale and " +
            "\"Read one record to check\"."),
    };
}

/// <summary>
/// Connection modes.
/// </summary>
public static class BillingScaleConnections {
    public const string Tcp = "tcp";
    public const string Serial = "serial";
    public const string Simulator = "simulator";
    public static readonly IReadOnlyList<string> All = new[] { Tcp, Serial, Simulator };
}

/// <summary>
/// How collected records are handled.
/// </summary>
public static class BillingScaleRecordModes {
    public const string Post = "post";
    public const string Keep = "keep";
    public static readonly IReadOnlyList<string> All = new[] { Post, Keep };
}

/// <summary>
/// A configured billing scale.
/// </summary>
public sealed record BillingScaleDto(
    Guid Id,
    string Name,
    int ScaleNo,
    string Model,
    string ModelName,
    string Protocol,
    string Connection,
    string Host,
    int Port,
    string ComPort,
    int BaudRate,
    Guid CounterId,
    string CounterName,
    int PluMin,
    int PluMax,
    int NameChars,
    int NameLines,
    string WeightUnit,
    int PriceDecimals,
    int AmountDecimals,
    int CollectEveryMinutes,
    bool ClearAfterSave,
    bool SetClockDaily,
    string BarcodeFlag,
    int ShelfLifeDays,
    string RecordsMode,
    bool Active,
    int KeyCount,
    int KeyColumns,
    int Version,
    BillingScaleStatusDto Status,
    DateTime? TakenOverAtUtc = null,
    string? TakenOverBy = null,
    DateTime? KeysConfirmedAtUtc = null,
    string? KeysConfirmedBy = null);
