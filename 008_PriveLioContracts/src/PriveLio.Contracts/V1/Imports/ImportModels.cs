/*
 * Records for a data import: preview and start requests carry the file name, its text, a
 * string-to-int mapping and options, and the preview returns counts, opening totals, issues and
 * sample rows.
 */
using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

public sealed record PreviewImportRequest(ImportKindDto Kind, string FileName, string Content, IReadOnlyDictionary<string, int> Mapping, ImportOptionsDto Options);
/// <summary>
/// Same fields as the preview request, with a CommandId Guid first.
/// </summary>
public sealed record StartImportRequest(Guid CommandId, ImportKindDto Kind, string FileName, string Content, IReadOnlyDictionary<string, int> Mapping, ImportOptionsDto Options);
public sealed record ImportIssueDto(int Row, string Severity, string Field, string Message);
public sealed record ImportPreviewRowDto(int Row, string Status, string Summary);
public sealed record ImportPreviewDto(int Rows, int Ready, int Existing, int WithErrors, int Warnings, decimal OpeningStockValue, decimal OpeningBalances, IReadOnlyList<ImportIssueDto> Issues, IReadOnlyList<ImportPreviewRowDto> Sample);
