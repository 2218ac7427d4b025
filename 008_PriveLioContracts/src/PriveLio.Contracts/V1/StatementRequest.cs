/*
 * Defines the statement-settings save request and StatementOptions, which holds the statement
 * content fields without Paper or Version. The flags on StatementOptions are computed from its
 * codes.
 */
namespace PriveLio.Contracts.V1;

using System.Text.Json.Serialization;

public sealed record SaveStatementSettingsRequest(string Detail, string Show, bool Items, string FooterNote, string Paper, int ExpectedVersion);


public sealed record StatementOptions(string Detail = StatementSettingsDto.Lines, string Show = StatementSettingsDto.All, bool Items = false, string? FooterNote = null)
{
    [JsonIgnore]
    public bool PerBill => Detail == StatementSettingsDto.Bills;

    [JsonIgnore]
    public bool UnpaidOnly => Show == StatementSettingsDto.Unpaid;
}
