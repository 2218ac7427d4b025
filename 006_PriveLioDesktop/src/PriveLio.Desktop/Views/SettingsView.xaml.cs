using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PriveLio.Desktop.Views;

public partial class SettingsView : UserControl
{
    private ViewModels.SettingsViewModel? _model;

    public SettingsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (_model != null) _model.PropertyChanged -= OnModelChanged;
            _model = DataContext as ViewModels.SettingsViewModel;
            if (_model != null) _model.PropertyChanged += OnModelChanged;
            PageScroller.ScrollToHome();
            Fit();    // the MenuRoom re-measure fires too late on the first load
        };
    }
    /// <summary>
    /// The menus column stretches to the page — but so does its scroller, which
    /// therefore never overflows and never scrolls. Fit the scroller to the
    /// measured room instead, so any extra line scrolls inside the column.
    /// </summary>
    private void OnMenuRoomChanged(object sender, SizeChangedEventArgs e) => Fit();

    private void Fit()
    {
        double room = MenuRoom.ActualHeight;
        if (room <= 0) return;     // not laid out yet

        MenuScroller.MaxHeight = Math.Max(0, room - 18);
        (DataContext as ViewModels.SettingsViewModel)?.FitMenu(room);
    }
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Section")
        {
            PageScroller.ScrollToHome();
            return;
        }

        if (e.PropertyName != "FocusCard") return;

        // Let the section's grid lay out first, then scroll the card's
        // heading into view — layout is still settling while the selection
        // change arrives synchronously.
        var heading = _model?.FocusCard;
        if (!string.IsNullOrEmpty(heading))
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => ScrollToCard(heading));
    }

    /// <summary>
    /// A section's grid lays out after the selection change — scroll once the
    /// card's heading actually exists and has a real on-screen position.
    /// </summary>
    private void ScrollToCard(string heading, int tries = 0)
    {
        PageScroller.UpdateLayout();
        var h = Find(PageScroller, heading);
        if (h is null)
        {
            // Layout settles a few frames late, and ScrollToCard can fire
            // more than once per jump — each caller spends its own budget
            // so whichever one actually scrolls still has a full one left.
            if (tries < 10)
                Dispatcher.BeginInvoke(DispatcherPriority.Background, () => ScrollToCard(heading, tries + 1));
            return;
        }

        double top = h.TransformToAncestor(PageScroller).Transform(new Point(0, 0)).Y
            + PageScroller.VerticalOffset;
        PageScroller.ScrollToVerticalOffset(Math.Max(0, top - 24));
    }

    /// <summary>The visible card title carrying this heading text.</summary>
    private static TextBlock? Find(DependencyObject parent, string text)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is TextBlock tb && tb.IsVisible
                && tb.Text == text && tb.FontSize >= 15)
                return tb;
            var found = Find(child, text);
            if (found != null) return found;
        }
        return null;
    }
}
