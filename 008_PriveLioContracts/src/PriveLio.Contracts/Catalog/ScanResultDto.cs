/*
 * Pairs a scanned code with its matches; Label is null when omitted.
 */
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

public sealed record ScanResultDto(
    string Code,
    IReadOnlyList<ScanMatchDto> Matches,
    ScaleLabelReadDto? Label = null);
