/*
 * Shows one inherited settings section on the This-PC-only screen. It reads its title, icon, tone
 * and explanatory text from an InheritedSectionDto. The owner flag and a callback come from the
 * creator. The generated KeepOwnCommand hands this row to that callback, so the creator performs
 * the actual change.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One section's row on the This-PC-only screen, carrying who changed it and when.</summary>
public sealed partial class InheritanceRowViewModel : ObservableObject
{
    /// <summary>
    /// The owner flag is set once in the constructor and gates CanKeepOwn.
    /// </summary>
    private readonly bool canAct;
    private readonly Func<InheritanceRowViewModel, Task> keepOwn;

    public InheritanceRowViewModel(InheritedSectionDto section, bool owner, Func<InheritanceRowViewModel, Task> keepOwn)
    {
        canAct = owner;
        this.keepOwn = keepOwn;
        Section = section;
    }

    public InheritedSectionDto Section { get; }

    public string Title => Section.Title;

    public string Label => Section.Label;

    public bool IsFollowing => Section.IsFollowing;

    public string Icon => Section.IsFollowing ? "bi-cloud-check" : "bi-pin-angle";

    public string Tone => Section.IsFollowing ? "success" : "muted";

    /// <summary>Only the owner can make a following section this branch's own.</summary>
    public bool CanKeepOwn => canAct && Section.IsFollowing;

    /// <summary>Who/when wording for the card, by whether it follows and the server's <see cref="InheritedSectionDto.Reason"/>.</summary>
    public string Detail
    {
        get
        {
            // ChangedAtUtc is treated as UTC and shown in the PC's local time, for example
            // "05-03-2024 2:30 PM" in the invariant culture.
            var when = Pakistan(Section.ChangedAtUtc);
            // When BranchOwn is set, it is appended with a leading space to the following-case
            // text only.
            var own = Section.BranchOwn is null ? string.Empty : $" {Section.BranchOwn}";
            // The guarded discard is checked first, so a following section gets the cloud wording
            // whatever its Reason is. Otherwise "local_edit" and "switched" get their own wording,
            // and any other Reason falls to the last arm.
            return Section.Reason switch
            {
                _ when Section.IsFollowing => $"Set once on PriveLio Cloud for every branch that follows the business (applied {when}). Saving a change here makes it this branch's own: the business's later changes then stop coming here." + own,
                "local_edit" => $"Changed on this PC by {Section.ChangedBy ?? "someone"} on {when}, so this branch keeps its own. The owner can ask it to follow the business again from PriveLio Cloud.",
                "switched" => $"{Section.ChangedBy ?? "The owner"} chose This branch only on {when}. The owner can ask it to follow the business again from PriveLio Cloud.",
                _ => $"The business shares it on PriveLio Cloud, and this branch keeps its own (chosen on {when}). Changes here stay this branch's own."
            };
        }
    }

    /// <summary>The server stores UTC; shown in the PC's local time.</summary>
    private static string Pakistan(DateTime utc)
        => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("dd-MM-yyyy h:mm tt", CultureInfo.InvariantCulture);

    /// <summary>
    /// The toolkit generates KeepOwnCommand from this method, and the command awaits the callback
    /// given to the constructor.
    /// </summary>
    [RelayCommand]
    private Task KeepOwnAsync() => keepOwn(this);
}
