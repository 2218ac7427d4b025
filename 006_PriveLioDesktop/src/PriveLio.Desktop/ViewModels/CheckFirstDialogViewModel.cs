using CommunityToolkit.Mvvm.Input;

namespace PriveLio.Desktop.ViewModels;

/// <summary>A yes/no card that lists what to check before going ahead: a message, the facts, a footnote and the text of the
/// confirm button.</summary>
public sealed partial class CheckFirstDialogViewModel : DialogViewModel
{
    private readonly string _title;

    public CheckFirstDialogViewModel(string title, string message, IReadOnlyList<KhataFact> facts, string footnote, string confirmText)
    {
        _title = title;
        Message = message;
        Facts = facts;
        Footnote = footnote;
        ConfirmText = confirmText;
    }

    public override string Title => _title;

    public override double Width => 540;

    public string Message { get; }

    public IReadOnlyList<KhataFact> Facts { get; }

    public string Footnote { get; }

    public string ConfirmText { get; }

    [RelayCommand]
    private void Confirm() => Complete();
}
