/*
 * Draws the magnitude response of one equalizer operation on a grid spanning 20 Hz to 20 kHz
 * logarithmically and -24 to +24 dB. Every property is registered with AffectsRender, so any
 * change redraws. OnRender lays down the grid and labels, then samples the response across the
 * width and strokes the curve twice: once wide and faint, once thin and nearly opaque.
 * FrequencyToX and DbToY keep grid, labels and curve aligned.
 */
using System.Windows;
using System.Windows.Media;
using Ixtalin.DSP.Equalizer;

namespace Ixtalin.App.Controls;

public sealed class EqualizerResponseControl : FrameworkElement
{
    public static readonly DependencyProperty OperationProperty =
        DependencyProperty.Register(nameof(Operation), typeof(EqualizerOperation), typeof(EqualizerResponseControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SampleRateProperty =
        DependencyProperty.Register(nameof(SampleRate), typeof(int), typeof(EqualizerResponseControl), new FrameworkPropertyMetadata(48_000, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CurveBrushProperty = RegisterBrush(nameof(CurveBrush), Brushes.Cyan);
    public static readonly DependencyProperty GridBrushProperty = RegisterBrush(nameof(GridBrush), Brushes.DimGray);
    public static readonly DependencyProperty TextBrushProperty = RegisterBrush(nameof(TextBrush), Brushes.LightGray);
    public static readonly DependencyProperty ZeroLineBrushProperty = RegisterBrush(nameof(ZeroLineBrush), Brushes.Gray);

    public EqualizerOperation? Operation
    {
        get => (EqualizerOperation?)GetValue(OperationProperty);
        set => SetValue(OperationProperty, value);
    }

    public int SampleRate
    {
        get => (int)GetValue(SampleRateProperty);
        set => SetValue(SampleRateProperty, value);
    }

    public Brush CurveBrush
    {
        get => (Brush)GetValue(CurveBrushProperty);
        set => SetValue(CurveBrushProperty, value);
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

    public Brush ZeroLineBrush
    {
        get => (Brush)GetValue(ZeroLineBrushProperty);
        set => SetValue(ZeroLineBrushProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Below 40 by 30 the control draws nothing at all, not even the grid.
        if (ActualWidth < 40 || ActualHeight < 30)
        {
            return;
        }

        // CloneCurrentValue gives a modifiable copy, so the opacity change never reaches the bound
        // brush; the default system brushes are frozen and could not be changed directly.
        Brush gridBrush = GridBrush.CloneCurrentValue();
        gridBrush.Opacity = 0.30;
        Pen gridPen = new(gridBrush, 0.65);
        Brush zeroBrush = ZeroLineBrush.CloneCurrentValue();
        zeroBrush.Opacity = 0.62;
        Pen zeroPen = new(zeroBrush, 0.9);

        foreach (double db in new[] { -18d, -12, -6, 0, 6, 12, 18 })
        {
            double y = DbToY(db);
            // The 0 dB line is picked with a small tolerance and drawn with the stronger zero pen.
            dc.DrawLine(Math.Abs(db) < 0.01 ? zeroPen : gridPen, new Point(0, y), new Point(ActualWidth, y));
        }

        foreach (double frequency in new[] { 20d, 50d, 100, 200, 500, 1_000, 2_000, 5_000, 10_000, 20_000 })
        {
            double x = FrequencyToX(frequency);
            dc.DrawLine(gridPen, new Point(x, 0), new Point(x, ActualHeight));
        }

        DrawLabels(dc);

        EqualizerOperation? operation = Operation;
        if (operation is null)
        {
            return;
        }

        StreamGeometry geometry = new();
        using (StreamGeometryContext context = geometry.Open())
        {
            // Points are spread evenly in log frequency: frequency = 20 * 1000^ratio, so ratio 0.5
            // gives about 632 Hz and ratio 1 gives 20 kHz. This matches FrequencyToX, so each
            // point's x is simply ratio times width.
            const int points = 220;
            for (int index = 0; index < points; index++)
            {
                double ratio = index / (double)(points - 1);
                double frequency = 20d * Math.Pow(1_000d, ratio);
                // SampleRate is raised to at least 8000 before it is passed on.
                double db = EqualizerMath.GetResponseDb(operation, frequency, Math.Max(8_000, SampleRate));
                Point point = new(ratio * ActualWidth, DbToY(Math.Clamp(db, -24, 24)));
                if (index == 0)
                {
                    context.BeginFigure(point, false, false);
                }
                else
                {
                    context.LineTo(point, true, false);
                }
            }
        }
        // Freezing makes the finished geometry read-only, which lets WPF render it without change
        // tracking.
        geometry.Freeze();

        Brush glow = CurveBrush.CloneCurrentValue();
        glow.Opacity = 0.16;
        dc.DrawGeometry(null, new Pen(glow, 4.0), geometry);
        Brush stroke = CurveBrush.CloneCurrentValue();
        stroke.Opacity = 0.98;
        dc.DrawGeometry(null, new Pen(stroke, 1.35), geometry);
    }

    private void DrawLabels(DrawingContext dc)
    {
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        (double Frequency, string Text)[] labels =
        [
            (20, "20"),
            (100, "100"),
            (1_000, "1k"),
            (10_000, "10k"),
            (20_000, "20k")
        ];

        Typeface typeface = new("Segoe UI");
        foreach ((double frequency, string text) in labels)
        {
            FormattedText formatted = new(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, 8, TextBrush, pixelsPerDip);
            // Labels are centered on their frequency but clamped one pixel inside both edges, so
            // 20 and 20k are not cut off.
            double x = Math.Clamp(FrequencyToX(frequency) - formatted.Width / 2d, 1, Math.Max(1, ActualWidth - formatted.Width - 1));
            dc.DrawText(formatted, new Point(x, Math.Max(0, ActualHeight - formatted.Height - 1)));
        }
    }

    private double FrequencyToX(double frequency)
    {
        // Maps 20 Hz..20 kHz logarithmically onto the width, clamping inputs outside that range. 1
        // kHz gives ln(50)/ln(1000) ≈ 0.566, about 226 px on a 400 px control.
        return Math.Log(Math.Clamp(frequency, 20, 20_000) / 20d) / Math.Log(1000) * ActualWidth;
    }

    private double DbToY(double db)
    {
        // Maps +24 dB to the top and -24 dB to the bottom: +12 dB gives (1 - 36/48) * 200 = 50 px
        // on a 200 px high control.
        return (1 - (Math.Clamp(db, -24, 24) + 24) / 48d) * ActualHeight;
    }

    private static DependencyProperty RegisterBrush(string name, Brush defaultValue)
    {
        return DependencyProperty.Register(name, typeof(Brush), typeof(EqualizerResponseControl), new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));
    }
}
