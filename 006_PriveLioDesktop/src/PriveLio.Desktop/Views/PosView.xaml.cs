using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Views;

public partial class PosView : UserControl
{
    public PosView()
    {
        InitializeComponent();
        // F2 focuses the search field from anywhere on this view. Registered
        // on the whole view so no focused child swallows the keystroke first.
        PreviewKeyDown += OnViewKey;
    }

    private PosViewModel Vm => (PosViewModel)DataContext;

    private void OnLoaded(object sender, RoutedEventArgs e) => FocusSearch();

    // Keyboard first: the cashier takes the quantity and the action from the
    // keyboard, so focus never has to leave the search field or the cart.
    private async void OnViewKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F2:        // F2 = focus search field (any context)
                FocusSearch();
                e.Handled = true;
                break;

            case Key.F3:        // F3 = read the scale, Shift+F3 = weigh again
                if (Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    e.Handled = true;
                    Vm.WeighAgainCommand.Execute(null);
                }
                else
                {
                    e.Handled = true;
                    Vm.CaptureWeightCommand.Execute(null);
                    FocusSearch();
                }
                break;

            case Key.F6:        // F6 = amount on this item
                e.Handled = true;
                await Vm.ByAmountCommand.ExecuteAsync(null);
                FocusSearch();
                break;

            case Key.Add:       // NumPad Add = quantity +1
            case Key.OemPlus: // Add/OemPlus = quantity +1
                if (Search.IsKeyboardFocused && Search.Text.Length == 0)
                {
                    Vm.ChangeQtyCommand.Execute("1");
                    e.Handled = true;
                }
                break;

            case Key.Subtract:  // Subtract/OemMinus = quantity -1
            case Key.OemMinus:
                if (Search.IsKeyboardFocused && Search.Text.Length == 0)
                {
                    Vm.ChangeQtyCommand.Execute("-1");
                    e.Handled = true;
                }
                break;

            case Key.Delete:    // remove the focused line
                if (Search.IsKeyboardFocused && Search.Text.Length == 0)
                {
                    Vm.RemoveLineCommand.Execute(null);
                    e.Handled = true;
                }
                break;
        }
    }

    private void FocusSearch()
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            Search.Focus();
            Keyboard.Focus(Search);
        });
    }

    private async void OnSearchKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                e.Handled = true;
                // Scan/NumPad Enter behaves exactly like a press on Enter.
                await Vm.SubmitQueryCommand.ExecuteAsync(null);
                FocusSearch();
                break;
            case Key.Escape:
                Vm.EscapeCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Down:
                Vm.MoveResultCommand.Execute("down");
                e.Handled = true;
                break;
            case Key.Up:
                Vm.MoveResultCommand.Execute("up");
                e.Handled = true;
                break;
        }
    }

    private ProductSummaryDto? _pressed;

    // Taking over the whole press-and-release ourselves answers to any click
    // on a row at all, whether that row is selected already or not.
    private void OnResultPress(object sender, MouseButtonEventArgs e)
    {
        _pressed = ResultAt(e);
        if (_pressed is not null)
        {
            Vm.SelectedResult = _pressed;
            e.Handled = true;
        }
    }

    private void OnResultRelease(object sender, MouseButtonEventArgs e)
    {
        var pressed = _pressed;
        _pressed = null;
        if (pressed is null || ResultAt(e) != pressed) return; // dragged off it: no harm done

        e.Handled = true;
        Vm.AddResultCommand.Execute(pressed);
        FocusSearch();
    }

    private ProductSummaryDto? ResultAt(MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not System.Windows.DependencyObject source) return null;
        if (ItemsControl.ContainerFromElement(ResultList, source) is not ListBoxItem item) return null;
        return item.DataContext as ProductSummaryDto;
    }

    private void OnResultHighlighted(object sender, SelectionChangedEventArgs e)
    {
        var selected = ResultList.SelectedItem;
        if (selected is not null)
            ResultList.ScrollIntoView(selected);
    }

    private void OnCartKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete && e.OriginalSource is not System.Windows.Controls.TextBox)
        {
            Vm.RemoveLineCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnAskedForKey(object sender, KeyEventArgs e)
    {
        // The binding only writes back when the focus leaves the field, so
        // Enter commits the typed value before it is passed on.
        if (e.Key == Key.Enter && sender is System.Windows.Controls.TextBox box)
        {
            e.Handled = true;
            box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
            Vm.AskedForCommand.Execute(null);
            FocusSearch();
        }
    }

    private void OnCellKey(object sender, KeyEventArgs e)
    {
        // Tab/Enter finish editing a cell and go back to the lookup.
        if (e.Key is not (Key.Tab or Key.Return)) return;
        if (sender is not System.Windows.Controls.TextBox box) return;

        // A bound cell only reads back its text on focus loss, so a keyboard
        // edit just typed would die here without this.
        box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
        FocusSearch();
        e.Handled = e.Key == Key.Return;
    }
}
