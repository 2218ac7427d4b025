using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PriveLio.Desktop.Services;

/// <summary>A person sees better at their own distance, so the app can be drawn a little larger — never smaller than 100%.
///
/// It scales a layout transform rather than the font, so everything grows by the same proportion and the proportions stay as they were laid out.
///
/// The scale is applied to the content of the whole window. A size that is not one of the three is treated as 100%.</summary>
public static class Appearance
{
    /// <summary>The sizes the app can be drawn at. A size that is not one of these is treated as 100%.</summary>
    public static IReadOnlyList<int> Scales { get; } = new[] { 100, 110, 125 };

    /// <summary>A size that is not one of the three is treated as 100%.</summary>
    public static int Normalize(int percent) => Scales.Contains(percent) ? percent : 100;

    /// <summary>The factor a size adds to the drawing: 1.1 for 110%.</summary>
    public static double Factor(int percent) => Normalize(percent) / 100.0;

    /// <summary>What the settings screen shows against each size.</summary>
    public static string Describe(int percent) => Normalize(percent) switch
    {
        125 => "125 % (larger)",
        110 => "110 % (a little larger)",
        _ => "100 % (normal)",
    };

    /// <summary>Draws the window at the given size. A window without content is left alone.</summary>
    public static void Apply(Window? window, int percent)
    {
        if ((window as ContentControl)?.Content is not FrameworkElement content)
        {
            return;
        }

        var factor = Factor(percent);

        // 100%, or a size we cannot make sense of: no transform.
        content.LayoutTransform = factor == 1
            ? Transform.Identity
            : new ScaleTransform(factor, factor);
    }

    /// <summary>Draws the application's main window at the given size.</summary>
    public static void Apply(int percent) => Apply(System.Windows.Application.Current?.MainWindow, percent);
}
