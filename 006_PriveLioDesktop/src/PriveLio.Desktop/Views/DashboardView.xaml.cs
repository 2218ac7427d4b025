using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PriveLio.Desktop.ViewModels;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace PriveLio.Desktop.Views;

public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();
}

public partial class DayBookView : UserControl
{
    public DayBookView() => InitializeComponent();
}

public partial class DeliverOrderDialog : UserControl
{
    public DeliverOrderDialog() => InitializeComponent();
}

public partial class FindBillDialog : UserControl
{
    public FindBillDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input, () => Number.Focus());
    }
}

public partial class HeldBillsDialog : UserControl
{
    public HeldBillsDialog() => InitializeComponent();
}

public partial class HoldNoteDialog : UserControl
{
    public HoldNoteDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            NoteBox.Focus();
            Keyboard.Focus(NoteBox);
            NoteBox.CaretIndex = NoteBox.Text.Length;
        });
    }
}

public partial class HeldCartsDialog : UserControl
{
    public HeldCartsDialog() => InitializeComponent();
}

public partial class ImportDialog : UserControl
{
    public ImportDialog() => InitializeComponent();
}

public partial class ImportsView : UserControl
{
    public ImportsView() => InitializeComponent();
}

public partial class JoinStoreView : UserControl
{
    public JoinStoreView() => InitializeComponent();
}

/// <summary>
/// Dialog for the label designer. It tracks its host window's size and fits
/// its own height to it.
///
/// All drag handling lives here, on the overlay that covers the canvas;
/// hit-testing finds the design element through FrameworkElement.DataContext
/// and the drag handle through FrameworkElement.Tag.
/// </summary>
public partial class LabelDesignerDialog : UserControl
{
    private Window? _window;
    private Point _start;
    private bool _dragging;

    public LabelDesignerDialog()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            _window = Window.GetWindow(this);
            if (_window is not null)
            {
                _window.SizeChanged += OnWindowSizeChanged;
                FitToWindow();
            }
        };
        Unloaded += (_, _) =>
        {
            if (_window is not null)
                _window.SizeChanged -= OnWindowSizeChanged;
        };
    }

    private LabelDesignerViewModel? Designer => DataContext as LabelDesignerViewModel;

    private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e) => FitToWindow();

    private void FitToWindow()
    {
        var w = _window;
        if (w is null || w.ActualHeight <= 0) return;
        Root.Height = Math.Clamp(w.ActualHeight - 150, 360, 660);
    }

    private void OnCanvasHostSizeChanged(object sender, SizeChangedEventArgs e) =>
        Designer?.FitTo(CanvasHost.ActualWidth - 40, CanvasHost.ActualHeight - 40);

    // === Drag handling ===

    private void OnOverlayDown(object sender, WpfMouseButtonEventArgs e)
    {
        var d = Designer;
        if (d is null || !d.CanSave) return;

        CanvasHost.Focus();     // so arrow keys act on the canvas
        var (element, handle) = Hit(e.OriginalSource as DependencyObject);
        if (element is null)
        {
            d.Selected = null;
            return;
        }

        d.BeginDrag(element, handle);
        _start = e.GetPosition(Overlay);
        _dragging = true;
        Overlay.CaptureMouse();
        e.Handled = true;
    }

    private void OnOverlayMove(object sender, WpfMouseEventArgs e)
    {
        if (!_dragging || Designer is not { } d) return;
        var now = e.GetPosition(Overlay);
        d.DragTo((now.X - _start.X) / d.Zoom, (now.Y - _start.Y) / d.Zoom);
    }

    private void OnOverlayUp(object sender, WpfMouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        Overlay.ReleaseMouseCapture();
        Designer?.EndDrag();
        e.Handled = true;
    }

    private void OnCanvasKeyDown(object sender, KeyEventArgs e)
    {
        var d = Designer;
        if (d is null || !d.CanSave) return;
        switch (e.Key)
        {
            case Key.Left:  d.Nudge(-1, 0); break;
            case Key.Right: d.Nudge(1, 0);  break;
            case Key.Up:    d.Nudge(0, -1); break;
            case Key.Down:  d.Nudge(0, 1);  break;
            case Key.Delete: d.DeleteCommand.Execute(null); break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Walks up from the visual source under the cursor to the nearest ancestor
    /// whose DataContext is a design element, taking the nearest Tag on the way
    /// as the handle. Stops at the view-model root so clicks on empty canvas
    /// fall through to deselect.
    /// </summary>
    private static (DesignElement? Element, string Handle) Hit(DependencyObject? source)
    {
        string? handle = null;
        for (var o = source; o is not null; o = VisualTreeHelper.GetParent(o))
        {
            if (o is not FrameworkElement fe) continue;
            // Keep the nearest Tag so an outer element's Tag cannot shadow it.
            handle ??= fe.Tag as string;
            if (fe.DataContext is DesignElement element && handle is not null)
                return (element, handle);
            if (fe.DataContext is LabelDesignerViewModel)
                break;
        }
        return (null, "move");
    }
}
