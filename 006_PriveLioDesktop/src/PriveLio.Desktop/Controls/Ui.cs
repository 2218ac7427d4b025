/*
 * Ui declares attached properties for inputs and panels, and only FocusWhen reacts to changes, by
 * deferring a focus request to the dispatcher; the rest just store values under their own
 * defaults. The converters turn bound values into Visibility or invariant-culture money text, and
 * every one throws from ConvertBack, so they only work in one-way bindings. ErrorBag wraps a
 * read-only map of messages by key, and From builds one from a map of object values.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PriveLio.Desktop.Controls;

// Attached options for inputs and surface panels, plus small display converters.
// Visual details stay in resources and styles; Ui only attaches behaviour and
// named metrics.

public static class Ui
{
    /// <summary>
    /// Icon is registered with Inherits, so a value set on a container reaches descendants that
    /// don't set their own.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached("Icon", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(Ui));
    /// <summary>
    /// Size and Tone fall back to "md" and "muted" when unset; nothing here checks the strings, so
    /// any other value is stored as given.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.RegisterAttached("Size", typeof(string), typeof(Ui), new PropertyMetadata("md"));
    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.RegisterAttached("Tone", typeof(string), typeof(Ui), new PropertyMetadata("muted"));
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.RegisterAttached("Hint", typeof(string), typeof(Ui));
    /// <summary>
    /// With no value set, all four corners default to a radius of 8.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(Ui), new PropertyMetadata(new CornerRadius(8)));
    public static readonly DependencyProperty HoverBackgroundProperty =
        DependencyProperty.RegisterAttached("HoverBackground", typeof(Brush), typeof(Ui));
    public static readonly DependencyProperty PressedBackgroundProperty =
        DependencyProperty.RegisterAttached("PressedBackground", typeof(Brush), typeof(Ui));
    public static readonly DependencyProperty HoverBorderProperty =
        DependencyProperty.RegisterAttached("HoverBorder", typeof(Brush), typeof(Ui));
    /// <summary>
    /// Highlight defaults to a transparent brush, while the other brushes default to null;
    /// GetHighlight can still return null if null is set explicitly.
    /// </summary>
    public static readonly DependencyProperty HighlightProperty =
        DependencyProperty.RegisterAttached("Highlight", typeof(Brush), typeof(Ui), new PropertyMetadata(Brushes.Transparent));
    public static readonly DependencyProperty ShadowProperty =
        DependencyProperty.RegisterAttached("Shadow", typeof(Effect), typeof(Ui));

    // A string naming the element's validation error, or null when valid.
    public static readonly DependencyProperty ErrorProperty =
        DependencyProperty.RegisterAttached("Error", typeof(string), typeof(Ui), new PropertyMetadata(null));

    // Setting this to true moves keyboard focus to the element, at once when it is
    // already loaded and otherwise as soon as it loads.
    public static readonly DependencyProperty FocusWhenProperty =
        DependencyProperty.RegisterAttached("FocusWhen", typeof(bool), typeof(Ui), new PropertyMetadata(false, OnFocusWhenChanged));

    public static string? GetIcon(DependencyObject d) => (string?)d.GetValue(IconProperty);
    public static void SetIcon(DependencyObject d, string? v) => d.SetValue(IconProperty, v);
    public static string? GetPlaceholder(DependencyObject d) => (string?)d.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject d, string? v) => d.SetValue(PlaceholderProperty, v);
    public static string? GetSize(DependencyObject d) => (string?)d.GetValue(SizeProperty);
    public static void SetSize(DependencyObject d, string? v) => d.SetValue(SizeProperty, v);
    public static string? GetTone(DependencyObject d) => (string?)d.GetValue(ToneProperty);
    public static void SetTone(DependencyObject d, string? v) => d.SetValue(ToneProperty, v);
    public static string? GetHint(DependencyObject d) => (string?)d.GetValue(HintProperty);
    public static void SetHint(DependencyObject d, string? v) => d.SetValue(HintProperty, v);
    public static CornerRadius GetCornerRadius(DependencyObject d) => (CornerRadius)d.GetValue(CornerRadiusProperty);
    public static void SetCornerRadius(DependencyObject d, CornerRadius v) => d.SetValue(CornerRadiusProperty, v);
    public static Brush? GetHoverBackground(DependencyObject d) => (Brush?)d.GetValue(HoverBackgroundProperty);
    public static void SetHoverBackground(DependencyObject d, Brush? v) => d.SetValue(HoverBackgroundProperty, v);
    public static Brush? GetPressedBackground(DependencyObject d) => (Brush?)d.GetValue(PressedBackgroundProperty);
    public static void SetPressedBackground(DependencyObject d, Brush? v) => d.SetValue(PressedBackgroundProperty, v);
    public static Brush? GetHoverBorder(DependencyObject d) => (Brush?)d.GetValue(HoverBorderProperty);
    public static void SetHoverBorder(DependencyObject d, Brush? v) => d.SetValue(HoverBorderProperty, v);
    public static Brush GetHighlight(DependencyObject d) => (Brush)d.GetValue(HighlightProperty);
    public static void SetHighlight(DependencyObject d, Brush? v) => d.SetValue(HighlightProperty, v);
    public static Effect? GetShadow(DependencyObject d) => (Effect?)d.GetValue(ShadowProperty);
    public static void SetShadow(DependencyObject d, Effect? v) => d.SetValue(ShadowProperty, v);
    public static string? GetError(DependencyObject d) => (string?)d.GetValue(ErrorProperty);
    public static void SetError(DependencyObject d, string? v) => d.SetValue(ErrorProperty, v);
    public static bool GetFocusWhen(DependencyObject d) => (bool)d.GetValue(FocusWhenProperty);
    public static void SetFocusWhen(DependencyObject d, bool v) => d.SetValue(FocusWhenProperty, v);

    /// <summary>
    /// Only a change to true does anything; setting false neither removes focus nor cancels a
    /// pending Loaded handler.
    /// </summary>
    static void OnFocusWhenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || e.NewValue is not true) return;

        // The local function captures the element so it can unsubscribe itself after the first
        // Loaded, and it reads FocusWhen again in case the value turned false before loading.
        void OnLoaded(object sender, RoutedEventArgs args)
        {
            element.Loaded -= OnLoaded;
            if (GetFocusWhen(element)) FocusSoon(element);
        }

        if (element.IsLoaded) FocusSoon(element);
        else element.Loaded += OnLoaded;
    }

    /// <summary>
    /// Focus is queued at Input priority instead of being taken inline, so work queued at higher
    /// priorities, such as layout and rendering, runs first.
    /// </summary>
    static void FocusSoon(FrameworkElement element) =>
        element.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            // Focus() requests logical and keyboard focus, and Keyboard.Focus then requests
            // keyboard focus on the same element again.
            element.Focus();
            System.Windows.Input.Keyboard.Focus(element);
        }));
}

// Visible when the value is a non-empty string, a populated collection or any
// other non-null value; collapsed otherwise. Inverted with parameter "invert".
public sealed class HasValue : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only strings and ICollection count as empty. An empty List gives false, but the int 0
        // gives true because any other non-null value counts as a value.
        bool has = value switch
        {
            null => false,
            string s => s.Length > 0,
            ICollection c => c.Count > 0,
            _ => true,
        };
        // The parameter must be exactly "invert" (ordinal, case-sensitive); any other parameter is
        // ignored.
        bool invert = parameter as string == "invert";
        return (invert ? !has : has) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The converters are display-only, so a two-way binding throws when it writes back.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

// A decimal as money text. Accepts a decimal; parameter "rs" adds the currency
// mark, "neg" shows a minus sign for amounts above zero and "blank" blanks a
// zero. Returns empty text for any other input rather than throwing.
public sealed class MoneyText : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not decimal amount) return string.Empty;
        // The format ignores the culture argument, so 1234.5 becomes "1,234.50" and -1234.5
        // becomes "-1,234.50" with a hyphen-minus.
        string formatted = amount.ToString("#,##0.00", CultureInfo.InvariantCulture);
        // Only one option applies per call. With "neg", 50 becomes "−50.00" using the U+2212 sign,
        // and a negative amount keeps the hyphen-minus from its formatting.
        return parameter as string switch
        {
            "rs" => "Rs " + formatted,
            "neg" => amount > 0 ? "−" + formatted : formatted,
            "blank" => amount == 0 ? string.Empty : formatted,
            _ => formatted,
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

// A statement line's credit minus debit as signed text; empty when the two
// cancel out.
public sealed class SignedMovement : IValueConverter
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not PriveLio.Contracts.V1.StatementLineDto line) return string.Empty;
        // For example, Credit 0 and Debit 125.5 give a delta of -125.5, which is shown as
        // "−125.50". Equal credit and debit give empty text, not "0.00".
        decimal delta = line.Credit - line.Debit;
        string magnitude = Math.Abs(delta).ToString("#,##0.00", Invariant);
        return delta > 0 ? "+" + magnitude : delta < 0 ? "\u2212" + magnitude : string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

// Key-indexed error lookup. A key without an entry means that field is valid.
public sealed class ErrorBag
{
    private readonly IReadOnlyDictionary<string, string> _errors;

    /// <summary>
    /// A null argument becomes a new empty dictionary, so the indexer and Entries never see null. A
    /// given dictionary is stored without copying, so later changes to it show through.
    /// </summary>
    public ErrorBag(IReadOnlyDictionary<string, string>? errors = null) =>
        _errors = errors ?? new Dictionary<string, string>();

    // An indexer XAML can bind to; unknown keys give null.
    public string? this[string key] => _errors.TryGetValue(key, out string? message) ? message : null;

    public IReadOnlyDictionary<string, string> Entries => _errors;

    /// <summary>
    /// Null values become empty strings. Because the indexer still returns an empty string for such
    /// a key rather than null, that field reads as present in the bag.
    /// </summary>
    public static ErrorBag From(IReadOnlyDictionary<string, object> details) =>
        new(details.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? string.Empty));

    /// <summary>
    /// This is a shared bag with no entries, so every key lookup returns null; the cast only makes
    /// the null argument's type explicit.
    /// </summary>
    public static readonly ErrorBag Empty = new((IReadOnlyDictionary<string, string>?)null);
}

// Visible while a number is zero and collapsed otherwise; "invert" swaps the
// two. Anything that is not a number collapses.
public sealed class ZeroToVisible : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only int, long, decimal and double are recognised. Other numeric types such as float or
        // short fall to null and collapse just like non-numbers.
        bool? zero = value switch
        {
            int i => i == 0,
            long l => l == 0,
            decimal m => m == 0,
            double d => d == 0,
            _ => (bool?)null,
        };
        // The result is visible when "is zero" differs from "invert". For example, 0 with no
        // parameter is Visible, 5 with "invert" is Visible, and a string is Collapsed either way.
        return zero is bool isZero && isZero != (parameter as string == "invert")
            ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
