/*
 * Base for dialogs whose outcome is Result, a task settled by whichever of Cancel or Complete runs
 * first; later calls are ignored. TryAsync wraps server work: it clears Error, holds IsBusy, and
 * turns the two known failure kinds into an Error message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>A dialog. It closes with true if he confirmed and false if he walked away.</summary>
public abstract partial class DialogViewModel : ObservableObject
{
    private readonly TaskCompletionSource<bool> _done = new();

    public abstract string Title { get; }
    public virtual double Width => 560;

    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isBusy;

    public Task<bool> Result => _done.Task;

    [RelayCommand]
    public void Cancel() => _done.TrySetResult(false);

    protected void Complete() => _done.TrySetResult(true);

    /// <summary>
    /// Returns false after a handled failure. Any other exception propagates, and IsBusy is reset
    /// either way.
    /// </summary>
    protected async Task<bool> TryAsync(Func<Task> action)
    {
        Error = null;
        IsBusy = true;
        try
        {
            await action();
            return true;
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
            OnFieldErrors(ex);
            return false;
        }
        catch (StoreUnreachableException)
        {
            Error = "The store server is not answering. Check that the store PC is on, then try again.";
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Hook for subclasses to map an API error onto their fields. It does nothing here.
    /// </summary>
    protected virtual void OnFieldErrors(ApiException ex) { }
}
