/*
 * Four kinds a toast can carry: Info, Success, Warning, Error.
 */
namespace PriveLio.Desktop.ViewModels;

public enum ToastKind
{
    Info,
    Success,
    Warning,
    Error,
}
