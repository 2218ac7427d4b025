/*
 * Records for inspecting an import file: a request with the import kind, file name and file text,
 * and options with an optional opening date and a skip-errors flag.
 */
namespace PriveLio.Contracts.V1;

public sealed record ImportFieldDto(string Key, string Label, bool Required, string Help);

public sealed record InspectImportRequest(ImportKindDto Kind, string FileName, string Content);

/// <summary>
/// Sample holds rows as lists of string cells, and SuggestedMapping pairs string keys with
/// integers.
/// </summary>
public sealed record InspectImportResponse(
    string Delimiter,
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyList<string>> Sample,
    int Rows,
    IReadOnlyList<ImportFieldDto> Fields,
    IReadOnlyDictionary<string, int> SuggestedMapping);

public sealed record ImportOptionsDto(DateOnly? OpeningDate, bool SkipRowsWithErrors);
