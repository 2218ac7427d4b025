using System.Windows;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop;

/// <summary>The problem screen in a window of its own, for a crash before the shell is up; closes when it is answered.</summary>
public partial class ProblemWindow : Window
{
    public ProblemWindow(ProblemDialogViewModel dialog)
    {
        InitializeComponent();
        DataContext = dialog;
        dialog.Result.ContinueWith(_ => Close(), TaskScheduler.FromCurrentSynchronizationContext());
    }
}
