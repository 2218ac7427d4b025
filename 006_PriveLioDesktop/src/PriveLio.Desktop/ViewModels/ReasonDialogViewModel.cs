using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Asks for one line of text, usually the reason for removing something. Confirming returns the
/// text so the caller can send it along; cancelling returns null.
/// </summary>
public sealed partial class ReasonDialogViewModel : DialogViewModel
{
    private readonly string _title;
    private readonly string _message;
    private readonly string _confirmText;
    private readonly string? _placeholder;

    [ObservableProperty] private string _reason = string.Empty;

    public ReasonDialogViewModel(string title, string message, string confirmText, string? placeholder)
    {
        _title = title;
        _message = message;
        _confirmText = confirmText;
        _placeholder = placeholder;
    }

    public override string Title => _title;
    public override double Width => 480;
    public string Message => _message;
    public string ConfirmText => _confirmText;
    public string? Placeholder => _placeholder;

    [RelayCommand]
    private void Confirm()
    {
        if (string.IsNullOrWhiteSpace(Reason))
        {
            Error = "Give a reason; it is kept with the record.";
            return;
        }

        Complete();
    }
}
