using CommunityToolkit.Mvvm.Input;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// A yes/no question before anything is committed - a sale voided, a return posted.
/// </summary>
public sealed partial class ConfirmDialogViewModel : DialogViewModel
{
    private readonly string bpw;
    private readonly string bpx;
    private readonly string bpy;

    public ConfirmDialogViewModel(string title, string message, string confirmText)
    {
        bpw = title;
        bpx = message;
        bpy = confirmText;
    }

    public override string Title => bpw;

    public override double Width => 460;

    public string Message => bpx;

    public string ConfirmText => bpy;

    [RelayCommand]
    private void Confirm() => Complete();
}
