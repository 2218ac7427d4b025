using System.Collections.Generic;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The settlement file was read and refused. The reasons are shown as read; nothing was imported.
/// </summary>
public sealed class SettlementFileRefusedDialogViewModel : DialogViewModel
{
    private readonly string _fileName;

    public SettlementFileRefusedDialogViewModel(string fileName, IReadOnlyList<string> errors)
    {
        _fileName = fileName;
        Errors = errors;
    }

    public override string Title => "The settlement file was not read";

    public string Message =>
        (_fileName ?? "The file") + " was not read: nothing was kept. Correct these and choose the " +
        "file again (the columns are settlement_reference, settlement_date, provider, kind, " +
        "transaction_reference, amount; fee, fee_tax and transaction_date are optional).";

    public IReadOnlyList<string> Errors { get; }
}
