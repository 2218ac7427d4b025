/*
 * Draws a multi-series line chart by hand in OnRender, from Labels (the x positions) and Series (a
 * y value per label). OnMouseMove turns the pointer's x into the nearest label index, stores it in
 * _hover and asks for a redraw, and OnRender then draws the guide, dots and tooltip for that
 * index. Both use PlotRect, so the hover snapping and the drawn plot agree. NiceScale picks the
 * y-axis top, Smooth turns each series' points into a cubic path, and colours and fonts come from
 * application resources with fixed fallbacks.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace PriveLio.Desktop.Controls;

/// <summary>
/// A multi-series line chart that draws directly on a <see cref="DrawingContext"/>. A series may be shorter than
/// <see cref="Labels"/>, so a line can stop part-way along.
/// </summary>
public sealed class LineChart : FrameworkElement
{
    public static readonly DependencyProperty LabelsProperty =
        DependencyProperty.Register(nameof(Labels), typeof(IReadOnlyList<string>), typeof(LineChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SeriesProperty =
        DependencyProperty.Register(nameof(Series), typeof(IReadOnlyList<ChartSeries>), typeof(LineChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Margins in device-independent pixels: Left leaves room for the y-axis values and Bottom for
    /// the x labels.
    /// </summary>
    private const double Left = 48;
    private const double Right = 8;
    private const double Top = 8;
    private const double Bottom = 26;
    private const double LegendHeight = 22;

    /// <summary>
    /// Index into Labels of the point under the pointer, or null when the pointer is off the plot
    /// or outside the control.
    /// </summary>
    private int? _hover;

    public IReadOnlyList<string>? Labels
    {
        get => (IReadOnlyList<string>?)GetValue(LabelsProperty);
        set => SetValue(LabelsProperty, value);
    }

    public IReadOnlyList<ChartSeries>? Series
    {
        get => (IReadOnlyList<ChartSeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    /// <summary>
    /// A legend is drawn only when there is more than one series, and PlotRect shrinks the plot by
    /// LegendHeight to make room for it.
    /// </summary>
    private bool HasLegend => Series is { Count: > 1 };

    /// <summary>
    /// Returns the fallback when there is no running Application, or when the key is missing or is
    /// not a Color.
    /// </summary>
    private static Color Token(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) is Color color ? color : fallback;

    private static Color ToneColor(string tone) => tone == "accent"
        ? Token("Accent400", Colors.Gray)
        : Token("Brand600", Colors.Gray);

    private Typeface Face(bool bold) => new(
        Application.Current?.TryFindResource("SansFont") as FontFamily ?? new FontFamily("Segoe UI"),
        FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Hover needs at least two labels, because the snapping divides the width by count - 1
        // intervals.
        var count = Labels?.Count ?? 0;
        if (count < 2)
        {
            return;
        }

        var plot = PlotRect();
        var x = e.GetPosition(this).X;
        // A 6px band either side of the plot still snaps. For example, with 5 labels and a 400px
        // plot, x = plot.Left + 170 gives 170 / 400 * 4 = 1.7, which rounds to index 2.
        int? hover = x < plot.Left - 6 || x > plot.Right + 6
            ? null
            : (int)Math.Round((x - plot.Left) / plot.Width * (count - 1));

        if (hover != _hover)
        {
            // The clamp matters on narrow plots, where the 6px band can round past either end.
            // With a 10px plot and 5 labels, plot.Left - 6 gives -2.4, which rounds to -2 and is
            // clamped to 0.
            _hover = hover is null ? null : Math.Clamp(hover.Value, 0, count - 1);
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _hover = null;
        InvalidateVisual();
    }

    /// <summary>The plot area in device-independent pixels. The legend has to be matched here or the
    /// hover snaps against a plot that is <see cref="LegendHeight"/>px taller than what is drawn.</summary>
    private Rect PlotRect() => new(Left, Top,
        Math.Max(0, ActualWidth - Left - Right),
        Math.Max(0, ActualHeight - Top - Bottom - (HasLegend ? LegendHeight : 0)));

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill makes the whole control hit-testable, so it gets mouse moves over
        // empty parts of the chart too.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

        var labels = Labels;
        var series = Series;
        if (labels is not { Count: >= 2 } || series is not { Count: > 0 })
        {
            return;
        }

        var tick = Frozen(Token("Ink500", Colors.Gray));
        var grid = FrozenPen(Token("Ink200", Colors.Gray));
        var navy = Token("Navy900", Colors.Black);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var plot = PlotRect();

        // DefaultIfEmpty(0) covers series with no values at all; NiceScale then returns its (5, 5)
        // default.
        var (max, divisions) = NiceScale(series.SelectMany(s => s.Values).DefaultIfEmpty(0).Max());

        // Gridlines with their values on the left scale.
        for (var d = 0; d <= divisions; d++)
        {
            var value = max / divisions * d;
            // Adding 0.5 puts a 1px line on the centre of a pixel, so the gridline stays crisp and
            // is not blurred over two rows.
            var y = Math.Round(plot.Bottom - plot.Height * d / divisions) + 0.5;
            dc.DrawLine(grid, new Point(plot.Left, y), new Point(plot.Right, y));

            var label = value >= 1000
                ? (value / 1000).ToString("0.##", CultureInfo.InvariantCulture) + "k"
                : value.ToString("0", CultureInfo.InvariantCulture);
            var text = Text(label, 11, tick, dpi);
            dc.DrawText(text, new Point(plot.Left - 8 - text.Width, y - text.Height / 2));
        }

        var step = labels.Count - 1;

        // X labels, thinned so they cannot collide however many points there are.
        var widest = Text(labels[0], 11, tick, dpi);
        // Only the first label is measured, and it stands for all of them. With a 40px label, a
        // 400px plot and 12 labels, the spacing is 400 / 11 ≈ 36.4 and (40 + 20) / 36.4 ≈ 1.65
        // rounds up to 2, so every second label is drawn.
        var every = Math.Max(1, (int)Math.Ceiling((widest.Width + 20) / (plot.Width / step)));
        for (var i = 0; i < labels.Count; i += every)
        {
            var text = Text(labels[i], 11, tick, dpi);
            var x = plot.Left + plot.Width * i / step;
            // The clamp keeps the first and last labels from being cut off at the control's edges.
            dc.DrawText(text, new Point(Math.Clamp(x - text.Width / 2, 0, Math.Max(0, ActualWidth - text.Width)), plot.Bottom + 8));
        }

        double X(int i) => plot.Left + plot.Width * i / step;
        double Y(IReadOnlyList<double> values, int i) =>
            plot.Bottom - (max <= 0 ? 0 : values[i] / max * plot.Height);

        foreach (var s in series)
        {
            var ink = ToneColor(s.Tone);
            // A series longer than Labels is cut to the label count. One with fewer than two
            // points is skipped, because a single point makes no line.
            var points = Enumerable.Range(0, Math.Min(s.Values.Count, labels.Count))
                .Select(i => new Point(X(i), Y(s.Values, i)))
                .ToArray();
            if (points.Length < 2)
            {
                continue;
            }

            var curve = Smooth(points);
            if (s.Fill)
            {
                // The fill is a copy of the curve, closed down to the baseline by two unstroked
                // segments, so the outline is not traced along the bottom. Alpha 26 out of 255
                // gives a faint tint.
                var area = curve.Clone();
                var figure = area.Figures[0];
                figure.Segments.Add(new LineSegment(new Point(points[^1].X, plot.Bottom), false));
                figure.Segments.Add(new LineSegment(new Point(points[0].X, plot.Bottom), false));
                figure.IsClosed = true;
                dc.DrawGeometry(Frozen(Color.FromArgb(26, ink.R, ink.G, ink.B)), null, area);
            }
            dc.DrawGeometry(null, FrozenPen(ink, 2), curve);
        }

        // Legend, centred under the plot, a swatch before each name.
        if (HasLegend)
        {
            // Each entry's width is its text plus 30: a 12px swatch, an 18px offset to the text,
            // and 12px of spacing after it.
            var totalWidth = series.Sum(s => Text(s.Name, 12, tick, dpi).Width + 30);
            var x = plot.Left + plot.Width / 2 - totalWidth / 2;
            var y = ActualHeight - 11 - 2;
            foreach (var s in series)
            {
                var ink = ToneColor(s.Tone);
                dc.DrawRectangle(Frozen(Color.FromArgb(26, ink.R, ink.G, ink.B)), FrozenPen(ink, 2),
                    new Rect(x, y - 5, 12, 10));
                var text = Text(s.Name, 12, tick, dpi);
                dc.DrawText(text, new Point(x + 18, y - text.Height / 2));
                x += text.Width + 30;
            }
        }

        // Hover: a guide, a dot on each series, and one tooltip with every value at that point.
        if (_hover is { } h && h < labels.Count)
        {
            var hx = X(h);
            dc.DrawLine(FrozenPen(Color.FromArgb(64, navy.R, navy.G, navy.B)), new Point(hx, plot.Top), new Point(hx, plot.Bottom));

            var lines = new List<FormattedText> { Text(labels[h], 12, Brushes.White, dpi, true) };
            // Only series that have a value at this index get a dot and a tooltip line, so short
            // series drop out of the tooltip past their end.
            foreach (var s in series.Where(s => h < s.Values.Count))
            {
                dc.DrawEllipse(Brushes.White, FrozenPen(ToneColor(s.Tone), 2), new Point(X(h), Y(s.Values, h)), 4, 4);
                lines.Add(Text(s.Name + ": Rs " + s.Values[h].ToString("#,0", CultureInfo.InvariantCulture), 12, Brushes.White, dpi));
            }

            var width = lines.Max(l => l.Width) + 20;
            var height = lines.Sum(l => l.Height + 2) + 14;
            // The tooltip flips to the left of the guide when placing it to the right would run
            // past the control's right edge.
            var tipX = hx + 12 + width > ActualWidth ? hx - 12 - width : hx + 12;
            dc.DrawRoundedRectangle(Frozen(Color.FromArgb(238, navy.R, navy.G, navy.B)), null,
                new Rect(tipX, plot.Top + 4, width, height), 6, 6);
            var line = plot.Top + 11;
            foreach (var l in lines)
            {
                dc.DrawText(l, new Point(tipX + 10, line));
                line += l.Height + 2;
            }
        }
    }

    /// <summary>
    /// A round top for the y axis: the smallest 1, 2, 2.5, 5 x 10^n scale that covers <paramref name="max"/>
    /// in six divisions.
    /// </summary>
    public static (double Max, int Divisions) NiceScale(double max)
    {
        if (max <= 0)
        {
            return (5, 5);
        }

        // Worked example: max = 1234 gives raw ≈ 205.7 and magnitude 100. The first multiple with
        // m * 100 ≥ 205.7 is 2.5, so step = 250, divisions = ceil(4.936) = 5, and the result is
        // (1250, 5).
        var raw = max / 6;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var step = new[] { 1, 2, 2.5, 5, 10 }.First(m => m * magnitude >= raw) * magnitude;
        // The 1e-9 stops rounding noise from adding an extra division when max is an exact
        // multiple of step.
        var divisions = Math.Max(1, (int)Math.Ceiling(max / step - 1e-9));
        return (step * divisions, divisions);
    }

    /// <summary>Segments joining the points, each one a proper cubic that passes through them.</summary>
    private static PathGeometry Smooth(IReadOnlyList<Point> p)
    {
        var figure = new PathFigure { StartPoint = p[0], IsFilled = true };
        const double tension = 0.35;
        for (var i = 0; i < p.Count - 1; i++)
        {
            // At either end the missing neighbour is the end point itself, so the tangent there
            // comes only from the adjacent point.
            var prev = i > 0 ? p[i - 1] : p[i];
            var next = i + 2 < p.Count ? p[i + 2] : p[i + 1];

            // The control points follow the line through each point's neighbours, scaled by
            // tension / 2, which makes the slopes of adjacent segments meet smoothly at each
            // point.
            var c1 = new Point(p[i].X + (p[i + 1].X - prev.X) * tension / 2, p[i].Y + (p[i + 1].Y - prev.Y) * tension / 2);
            var c2 = new Point(p[i + 1].X - (next.X - p[i].X) * tension / 2, p[i + 1].Y - (next.Y - p[i].Y) * tension / 2);

            // Clamp to the y-range of the two points so the curve never overshoots them.
            var hi = Math.Max(p[i].Y, p[i + 1].Y);
            var lo = Math.Min(p[i].Y, p[i + 1].Y);
            c1.Y = Math.Clamp(c1.Y, lo, hi);
            c2.Y = Math.Clamp(c2.Y, lo, hi);

            figure.Segments.Add(new BezierSegment(c1, c2, p[i + 1], true));
        }

        return new PathGeometry([figure]);
    }

    private FormattedText Text(string s, double size, Brush brush, double dpi, bool bold = false) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face(bold), size, brush, dpi);

    /// <summary>
    /// A frozen brush or pen cannot be changed afterwards and costs less to render; a new one is
    /// made on every render.
    /// </summary>
    private static SolidColorBrush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    private static Pen FrozenPen(Color c, double width = 1)
    {
        var pen = new Pen(Frozen(c), width) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        return pen;
    }
}

/// <summary>One line on the chart: its name, a value per label, its colour tone, and whether the area under it is filled.</summary>
public sealed record ChartSeries(string Name, IReadOnlyList<double> Values, string Tone, bool Fill = false);
