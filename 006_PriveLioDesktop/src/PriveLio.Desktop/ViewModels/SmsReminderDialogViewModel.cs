using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One line in the dialog, tied to the candidate it says about.
/// </summary>
public sealed partial class SmsReminderRow : ObservableObject
{
    private readonly Action _changed;

    public SmsReminderRow(SmsReminderCandidateDto candidate, Action changed)
    {
        _changed = changed;
        Candidate = candidate;
        // A customer who cannot be texted starts unticked.
        _isChecked = candidate.CanSend;
    }

    public SmsReminderCandidateDto Candidate { get; }

    public bool CanSend => Candidate.CanSend;

    public string Detail
    {
        get
        {
            string text = $"Owes Rs {Candidate.Owes:#,##0.00} · {Candidate.OverdueDays} {(Candidate.OverdueDays == 1 ? "day" : "days")} overdue";
            string? mobile = Candidate.MobileMasked;
            return mobile is null ? text : text + " · " + mobile;
        }
    }

    [ObservableProperty]
    private bool _isChecked;

    partial void OnIsCheckedChanged(bool value) => _changed();
}
