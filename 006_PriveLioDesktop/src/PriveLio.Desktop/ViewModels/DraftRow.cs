using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// A document that exists but is not posted. Its amount lives in its own column
/// and it says who saved it and when, rather than a receipt number.
/// </summary>
public sealed record DraftRow(DraftSummaryDto Draft)
{
    public string Title => BidiText.Safe(Draft.Title);

    /// <summary>The number of lines, or "Expense".</summary>
    public string LinesText => Draft.Kind == "expense" ? "Expense" : $"{Draft.LineCount} line{(Draft.LineCount == 1 ? "" : "s")}";

    /// <summary>The total, where the draft has gone far enough to have one.</summary>
    public string AmountText => Draft.Amount is { } amount ? "Rs " + Fmt.Money(amount) : "—";

    /// <summary>
    /// Who is holding the draft and how stale it is: the one thing a
    /// cashier needs to know before they open someone else's work.
    /// </summary>
    public string SavedText =>
        $"{Draft.UpdatedBy}, {Fmt.LocalTime(Draft.UpdatedAtUtc)}" +
        (Draft.UpdatedBy != Draft.CreatedBy ? $" (started by {Draft.CreatedBy})" : string.Empty);

    /// <summary>Whether anything in the draft changed since it was saved.</summary>
    public bool HasProblems => Draft.ProblemCount > 0;

    public string ProblemText => $"{Draft.ProblemCount} thing{(Draft.ProblemCount == 1 ? "" : "s")} changed since";
}

/// <summary>The same draft language, for a document whose <see cref="DraftDto"/> is in hand.</summary>
public static class DraftText
{
    public static string Saved(DraftDto d) =>
        $"Draft saved by {d.UpdatedBy}, {Fmt.LocalTime(d.UpdatedAtUtc)}" +
        (d.UpdatedBy != d.CreatedBy ? $" (started by {d.CreatedBy})" : string.Empty) +
        ". Nothing in it is posted until you post it.";

    /// <summary>Empty unless something in the draft changed since it was saved.</summary>
    public static string Problems(DraftDto d) => d.Problems.Count == 0
        ? string.Empty
        : $"Changed since it was saved: {string.Join(" ", d.Problems.Select(p => p.Message))} Check these lines, then save the draft again before posting.";

    /// <summary>Numeric text for an input, optionally blank for zero.</summary>
    public static string Input(decimal value, bool blankZero = false) =>
        blankZero && value == 0 ? string.Empty : value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// What a voided document shows instead of its original figures: when it was
/// voided, by whom and why.
/// </summary>
public static class VoidText
{
    public static string Title(DocumentVoidDto? v) =>
        $"VOIDED {Fmt.LocalTime(v!.VoidedAtUtc)} by {v.VoidedBy}";

    public static string Tooltip(DocumentVoidDto? v) => v is null ? string.Empty : $"{Title(v)}: {v.Reason}";
}

/// <summary>
/// The two steps shared by every page that voids: the reason dialog, then the
/// confirm that names what the shop loses, with the confirmation owning its
/// idempotency key until the void is done.
/// </summary>
public sealed class VoidPrompt
{
    private Guid? _command;
    private string? _reason;
    private Guid _document;

    public async Task<VoidDocumentRequest?> AskAsync(ShellViewModel shell, Guid document, string title,
        string rule, string placeholder, string confirmTitle, IEnumerable<string> what,
        string confirmText, Guid? counterId = null)
    {
        var reason = new ReasonDialogViewModel(title, rule, "Continue", placeholder);
        if (!await shell.ShowDialogAsync(reason)) return null;
        if (!await shell.ShowDialogAsync(new ConfirmDialogViewModel(confirmTitle, string.Join(" ", what), confirmText))) return null;

        // The shop's identity check: a retry of the SAME void carries the same reason
        // on the same document under the same key; anything else is a new command.
        if (_command is null || _document != document || _reason != reason.Reason.Trim())
        {
            _command = Guid.NewGuid();
            _reason = reason.Reason.Trim();
            _document = document;
        }
        return new VoidDocumentRequest(_command.Value, _reason, counterId);
    }

    /// <summary>The void is done: the next attempt is a new operation.</summary>
    public void Done()
    {
        _command = null;
        _reason = null;
    }
}
