using CommunityToolkit.Mvvm.ComponentModel;

namespace PriveLio.Desktop.ViewModels;

/// <summary>A workbench page.</summary>
public abstract partial class PageViewModel : ObservableObject
{
    [ObservableProperty] private bool _isBusy;

    protected PageViewModel(ShellViewModel shell)
    {
        Shell = shell;
    }

    protected ShellViewModel Shell { get; }

    public abstract string Title { get; }
    public virtual string? Subtitle => null;

    public virtual Task LoadAsync() => Task.CompletedTask;

    /// <summary>The id of the menu link this page was opened from.</summary>
    public string NavKey { get; set; } = null!;

    public bool IsRoot { get; set; }

    /// <summary>The menu link this page was opened from.</summary>
    public virtual void Apply(NavLink link) { }

    /// <summary>Bring an open page up to date when he comes back to it.</summary>
    public virtual Task ShownAgainAsync() => Task.CompletedTask;

    protected Task<bool> RunAsync(Func<Task> action, string? success = null) =>
        Shell.RunAsync(action, success, busy => IsBusy = busy);
}
