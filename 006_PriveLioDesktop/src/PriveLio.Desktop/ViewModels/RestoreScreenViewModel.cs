/*
 * Pairs a restore wizard with a back command that hands control to the main view model's start
 * routine.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The restore page: the wizard, with the way back.
/// </summary>
public sealed partial class RestoreScreenViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public RestoreScreenViewModel(MainViewModel main, RestoreWizardViewModel wizard)
    {
        _main = main;
        Wizard = wizard;
    }

    public RestoreWizardViewModel Wizard { get; }

    /// <summary>
    /// The generated BackCommand awaits the StartAsync task, so the command reports itself running
    /// until that start finishes.
    /// </summary>
    [RelayCommand]
    private Task BackAsync() => _main.StartAsync();
}
