using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Asks a name or note for the bill being put aside; the shop's rule may make one required.
/// </summary>
public sealed partial class HoldNoteDialogViewModel : DialogViewModel
{
    public const int NoteMax = 80;

    private readonly bool _required;

    [ObservableProperty] private string _note;

    public HoldNoteDialogViewModel(bool required, string? note)
    {
        _required = required;
        _note = note ?? string.Empty;
    }

    public override string Title => "Hold the bill";
    public override double Width => 480;
    public bool Required => _required;

    public string Message => _required
        ? "This shop needs a name or note on every held bill, so the right customer gets it back."
        : "A name or note helps find the bill again. You may leave it empty.";

    /// <summary>The note as cleaned for the bill; null when there is none.</summary>
    public string? NoteValue => WalkInBuyer.CleanName(Note);

    [RelayCommand]
    private void Confirm()
    {
        if (_required && NoteValue is null) { Error = "Type a name or note, e.g. Aslam bhai, blue shirt."; return; }
        if (NoteValue is { Length: > NoteMax} ) { Error = $"Keep it to {NoteMax} characters."; return; }
        Complete();
    }
}
