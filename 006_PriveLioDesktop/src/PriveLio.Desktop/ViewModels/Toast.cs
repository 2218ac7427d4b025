namespace PriveLio.Desktop.ViewModels;

/// <summary>One short message. The shell shows a few of these at a time and drops them on its own.</summary>
public sealed record Toast(string Message, ToastKind Kind, string? Detail = null)
{
    public string Tone => Kind switch
    {
        ToastKind.Success => "success",
        ToastKind.Warning => "warning",
        ToastKind.Error => "danger",
        _ => "info",
    };

    public string Icon => Kind switch
    {
        ToastKind.Success => "bi-check-circle-fill",
        ToastKind.Warning => "bi-exclamation-triangle-fill",
        ToastKind.Error => "bi-x-circle-fill",
        _ => "bi-info-circle-fill",
    };
}
