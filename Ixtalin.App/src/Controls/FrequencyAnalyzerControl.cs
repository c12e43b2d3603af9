/*
 * Renders a live spectrum as a filled, colored area with an outline, over a labeled log-frequency
 * and dB grid. OnRender reserves margins for axis labels and draws the grid. With fewer than two
 * spectrum points it shows a centered message instead. Otherwise it builds a closed area down to
 * the plot bottom and fills it with a left-to-right gradient from the three band brushes. It then
 * strokes the same points as an open outline with the high brush.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Ixtalin.Analysis.Spectrum;

namespace Ixtalin.App.Controls;

public sealed class FrequencyAnalyzerControl : FrameworkElement
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(FrequencySpectrum), typeof(FrequencyAnalyzerControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BassBrushProperty =
        RegisterBrush(nameof(BassBrush), Brushes.OrangeRed);

    public static readonly DependencyProperty MidBrushProperty =
        RegisterBrush(nameof(MidBrush), Brushes.MediumPurple);

    public static readonly DependencyProperty HighBrushProperty =
        RegisterBrush(nameof(HighBrush), Brushes.DeepSkyBlue);

    public static readonly DependencyProperty GridBrushProperty =
        RegisterBrush(nameof(GridBrush), Brushes.DimGray);

    public static readonly DependencyProperty TextBrushProperty =
        RegisterBrush(nameof(TextBrush), Brushes.LightGray);

    public FrequencySpectrum? Data
    {
        get => (FrequencySpectrum?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public Brush BassBrush
    {
        get => (Brush)GetValue(BassBrushProperty);
        set => SetValue(BassBrushProperty, value);
    }

    public Brush MidBrush
    {
        get => (Brush)GetValue(MidBrushProperty);
        set => SetValue(MidBrushProperty, value);
    }

    public Brush HighBrush
    {
        get => (Brush)GetValue(HighBrushProperty);
        set => SetValue(HighBrushProperty, value);
    }

    public Brush GridBrush
    {
        get => (Brush)GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }

    public Brush TextBrush
    {
        get => (Brush)GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (ActualWidth < 30 || ActualHeight < 40)
        {
            return;
        }

        // Leaves 30 px on the left for dB labels, 8 px at the top and right, and 20 px below for
        // frequency labels: a 300 by 200 control gives a plot of (30, 8, 262, 172).
        Rect plot = new(30, 8, Math.Max(1, ActualWidth - 30 - 8), Math.Max(1, ActualHeight - 8 - 20));
        DrawGrid(dc, plot);

        FrequencySpectrum? data = Data;
        // Fewer than two points cannot form a line, so only the grid and a placeholder message are
        // drawn.
        if (data is null || data.Count < 2)
        {
            DrawMessage(dc, "Live-Analyse an der Playline", plot);
            return;
        }

        StreamGeometry geometry = new();
        using (StreamGeometryContext context = geometry.Open())
        {
            double firstX = FrequencyToX(data.FrequenciesHz[0], plot);
            double firstY = DbToY(data.MagnitudesDb[0], plot);
            // The figure starts on the plot bottom under the first point and closes back there
            // after the last, so the fill covers the whole area under the curve.
            context.BeginFigure(new Point(firstX, plot.Bottom), isFilled: true, isClosed: true);
            context.LineTo(new Point(firstX, firstY), true, false);

            for (int index = 1; index < data.Count; index++)
            {
                double x = FrequencyToX(data.FrequenciesHz[index], plot);
                double y = DbToY(data.MagnitudesDb[index], plot);
                context.LineTo(new Point(x, y), true, false);
            }

            context.LineTo(new Point(FrequencyToX(data.FrequenciesHz[^1], plot), plot.Bottom), true, false);
        }
        if (geometry.CanFreeze) geometry.Freeze();

        dc.DrawGeometry(CreateSpectrumGradient(), null, geometry);

        // A second, open figure repeats the points without the bottom edges, so the outline pen
        // traces only the spectrum itself.
        StreamGeometry outline = new();
        using (StreamGeometryContext context = outline.Open())
        {
            context.BeginFigure(new Point(FrequencyToX(data.FrequenciesHz[0], plot), DbToY(data.MagnitudesDb[0], plot)), false, false);
            for (int index = 1; index < data.Count; index++)
            {
                context.LineTo(new Point(FrequencyToX(data.FrequenciesHz[index], plot), DbToY(data.MagnitudesDb[index], plot)), true, false);
            }
        }
        if (outline.CanFreeze) outline.Freeze();
        Pen outlinePen = new(HighBrush, 1.1);
        if (outlinePen.CanFreeze) outlinePen.Freeze();
        dc.DrawGeometry(null, outlinePen, outline);
    }

    private void DrawGrid(DrawingContext dc, Rect plot)
    {
        Brush gridBrush = GridBrush.CloneCurrentValue();
        gridBrush.Opacity = 0.42;
        if (gridBrush.CanFreeze) gridBrush.Freeze();
        Pen pen = new(gridBrush, 0.7) { DashStyle = DashStyles.Dot };
        if (pen.CanFreeze) pen.Freeze();
        DpiScale dpi = VisualTreeHelper.GetDpi(this);

        // dB gridlines run from 0 at the top down to -80; each label sits in the left margin at x
        // = 2, centered vertically on its line.
        foreach (double db in new[] { 0d, -20, -40, -60, -80 })
        {
            double y = DbToY(db, plot);
            dc.DrawLine(pen, new Point(plot.Left, y), new Point(plot.Right, y));
            FormattedText label = new($"{db:0}", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 8, TextBrush, dpi.PixelsPerDip);
            dc.DrawText(label, new Point(2, y - label.Height / 2));
        }

        foreach (double frequency in new[] { 20d, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000 })
        {
            double x = FrequencyToX(frequency, plot);
            dc.DrawLine(pen, new Point(x, plot.Top), new Point(x, plot.Bottom));
            // Frequencies of 1000 and above get a k suffix with at most one decimal, so 2000
            // becomes 2k; lower values print as whole numbers.
            string text = frequency >= 1000 ? $"{frequency / 1000:0.#}k" : $"{frequency:0}";
            FormattedText label = new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 8, TextBrush, dpi.PixelsPerDip);
            // Labels are centered below the plot but clamped to its horizontal span.
            dc.DrawText(label, new Point(Math.Clamp(x - label.Width / 2, plot.Left, Math.Max(plot.Left, plot.Right - label.Width)), plot.Bottom + 3));
        }
    }

    private void DrawMessage(DrawingContext dc, string message, Rect plot)
    {
        FormattedText text = new(message, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, TextBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Centers the message in the plot, falling back to the top-left corner when the text is
        // wider or taller than the plot.
        dc.DrawText(text, new Point(plot.Left + Math.Max(0, (plot.Width - text.Width) / 2), plot.Top + Math.Max(0, (plot.Height - text.Height) / 2)));
    }

    private LinearGradientBrush CreateSpectrumGradient()
    {
        Color bass = GetColor(BassBrush, Colors.OrangeRed);
        Color mid = GetColor(MidBrush, Colors.MediumPurple);
        Color high = GetColor(HighBrush, Colors.DeepSkyBlue);
        // Stops run horizontally across the filled area: bass color up to 36 %, shifting to mid at
        // 60 % and to high at the right edge, all semi-transparent.
        GradientStopCollection stops =
        [
            new GradientStop(Color.FromArgb(100, bass.R, bass.G, bass.B), 0),
            new GradientStop(Color.FromArgb(105, bass.R, bass.G, bass.B), 0.36),
            new GradientStop(Color.FromArgb(110, mid.R, mid.G, mid.B), 0.60),
            new GradientStop(Color.FromArgb(110, high.R, high.G, high.B), 1)
        ];

        return new LinearGradientBrush(stops, new Point(0, 0.5), new Point(1, 0.5));
    }

    private static double FrequencyToX(double frequency, Rect plot)
    {
        double clamped = Math.Clamp(frequency, 20, 20_000);
        // Uses the same log mapping as the other scales, offset by plot.Left, so 20 Hz lands on
        // the left edge and 20 kHz on the right.
        double ratio = Math.Log(clamped / 20d) / Math.Log(1000d);
        return plot.Left + ratio * plot.Width;
    }

    private static double DbToY(double db, Rect plot)
    {
        double clamped = Math.Clamp(db, -90, 0);
        // Maps 0 dB to the plot top and -90 dB to the bottom, so -45 dB lands halfway down. Values
        // above 0 dB are pinned to the top and values below -90 dB to the bottom.
        return plot.Top + ((-clamped) / 90d * plot.Height);
    }

    private static Color GetColor(Brush brush, Color fallback)
    {
        // Only solid brushes yield a single color for the gradient; any other brush type falls
        // back to the given default color.
        return brush is SolidColorBrush solid ? solid.Color : fallback;
    }

    private static DependencyProperty RegisterBrush(string name, Brush defaultValue)
    {
        return DependencyProperty.Register(name, typeof(Brush), typeof(FrequencyAnalyzerControl), new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));
    }
}
