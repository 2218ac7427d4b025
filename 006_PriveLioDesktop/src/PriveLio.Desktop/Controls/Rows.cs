using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace PriveLio.Desktop.Controls;

/// <summary>
/// Runs a command on the row under the pointer when it is clicked, or on the selected row when Enter is pressed.
/// </summary>
/// <remarks>
/// Buttons, text boxes and combo boxes inside a row are left alone, so their own clicks still work.
/// </remarks>
public static class Rows
{
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(Rows), new PropertyMetadata(null, OnCommandChanged));

    public static ICommand? GetCommand(DependencyObject d) => (ICommand?)d.GetValue(CommandProperty);
    public static void SetCommand(DependencyObject d, ICommand? v) => d.SetValue(CommandProperty, v);

    /// <summary>
    /// Another name for <c>Command</c>: setting it sets <c>Command</c> to the same value.
    /// </summary>
    public static readonly DependencyProperty OpenProperty =
        DependencyProperty.RegisterAttached("Open", typeof(ICommand), typeof(Rows),
            new PropertyMetadata(null, (d, e) => SetCommand(d, (ICommand?)e.NewValue)));

    public static ICommand? GetOpen(DependencyObject d) => (ICommand?)d.GetValue(OpenProperty);
    public static void SetOpen(DependencyObject d, ICommand? v) => d.SetValue(OpenProperty, v);

    /// <summary>
    /// Hands the mouse wheel to the parent of an element, so a scroller inside it does not swallow the wheel.
    /// </summary>
    public static readonly DependencyProperty WheelToPageProperty =
        DependencyProperty.RegisterAttached("WheelToPage", typeof(bool), typeof(Rows),
            new PropertyMetadata(false, (d, e) =>
            {
                if (d is not UIElement element)
                {
                    return;
                }
                element.PreviewMouseWheel -= ForwardWheel;
                if ((bool)e.NewValue)
                {
                    element.PreviewMouseWheel += ForwardWheel;
                }
            }));

    public static bool GetWheelToPage(DependencyObject d) => (bool)d.GetValue(WheelToPageProperty);
    public static void SetWheelToPage(DependencyObject d, bool v) => d.SetValue(WheelToPageProperty, v);

    private static void ForwardWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || VisualTreeHelper.GetParent(sender as DependencyObject) is not UIElement parent)
        {
            return;
        }
        e.Handled = true;
        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = sender });
    }

    private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid)
        {
            return;
        }
        grid.MouseLeftButtonUp -= OnClick;
        grid.PreviewKeyDown -= OnKey;
        if (e.NewValue is not null)
        {
            grid.MouseLeftButtonUp += OnClick;
            grid.PreviewKeyDown += OnKey;
            grid.Cursor = Cursors.Hand;
        }
    }

    private static void OnClick(object sender, MouseButtonEventArgs e)
    {
        var grid = (DataGrid)sender;
        for (DependencyObject? d = e.OriginalSource as DependencyObject; d is not null && !ReferenceEquals(d, grid); d = Parent(d))
        {
            // Buttons and editors handle their own clicks.
            if (d is ButtonBase or TextBox or ComboBox)
            {
                return;
            }
            if (d is DataGridRow { Item: { } item } && !ReferenceEquals(item, CollectionView.NewItemPlaceholder))
            {
                Run(grid, item);
                return;
            }
        }
    }

    private static void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && sender is DataGrid { SelectedItem: { } item } grid)
        {
            Run(grid, item);
            e.Handled = true;
        }
    }

    private static void Run(DataGrid grid, object item)
    {
        if (GetCommand(grid) is { } command && command.CanExecute(item))
        {
            command.Execute(item);
        }
    }

    private static DependencyObject? Parent(DependencyObject d) => d is Visual or System.Windows.Media.Media3D.Visual3D
        ? VisualTreeHelper.GetParent(d)
        : LogicalTreeHelper.GetParent(d);
}

/// <summary>
/// True when exactly two values are given and the first is a non-null item equal to the second.
/// </summary>
public sealed class SameItem : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        values.Length == 2 && values[0] is not null && Equals(values[0], values[1]);

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
