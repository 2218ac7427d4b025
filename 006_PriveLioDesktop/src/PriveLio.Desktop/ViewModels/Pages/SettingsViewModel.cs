/*
 * Holds the bindable state of a settings page in three groups: receipt layout and preview, FBR
 * connection details, and automatic update timing. Each member is an observable partial property,
 * so the CommunityToolkit source generator supplies its storage and raises PropertyChanged on
 * assignment. Some members also notify other property names that depend on them.
 */
using System.Collections.Generic;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Desktop.Controls;
using PriveLio.Printing;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    /// <summary>
    /// The generated setter raises PropertyChanged only when the new value differs from the stored
    /// one, so assigning the same value again refreshes no bindings.
    /// </summary>
    [ObservableProperty] public partial bool ShowCashier { get; set; }
    [ObservableProperty] public partial bool ShowCustomer { get; set; }
    [ObservableProperty] public partial bool ShowSavings { get; set; }
    [ObservableProperty] public partial bool ShowBarcode { get; set; }
    [ObservableProperty] public partial bool ShowNtn { get; set; }
    [ObservableProperty] public partial string ReturnPolicy { get; set; }
    [ObservableProperty] public partial bool ShowCustomerBalance { get; set; }
    /// <summary>
    /// Language and ItemNames both feed UsesUrdu, so each also raises a change for that name.
    /// Without it, bindings on UsesUrdu would go stale when only one of them changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UsesUrdu))] public partial ChoiceOption Language { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UsesUrdu))] public partial ChoiceOption ItemNames { get; set; }
    [ObservableProperty] public partial ChoiceOption FontSize { get; set; }
    [ObservableProperty] public partial bool ShowLogo { get; set; }
    /// <summary>
    /// Assigning or clearing the picture also notifies HasLogo and LogoCaption, so setting it to
    /// null refreshes both.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLogo)), NotifyPropertyChangedFor(nameof(LogoCaption))] public partial ImageSource? LogoPicture { get; set; }
    [ObservableProperty] public partial ErrorBag ReceiptErrors { get; set; }
    [ObservableProperty] public partial IReadOnlyList<RenderedLine> Preview { get; set; }
    [ObservableProperty] public partial string PreviewCaption { get; set; }
    [ObservableProperty] public partial CounterDto? Counter { get; set; }
    /// <summary>
    /// A new connection choice also signals FbrIsOnline, so views bound to it read it again.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FbrIsOnline))] public partial ChoiceOption FbrConnection { get; set; }
    [ObservableProperty] public partial bool FbrEnabled { get; set; }
    [ObservableProperty] public partial ChoiceOption FbrEnvironment { get; set; }
    [ObservableProperty] public partial string FbrPosId { get; set; }
    [ObservableProperty] public partial string FbrToken { get; set; }
    [ObservableProperty] public partial string FbrTokenHint { get; set; }
    [ObservableProperty] public partial string FbrNtn { get; set; }
    [ObservableProperty] public partial string FbrStrn { get; set; }
    [ObservableProperty] public partial bool FbrPosFee { get; set; }
    [ObservableProperty] public partial string FbrPct { get; set; }
    [ObservableProperty] public partial string FbrExplanation { get; set; }
    [ObservableProperty] public partial ErrorBag FbrErrors { get; set; }

    [ObservableProperty] public partial bool UpdateAutomatic { get; set; }
    /// <summary>
    /// The window bounds are stored as plain strings, and the generated setters do no parsing.
    /// </summary>
    [ObservableProperty] public partial string UpdateWindowStart { get; set; }
    [ObservableProperty] public partial string UpdateWindowEnd { get; set; }
    [ObservableProperty] public partial ErrorBag UpdateErrors { get; set; }
    [ObservableProperty] public partial string StoreServerVersion { get; set; }
}
