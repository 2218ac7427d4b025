using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PriveLio.Desktop.Controls;

// Keeps a card in view inside its column while the surrounding page scrolls:
// the card stays in the layout and a render transform shifts it by the scrolled
// distance, clamped to the room left in the column. NaN disables it.
// With WheelThrough, wheel events past either end of a scroll viewer's own
// range are forwarded to its parent so the page keeps scrolling.
public static class Sticky
{
    public static readonly DependencyProperty TopProperty =
        DependencyProperty.RegisterAttached("Top", typeof(double), typeof(Sticky),
            new PropertyMetadata(double.NaN, OnTopChanged));

    public static double GetTop(DependencyObject d) => (double)d.GetValue(TopProperty);
    public static void SetTop(DependencyObject d, double v) => d.SetValue(TopProperty, v);

    public static readonly DependencyProperty WheelThroughProperty =
        DependencyProperty.RegisterAttached("WheelThrough", typeof(bool), typeof(Sticky),
            new PropertyMetadata(false, (d, e) =>
            {
                if (d is ScrollViewer sv)
                {
                    sv.PreviewMouseWheel -= OnWheel;
                    if ((bool)e.NewValue) sv.PreviewMouseWheel += OnWheel;
                }
            }));

    public static bool GetWheelThrough(DependencyObject d) => (bool)d.GetValue(WheelThroughProperty);
    public static void SetWheelThrough(DependencyObject d, bool v) => d.SetValue(WheelThroughProperty, v);

    static readonly DependencyProperty PageProperty =
        DependencyProperty.RegisterAttached("Page", typeof(ScrollViewer), typeof(Sticky));
    static readonly DependencyProperty HandlerProperty =
        DependencyProperty.RegisterAttached("Handler", typeof(ScrollChangedEventHandler), typeof(Sticky));

    // Pure arithmetic, so the logic can be tested directly.
    public static double Offset(double y, double gap, double travel) =>
        Math.Round(Math.Clamp(gap - y, 0, Math.Max(0, travel)));

    public static double MaxHeight(double viewport, double gap) =>
        Math.Max(160, viewport - 2 * gap);

    static void OnTopChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;

        // The handlers are static, so removing them first never registers them twice.
        fe.Loaded -= OnLoaded;
        fe.Unloaded -= OnUnloaded;
        fe.SizeChanged -= OnSizeChanged;
        fe.IsVisibleChanged -= OnVisibleChanged;
        Detach(fe);
        if (double.IsNaN((double)e.NewValue)) return;

        fe.Loaded += OnLoaded;
        fe.Unloaded += OnUnloaded;
        fe.SizeChanged += OnSizeChanged;
        fe.IsVisibleChanged += OnVisibleChanged;
        if (fe.IsLoaded) Attach(fe);
    }

    static void OnLoaded(object sender, RoutedEventArgs e) => Attach((FrameworkElement)sender);
    static void OnUnloaded(object sender, RoutedEventArgs e) => Detach((FrameworkElement)sender);
    static void OnSizeChanged(object sender, SizeChangedEventArgs e) => Update((FrameworkElement)sender);
    static void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => Update((FrameworkElement)sender);

    static void Attach(FrameworkElement element)
    {
        Detach(element);
        DependencyObject current = VisualTreeHelper.GetParent(element);
        while (current is not null && current is not ScrollViewer) current = VisualTreeHelper.GetParent(current);
        if (current is not ScrollViewer sv) return;

        ScrollChangedEventHandler onScroll = (_, _) => Update(element);
        sv.ScrollChanged += onScroll;
        element.SetValue(PageProperty, sv);
        element.SetValue(HandlerProperty, onScroll);
        Update(element);
    }

    static void Detach(FrameworkElement element)
    {
        if (element.GetValue(PageProperty) is ScrollViewer sv &&
            element.GetValue(HandlerProperty) is ScrollChangedEventHandler onScroll)
            sv.ScrollChanged -= onScroll;
        element.ClearValue(PageProperty);
        element.ClearValue(HandlerProperty);
    }

    static void Update(FrameworkElement element)
    {
        if (element.GetValue(PageProperty) is not ScrollViewer sv
            || !element.IsVisible || !element.IsDescendantOf(sv)
            || VisualTreeHelper.GetParent(element) is not FrameworkElement column
            || sv.ViewportHeight <= 0) return;

        double gap = GetTop(element);

        // Cap the card so it fits in the page viewport with the gap above and below.
        double height = MaxHeight(sv.ViewportHeight, gap);
        if (Math.Abs(element.MaxHeight - height) > 0.5)
            element.MaxHeight = height;

        // A render transform moves the card without changing the layout.
        if (element.RenderTransform is not TranslateTransform offset ||
            offset.IsFrozen)
            element.RenderTransform = offset = new TranslateTransform();

        // The transform belongs to the previous frame; subtract it before reading
        // the laid-out position.
        double relativeTop = element.TransformToAncestor(sv).Transform(new Point(0, 0)).Y - offset.Y;
        double travel = column.ActualHeight - element.ActualHeight
                        - element.Margin.Top - element.Margin.Bottom;
        double target = Offset(relativeTop, gap, travel);
        if (Math.Abs(offset.Y - target) > 0.01) offset.Y = target;
    }

    // At either end of its own range the viewer cannot use the wheel, so hand the
    // event to its parent and let whatever scrolls the page take it.
    static void OnWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        var sv = (ScrollViewer)sender;
        bool canScroll = e.Delta > 0 ? sv.VerticalOffset > 0 : sv.VerticalOffset < sv.ScrollableHeight;
        if (e.Handled || canScroll) return;
        if (VisualTreeHelper.GetParent(sv) is not UIElement parent) return;

        e.Handled = true;
        var forwarded = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = sender,
        };
        parent.RaiseEvent(forwarded);
    }
}
